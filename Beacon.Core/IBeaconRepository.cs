/*
 * Declares the app's local data store as one async interface that also extends ILiveSessionStore.
 * Methods that address stored records by id take a creatorId with that id, while add and update
 * methods take the entity itself. Every method accepts an optional CancellationToken. Reads return
 * read-only lists, sets or dictionaries, and lookups that can miss have nullable results.
 */
namespace Beacon.Core;

/// <summary>The app's local store of creators, viewers, memories and settings.</summary>
public interface IBeaconRepository : ILiveSessionStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A synchronous property beside the async methods, exposing plain strings.
    /// </summary>
    IReadOnlyList<string> OwnershipIgnoredReasons { get; }
    /// <summary>
    /// Settings are string key/value pairs; callers parse any other type themselves.
    /// </summary>
    Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default);
    Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CreatorAccount>> GetCommunitiesAsync(CancellationToken cancellationToken = default);
    Task<CreatorAccount> GetOrCreateCreatorAsync(CancellationToken cancellationToken = default);
    Task<CreatorAccount> GetCommunityAsync(Guid? preferredCommunityId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by platform and stableAccountId; the display name may be null.
    /// </summary>
    Task<CreatorAccount> GetOrCreateCreatorForIdentityAsync(Platform platform, string stableAccountId, string? displayName, CancellationToken cancellationToken = default);

    /// <summary>
    /// search defaults to null.
    /// </summary>
    Task<IReadOnlyList<ViewerProfile>> GetViewersAsync(Guid creatorId, string? search = null, CancellationToken cancellationToken = default);
    Task<ViewerProfile?> GetViewerAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike UpdateViewerAsync, this returns a ViewerProfile.
    /// </summary>
    Task<ViewerProfile> CreateViewerAsync(ViewerProfile viewer, CancellationToken cancellationToken = default);
    Task UpdateViewerAsync(ViewerProfile viewer, CancellationToken cancellationToken = default);
    Task DeleteViewerAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// stableId and username are both nullable, so a lookup can pass either one or both.
    /// </summary>
    Task<ViewerIdentityMatch?> FindIdentityAsync(Guid creatorId, Platform platform, string? stableId, string? username, CancellationToken cancellationToken = default);
    /// <summary>
    /// The seen time comes from the caller as seenAt rather than from a clock.
    /// </summary>
    Task TouchIdentityAsync(Guid creatorId, Guid identityId, string? stableId, string? username, string? displayName, string? avatarUrl, DateTimeOffset seenAt, CancellationToken cancellationToken = default);
    Task UpdateViewerIdentityAsync(ViewerProfile viewer, CancellationToken cancellationToken = default);

    /// <summary>
    /// limit defaults to 25; excludePersonId must always be given.
    /// </summary>
    Task<IReadOnlyList<LinkCandidate>> SearchLinkCandidatesAsync(Guid creatorId, string search, Guid excludePersonId, int limit = 25, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ViewerPlatformIdentity>> GetIdentitiesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Target comes before source; both are Guids, so swapping them still compiles.
    /// </summary>
    Task<LinkPeopleResult> LinkPeopleAsync(Guid creatorId, Guid targetPersonId, Guid sourcePersonId, CancellationToken cancellationToken = default);
    Task<UnlinkIdentityResult> UnlinkIdentityAsync(Guid creatorId, Guid identityId, CancellationToken cancellationToken = default);

    Task<MemorySuggestion?> GetSuggestionAsync(Guid creatorId, Guid suggestionId, CancellationToken cancellationToken = default);
    Task AddSuggestionAsync(MemorySuggestion suggestion, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MemorySuggestion>> GetPendingSuggestionsAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task<int> CountPendingSuggestionsAsync(Guid creatorId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pending counts come as one total or as a dictionary keyed by viewer id.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, int>> CountPendingSuggestionsByViewerAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task UpdateSuggestionAsync(MemorySuggestion suggestion, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ViewerMemory>> GetMemoriesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    Task AddMemoryAsync(ViewerMemory memory, CancellationToken cancellationToken = default);
    Task UpdateMemoryAsync(ViewerMemory memory, CancellationToken cancellationToken = default);
    /// <summary>
    /// startsOn is nullable; endsOn defaults to null and recurrence to None.
    /// </summary>
    Task SetMemoryOccurrenceAsync(Guid creatorId, Guid memoryId, DateOnly? startsOn, DateOnly? endsOn = null, OccurrenceRecurrence recurrence = OccurrenceRecurrence.None, CancellationToken cancellationToken = default);
    /// <summary>
    /// until is nullable.
    /// </summary>
    Task DismissMemoryEmphasisAsync(Guid creatorId, Guid memoryId, DateTimeOffset? until, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the decision, now and optional zone that FollowUpLifecycle.EmphasisUntil needs, with
    /// the memory given by memoryId instead of an occurrence.
    /// </summary>
    Task ResolveFollowUpAsync(Guid creatorId, Guid memoryId, FollowUpDecision decision, DateTimeOffset now, TimeZoneInfo? zone = null, CancellationToken cancellationToken = default);
    Task DeleteMemoryAsync(Guid creatorId, Guid memoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The range runs from one DateOnly to another; creatorSelf is optional.
    /// </summary>
    Task<IReadOnlyList<CalendarEntry>> GetCalendarEntriesAsync(Guid creatorId, DateOnly from, DateOnly to, CreatorIdentity? creatorSelf = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// alsoInclude is an optional memory or viewer id to add to the result.
    /// </summary>
    Task<IReadOnlyList<UnplacedMemory>> GetMemoriesNeedingADateAsync(Guid creatorId, CreatorIdentity? creatorSelf = null, Guid? alsoInclude = null, CancellationToken cancellationToken = default);

    Task AddReminderAsync(ViewerReminder reminder, CancellationToken cancellationToken = default);
    Task UpdateReminderAsync(ViewerReminder reminder, CancellationToken cancellationToken = default);
    Task DeleteReminderAsync(Guid creatorId, Guid reminderId, CancellationToken cancellationToken = default);
    Task<int> CountActiveRemindersAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ViewerNote>> GetNotesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    Task AddNoteAsync(ViewerNote note, CancellationToken cancellationToken = default);
    Task UpdateNoteAsync(ViewerNote note, CancellationToken cancellationToken = default);
    Task DeleteNoteAsync(Guid creatorId, Guid noteId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ViewerTag>> GetTagsAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The overload without viewerId returns the creator's tags across all viewers.
    /// </summary>
    Task<IReadOnlyList<ViewerTag>> GetTagsAsync(Guid creatorId, CancellationToken cancellationToken = default);
    Task AddTagAsync(ViewerTag tag, CancellationToken cancellationToken = default);
    Task UpdateTagAsync(ViewerTag tag, CancellationToken cancellationToken = default);
    Task DeleteTagAsync(Guid creatorId, Guid tagId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns viewer ids as a set, so each appears at most once.
    /// </summary>
    Task<IReadOnlySet<Guid>> GetViewerIdsWithCreatorContextAsync(Guid creatorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// limit defaults to 12.
    /// </summary>
    Task<IReadOnlyList<LiveRecap>> GetCompletedLiveRecapsAsync(Guid creatorId, int limit = 12, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both exports return their result as a single string.
    /// </summary>
    Task<string> ExportViewerAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default);
    Task<string> ExportAllViewerDataAsync(Guid creatorId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the creatorId, so it covers that creator's whole viewer data.
    /// </summary>
    Task DeleteAllViewerDataAsync(Guid creatorId, CancellationToken cancellationToken = default);
}
