/*
 * Lists the states a live connector can report. The status record carries the state, a message and
 * optional last-event time, attempt count, back-off deadline, platform and detail.
 */
namespace Beacon.Core;

public enum ConnectorState
{
    Disconnected,
    Stopped,
    Off,
    Offline,
    NotConfigured,
    Connecting,
    Reconnecting,
    Connected,
    Stale,
    Degraded,
    NeedsAttention,
    Error,
    Failed
}

/// <summary>What a live connector reports about its connection.</summary>
public sealed record ConnectorStatus(
    ConnectorState State,
    string Message,
    DateTimeOffset? LastEventAt = null,
    int AttemptCount = 0,
    DateTimeOffset? BackoffUntil = null,
    Platform? Platform = null,
    string? Detail = null)
{
    /// <summary>
    /// The LIVE start and end times are set only at initialisation and stay null when unknown.
    /// </summary>
    public DateTimeOffset? LiveStartedAt { get; init; }
    public DateTimeOffset? LiveEndedAt { get; init; }
}
