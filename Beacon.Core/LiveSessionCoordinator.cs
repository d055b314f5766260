namespace Beacon.Core;

/// <summary>
/// Stores the LIVE session the Live Room opens and ends, and tells the event processor which
/// session is open; with none open, live events are not stored.
/// </summary>
public sealed class LiveSessionCoordinator(ILiveSessionStore store)
{
    private readonly object _gate = new();
    private (Guid CreatorId, Guid SessionId)? _open;

    /// <summary>The creator's open session, or null.</summary>
    public Guid? OpenSessionFor(Guid creatorId)
    {
        lock (_gate) return _open is { } open && open.CreatorId == creatorId ? open.SessionId : null;
    }

    /// <summary>Stores the session row (a repeated call for the same id stores nothing new) and opens it for events.</summary>
    public async Task EnsureAsync(Guid creatorId, Guid sessionId, bool isSimulated, DateTimeOffset? startedAt, CancellationToken cancellationToken = default)
    {
        await store.AddStreamSessionAsync(new StreamSession
        {
            Id = sessionId,
            CreatorAccountId = creatorId,
            StartedAt = startedAt ?? DateTimeOffset.UtcNow,
            IsSimulated = isSimulated
        }, cancellationToken);
        lock (_gate) _open = (creatorId, sessionId);
    }

    /// <summary>Closes the session to events first, then stores its end, which makes it a completed LIVE.</summary>
    public async Task CompleteAsync(Guid creatorId, Guid sessionId, DateTimeOffset endedAt, CancellationToken cancellationToken = default)
    {
        lock (_gate)
            if (_open == (creatorId, sessionId)) _open = null;
        await store.CompleteStreamSessionAsync(creatorId, sessionId, endedAt, cancellationToken);
    }
}
