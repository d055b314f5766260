using System.Threading;
using System.Linq;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    // ---- Creator overrides (Memory & Calendar) ---------------

    public async Task UpdateMemoryAsync(
        ViewerMemory memory,
        CancellationToken cancellationToken = default)
    {
        // The summary is checked before any connection is opened, so invalid input costs no
        // database work.
        ValidateText(memory.Summary, "Memory summary", 500);
        await using var lease = await OpenAsync(cancellationToken);
        // Ownership is proven by the lookup: a row that is not yours simply
        // is not there to update.
        var stored = await lease.Db.ViewerMemories.FirstOrDefaultAsync(
            x => x.CreatorAccountId == memory.CreatorAccountId && x.Id == memory.Id,
            cancellationToken) ?? throw new InvalidOperationException("Memory not found.");
        stored.Category = memory.Category;
        // The limit above applies to the untrimmed text.
        stored.Summary = memory.Summary.Trim();
        stored.Details = LimitOptional(memory.Details, 4000);
        stored.FollowUpAt = memory.FollowUpAt;
        stored.ExpiresAt = memory.ExpiresAt;
        stored.LifecycleState = memory.LifecycleState;
        stored.IsArchived = memory.IsArchived;
        stored.SurfaceLive = memory.SurfaceLive;
        stored.TemporalSource = memory.TemporalSource;
        // This stamp is set even when structuring later fails, because that failure is swallowed.
        stored.LastUpdatedAt = DateTimeOffset.UtcNow;

        // The occurrence is read once here and passed to both the source-instant lookup and
        // structuring, so neither needs to query it again.
        var existingOccurrence = await lease.Db.MemoryOccurrences
            .FirstOrDefaultAsync(x => x.ViewerMemoryId == stored.Id, cancellationToken);
        // The source instant is worked out from the stored occurrence before structuring can
        // replace or remove that occurrence.
        await StructureAsync(
            lease.Db,
            stored,
            await SourceInstantOfAsync(lease.Db, stored, existingOccurrence, cancellationToken),
            cancellationToken,
            existing: existingOccurrence);
        await SaveAsync(lease.Db, cancellationToken);
    }

    private static async Task<DateTimeOffset> SourceInstantOfAsync(
        BeaconDbContext db,
        ViewerMemory memory,
        MemoryOccurrence? existing,
        CancellationToken cancellationToken)
    {
        if (memory.SourceSuggestionId is { } suggestionId)
        {
            var detected = await db.MemorySuggestions
                .Where(x => x.Id == suggestionId)
                .Select(x => (DateTimeOffset?)x.DetectedAt)
                .FirstOrDefaultAsync(cancellationToken);
            // If the suggestion row is missing, this falls through to the creator-created rule
            // below.
            if (detected is { } instant)
            {
                return instant;
            }
        }

        // Memories created directly by a creator have no suggestion phrase;
        // the resolution instant stays as it was when first resolved, or
        // falls back to approval time for one never yet resolved.
        return existing?.ResolvedFrom ?? memory.ApprovedAt;
    }

    /// <summary>
    /// Recomputes Facets and UnresolvedTemporalExpression and, for memories
    /// whose date is resolved from their text, re-derives the occurrence.
    /// Failure here never disturbs the surrounding write.
    /// </summary>
    private async Task StructureAsync(
        BeaconDbContext db,
        ViewerMemory memory,
        DateTimeOffset? sourceInstant,
        CancellationToken cancellationToken,
        MemoryOccurrence? existing = null)
    {
        try
        {
            var (facets, reading, unresolved) = MemoryStructuring.Structure(
                memory.Summary, memory.Details, memory.Category, sourceInstant, _zone);
            memory.Facets = facets;
            memory.UnresolvedTemporalExpression = unresolved;
            // Facets and the unresolved expression are refreshed for every source. Only the date
            // re-derivation is limited to Resolved, so a Manual or Cleared date is never
            // overwritten by the text.
            if (memory.TemporalSource != MemoryTemporalSource.Resolved)
            {
                return; // manual/cleared: nothing to re-derive
            }

            // The occurrence is queried only when the caller did not pass one in.
            existing ??= await db.MemoryOccurrences
                .FirstOrDefaultAsync(x => x.ViewerMemoryId == memory.Id, cancellationToken);
            var occurrence = MemoryStructuring.Apply(
                existing,
                reading,
                memory.CreatorAccountId,
                memory.Id,
                sourceInstant ?? memory.ApprovedAt,
                _zone);
            // If the text no longer yields a date, a previously derived occurrence is deleted and
            // no empty row is kept.
            if (occurrence is null)
            {
                if (existing is not null)
                {
                    db.MemoryOccurrences.Remove(existing);
                }
                return;
            }
            // A row that already exists is tracked by this context, so only a new one is added.
            if (existing is null)
            {
                db.MemoryOccurrences.Add(occurrence);
            }
            // An occurrence now carries the date, so any expiry copied from the caller above is
            // cleared. This runs only when the text yields an occurrence.
            memory.ExpiresAt = null; // auto-stamped expiry never accompanies an occurrence
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Structuring is best-effort; a failure leaves the surrounding write untouched.
        }
    }

    /// <summary>
    /// The creator sets (or relabels, or clears) when a remembered item is,
    /// and that is authoritative outright -- the suggestion phrase's own parse
    /// has no say any more. A null start clears the occurrence altogether;
    /// re-structuring the summary later never moves it.
    /// </summary>
    public async Task SetMemoryOccurrenceAsync(
        Guid creatorId,
        Guid memoryId,
        DateOnly? startsOn,
        DateOnly? endsOn = null,
        OccurrenceRecurrence recurrence = OccurrenceRecurrence.None,
        CancellationToken cancellationToken = default)
    {
        // This is checked only when both ends are given. An end with no start is ignored, because
        // a null start clears the date.
        if (startsOn is { } start && endsOn is { } end && end < start)
        {
            throw new ArgumentException("A date range cannot end before it starts.", nameof(endsOn));
        }
        await using var lease = await OpenAsync(cancellationToken);
        var memory = await lease.Db.ViewerMemories.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == memoryId, cancellationToken)
            ?? throw new InvalidOperationException("Memory not found.");
        var existing = await lease.Db.MemoryOccurrences
            .FirstOrDefaultAsync(x => x.ViewerMemoryId == memoryId, cancellationToken);
        if (startsOn is not { } day)
        {
            if (existing is not null)
            {
                lease.Db.MemoryOccurrences.Remove(existing);
            }
            // Cleared makes later structuring skip re-derivation, so a cleared date stays cleared.
            memory.TemporalSource = MemoryTemporalSource.Cleared;
            memory.LastUpdatedAt = DateTimeOffset.UtcNow;
            await SaveAsync(lease.Db, cancellationToken);
            return;
        }
        var occurrence = existing ?? new MemoryOccurrence
        {
            CreatorAccountId = creatorId,
            ViewerMemoryId = memoryId,
            ResolvedFrom = memory.ApprovedAt,
        };
        occurrence.StartsOn = day;
        // With no end, this is a single day. For example, 3 to 5 March gives Range, and 3 to 3
        // March or no end gives Day.
        occurrence.EndsOn = endsOn ?? day;
        occurrence.Precision = occurrence.EndsOn > occurrence.StartsOn
            ? OccurrencePrecision.Range
            : OccurrencePrecision.Day;
        occurrence.Recurrence = recurrence;
        occurrence.Confidence = 1; // creator-chosen; nothing inferred to be uncertain about
        occurrence.ResolvedInTimeZone = _zone.Id;
        occurrence.UpdatedAt = DateTimeOffset.UtcNow;
        if (existing is null)
        {
            lease.Db.MemoryOccurrences.Add(occurrence);
        }
        // Manual keeps structuring from moving this date later, whatever the summary says.
        memory.TemporalSource = MemoryTemporalSource.Manual;
        memory.ExpiresAt = null;
        memory.LastUpdatedAt = DateTimeOffset.UtcNow;
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>
    /// Dismisses only an occurrence's extra calendar emphasis until the given
    /// instant -- null clears the dismissal. Always scoped to the owning creator.
    /// </summary>
    public async Task DismissMemoryEmphasisAsync(
        Guid creatorId,
        Guid memoryId,
        DateTimeOffset? until,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var occurrence = await lease.Db.MemoryOccurrences.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.ViewerMemoryId == memoryId,
            cancellationToken);
        // A memory with no occurrence has nothing to emphasise, so this does nothing and raises no
        // error.
        if (occurrence is not null)
        {
            occurrence.EmphasisDismissedUntil = until;
            occurrence.UpdatedAt = DateTimeOffset.UtcNow;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    /// <summary>
    /// Applies the FollowUpLifecycle decision's emphasis dismissal to the
    /// owning creator's occurrence -- merely whether it gets extra calendar
    /// emphasis for a while.
    /// </summary>
    public async Task ResolveFollowUpAsync(
        Guid creatorId,
        Guid memoryId,
        FollowUpDecision decision,
        DateTimeOffset now,
        TimeZoneInfo? zone = null,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var occurrence = await lease.Db.MemoryOccurrences.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.ViewerMemoryId == memoryId,
            cancellationToken);
        if (occurrence is not null)
        {
            // A null result from the lifecycle clears any dismissal.
            occurrence.EmphasisDismissedUntil = FollowUpLifecycle.EmphasisUntil(
                decision, occurrence, now, zone);
            // The caller's now is used so the stamp matches the instant the decision was made for.
            occurrence.UpdatedAt = now;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    public Task DeleteMemoryAsync(
        Guid creatorId,
        Guid memoryId,
        CancellationToken cancellationToken = default)
        => DeleteOwnedAsync<ViewerMemory>(creatorId, memoryId, cancellationToken);

    /// <summary>
    /// A creator's shared durable memories, placed on a calendar by their
    /// own occurrence, scoped per viewer: a viewer's own per-category
    /// suppression withholds anything in that category from sharing, and the
    /// creator's own viewer profile is left out.
    /// </summary>
    public async Task<IReadOnlyList<CalendarEntry>> GetCalendarEntriesAsync(
        Guid creatorId,
        DateOnly from,
        DateOnly to,
        CreatorIdentity? creatorSelf = null,
        CancellationToken cancellationToken = default)
    {
        // An inverted window returns nothing without opening a connection.
        if (to < from)
        {
            return [];
        }
        await using var lease = await OpenAsync(cancellationToken);
        var occurrences = await lease.Db.MemoryOccurrences.AsNoTracking()
            .Include(x => x.Memory).ThenInclude(x => x!.Viewer)
            // Recurring rows whose first occurrence falls before the window
            // still need to be read; MemoryCalendar.Entries expands them itself.
            .Where(x => x.CreatorAccountId == creatorId
                && (x.Recurrence == OccurrenceRecurrence.Annual || x.StartsOn <= to && x.EndsOn >= from))
            .ToListAsync(cancellationToken);
        foreach (var row in occurrences)
        {
            if (row.Memory is not null)
            {
                // Both sides come from one no-tracking query, so the back-reference is set by hand
                // for the calendar code.
                row.Memory.Occurrence = row; // EF's same-context object, no second query
            }
        }
        var now = DateTimeOffset.UtcNow;
        // A creator testing against their own link is the same person, not a
        // distinct viewer.
        var allowed = CreatorOwnershipRules.ExcludeCreatorSelf(
                occurrences.Where(x => x.Memory?.Viewer is not null)
                    .Select(x => x.Memory!.Viewer!)
                    .GroupBy(x => x.Id)
                    .Select(x => x.First()),
                creatorSelf)
            .Select(x => x.Id)
            .ToHashSet();
        // Memories are grouped per viewer so each viewer's suppressed categories are read once and
        // applied to all of their memories.
        var extracted = occurrences
            .Where(x => x.Memory?.Viewer is not null && allowed.Contains(x.Memory.Viewer.Id))
            .Select(x => (Viewer: x.Memory!.Viewer!, Memory: x.Memory!))
            .GroupBy(x => x.Viewer.Id)
            .SelectMany(group =>
            {
                var viewer = group.First().Viewer;
                var suppressed = MemoryVisibility.SuppressedCategories(viewer);
                var shareable = MemoryVisibility.Shareable(group.Select(x => x.Memory), suppressed, now);
                return shareable.Select(memory => (viewer, memory));
            });
        return MemoryCalendar.Entries(extracted, from, to);
    }

    /// <summary>
    /// Everything a creator has remembered but placed at no particular date,
    /// under the same per-viewer sharing rules as GetCalendarEntriesAsync.
    /// </summary>
    public async Task<IReadOnlyList<UnplacedMemory>> GetMemoriesNeedingADateAsync(
        Guid creatorId,
        CreatorIdentity? creatorSelf = null,
        Guid? alsoInclude = null,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var memories = await lease.Db.ViewerMemories.AsNoTracking()
            .Include(x => x.Viewer)
            // alsoInclude keeps one specific undated memory listed even when it
            // matches neither the unresolved-expression nor the category rule.
            .Where(x => x.CreatorAccountId == creatorId
                && !x.IsArchived
                && x.Occurrence == null
                && (x.Id == alsoInclude
                    || (x.TemporalSource == MemoryTemporalSource.Resolved
                        && (x.UnresolvedTemporalExpression != null
                            || x.Category == MemoryCategory.Important))))
            .ToListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // A creator testing against their own link is the same person, not a
        // distinct viewer.
        var allowed = CreatorOwnershipRules.ExcludeCreatorSelf(
                memories.Where(x => x.Viewer is not null).Select(x => x.Viewer!).GroupBy(x => x.Id)
                    .Select(x => x.First()),
                creatorSelf)
            .Select(x => x.Id)
            .ToHashSet();
        // These are the same viewer-exclusion and suppression rules as the calendar, so both lists
        // agree on what is shared.
        var extracted = memories
            .Where(x => x.Viewer is not null && allowed.Contains(x.Viewer.Id))
            .Select(x => (Viewer: x.Viewer!, Memory: x))
            .GroupBy(x => x.Viewer.Id)
            .SelectMany(group =>
            {
                var viewer = group.First().Viewer;
                var suppressed = MemoryVisibility.SuppressedCategories(viewer);
                var shareable = MemoryVisibility.Shareable(group.Select(x => x.Memory), suppressed, now);
                return shareable.Select(memory => (viewer, memory));
            });
        return MemoryCalendar.NeedingADate(extracted, alsoInclude);
    }
}
