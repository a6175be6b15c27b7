using System.Drawing;
using System.Drawing.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace clippy.Core;

/// <summary>
/// OCR auto-clip: every AutoClipIntervalMs, reads the chosen region of the captured display with
/// Windows' own OCR engine; a keyword of AutoClipKeywords found in the text triggers. Also holds
/// the app's log file.
/// </summary>
public sealed class AutoClipEngine : GameIntegrationBase
{
    private static readonly object LogLock = new();
    public static readonly string LogPath = Path.Combine(AppSettings.DataDir, "clippy.log");

    private OcrEngine? _ocr;

    public AutoClipEngine(AppSettings settings) : base(settings) { }

    /// <summary>Appends a line to the log file; never throws.</summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(AppSettings.DataDir);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// The display of a capture index: 0 is the primary display, then the others, the order in
    /// which ffmpeg's desktop duplication numbers its outputs.
    /// </summary>
    public static System.Windows.Forms.Screen DisplayScreen(int index)
    {
        var screens = System.Windows.Forms.Screen.AllScreens.OrderByDescending(s => s.Primary).ToArray();
        return screens[Math.Clamp(index, 0, screens.Length - 1)];
    }

    protected override int PollMs => Settings.AutoClipIntervalMs;

    protected override void OnStart() { }

    protected override async Task PollAsync(CancellationToken ct)
    {
        string text = await ReadScreenAsync();
        string? hit = KeywordsIn(text).FirstOrDefault();
        SetStatus(hit is null ? "watching the screen" : "saw \"" + hit + "\"");
        if (hit is not null && !ct.IsCancellationRequested) Fire(hit);
    }

    public override async Task<string> ProbeAsync()
    {
        try
        {
            string text = (await ReadScreenAsync()).Trim();
            var hits = KeywordsIn(text).ToList();
            string shown = text.Length > 200 ? text[..200] + "…" : text;
            return $"OCR of the {Settings.AutoClipRegion} region read {text.Length} characters: \"{shown}\"\n"
                   + (hits.Count > 0 ? "keywords found: " + string.Join(", ", hits) : "no keyword found");
        }
        catch (Exception ex) { return "OCR failed: " + ex.Message.Split('\n')[0]; }
    }

    /// <summary>The keywords of AutoClipKeywords that the text holds, in any case.</summary>
    private IEnumerable<string> KeywordsIn(string text) =>
        Settings.AutoClipKeywords.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));

    private async Task<string> ReadScreenAsync()
    {
        _ocr ??= OcrEngine.TryCreateFromUserProfileLanguages()
                 ?? throw new InvalidOperationException("no OCR language is installed in Windows");
        var b = DisplayScreen(Settings.CaptureDisplayIndex).Bounds;
        int third = b.Height / 3;
        var r = Settings.AutoClipRegion switch
        {
            "top" => new Rectangle(b.X, b.Y, b.Width, third),
            "center" => new Rectangle(b.X, b.Y + third, b.Width, third),
            "bottom" => new Rectangle(b.X, b.Bottom - third, b.Width, third),
            _ => b
        };
        using var ms = new MemoryStream();
        using (var bmp = new Bitmap(r.Width, r.Height))
        {
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            bmp.Save(ms, ImageFormat.Bmp);
        }
        ms.Position = 0;
        var decoder = await BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
        using var frame = await decoder.GetSoftwareBitmapAsync();
        var result = await _ocr.RecognizeAsync(frame);
        return result.Text;
    }
}
