namespace Beacon.Core;

/// <summary>LIVE sessions and the activity seen in them.</summary>
public interface ILiveSessionStore
{
    Task<IReadOnlyList<StreamSession>> GetInterruptedSessionsAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task OpenSessionCoverageGapAsync(Guid creatorId, Guid sessionId, Platform platform, DateTimeOffset startedAt, CancellationToken cancellationToken = default);
    Task CloseSessionCoverageGapAsync(Guid creatorId, Guid sessionId, Platform platform, DateTimeOffset endedAt, CancellationToken cancellationToken = default);
    Task MarkActivityCardDisplayedAsync(Guid creatorId, Guid activityId, CancellationToken cancellationToken = default);
}
