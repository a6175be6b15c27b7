namespace clippy.Core;

/// <summary>
/// What an auto-clip integration found: the keyword, message or state change that triggered it.
/// </summary>
public sealed class AutoClipTriggerEventArgs : EventArgs
{
    public AutoClipTriggerEventArgs(string keyword) { Keyword = keyword; }
    public string Keyword { get; }
}

/// <summary>
/// What the auto-clip integrations share: a poll loop on a background task, the status text and
/// AutoClipCooldownSec between two triggers.
/// </summary>
public abstract class GameIntegrationBase : IGameIntegration
{
    protected readonly AppSettings Settings;
    private CancellationTokenSource? _cts;
    private DateTime _lastTrigger = DateTime.MinValue;

    protected GameIntegrationBase(AppSettings settings) { Settings = settings; }

    public event EventHandler<AutoClipTriggerEventArgs>? Triggered;
    public event EventHandler<string>? StatusChanged;
    public bool Running => _cts != null;
    public string Status { get; private set; } = "stopped";

    protected abstract int PollMs { get; }

    /// <summary>Called by Start before the first poll, to forget what an earlier run saw.</summary>
    protected abstract void OnStart();

    /// <summary>One look at the game; calls Fire for what is new since the last look.</summary>
    protected abstract Task PollAsync(CancellationToken ct);

    public abstract Task<string> ProbeAsync();

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        OnStart();
        SetStatus("starting");
        _ = Task.Run(() => RunAsync(ct));
    }

    public void Stop()
    {
        if (_cts == null) return;
        _cts.Cancel();
        _cts = null;
        SetStatus("stopped");
    }

    public void Dispose() => Stop();

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A game that isn't running, or a poll that fails, only shows in the status; the loop
            // keeps looking until it is stopped.
            try { await PollAsync(ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { SetStatus("waiting: " + ex.Message.Split('\n')[0]); }
            catch { break; }
            try { await Task.Delay(Math.Max(100, PollMs), ct); } catch { break; }
        }
    }

    protected void SetStatus(string status)
    {
        if (status == Status) return;
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>Raises Triggered unless the last trigger is less than AutoClipCooldownSec ago.</summary>
    protected void Fire(string keyword)
    {
        var now = DateTime.UtcNow;
        if ((now - _lastTrigger).TotalSeconds < Settings.AutoClipCooldownSec)
        {
            AutoClipEngine.Log($"auto-clip: \"{keyword}\" ignored, cooling down");
            return;
        }
        _lastTrigger = now;
        AutoClipEngine.Log($"auto-clip: triggered by \"{keyword}\"");
        Triggered?.Invoke(this, new AutoClipTriggerEventArgs(keyword));
    }
}
