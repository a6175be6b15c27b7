using System.Diagnostics;

namespace clippy.Core;

/// <summary>
/// One saved clip in the clips folder.
/// </summary>
public sealed class ClipInfo
{
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public DateTime Created { get; init; }
    public long SizeBytes { get; init; }
    public string SizeText => $"{SizeBytes / 1_000_000.0:0.0} MB";
}

/// <summary>
/// The saved clips (.mp4 files) of a folder, and the shell actions on them.
/// </summary>
public static class ClipLibrary
{
    /// <summary>Newest first; a folder that doesn't exist lists nothing.</summary>
    public static List<ClipInfo> ListClips(string folder)
    {
        if (!Directory.Exists(folder)) return new List<ClipInfo>();
        return new DirectoryInfo(folder).GetFiles("*.mp4")
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new ClipInfo { FileName = f.Name, FilePath = f.FullName, Created = f.LastWriteTime, SizeBytes = f.Length })
            .ToList();
    }

    public static long TotalSize(string folder) => ListClips(folder).Sum(c => c.SizeBytes);

    public static void OpenFile(string path) => Shell(path, null);

    public static void OpenInExplorer(string folder)
    {
        Directory.CreateDirectory(folder);
        Shell("explorer.exe", folder);
    }

    private static void Shell(string target, string? args)
    {
        // A click that the shell can't handle is logged, never thrown into the window.
        try { Process.Start(new ProcessStartInfo(target) { Arguments = args ?? "", UseShellExecute = true }); }
        catch (Exception ex) { AutoClipEngine.Log($"shell open failed: {target}: {ex.Message}"); }
    }
}
