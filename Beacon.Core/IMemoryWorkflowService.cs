namespace Beacon.Core;

/// <summary>The creator's decisions on memory suggestions, wherever a suggestion is shown.</summary>
public interface IMemoryWorkflowService
{
    /// <summary>Saves the suggestion as a memory (with the edited wording when one is given); null when it no longer awaits review.</summary>
    Task<ViewerMemory?> AcceptAsync(Guid creatorId, Guid suggestionId, string? editedSummary = null, CancellationToken cancellationToken = default);

    Task DenyAsync(Guid creatorId, Guid suggestionId, CancellationToken cancellationToken = default);

    /// <summary>Puts the suggestion away until the given time, when it waits for review again.</summary>
    Task SnoozeAsync(Guid creatorId, Guid suggestionId, DateTimeOffset until, CancellationToken cancellationToken = default);

    /// <summary>No new suggestions of this subject are kept for the viewer.</summary>
    Task SuppressCategoryAsync(Guid creatorId, Guid viewerId, MemoryCategory category, CancellationToken cancellationToken = default);
}
