/*
 * Stores a creator's LIVE sessions and the viewer activity seen in them. Sessions are added,
 * completed with an end time, or listed when interrupted. Coverage gaps are opened with a start
 * time and closed with an end time, per session and platform. Activity is saved and then queried
 * per viewer: whether the viewer was active, whether an event type was seen, and whether and when
 * a card was shown. Most calls take the creator id.
 */
namespace Beacon.Core;

/// <summary>LIVE sessions and the activity seen in them.</summary>
public interface ILiveSessionStore
{
    Task<IReadOnlyList<StreamSession>> GetInterruptedSessionsAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task OpenSessionCoverageGapAsync(Guid creatorId, Guid sessionId, Platform platform, DateTimeOffset startedAt, CancellationToken cancellationToken = default);
    Task CloseSessionCoverageGapAsync(Guid creatorId, Guid sessionId, Platform platform, DateTimeOffset endedAt, CancellationToken cancellationToken = default);
    Task MarkActivityCardDisplayedAsync(Guid creatorId, Guid activityId, CancellationToken cancellationToken = default);
    Task AddStreamSessionAsync(StreamSession session, CancellationToken cancellationToken = default);
    Task CompleteStreamSessionAsync(Guid creatorId, Guid sessionId, DateTimeOffset endedAt, CancellationToken cancellationToken = default);
    Task SaveActivityAsync(ViewerSessionActivity activity, CancellationToken cancellationToken = default);
    Task<bool> WasViewerActiveAsync(Guid creatorId, Guid sessionId, Guid viewerId, CancellationToken cancellationToken = default);
    Task<bool> WasViewerEventObservedAsync(Guid creatorId, Guid sessionId, Guid viewerId, ChatEventType eventType, CancellationToken cancellationToken = default);
    Task<bool> WasCardDisplayedAsync(Guid creatorId, Guid sessionId, Guid viewerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no session id, so the answer is not limited to one session.
    /// </summary>
    Task<DateTimeOffset?> GetLastCardDisplayedAtAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
}
