/*
 * Reads a creator's completed LIVEs as recaps, either all together or one session by id, and sets
 * or clears a label on one session.
 */
namespace Beacon.Core;

/// <summary>The community's completed LIVEs, read as recaps.</summary>
public interface ICommunityHistorySource
{
    Task<CommunityHistory> LoadAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task<LiveRecap?> LoadSessionAsync(Guid creatorId, Guid sessionId, CancellationToken cancellationToken = default);
    Task SetLiveTypeAsync(Guid creatorId, Guid sessionId, string? label, CancellationToken cancellationToken = default);
}
