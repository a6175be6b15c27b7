/*
 * Locates the ffmpeg executable and runs it as a child process. Find walks a fixed list of folders
 * in order: the app's own folder, each PATH entry, then the per-user WinGet Links folder. It
 * returns the first full path that exists, or null. RunAsync starts the executable with its
 * arguments and drains both output streams concurrently. It returns the exit code with the
 * combined text, and -1 on any failure, timeout or cancellation.
 */
using System.Diagnostics;

namespace clippy.Core;

/// <summary>
/// Finds ffmpeg: beside the app, on PATH, then in WinGet's links folder
/// (where `winget install Gyan.FFmpeg` puts it).
/// </summary>
public static class FfmpegLocator
{
    public static string? Find()
    {
        // Only the file name differs by platform; the search order is the same.
        string exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var dirs = new List<string> { AppContext.BaseDirectory };
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links"));
        foreach (var d in dirs)
        {
            try
            {
                // Trim strips quote characters that PATH entries may carry. Path.Combine throws on
                // an entry with invalid characters, and the catch skips that entry.
                var p = Path.Combine(d.Trim('"'), exe);
                if (File.Exists(p)) return p;
            }
            catch { /* a malformed PATH entry is skipped */ }
        }
        return null;
    }

    /// <summary>Runs ffmpeg to its end (killed after timeoutSec) and gives its exit code and all it printed.</summary>
    internal static async Task<(int code, string output)> RunAsync(string ffmpeg, IEnumerable<string> args,
        CancellationToken ct = default, int timeoutSec = 15)
    {
        var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList passes each argument separately, so values with spaces, such as a device
        // name, need no manual quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are read before the wait. If one were left unread, the child could
            // block on a full pipe and never exit.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait at whichever comes first: the caller's token or
            // timeoutSec.
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { p.Kill(true); return (-1, "timed out or cancelled"); }
            // Stdout text comes before stderr text, where ffmpeg writes its diagnostics.
            return (p.ExitCode, await stdout + await stderr);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
