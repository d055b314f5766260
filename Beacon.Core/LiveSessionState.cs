namespace Beacon.Core;

/// <summary>
/// The Live Room's own record of the LIVE it follows: whether it is on air, under which session id,
/// since when, and whether the session row has been stored.
/// </summary>
public sealed class LiveSessionState
{
    private readonly HashSet<Guid> _ended = [];

    public Guid SessionId { get; private set; }
    public DateTimeOffset? StartedAt { get; private set; }
    public bool IsOnAir { get; private set; }
    public bool IsPersisted { get; private set; }

    /// <summary>
    /// Starts a session and returns true; while one is on air it is resumed and false returned. The
    /// chat connection keeps its session id after a LIVE ends, so an id already ended is not used
    /// again: the next LIVE on the same connection gets a fresh one.
    /// </summary>
    public bool BeginOrResume(Guid sessionId, DateTimeOffset startedAt)
    {
        if (IsOnAir) return false;
        SessionId = sessionId == Guid.Empty || _ended.Contains(sessionId) ? Guid.NewGuid() : sessionId;
        StartedAt = startedAt;
        IsOnAir = true;
        IsPersisted = false;
        return true;
    }

    public void MarkPersisted() => IsPersisted = IsOnAir;

    public void End()
    {
        if (IsOnAir) _ended.Add(SessionId);
        IsOnAir = false;
        IsPersisted = false;
        StartedAt = null;
    }

    public void Reset()
    {
        End();
        SessionId = Guid.Empty;
    }
}
