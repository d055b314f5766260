namespace Beacon.Core;

/// <summary>A session is Unclean until it is completed, so a crash leaves it recoverable.</summary>
public enum SessionEndState
{
    Unclean,
    Normal
}

public sealed class StreamSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    public DateTimeOffset? RecoveredAt { get; set; }
    public SessionEndState EndState { get; set; }
    public bool IsSimulated { get; set; }
    public string? LiveType { get; set; }
    public List<ViewerSessionActivity> Activities { get; set; } = [];
    public List<SessionCoverageGap> CoverageGaps { get; set; } = [];
}

public sealed class ViewerSessionActivity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid StreamSessionId { get; set; }
    public StreamSession? Session { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public ChatEventType EventType { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    public bool CardDisplayed { get; set; }
}

/// <summary>A span of a LIVE during which a platform's events were not received.</summary>
public sealed class SessionCoverageGap
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid StreamSessionId { get; set; }
    public StreamSession? Session { get; set; }
    public Platform Platform { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
}
