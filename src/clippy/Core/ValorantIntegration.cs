using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace clippy.Core;

/// <summary>
/// Valorant auto-clip: reads the Riot Client lockfile in ValorantLockfileDir (name:pid:port:password:protocol)
/// and polls the client's local API every ValorantPollMs for the player's game state (MENUS, PREGAME,
/// INGAME). Entering a match triggers "match start", leaving one "match end", as the two check boxes
/// say; a state change ("MENUS -> PREGAME") that ValorantTriggerRegex matches triggers with that text.
/// </summary>
public sealed class ValorantIntegration : GameIntegrationBase
{
    // The local API runs on 127.0.0.1 behind the Riot Client's own self-signed certificate.
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true
    }) { Timeout = TimeSpan.FromSeconds(3) };

    private string? _state;

    public ValorantIntegration(AppSettings settings) : base(settings) { }

    protected override int PollMs => Settings.ValorantPollMs;

    protected override void OnStart() => _state = null;

    protected override async Task PollAsync(CancellationToken ct)
    {
        string state = await ReadStateAsync(ct);
        SetStatus("Valorant: " + state);
        string? old = _state;
        _state = state;
        // The first state read is where the player already was at Start.
        if (old is null || old == state || ct.IsCancellationRequested) return;
        string change = old + " -> " + state;
        AutoClipEngine.Log("valorant: " + change);
        if (state == "INGAME" && Settings.ValorantClipOnMatchStart) Fire("match start");
        else if (old == "INGAME" && Settings.ValorantClipOnMatchEnd) Fire("match end");
        else if (!string.IsNullOrWhiteSpace(Settings.ValorantTriggerRegex)
                 && Regex.IsMatch(change, Settings.ValorantTriggerRegex, RegexOptions.IgnoreCase)) Fire(change);
    }

    public override async Task<string> ProbeAsync()
    {
        try { return "Riot Client found; Valorant state: " + await ReadStateAsync(CancellationToken.None); }
        catch (Exception ex) { return ex.Message.Split('\n')[0]; }
    }

    /// <summary>
    /// The player's sessionLoopState from their own Valorant presence, or "NONE" while Valorant
    /// isn't running.
    /// </summary>
    private async Task<string> ReadStateAsync(CancellationToken ct)
    {
        string lockfile = Path.Combine(Settings.ValorantLockfileDir, "lockfile");
        if (!File.Exists(lockfile))
            throw new InvalidOperationException($"No Riot Client lockfile in {Settings.ValorantLockfileDir} (is the Riot Client running?)");
        string text;
        using (var fs = new FileStream(lockfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(fs))
            text = await reader.ReadToEndAsync(ct);
        var parts = text.Trim().Split(':');
        if (parts.Length < 5) throw new InvalidOperationException("Unreadable Riot Client lockfile: " + lockfile);
        string baseUrl = $"{parts[4]}://127.0.0.1:{parts[2]}";
        var auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("riot:" + parts[3])));

        try
        {
            using var session = await GetJsonAsync(baseUrl + "/chat/v1/session", auth, ct);
            string? puuid = session.RootElement.TryGetProperty("puuid", out var p) ? p.GetString() : null;
            using var presences = await GetJsonAsync(baseUrl + "/chat/v4/presences", auth, ct);
            foreach (var pr in presences.RootElement.GetProperty("presences").EnumerateArray())
            {
                if (pr.GetProperty("puuid").GetString() != puuid || pr.GetProperty("product").GetString() != "valorant") continue;
                using var priv = JsonDocument.Parse(Convert.FromBase64String(pr.GetProperty("private").GetString() ?? ""));
                var root = priv.RootElement;
                if (root.TryGetProperty("matchPresenceData", out var mpd)) root = mpd;
                return root.TryGetProperty("sessionLoopState", out var st) ? st.GetString() ?? "NONE" : "NONE";
            }
            return "NONE";
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"Riot Client API not reachable at {baseUrl}: {ex.Message}", ex);
        }
    }

    private static async Task<JsonDocument> GetJsonAsync(string url, AuthenticationHeaderValue auth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = auth;
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
