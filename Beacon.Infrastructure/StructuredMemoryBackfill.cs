using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

/// <summary>
/// A one-shot upgrade for memories captured before structured memory existed.
/// It checks whether the upgrade has run, and returns at once if so.
/// </summary>
public static class StructuredMemoryBackfill
{
    private const string AppliedKey = "memory.structure.backfilled";

    /// <summary>
    /// Derives facets and occurrences for every memory that has none.
    /// <para>A record that will not parse is skipped, and the upgrade carries on.
    /// One bad record must not block the rest of the upgrade.</para>
    /// </summary>
    public static async Task<StructuredMemoryBackfillResult> RunAsync(
        BeaconDbContext db, IMemoryExtractionService extraction, TimeZoneInfo? zone = null,
        CancellationToken cancellationToken = default)
    {
        // Only the key's presence is checked. Its value is just the UTC time the upgrade was
        // applied.
        if (await db.AppSettings.AnyAsync(x => x.Key == AppliedKey, cancellationToken))
            return StructuredMemoryBackfillResult.None;
        zone ??= TimeZoneInfo.Local;

        var memories = await db.ViewerMemories
            .Where(x => x.Facets == null)          // never touch an already structured memory
            .ToListAsync(cancellationToken);

        // Nothing needs structuring, but the upgrade is still marked done so this query is not
        // repeated on every start.
        if (memories.Count == 0)
        {
            await MarkAppliedAsync(db, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            return StructuredMemoryBackfillResult.None;
        }

        // Loaded once into a set so each memory's check is a lookup, not a query.
        var haveOccurrence = (await db.MemoryOccurrences
            .Select(x => x.ViewerMemoryId)
            .ToListAsync(cancellationToken))
            .ToHashSet();

        var sourceIds = memories.Where(x => x.SourceSuggestionId is not null)
            .Select(x => x.SourceSuggestionId!.Value).ToList();
        // Holds only suggestions that still exist. A memory whose source suggestion is gone gets
        // no anchor.
        var detectedAt = await db.MemorySuggestions
            .Where(x => sourceIds.Contains(x.Id))
            .Select(x => new { x.Id, x.DetectedAt })
            .ToDictionaryAsync(x => x.Id, x => x.DetectedAt, cancellationToken);

        var structured = 0; var dated = 0; var undated = 0;

        foreach (var memory in memories)
        {
            // Cancellation is not caught by the filter below, so it stops the whole run and
            // nothing is saved.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Facets first, and unconditionally. Every memory gets them,
                // dated or not.
                var facets = extraction.Extract(
                    memory.Summary, memory.Details, memory.Category);
                // With no facets extracted it stores an empty object rather than null, so the null
                // filter never selects this memory again.
                memory.Facets = facets?.ToJson() ?? "{}";
                structured++;

                // Facets are still set above, but a memory that already has an occurrence never
                // gets a second one.
                if (haveOccurrence.Contains(memory.Id))
                    continue;

                // The time the suggestion was detected is the best record of
                // when the memory was said.
                DateTimeOffset? anchor = memory.SourceSuggestionId is { } sid
                    && detectedAt.TryGetValue(sid, out var at) ? at : null;

                var reading = ReadingFor(memory, anchor, zone);
                if (reading is null)
                {
                    // Counts only memories whose relative wording could not be dated because they
                    // have no detection time.
                    if (anchor is null && MentionsRelativeDay(memory))
                        undated++;
                    continue;
                }

                var occurrence = MemoryStructuring.Apply(
                    null, reading, memory.CreatorAccountId,
                    memory.Id,
                    anchor ?? memory.ApprovedAt,
                    zone);
                if (occurrence is null)
                    continue;

                db.MemoryOccurrences.Add(occurrence);

                // Retire the legacy expiry. The occurrence now says when it applies.
                memory.ExpiresAt = null;
                dated++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One bad record, however odd, never stops the rest.
            }
        }

        // The marker and every change go out in a single save. A cancel or failure before this
        // point marks nothing, so the next start runs again.
        await MarkAppliedAsync(db, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);

        // Save first, then clear, so an already-changed memory is detached from
        // the context rather than about to be saved a second time.
        db.ChangeTracker.Clear();

        return new StructuredMemoryBackfillResult(structured, dated, undated, true);
    }

    /// <summary>
    /// The date a backfilled memory occurs on. A due date is taken as given.
    /// Otherwise the text is read against the time it was detected, which is the
    /// best record there is of when it was said.
    /// </summary>
    private static TemporalReading? ReadingFor(
        ViewerMemory memory, DateTimeOffset? anchor, TimeZoneInfo zone)
    {
        if (memory.FollowUpAt is { } due)
        {
            // A due time of 23:30 at offset -05:00 gives that local day, not the following UTC
            // day.
            var day = DayOfMarker(due, zone);
            // A due date is stored as a whole day with a fixed confidence of 0.6. It becomes
            // annual only when the text mentions a birthday or anniversary.
            return new TemporalReading(day, day, OccurrencePrecision.Day,
                MentionsAnnual(memory) ? OccurrenceRecurrence.Annual : OccurrenceRecurrence.None,
                (memory.Details ?? string.Empty).Trim(), 0.6);
        }

        if (anchor is not { } marker)
            return null;

        // A null Details joins as empty text, leaving a trailing space.
        return TemporalResolver.Resolve($"{memory.Summary} {memory.Details}", marker, zone);
    }

    /// <summary>
    /// The calendar day an instant falls on for this household.
    /// <para>A <see cref="DateTimeOffset"/> carries an offset, not a zone.
    /// The day is read at the marker's own offset, which is taken as the
    /// household's.</para>
    /// </summary>
    public static DateOnly DayOfMarker(DateTimeOffset marker, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(marker.DateTime);

    private static bool MentionsAnnual(ViewerMemory memory)
    {
        var text = $"{memory.Summary} {memory.Details}";
        return text.Contains("birthday", StringComparison.OrdinalIgnoreCase)
            || text.Contains("anniversary", StringComparison.OrdinalIgnoreCase);
    }

    private static bool MentionsRelativeDay(ViewerMemory memory)
    {
        var text = $"{memory.Summary} {memory.Details}";
        // A plain substring match, so "today" also matches inside longer words.
        foreach (var phrase in new[] { "tomorrow", "today", "tonight",
                                       "next week", "this week", "next month", "yesterday" })
        {
            if (text.Contains(phrase, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static async Task MarkAppliedAsync(BeaconDbContext db, CancellationToken cancellationToken)
    {
        // Guards against adding the key twice, which the check at the start already covers on the
        // normal path.
        if (await db.AppSettings.AnyAsync(x => x.Key == AppliedKey, cancellationToken))
            return;
        db.AppSettings.Add(new AppSetting
        {
            Key = AppliedKey,
            Value = DateTimeOffset.UtcNow.ToString("O")
        });
    }
}
