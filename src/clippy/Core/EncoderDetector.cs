using System.Diagnostics;

namespace clippy.Core;

/// <summary>A video encoder ffmpeg may use: its ffmpeg name and the label the UI shows.</summary>
public sealed record EncoderOption(string Name, string Label);

/// <summary>
/// Finds the H.264 encoders that the installed ffmpeg has and that really work on this machine.
/// </summary>
public static class EncoderDetector
{
    /// <summary>GPU encoders first, the CPU encoder last (the fallback).</summary>
    public static readonly EncoderOption[] Candidates =
    {
        new("h264_nvenc", "NVIDIA NVENC (h264_nvenc)"),
        new("h264_amf", "AMD AMF (h264_amf)"),
        new("h264_qsv", "Intel Quick Sync (h264_qsv)"),
        new("libx264", "CPU x264 (libx264)"),
    };

    /// <summary>
    /// The candidates this ffmpeg lists, in Candidates order; with <paramref name="testEncode"/>,
    /// only those that also open in a tiny test encode.
    /// </summary>
    public static async Task<List<EncoderOption>> DetectAsync(string ffmpeg, bool testEncode)
    {
        var (_, listing) = await FfmpegLocator.RunAsync(ffmpeg, new[] { "-hide_banner", "-encoders" });
        var names = listing.Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)).ToHashSet();
        var listed = Candidates.Where(c => names.Contains(c.Name)).ToList();
        if (!testEncode) return listed;
        var working = new List<EncoderOption>();
        foreach (var c in listed)
        {
            var (code, _) = await FfmpegLocator.RunAsync(ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi",
                "-i", "color=c=black:s=256x256:r=30", "-frames:v", "3", "-pix_fmt", "nv12", "-c:v", c.Name, "-f", "null", "-" });
            if (code == 0) working.Add(c);
            AutoClipEngine.Log($"encoder {c.Name}: {(code == 0 ? "works" : "failed")}");
        }
        return working;
    }
}
