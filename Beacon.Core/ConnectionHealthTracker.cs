namespace Beacon.Core;

/// <summary>How the live connection is doing, as the Live Room and the HUD show it.</summary>
public enum ConnectionHealthState
{
    Offline,
    Connecting,
    Waiting_For_Activity,
    Actively_Receiving,
    Reconnecting,
    /// <summary>The source failed and the next attempt waits for its back-off.</summary>
    Offline_Deferred
}

public sealed record ConnectionHealth(
    ConnectionHealthState State,
    string Label,
    string SocketStatus,
    DateTimeOffset? LastEventAt,
    int ReconnectCount,
    int EventTotal,
    Guid? SessionId);

/// <summary>
/// Reads each connector status into a health state. It counts the reconnects it has seen (each
/// move into Reconnecting) and the events it has seen (each advance of LastEventAt).
/// </summary>
public sealed class ConnectionHealthTracker
{
    /// <summary>Events within this window count as actively receiving.</summary>
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(2);

    private ConnectorState? _previous;
    private DateTimeOffset? _lastEventAt;
    private int _reconnects;
    private int _events;

    public ConnectionHealth Evaluate(ConnectorStatus status, DateTimeOffset now, Guid? sessionId)
    {
        if (status.State == ConnectorState.Reconnecting && _previous != ConnectorState.Reconnecting) _reconnects++;
        if (status.LastEventAt is { } at && (_lastEventAt is null || at > _lastEventAt)) { _events++; _lastEventAt = at; }
        _previous = status.State;
        var state = status.State switch
        {
            ConnectorState.Connected when _lastEventAt is { } last && now - last <= ActiveWindow => ConnectionHealthState.Actively_Receiving,
            ConnectorState.Connected => ConnectionHealthState.Waiting_For_Activity,
            ConnectorState.Connecting => ConnectionHealthState.Connecting,
            ConnectorState.Reconnecting or ConnectorState.Degraded or ConnectorState.Stale => ConnectionHealthState.Reconnecting,
            ConnectorState.Error or ConnectorState.Failed when status.BackoffUntil > now => ConnectionHealthState.Offline_Deferred,
            _ => ConnectionHealthState.Offline
        };
        var label = state switch
        {
            ConnectionHealthState.Actively_Receiving => "Receiving LIVE events",
            ConnectionHealthState.Waiting_For_Activity => "Connected · waiting for LIVE activity",
            ConnectionHealthState.Connecting => "Connecting",
            ConnectionHealthState.Reconnecting => "Reconnecting",
            ConnectionHealthState.Offline_Deferred => "Offline · retrying shortly",
            _ => "Disconnected"
        };
        return new ConnectionHealth(state, label, status.State.ToString(), _lastEventAt, _reconnects, _events, sessionId);
    }
}
