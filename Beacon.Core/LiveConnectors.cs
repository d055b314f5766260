namespace Beacon.Core;

/// <summary>One connection's stream of events.</summary>
public interface IChatSession
{
    Guid SessionId { get; }
    event Action<ChatEvent>? EventReceived;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

/// <summary>A live source the app can connect to for a creator.</summary>
public interface ILiveConnector
{
    string Name { get; }
    bool IsAvailable { get; }
    ConnectorStatus Status { get; }
    event Action<ConnectorStatus>? StatusChanged;
    event Action<ChatEvent>? EventReceived;
    Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}

/// <summary>A live source that delivers chat.</summary>
public interface IChatConnector : ILiveConnector
{
}

/// <summary>The connector the app holds for its LIVE connection, whichever provider is underneath.</summary>
public interface ITikFinityConnector : ILiveConnector, IAsyncDisposable
{
}

public static class LiveSessionEnd
{
    /// <summary>True for the event names a source sends when the LIVE ends, such as "streamEnd" or "live_end".</summary>
    public static bool IsStreamEndEvent(string? eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return false;
        var letters = new string(eventName.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        return letters is "streamend" or "liveend" or "streamended" or "liveended";
    }
}
