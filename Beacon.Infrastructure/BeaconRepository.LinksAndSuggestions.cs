/*
 * Finds and merges a creator's viewer profiles, splits one platform identity back off into its own
 * profile, and moves memory suggestions through review into memories. Each public method opens its
 * own lease through OpenAsync and filters its lookups by creator account id. Linking, unlinking
 * and accepting a suggestion write in several steps inside one database transaction and clear the
 * change tracker after commit. LinkPeopleAsync relies on ReparentAsync, which works on any set
 * with CreatorAccountId and ViewerProfileId columns. Suggestions are stored by AddSuggestionAsync,
 * listed by GetPendingSuggestionsAsync and resolved by AcceptSuggestionAsync or
 * DenySuggestionAsync, all gated by MemoryReviewQueue.IsAwaitingReview.
 */
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    /// <summary>
    /// Returns the creator's profiles other than excludePersonId, each with its platform accounts.
    /// A profile matches when the upper-cased search text appears in its username, display name or
    /// nickname, or in the username or display name of any identity linked to it. Ordering and the
    /// limit run in memory after every match is loaded; a limit of 0 or below still yields one row,
    /// so limit -5 becomes Take(1).
    /// </summary>
    public async Task<IReadOnlyList<LinkCandidate>> SearchLinkCandidatesAsync(
        Guid creatorId,
        string search,
        Guid excludePersonId,
        int limit = 25,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var query = lease.Db.ViewerProfiles.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.Id != excludePersonId);
        // When CleanOptional gives null, no text filter is added and every other profile of the
        // creator is a candidate.
        var normalized = CleanOptional(search);
        if (normalized != null)
        {
            var searchKey = normalized.ToUpper();
            // byAccount is not run here; it stays a query and becomes a subquery of the Contains
            // below, so the search is one round trip.
            var byAccount = lease.Db.ViewerPlatformIdentities.AsNoTracking()
                .Where(x => x.CreatorAccountId == creatorId
                            && (x.Username.ToUpper().Contains(searchKey)
                                || x.DisplayName.ToUpper().Contains(searchKey)))
                .Select(x => x.ViewerProfileId);
            query = query.Where(x => x.Username.ToUpper().Contains(searchKey)
                                     || x.DisplayName.ToUpper().Contains(searchKey)
                                     || (x.Nickname != null && x.Nickname.ToUpper().Contains(searchKey))
                                     || byAccount.Contains(x.Id));
        }

        var people = await query.ToListAsync(cancellationToken);
        // LastSeenAt descending puts the most recently seen people first before the list is cut to
        // the limit.
        var ordered = people.OrderByDescending(x => x.LastSeenAt)
            .Take(Math.Max(limit, 1))
            .ToList();
        var ids = ordered.Select(x => x.Id).ToList();
        // Accounts are loaded only for the kept ids, then grouped per person in memory and ordered
        // by Platform.
        var accounts = await lease.Db.ViewerPlatformIdentities.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && ids.Contains(x.ViewerProfileId))
            .ToListAsync(cancellationToken);
        return ordered.Select(person => new LinkCandidate(
            person.Id,
            person.DisplayName,
            person.Nickname,
            accounts.Where(x => x.ViewerProfileId == person.Id)
                .OrderBy(x => x.Platform)
                .Select(x => new PlatformAccountSummary(x.Platform, x.Username, x.StablePlatformViewerId))
                .ToList())).ToList();
    }

    /// <summary>
    /// Returns the viewer's identities under this creator, ordered by Platform in memory; an
    /// unknown viewer gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ViewerPlatformIdentity>> GetIdentitiesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var identities = await lease.Db.ViewerPlatformIdentities.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .ToListAsync(cancellationToken);
        return identities.OrderBy(x => x.Platform).ToList().AsReadOnly();
    }

    /// <summary>
    /// Merges the source person into the target and deletes the source. An empty id throws, and
    /// equal ids return SamePerson with 0 moved before any database work.
    /// </summary>
    public async Task<LinkPeopleResult> LinkPeopleAsync(
        Guid creatorId,
        Guid targetPersonId,
        Guid sourcePersonId,
        CancellationToken cancellationToken = default)
    {
        if (targetPersonId == Guid.Empty || sourcePersonId == Guid.Empty)
        {
            throw new ArgumentException("Both people must be identified for linking.");
        }
        if (targetPersonId == sourcePersonId)
        {
            return new LinkPeopleResult(targetPersonId, 0, LinkPeopleOutcome.SamePerson);
        }

        await using var lease = await OpenAsync(cancellationToken);
        var db = lease.Db;
        var target = await db.ViewerProfiles.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == targetPersonId, cancellationToken);
        var source = await db.ViewerProfiles.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == sourcePersonId, cancellationToken);
        // A person missing here is either no longer on file or kept in another community.
        if (target == null)
        {
            // ExistsAnywhereAsync ignores the creator, so a hit means the id belongs to another
            // creator and gives CreatorMismatch instead of UnknownPrimary.
            return new LinkPeopleResult(targetPersonId, 0, await ExistsAnywhereAsync(db, targetPersonId, cancellationToken)
                ? LinkPeopleOutcome.CreatorMismatch : LinkPeopleOutcome.UnknownPrimary);
        }
        if (source == null)
        {
            return new LinkPeopleResult(targetPersonId, 0, await ExistsAnywhereAsync(db, sourcePersonId, cancellationToken)
                ? LinkPeopleOutcome.CreatorMismatch : LinkPeopleOutcome.UnknownDuplicate);
        }

        // The tag cleanup, the seven reparent steps and the source removal commit together; a
        // failure before CommitAsync leaves the source person and its rows as they were.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // Each table is moved by its CreatorAccountId and ViewerProfileId columns. moved sums the
        // rows across all seven tables, so two identities and three memories give 5. Source tags
        // the target already has are dropped first, so the move cannot duplicate a tag.
        var targetTags = await db.ViewerTags.Where(x => x.ViewerProfileId == targetPersonId).Select(x => x.NormalizedName).ToListAsync(cancellationToken);
        // These tags are deleted and saved before ReparentAsync reads ViewerTags, so they are
        // neither moved nor counted in moved.
        db.ViewerTags.RemoveRange(await db.ViewerTags.Where(x => x.ViewerProfileId == sourcePersonId && targetTags.Contains(x.NormalizedName)).ToListAsync(cancellationToken));
        await db.SaveChangesAsync(cancellationToken);
        // ReparentAsync only changes tracked values; nothing is written until the SaveChangesAsync
        // after the source is removed.
        var moved = await ReparentAsync(db, db.ViewerPlatformIdentities, creatorId, sourcePersonId, targetPersonId, cancellationToken);
        moved += await ReparentAsync(db, db.MemorySuggestions, creatorId, sourcePersonId, targetPersonId, cancellationToken);
        moved += await ReparentAsync(db, db.ViewerMemories, creatorId, sourcePersonId, targetPersonId, cancellationToken);
        moved += await ReparentAsync(db, db.ViewerReminders, creatorId, sourcePersonId, targetPersonId, cancellationToken);
        moved += await ReparentAsync(db, db.ViewerNotes, creatorId, sourcePersonId, targetPersonId, cancellationToken);
        moved += await ReparentAsync(db, db.ViewerTags, creatorId, sourcePersonId, targetPersonId, cancellationToken);
        moved += await ReparentAsync(db, db.ViewerSessionActivities, creatorId, sourcePersonId, targetPersonId, cancellationToken);

        // The source is removed in the same save that points its rows at the target, so no row is
        // left referring to a deleted profile.
        db.ViewerProfiles.Remove(source);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        db.ChangeTracker.Clear();
        return new LinkPeopleResult(targetPersonId, moved);
    }

    /// <summary>
    /// Moves one identity off its current person onto a new profile that takes the identity's own
    /// id. Returns Failed when the identity is not the creator's. When the old person has no
    /// identities left it is deleted and retired is reported true.
    /// </summary>
    public async Task<UnlinkIdentityResult> UnlinkIdentityAsync(
        Guid creatorId,
        Guid identityId,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var db = lease.Db;
        var identity = await db.ViewerPlatformIdentities.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == identityId, cancellationToken);
        if (identity == null)
        {
            return UnlinkIdentityResult.Failed("That account is no longer linked to you.");
        }

        var sourcePersonId = identity.ViewerProfileId;
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // A source profile that carries this account's own id takes the id of an account it keeps
        // (a placeholder when it keeps none and is retired below), so two people never share one.
        var source = await db.ViewerProfiles.FirstAsync(x => x.Id == sourcePersonId, cancellationToken);
        if (source.Platform == identity.Platform && source.StablePlatformViewerId == identity.StablePlatformViewerId)
        {
            // kept is any other identity of the source, taken without ordering, so which one is
            // used is not fixed when several remain.
            var kept = await db.ViewerPlatformIdentities.FirstOrDefaultAsync(
                x => x.ViewerProfileId == sourcePersonId && x.Id != identity.Id, cancellationToken);
            // Without a kept account Platform stays as it was and only the viewer id becomes a
            // "local:" value with the Guid as 32 hex digits.
            source.Platform = kept?.Platform ?? source.Platform;
            source.StablePlatformViewerId = kept?.StablePlatformViewerId ?? $"local:{Guid.NewGuid():N}";
            await db.SaveChangesAsync(cancellationToken);
        }

        // The identity is split off by moving it under a new profile whose id equals its own id,
        // made here from the account's own names and seen window.
        db.ViewerProfiles.Add(new ViewerProfile
        {
            Id = identity.Id,
            CreatorAccountId = creatorId,
            Platform = identity.Platform,
            StablePlatformViewerId = identity.StablePlatformViewerId,
            Username = identity.Username,
            DisplayName = identity.DisplayName,
            AvatarUrl = identity.AvatarUrl,
            FirstSeenAt = identity.FirstSeenAt,
            LastSeenAt = identity.LastSeenAt
        });
        // The identity's ViewerProfileId now equals its own Id, which is also the new profile's
        // Id.
        identity.ViewerProfileId = identity.Id;
        // Saving here makes the count below see the identity already gone from the source.
        await db.SaveChangesAsync(cancellationToken);

        // remaining is the source's identities after the move; 0 means the source person has no
        // account left.
        var remaining = await db.ViewerPlatformIdentities
            .CountAsync(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == sourcePersonId, cancellationToken);
        var retired = false;
        if (remaining == 0)
        {
            var stranded = await db.ViewerProfiles.FirstOrDefaultAsync(
                x => x.CreatorAccountId == creatorId && x.Id == sourcePersonId, cancellationToken);
            if (stranded != null)
            {
                db.ViewerProfiles.Remove(stranded);
                retired = true;
            }
        }

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        db.ChangeTracker.Clear();
        // identity.ViewerProfileId now holds the new profile id, returned beside the old source
        // id.
        return new UnlinkIdentityResult(identity.Platform, identity.ViewerProfileId, sourcePersonId, retired);
    }

    /// <summary>
    /// Has no creator filter; it only tells a foreign id from one that exists nowhere.
    /// </summary>
    private static Task<bool> ExistsAnywhereAsync(BeaconDbContext db, Guid viewerId, CancellationToken cancellationToken)
    {
        return db.ViewerProfiles.AsNoTracking().AnyAsync(x => x.Id == viewerId, cancellationToken);
    }

    /// <summary>
    /// Points every row of one set from sourceId to targetId by naming the CreatorAccountId and
    /// ViewerProfileId properties, so TEntity must map both as Guid. Returns the row count, for
    /// example 3 for three moved reminders; the caller must save.
    /// </summary>
    private static async Task<int> ReparentAsync<TEntity>(
        BeaconDbContext db,
        DbSet<TEntity> set,
        Guid creatorId,
        Guid sourceId,
        Guid targetId,
        CancellationToken cancellationToken) where TEntity : class
    {
        var rows = await set.Where(row => EF.Property<Guid>(row, "CreatorAccountId") == creatorId
                                          && EF.Property<Guid>(row, "ViewerProfileId") == sourceId)
            .ToListAsync(cancellationToken);
        foreach (var row in rows)
        {
            // Setting CurrentValue through the entry marks the property modified, so the caller's
            // SaveChangesAsync writes it.
            db.Entry(row).Property("ViewerProfileId").CurrentValue = targetId;
        }
        return rows.Count;
    }

    /// <summary>
    /// Returns the suggestion untracked, or null when it is missing or belongs to another creator.
    /// </summary>
    public async Task<MemorySuggestion?> GetSuggestionAsync(Guid creatorId, Guid suggestionId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await lease.Db.MemorySuggestions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == suggestionId, cancellationToken);
    }

    /// <summary>
    /// The query keeps only Pending and Snoozed rows with their Viewer loaded; IsAwaitingReview
    /// then decides at the current time which of them are shown, newest DetectedAt first.
    /// </summary>
    public async Task<IReadOnlyList<MemorySuggestion>> GetPendingSuggestionsAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var suggestions = await lease.Db.MemorySuggestions.AsNoTracking()
            .Include(x => x.Viewer)
            .Where(x => x.CreatorAccountId == creatorId
                        && (x.Status == SuggestionStatus.Pending || x.Status == SuggestionStatus.Snoozed))
            .ToListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        return suggestions
            .Where(x => MemoryReviewQueue.IsAwaitingReview(x, now))
            .OrderByDescending(x => x.DetectedAt)
            .ToList();
    }

    /// <summary>
    /// A blank summary throws before any database work. The passed object itself is trimmed and
    /// limited; Confidence and RelevanceScore are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public async Task AddSuggestionAsync(MemorySuggestion suggestion, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(suggestion.ProposedSummary))
        {
            throw new ArgumentException("Suggestion summary is required.");
        }
        await using var lease = await OpenAsync(cancellationToken);
        // EnsureViewerAsync runs before the suggestion is added, with the suggestion's own creator
        // and viewer ids.
        await EnsureViewerAsync(lease.Db, suggestion.CreatorAccountId, suggestion.ViewerProfileId, cancellationToken);
        suggestion.ProposedSummary = Limit(suggestion.ProposedSummary.Trim(), 500);
        suggestion.Details = LimitOptional(suggestion.Details, 4000);
        suggestion.Confidence = Math.Clamp(suggestion.Confidence, 0, 1);
        suggestion.RelevanceScore = Math.Clamp(suggestion.RelevanceScore, 0, 1);
        suggestion.ExtractionReason = Limit(suggestion.ExtractionReason.Trim(), 500);
        lease.Db.MemorySuggestions.Add(suggestion);
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>
    /// Copies only status, resolution time, summary, details, snooze time and reason onto the
    /// stored row; other fields of the argument are ignored. Throws when no row matches the creator
    /// and id.
    /// </summary>
    public async Task UpdateSuggestionAsync(MemorySuggestion suggestion, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var existing = await lease.Db.MemorySuggestions
            .FirstOrDefaultAsync(x => x.CreatorAccountId == suggestion.CreatorAccountId && x.Id == suggestion.Id, cancellationToken);
        if (existing == null)
        {
            throw new InvalidOperationException("Suggestion not found.");
        }
        existing.Status = suggestion.Status;
        existing.ResolvedAt = suggestion.ResolvedAt;
        existing.ProposedSummary = Limit(suggestion.ProposedSummary.Trim(), 500);
        existing.Details = LimitOptional(suggestion.Details, 4000);
        existing.SnoozedUntil = suggestion.SnoozedUntil;
        existing.ExtractionReason = Limit(suggestion.ExtractionReason.Trim(), 500);
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>
    /// Turns a suggestion into a memory along one of three paths: replace the related memory,
    /// rewrite it in place, or create a new one. Returns null when the suggestion is missing, no
    /// longer awaiting review, or already has a memory.
    /// </summary>
    public async Task<ViewerMemory?> AcceptSuggestionAsync(
        Guid creatorId,
        Guid suggestionId,
        string? editedSummary = null,
        bool retainSourceMessage = true,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        // Resolving the suggestion and building the memory must be one unit. Otherwise a crash
        // between them leaves the suggestion Accepted with no memory, and the duplicate guard
        // then makes it impossible to retry.
        await using var transaction = await lease.Db.Database.BeginTransactionAsync(cancellationToken);

        var suggestion = await lease.Db.MemorySuggestions
            .FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == suggestionId, cancellationToken);
        if (suggestion == null || !MemoryReviewQueue.IsAwaitingReview(suggestion, DateTimeOffset.UtcNow))
        {
            // Nothing was written yet, and the transaction is disposed without commit.
            return null;
        }
        // This guard lets each suggestion produce at most one memory.
        if (await lease.Db.ViewerMemories.AnyAsync(x => x.SourceSuggestionId == suggestion.Id, cancellationToken))
        {
            return null;
        }

        // A blank editedSummary falls back to the proposed summary, which must itself be
        // non-blank.
        var summary = string.IsNullOrWhiteSpace(editedSummary) ? suggestion.ProposedSummary : editedSummary.Trim();
        if (string.IsNullOrWhiteSpace(summary))
        {
            throw new ArgumentException("Memory summary is required.");
        }
        // The related memory must belong to the same creator and viewer; when it is not found the
        // new-memory path below is taken.
        if (suggestion.RelatedMemoryId is { } relatedId)
        {
            var related = await lease.Db.ViewerMemories
                .FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId
                    && x.ViewerProfileId == suggestion.ViewerProfileId && x.Id == relatedId, cancellationToken);
            if (related != null)
            {
                // changeKind is read from the original source message, not from the edited
                // summary.
                var changeKind = MemoryUpdateDetector.ChangeKindOf(suggestion.OriginalSourceMessage);
                var hasOccurrence = await lease.Db.MemoryOccurrences.AnyAsync(
                    x => x.ViewerMemoryId == related.Id, cancellationToken);

                // A Repeat always replaces. A DateLink replaces only when the related memory has
                // no occurrence and no FollowUpAt; with FollowUpAt set it is rewritten in place
                // below.
                var repeatsTheNotice = changeKind == MemoryUpdateKind.Repeat;
                var isNewNoticeOfStatedDate = changeKind == MemoryUpdateKind.DateLink
                    && !hasOccurrence && related.FollowUpAt == null;
                if (repeatsTheNotice || isNewNoticeOfStatedDate)
                {
                    // The old memory is kept but marked Merged, and the replacement links to the
                    // suggestion through SourceSuggestionId.
                    related.LifecycleState = MemoryLifecycleState.Merged;
                    related.LastUpdatedAt = DateTimeOffset.UtcNow;
                    var replacement = new ViewerMemory
                    {
                        CreatorAccountId = creatorId,
                        ViewerProfileId = suggestion.ViewerProfileId,
                        SourceSuggestionId = suggestion.Id,
                        Category = suggestion.Category,
                        Summary = Limit(summary, 500),
                        Details = LimitOptional(suggestion.Details, 4000),
                        SourceMessage = retainSourceMessage ? suggestion.OriginalSourceMessage : null,
                        FollowUpAt = suggestion.FollowUpAt,
                        ExpiresAt = suggestion.ExpiresAt,
                        LifecycleState = MemoryLifecycleState.Active
                    };
                    lease.Db.ViewerMemories.Add(replacement);
                    await StructureAsync(lease.Db, replacement, suggestion.DetectedAt, cancellationToken);
                    suggestion.Status = SuggestionStatus.Accepted;
                    suggestion.ResolvedAt = DateTimeOffset.UtcNow;
                    await lease.Db.SaveChangesAsync(cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                    lease.Db.ChangeTracker.Clear();
                    return replacement;
                }

                // In-place rewrite: Details fall back to the original message when the suggestion
                // has none.
                related.Summary = Limit(summary, 500);
                related.Details = LimitOptional(suggestion.Details ?? suggestion.OriginalSourceMessage, 4000);
                if (retainSourceMessage && !string.IsNullOrWhiteSpace(suggestion.OriginalSourceMessage))
                {
                    related.SourceMessage = suggestion.OriginalSourceMessage;
                }
                // A DateLink clears both dates; other kinds keep each old date unless the
                // suggestion supplies a new one.
                if (changeKind == MemoryUpdateKind.DateLink)
                {
                    related.FollowUpAt = null;
                    related.ExpiresAt = null;
                }
                else
                {
                    related.FollowUpAt = suggestion.FollowUpAt is null ? related.FollowUpAt : suggestion.FollowUpAt;
                    related.ExpiresAt = suggestion.ExpiresAt is null ? related.ExpiresAt : suggestion.ExpiresAt;
                }
                related.LifecycleState = MemoryLifecycleState.Active;
                related.IsArchived = false;
                related.LastUpdatedAt = DateTimeOffset.UtcNow;
                // The rewritten memory is marked Inherited before StructureAsync runs with the
                // suggestion's DetectedAt.
                related.TemporalSource = MemoryTemporalSource.Inherited;
                await StructureAsync(lease.Db, related, suggestion.DetectedAt, cancellationToken);
                suggestion.Status = SuggestionStatus.Accepted;
                suggestion.ResolvedAt = DateTimeOffset.UtcNow;
                await lease.Db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                lease.Db.ChangeTracker.Clear();
                return related;
            }
        }

        // No usable related memory, so a fresh Active memory is built from the suggestion.
        var memory = new ViewerMemory
        {
            CreatorAccountId = creatorId,
            ViewerProfileId = suggestion.ViewerProfileId,
            SourceSuggestionId = suggestion.Id,
            Category = suggestion.Category,
            Summary = Limit(summary, 500),
            Details = LimitOptional(suggestion.Details, 4000),
            SourceMessage = retainSourceMessage ? suggestion.OriginalSourceMessage : null,
            FollowUpAt = suggestion.FollowUpAt,
            ExpiresAt = suggestion.ExpiresAt,
            LifecycleState = MemoryLifecycleState.Active
        };
        suggestion.Status = SuggestionStatus.Accepted;
        suggestion.ResolvedAt = DateTimeOffset.UtcNow;
        lease.Db.ViewerMemories.Add(memory);
        await StructureAsync(lease.Db, memory, suggestion.DetectedAt, cancellationToken);
        await lease.Db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        lease.Db.ChangeTracker.Clear();
        return memory;
    }

    /// <summary>
    /// Marks the suggestion Denied with the current time; a missing suggestion or one not awaiting
    /// review is left as it is without error.
    /// </summary>
    public async Task DenySuggestionAsync(Guid creatorId, Guid suggestionId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var suggestion = await lease.Db.MemorySuggestions
            .FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == suggestionId, cancellationToken);
        if (suggestion != null && MemoryReviewQueue.IsAwaitingReview(suggestion, DateTimeOffset.UtcNow))
        {
            suggestion.Status = SuggestionStatus.Denied;
            suggestion.ResolvedAt = DateTimeOffset.UtcNow;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the viewer's memories untracked, sorted by ApprovedAt descending in memory.
    /// </summary>
    public async Task<IReadOnlyList<ViewerMemory>> GetMemoriesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var memories = await lease.Db.ViewerMemories.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .ToListAsync(cancellationToken);
        return memories.OrderByDescending(x => x.ApprovedAt).ToList().AsReadOnly();
    }

    /// <summary>
    /// ValidateText checks the summary against 500 characters before the database is opened. The
    /// instant passed to StructureAsync comes from SourceInstantOfAsync with null, where accepting
    /// a suggestion passes its DetectedAt instead.
    /// </summary>
    public async Task AddMemoryAsync(ViewerMemory memory, CancellationToken cancellationToken = default)
    {
        ValidateText(memory.Summary, "Memory summary", 500);
        await using var lease = await OpenAsync(cancellationToken);
        await EnsureViewerAsync(lease.Db, memory.CreatorAccountId, memory.ViewerProfileId, cancellationToken);
        memory.Summary = memory.Summary.Trim();
        memory.Details = LimitOptional(memory.Details, 4000);
        memory.LastUpdatedAt = DateTimeOffset.UtcNow;
        lease.Db.ViewerMemories.Add(memory);
        await StructureAsync(lease.Db, memory, await SourceInstantOfAsync(lease.Db, memory, null, cancellationToken), cancellationToken);
        await SaveAsync(lease.Db, cancellationToken);
    }
}
