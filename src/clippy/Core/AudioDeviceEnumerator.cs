namespace clippy.Core;

/// <summary>
/// Lists the DirectShow audio capture devices that ffmpeg sees: the names that capture later
/// hands back to ffmpeg as -f dshow -i audio="NAME".
/// </summary>
public static class AudioDeviceEnumerator
{
    /// <summary>The audio capture device names; empty when there are none or ffmpeg is missing.</summary>
    public static async Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
    {
        string? ffmpeg = FfmpegLocator.Find();
        if (ffmpeg is null) return Array.Empty<string>();
        var (_, output) = await FfmpegLocator.RunAsync(ffmpeg,
            new[] { "-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy" }, ct);
        return ParseDshowList(output);
    }

    /// <summary>
    /// Reads ffmpeg's device listing: lines such as [dshow @ 0x..] "Microphone (USB)" (audio), or,
    /// from older builds, the quoted names under "DirectShow audio devices".
    /// </summary>
    internal static IReadOnlyList<string> ParseDshowList(string output)
    {
        var names = new List<string>();
        bool audioSection = false;
        foreach (var line in output.Split('\n'))
        {
            if (line.Contains("DirectShow audio devices")) { audioSection = true; continue; }
            if (line.Contains("DirectShow video devices")) { audioSection = false; continue; }
            if (line.Contains("Alternative name")) continue;
            int open = line.IndexOf('"'), close = line.LastIndexOf('"');
            if (open < 0 || close <= open) continue;
            if (audioSection || line.TrimEnd().EndsWith("(audio)"))
                names.Add(line[(open + 1)..close]);
        }
        return names.Distinct().ToList();
    }
}
