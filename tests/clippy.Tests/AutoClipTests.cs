/*
 * Tests the auto-clip integrations against local fakes: a loopback HTTP server imitating a HUD
 * API, a log file that grows while it is watched, and a lockfile that points a presence poller at
 * another fake server. Each test subscribes through Collect, starts the integration and waits on
 * its Status or on collected keywords. It then stops the integration and checks exactly which
 * keywords fired. The last tests check the ProbeAsync messages for unreachable sources and
 * GameDetector's process-name mapping.
 */
using System.Text;
using System.Text.Json;
using clippy.Core;

namespace clippy.Tests;

public class AutoClipTests
{
    /// <summary>
    /// Subscribes before Start, so no event is missed. Adds are locked because the handler may run
    /// on a thread other than the test's.
    /// </summary>
    private static List<string> Collect(IGameIntegration integ)
    {
        var keywords = new List<string>();
        integ.Triggered += (_, e) => { lock (keywords) keywords.Add(e.Keyword); };
        return keywords;
    }

    [Fact]
    public async Task WarThunderTriggersOnNewMatchingHudMessagesOnly()
    {
        // Id 1 exists before Start and matches the regex. A keyword from it would mean old
        // messages are replayed, and the assertion expects none.
        var damage = new List<(long id, string msg)> { (1, "Foe (Tiger) shot down Me (Sherman)") };
        using var api = new TestUtil.Server(req =>
        {
            // The fake returns only damage entries whose id is greater than the lastDmg query
            // value; a missing parameter counts as 0.
            long last = long.Parse(req.QueryString["lastDmg"] ?? "0");
            lock (damage)
                return (200, JsonSerializer.Serialize(new
                {
                    events = Array.Empty<object>(),
                    damage = damage.Where(d => d.id > last).Select(d => new { id = d.id, msg = d.msg, sender = "", enemy = false, mode = "", time = d.id })
                }));
        });
        var s = TestUtil.Settings(TestUtil.TempDir());
        // A cooldown of 0 keeps the cooldown out of the result, so only the regex decides what
        // fires.
        s.WarThunderUrl = api.Url; s.WarThunderPollMs = 100; s.WarThunderTriggerRegex = "shot down|destroyed"; s.AutoClipCooldownSec = 0;
        using var wt = new WarThunderIntegration(s);
        var keywords = Collect(wt);

        wt.Start();
        Assert.True(await TestUtil.WaitUntil(() => wt.Status == "connected"));
        // Id 2 does not match the regex and id 3 matches on "destroyed", so exactly one keyword is
        // expected.
        lock (damage) { damage.Add((2, "Me (Sherman) set afire Foe (Tiger)")); damage.Add((3, "Me (Sherman) destroyed Foe (Tiger)")); }

        Assert.True(await TestUtil.WaitUntil(() => keywords.Count > 0));
        // Leaves time for further polls, so a duplicate or late event would show up.
        await Task.Delay(400);
        wt.Stop();
        // The keyword is the matched text, not the whole pattern.
        Assert.Equal(new[] { "destroyed" }, keywords);
        Assert.False(wt.Running);
    }

    [Fact]
    public async Task DayZTriggersOnAppendedMatchingLinesAndHonoursTheCooldown()
    {
        string dir = TestUtil.TempDir();
        string log = Path.Combine(dir, "script_2026-12-14.log");
        // This line exists before Start and matches "killed by". The expectation has no keyword
        // from it, so only appended lines may count.
        File.WriteAllText(log, "10:00:01 Player was killed by Zombie\n");
        var s = TestUtil.Settings(dir);
        s.DayzLogDir = dir; s.DayzPatterns = "killed by\nhit by Player"; s.AutoClipCooldownSec = 60;
        using var dayz = new DayZLogIntegration(s);
        var keywords = Collect(dayz);

        dayz.Start();
        // Gives the integration time to start before the append.
        await Task.Delay(300);
        // Three lines: no match, then "hit by Player", then "killed by" one second later. With a
        // 60-second cooldown, only the first match may fire.
        File.AppendAllText(log, "10:05:00 Player opened a door\n10:05:02 Player was hit by Player (Bob)\n10:05:03 Player was killed by Bob\n");

        Assert.True(await TestUtil.WaitUntil(() => keywords.Count > 0));
        // Waits long enough that a second trigger would have appeared.
        await Task.Delay(1500);
        dayz.Dispose();
        // The second matching line came within the cooldown.
        Assert.Equal(new[] { "hit by Player" }, keywords);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ValorantEnteringAMatchTriggersOnlyWhileThatBoxIsOn(bool clipOnStart)
    {
        // The server lambda captures this local, so changing it later changes what the fake
        // reports on the next poll.
        string state = "MENUS";
        // Encodes a JSON object carrying matchPresenceData.sessionLoopState as base64, for the
        // presence's private field.
        string Presence(string loop) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { matchPresenceData = new { sessionLoopState = loop } })));
        using var riot = new TestUtil.Server(req =>
        {
            // Every request must carry basic auth with the lockfile's credentials; anything else
            // gets 401.
            if (req.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("riot:s3cret"))) return (401, "");
            // The session names the local player's puuid, so the integration must follow the "me"
            // presence and ignore the friend who is already INGAME.
            if (req.Url!.AbsolutePath == "/chat/v1/session") return (200, "{\"puuid\":\"me\"}");
            return (200, JsonSerializer.Serialize(new
            {
                presences = new[]
                {
                    new { puuid = "friend", product = "valorant", @private = Presence("INGAME") },
                    new { puuid = "me", product = "valorant", @private = Presence(state) }
                }
            }));
        });
        string dir = TestUtil.TempDir();
        // Colon-separated fields: the third is the fake server's port and the fourth is the
        // password that the auth check above expects.
        File.WriteAllText(Path.Combine(dir, "lockfile"), $"Riot Client:4242:{riot.Port}:s3cret:http");
        var s = TestUtil.Settings(dir);
        s.ValorantLockfileDir = dir; s.ValorantPollMs = 200; s.AutoClipCooldownSec = 0;
        // Match end is off, so only the start transition can fire.
        s.ValorantClipOnMatchStart = clipOnStart; s.ValorantClipOnMatchEnd = false;
        using var val = new ValorantIntegration(s);
        var keywords = Collect(val);

        val.Start();
        Assert.True(await TestUtil.WaitUntil(() => val.Status == "Valorant: MENUS"), val.Status);
        // MENUS to INGAME is the match-start transition.
        state = "INGAME";
        Assert.True(await TestUtil.WaitUntil(() => val.Status == "Valorant: INGAME"), val.Status);
        await Task.Delay(300);
        val.Stop();

        // With the start box off, entering a match must raise nothing.
        Assert.Equal(clipOnStart ? new[] { "match start" } : Array.Empty<string>(), keywords);
    }

    [Fact]
    public async Task ProbesExplainWhatTheyCannotReach()
    {
        string dir = TestUtil.TempDir();
        var s = TestUtil.Settings(dir);
        // The server is disposed as soon as its URL is taken, leaving a port with nothing
        // listening.
        using (var closed = new TestUtil.Server(_ => (200, ""))) s.WarThunderUrl = closed.Url;
        s.DayzLogDir = dir;
        s.ValorantLockfileDir = dir;

        Assert.StartsWith("War Thunder API not reachable at " + s.WarThunderUrl, await new WarThunderIntegration(s).ProbeAsync());
        // The temp folder is empty, so it holds neither a log file nor a lockfile.
        Assert.Equal("No log file (.log, .RPT, .ADM) in " + dir, await new DayZLogIntegration(s).ProbeAsync());
        Assert.StartsWith("No Riot Client lockfile in " + dir, await new ValorantIntegration(s).ProbeAsync());
    }

    [Fact]
    public void ForegroundGamesMapToTheirIntegration()
    {
        // ForProcess returns the mode, a display name and the process name. Unknown processes map
        // to ocr with an empty name.
        Assert.Equal(("warthunder", "War Thunder", "aces"), GameDetector.ForProcess("aces"));
        Assert.Equal(("dayz", "DayZ", "DayZ_x64"), GameDetector.ForProcess("DayZ_x64"));
        Assert.Equal(("valorant", "Valorant", "VALORANT-Win64-Shipping"), GameDetector.ForProcess("VALORANT-Win64-Shipping"));
        Assert.Equal(("ocr", "OCR", ""), GameDetector.ForProcess("chrome"));
        // Here there is no Windows foreground window to read: the fallback is OCR with no game.
        Assert.Equal(("ocr", "OCR", ""), GameDetector.Detect());
    }
}
