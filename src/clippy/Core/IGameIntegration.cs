using System.Threading.Tasks;

namespace clippy.Core;

/// <summary>
/// Game auto-clip adapter: raises trigger events and reports its status.
/// </summary>
public interface IGameIntegration : IDisposable
{
    /// <summary>
    /// Raised when the game asks for a clip to be saved.
    /// </summary>
    event EventHandler<AutoClipTriggerEventArgs>? Triggered;
    event EventHandler<string>? StatusChanged;
    bool Running { get; }
    string Status { get; }
    void Start();
    void Stop();
    /// <summary>
    /// Returns a readable status string for diagnostics.
    /// </summary>
    Task<string> ProbeAsync();
}
