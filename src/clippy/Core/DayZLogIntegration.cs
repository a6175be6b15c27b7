using System.Text;
using System.Text.RegularExpressions;

namespace clippy.Core;

/// <summary>
/// DayZ auto-clip: follows the newest log file in DayzLogDir as it grows; a new line that matches
/// one of DayzPatterns (one regular expression a line) triggers with the matched text. Lines that
/// were there when Start was called never trigger.
/// </summary>
public sealed class DayZLogIntegration : GameIntegrationBase
{
    private static readonly string[] LogExtensions = { ".log", ".rpt", ".adm" };
    private string? _file;
    private long _pos;

    public DayZLogIntegration(AppSettings settings) : base(settings) { }

    protected override int PollMs => 1000;

    protected override void OnStart()
    {
        _file = NewestLog();
        _pos = _file is null ? 0 : new FileInfo(_file).Length;
    }

    protected override Task PollAsync(CancellationToken ct)
    {
        var newest = NewestLog();
        if (newest is null) { SetStatus("no log file in " + Settings.DayzLogDir); return Task.CompletedTask; }
        // A log that the game started after Start is new from its first line.
        if (newest != _file) { _file = newest; _pos = 0; }
        SetStatus("following " + Path.GetFileName(_file));

        using var fs = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length < _pos) _pos = 0;
        fs.Position = _pos;
        var bytes = new byte[fs.Length - _pos];
        fs.ReadExactly(bytes);
        // Only whole lines are read; a line the game is still writing waits for the next poll.
        int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
        _pos += end;
        var patterns = Patterns();
        foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
        {
            var hit = patterns.Select(p => p.Match(line)).FirstOrDefault(m => m.Success && m.Length > 0);
            if (hit is not null && !ct.IsCancellationRequested) Fire(hit.Value);
        }
        return Task.CompletedTask;
    }

    public override Task<string> ProbeAsync()
    {
        // A broken pattern is the dialog's error to show, not an unreadable log.
        var patterns = Patterns();
        try
        {
            if (!Directory.Exists(Settings.DayzLogDir)) return Task.FromResult("Log folder not found: " + Settings.DayzLogDir);
            var file = NewestLog();
            if (file is null) return Task.FromResult("No log file (.log, .RPT, .ADM) in " + Settings.DayzLogDir);
            string[] lines;
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs))
                lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            int matching = lines.Count(l => patterns.Any(p => p.IsMatch(l)));
            return Task.FromResult($"Newest log: {Path.GetFileName(file)}, {lines.Length} line(s), {matching} matching your patterns"
                                   + (lines.Length > 0 ? $"; last: \"{lines[^1]}\"" : ""));
        }
        catch (Exception ex) { return Task.FromResult("Can't read the DayZ log: " + ex.Message.Split('\n')[0]); }
    }

    private List<Regex> Patterns() =>
        Settings.DayzPatterns.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => new Regex(p, RegexOptions.IgnoreCase)).ToList();

    private string? NewestLog() =>
        Directory.Exists(Settings.DayzLogDir)
            ? new DirectoryInfo(Settings.DayzLogDir).GetFiles()
                .Where(f => LogExtensions.Contains(f.Extension.ToLowerInvariant()))
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
            : null;
}
