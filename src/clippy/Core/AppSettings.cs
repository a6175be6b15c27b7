/*
 * Holds every user setting as mutable properties that System.Text.Json reads and writes. Load
 * deserializes the file and falls back to a fresh instance when the file is missing, unreadable,
 * malformed or holds JSON null. It then always runs FillDefaults, so callers never see blank
 * strings or out-of-range numbers. Save writes the current values back, indented, creating the
 * folder first. FillDefaults is public, so code that builds an instance by hand can normalize it
 * the same way.
 */
using System.Text.Json;

namespace clippy.Core;

/// <summary>
/// Every user setting, stored as JSON in %APPDATA%\clippy\settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The app's data folder: the settings file and the log file live here.</summary>
    public static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "clippy");

    /// <summary>
    /// Load and Save use this path when they are given none.
    /// </summary>
    public static readonly string DefaultPath = Path.Combine(DataDir, "settings.json");

    /// <summary>
    /// Shared serializer options: indented output keeps the file readable by hand. Property names
    /// are written as declared, since no naming policy is set.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // ---- recording ----
    public string SaveFolder { get; set; } = "";
    public string BufferDir { get; set; } = "";
    public string Hotkey { get; set; } = "";
    /// <summary>
    /// Zero on a fresh instance; FillDefaults turns it into a value from 5 to 600.
    /// </summary>
    public int BufferLengthSeconds { get; set; }
    public int Framerate { get; set; }
    public int CaptureDisplayIndex { get; set; }
    /// <summary>"auto" or the Name of one of EncoderDetector.Candidates.</summary>
    public string EncoderName { get; set; } = "";
    public int CqQuality { get; set; }
    public bool DownscaleTo1080 { get; set; }
    /// <summary>
    /// True on a fresh instance. A loaded file that holds false keeps false, because FillDefaults
    /// never touches the booleans.
    /// </summary>
    public bool ArmOnStart { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;

    // ---- audio ----
    public bool CaptureAudio { get; set; }
    /// <summary>A DirectShow capture device name, as AudioDeviceEnumerator lists it.</summary>
    public string AudioDevice { get; set; } = "";
    public bool CaptureDesktopAudio { get; set; } = true;

    // ---- auto clip ----
    public bool AutoClipEnabled { get; set; }
    /// <summary>"auto", "ocr", "warthunder", "dayz", "valorant" or "none".</summary>
    public string IntegrationMode { get; set; } = "";
    /// <summary>Comma separated.</summary>
    public string AutoClipKeywords { get; set; } = "";
    /// <summary>full, top, center or bottom.</summary>
    public string AutoClipRegion { get; set; } = "";
    public int AutoClipIntervalMs { get; set; }
    /// <summary>
    /// Initialized to 20, so a fresh instance already has it. FillDefaults resets only negative
    /// values, so 0 is kept.
    /// </summary>
    public int AutoClipCooldownSec { get; set; } = 20;
    public string WarThunderUrl { get; set; } = "";
    public int WarThunderPollMs { get; set; }
    public string WarThunderTriggerRegex { get; set; } = "";
    public string DayzLogDir { get; set; } = "";
    /// <summary>One regular expression a line.</summary>
    public string DayzPatterns { get; set; } = "";
    public string ValorantLockfileDir { get; set; } = "";
    public int ValorantPollMs { get; set; }
    public string ValorantTriggerRegex { get; set; } = "";
    public bool ValorantClipOnMatchStart { get; set; }
    public bool ValorantClipOnMatchEnd { get; set; } = true;

    // ---- sharing ----
    public string SignalUrl { get; set; } = "";
    public string ShareBaseUrl { get; set; } = "";
    public string TurnUrl { get; set; } = "";
    /// <summary>
    /// FillDefaults gives this no default, so it may stay empty.
    /// </summary>
    public string TurnSharedSecret { get; set; } = "";

    /// <summary>
    /// Reads the settings file; a missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        AppSettings s;
        // Deserialize returns null when the file holds the JSON literal null, hence the ??
        // fallback. A missing file, a read error or malformed JSON all throw and land in the
        // catch.
        try { s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path ?? DefaultPath), Json) ?? new AppSettings(); }
        catch { s = new AppSettings(); }
        // Runs for both a parsed and a fresh instance, so a file that omits fields or holds bad
        // numbers still yields usable values.
        s.FillDefaults();
        return s;
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // Creates the folder, including missing parents, before writing; an existing folder is
        // left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // WriteAllText replaces any existing file wholesale.
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>A copy whose changes leave this instance untouched.</summary>
    public AppSettings CloneShallow() => (AppSettings)MemberwiseClone();

    /// <summary>Gives blank and out-of-range values their defaults.</summary>
    public void FillDefaults()
    {
        // Read once and shared by the DayzLogDir and ValorantLockfileDir defaults.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Strings are tested with IsNullOrWhiteSpace, so a value of only spaces counts as blank:
        // Hotkey = " " becomes Ctrl+Shift+F9.
        if (string.IsNullOrWhiteSpace(SaveFolder))
            SaveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "clippy");
        if (string.IsNullOrWhiteSpace(BufferDir)) BufferDir = Path.Combine(Path.GetTempPath(), "clippy-buffer");
        if (string.IsNullOrWhiteSpace(Hotkey)) Hotkey = "Ctrl+Shift+F9";
        // Both ends are checked: 4 or 601 become 30, while 5, 60 and 600 are kept.
        if (BufferLengthSeconds < 5 || BufferLengthSeconds > 600) BufferLengthSeconds = 30;
        // Keeps 10 to 240: 0 becomes 60 and 120 stays.
        if (Framerate < 10 || Framerate > 240) Framerate = 60;
        // A negative index is clamped to 0 rather than given a default; there is no upper bound.
        if (CaptureDisplayIndex < 0) CaptureDisplayIndex = 0;
        // Any non-blank name is kept as it is, even one not among the candidates; only a blank
        // name becomes auto.
        if (string.IsNullOrWhiteSpace(EncoderName)) EncoderName = "auto";
        // Keeps 10 to 40 inclusive: 99 becomes 23 and 30 stays.
        if (CqQuality < 10 || CqQuality > 40) CqQuality = 23;
        if (string.IsNullOrWhiteSpace(IntegrationMode)) IntegrationMode = "auto";
        if (string.IsNullOrWhiteSpace(AutoClipKeywords)) AutoClipKeywords = "victory, eliminated, killed";
        if (string.IsNullOrWhiteSpace(AutoClipRegion)) AutoClipRegion = "full";
        // The poll intervals have lower bounds only: 150 becomes 1000, while 5000 is kept.
        if (AutoClipIntervalMs < 200) AutoClipIntervalMs = 1000;
        if (AutoClipCooldownSec < 0) AutoClipCooldownSec = 20;
        if (string.IsNullOrWhiteSpace(WarThunderUrl)) WarThunderUrl = "http://localhost:8111";
        if (WarThunderPollMs < 100) WarThunderPollMs = 500;
        if (string.IsNullOrWhiteSpace(WarThunderTriggerRegex)) WarThunderTriggerRegex = "shot down|destroyed";
        if (string.IsNullOrWhiteSpace(DayzLogDir)) DayzLogDir = Path.Combine(local, "DayZ");
        // The default is two patterns separated by a newline.
        if (string.IsNullOrWhiteSpace(DayzPatterns)) DayzPatterns = "killed by\nhit by Player";
        if (string.IsNullOrWhiteSpace(ValorantLockfileDir))
            ValorantLockfileDir = Path.Combine(local, "Riot Games", "Riot Client", "Config");
        if (ValorantPollMs < 200) ValorantPollMs = 1000;
        // Only blank sharing URLs get loopback defaults.
        if (string.IsNullOrWhiteSpace(SignalUrl)) SignalUrl = "ws://localhost:8765/ws";
        if (string.IsNullOrWhiteSpace(ShareBaseUrl)) ShareBaseUrl = "http://localhost:8765";
        if (string.IsNullOrWhiteSpace(TurnUrl)) TurnUrl = "turn:localhost:3478";
    }
}
