using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace clippy.Core;

/// <summary>
/// War Thunder auto-clip: polls the game's local HUD-message API (WarThunderUrl/hudmsg) every
/// WarThunderPollMs; a new message that matches WarThunderTriggerRegex triggers with the matched
/// text. Messages the game already showed when Start was called never trigger.
/// </summary>
public sealed class WarThunderIntegration : GameIntegrationBase
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private long _lastEvt, _lastDmg;
    private bool _primed;

    public WarThunderIntegration(AppSettings settings) : base(settings) { }

    protected override int PollMs => Settings.WarThunderPollMs;

    protected override void OnStart() { _primed = false; _lastEvt = _lastDmg = 0; }

    protected override async Task PollAsync(CancellationToken ct)
    {
        var (evt, dmg) = await ReadAsync(_lastEvt, _lastDmg, ct);
        var fresh = evt.Concat(dmg).ToList();
        if (evt.Count > 0) _lastEvt = evt.Max(m => m.Id);
        if (dmg.Count > 0) _lastDmg = dmg.Max(m => m.Id);
        if (!_primed)
        {
            // The first answer is what was there before Start: it only sets the starting point.
            _primed = true;
            SetStatus("connected");
            return;
        }
        var regex = new Regex(Settings.WarThunderTriggerRegex, RegexOptions.IgnoreCase);
        foreach (var m in fresh)
        {
            var hit = regex.Match(m.Msg);
            if (hit.Success && hit.Length > 0 && !ct.IsCancellationRequested)
            {
                SetStatus("saw \"" + m.Msg + "\"");
                Fire(hit.Value);
            }
        }
    }

    public override async Task<string> ProbeAsync()
    {
        // A broken regex is the dialog's error to show, not an unreachable game.
        var regex = new Regex(Settings.WarThunderTriggerRegex, RegexOptions.IgnoreCase);
        try
        {
            var (evt, dmg) = await ReadAsync(0, 0, CancellationToken.None);
            var all = evt.Concat(dmg).ToList();
            return $"War Thunder API answered at {Settings.WarThunderUrl}: {all.Count} HUD message(s), "
                   + $"{all.Count(m => regex.IsMatch(m.Msg))} matching the trigger regex"
                   + (all.Count > 0 ? $"; last: \"{all.MaxBy(m => m.Time)!.Msg}\"" : "");
        }
        catch (Exception ex)
        {
            return $"War Thunder API not reachable at {Settings.WarThunderUrl} (is the game running?): {ex.Message.Split('\n')[0]}";
        }
    }

    private sealed record HudMsg(long Id, string Msg, long Time);

    /// <summary>The messages after the given ids: the "events" and "damage" lists of /hudmsg.</summary>
    private async Task<(List<HudMsg> evt, List<HudMsg> dmg)> ReadAsync(long lastEvt, long lastDmg, CancellationToken ct)
    {
        string url = $"{Settings.WarThunderUrl.TrimEnd('/')}/hudmsg?lastEvt={lastEvt}&lastDmg={lastDmg}";
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(url, ct));
        return (List("events"), List("damage"));

        List<HudMsg> List(string name) =>
            doc.RootElement.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(e => new HudMsg(
                    e.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
                    e.TryGetProperty("msg", out var msg) ? msg.GetString() ?? "" : "",
                    e.TryGetProperty("time", out var t) ? t.GetInt64() : 0)).ToList()
                : new List<HudMsg>();
    }
}
