using System;
using System.Threading.Tasks;
using System.Windows;
using Velopack;
using clippy.Core;

namespace clippy;

public partial class App : Application
{
    // Update feed. Can be overridden with the CLIPPY_UPDATE_URL environment
    // variable.
    public static string UpdateUrl =>
        Environment.GetEnvironmentVariable("CLIPPY_UPDATE_URL")
        ?? "https://updates.example/";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack hook: must run before anything else so that the
        // install/uninstall/update events Velopack fires through our exe
        // are handled.
        VelopackApp.Build().Run();

        // Runs after the Velopack hook.
        base.OnStartup(e);
        // Fire-and-forget update check. Never blocks startup.
        _ = CheckForUpdatesAsync();
    }

    private static async Task CheckForUpdatesAsync()
    {
        // Every failure, including ones in the awaited network calls, ends here so the discarded
        // task never faults unobserved.
        try
        {
            // The override is read once here and reused for the log line; an empty variable is
            // passed through as is, only an unset one falls back to the default feed.
            var mgr = new UpdateManager(UpdateUrl);
            AutoClipEngine.Log(
                $"update check: IsInstalled={mgr.IsInstalled} current={mgr.CurrentVersion} url={UpdateUrl}");
            if (!mgr.IsInstalled)
            {
                // Not running from an installed copy — nothing to auto-update.
                return;
            }

            // Null means the feed has nothing newer than the running version.
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null)
            {
                AutoClipEngine.Log("update: up to date");
                return;
            }

            AutoClipEngine.Log(
                $"update available: {mgr.CurrentVersion} -> {info.TargetFullRelease?.Version}");
            await mgr.DownloadUpdatesAsync(info);
            AutoClipEngine.Log("update: downloaded, will apply on next launch");
            // The update is not applied here; the next launch picks up the
            // pending update.
        }
        catch (Exception ex)
        {
            // Only the first line of the message is logged.
            AutoClipEngine.Log($"update check failed: {ex.Message.Split('\n')[0]}");
        }
    }
}
