namespace clippy.Core;

/// <summary>
/// A step of a share, as SharingService emits it: State is sharing, connected, progress, sent,
/// ended, error or stopped.
/// </summary>
public sealed class ShareStatus
{
    public string State { get; init; } = "";
    public string? Msg { get; init; }
    public string? Link { get; init; }
    public long Sent { get; init; }
    public long Total { get; init; }
}
