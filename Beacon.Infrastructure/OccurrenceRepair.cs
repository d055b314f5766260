using System;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

/// <summary>What the occurrence repair pass changed.</summary>
public sealed record OccurrenceRepairResult(
    /// <summary>Occurrence rows written for a day that is not an event at all — marker readings
    /// ("婚禮倒數40天") and false positives — now removed.</summary>
    int MetaRemoved,
    /// <summary>Exact-day rows whose text now resolves to a coarser period ("下半年"), moved to
    /// that period.</summary>
    int PrecisionWidened,
    /// <summary>Marker rows held on the day after the reading's anchor, moved back to the anchor day.</summary>
    int DaysCorrected,
    /// <summary>Marker rows with no anchor to move them to, and rows that could not be processed.</summary>
    int LeftForManualReview,
    /// <summary>Whether this run recorded its completion marker. False means the repair had already run.</summary>
    bool Applied)
{
    /// <summary>Rows the run put right.</summary>
    public int RepairedRows => MetaRemoved + PrecisionWidened + DaysCorrected;

    /// <summary>Why each row left for manual review was left alone.</summary>
    public IReadOnlyList<string> IgnoredReasons { get; init; } = [];

    /// <summary>Nothing changed, because the database had already been repaired.</summary>
    public static readonly OccurrenceRepairResult None = new(0, 0, 0, 0, Applied: false);
}

/// <summary>
/// Reconciles occurrences already written for recurring memories with the current reading rules.
///
/// <para>Rows that no longer earn an occurrence are removed, exact rows whose text resolves to a
/// coarser period are widened to that period, and marker rows held one day after their anchor are
/// moved to the anchor. Anything that cannot honestly move is counted and left alone.</para>
///
/// <para>Runs once (idempotent, gated by an app setting), with no AI, no network and no user.
/// Precedent: <see cref="StructuredMemoryBackfill"/> and <see cref="OwnershipBackfillRunner"/>.</para>
/// </summary>
public static class OccurrenceRepair
{
    private const string AppliedKey = "memory.occurrence.repaired.v1";

    // Marker-offset occurrences were written at exactly this confidence, which is how they are
    // recognised here.
    private const double LegacyMarkerConfidence = 0.6;

    /// <summary>Repairs occurrences that disagree with the current reading rules.</summary>
    public static async Task<OccurrenceRepairResult> RunAsync(
        BeaconDbContext db,
        TimeZoneInfo? zone = null,
        CancellationToken cancellationToken = default)
    {
        // The marker is added only after the loop, so a pass cancelled or failing before
        // SaveChanges leaves nothing recorded and runs again in full next time.
        var done = await db.AppSettings.AnyAsync(x => x.Key == AppliedKey, cancellationToken);
        if (done) return OccurrenceRepairResult.None;

        var calendar = zone ?? TimeZoneInfo.Local;
        // All occurrences are loaded and filtered in memory; rows whose memory is not a recurrence
        // occurrence are skipped, not counted.
        var occurrences = await db.MemoryOccurrences.Include(x => x.Memory).ToListAsync(cancellationToken);

        var metaRemoved = 0;
        var precisionWidened = 0;
        var daysCorrected = 0;
        var manual = 0;
        var ignored = new List<string>();
        foreach (var occurrence in occurrences)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var memory = occurrence.Memory;
            if (memory is null || memory.TemporalSource != MemoryTemporalSource.RecurrenceOccurrence) continue;

            try
            {
                // Summary and details are read together, so a period stated only in the details
                // still widens the row.
                var text = memory.Summary + " " + memory.Details;

                // 1. Metadata. Text that does not describe an event must not be counted as one.
                if (!MemoryEventContextClassifier.EarnsAnOccurrence(text))
                {
                    db.MemoryOccurrences.Remove(occurrence);
                    metaRemoved++;
                    continue;
                }

                // 2. The day. A row that holds no exact day is left as it is…
                if (occurrence.Precision != OccurrencePrecision.Exact) continue;

                // 3. …an exact one is re-read, because its text may now resolve to a coarser
                //    period ("2025年下半年"); the row then moves to that period.
                var read = TemporalResolver.Resolve(text, occurrence.ResolvedFrom, calendar);
                // A null reading or one that is still exact falls through to the marker check
                // rather than being counted.
                if (read is not null && read.Precision != OccurrencePrecision.Exact)
                {
                    occurrence.StartsOn = read.StartsOn;
                    occurrence.EndsOn = read.EndsOn;
                    occurrence.Precision = read.Precision;
                    occurrence.SourceExpression = Trim(read.SourceExpression, 100);
                    occurrence.Confidence = read.Confidence;
                    occurrence.UpdatedAt = DateTimeOffset.UtcNow;
                    precisionWidened++;
                    continue;
                }

                // 4. A marker row held on the day after its anchor moves to the anchor day. A row
                //    at any other distance from the anchor is left alone; one without an anchor is
                //    counted for manual review.
                if (IsLegacyMarkerRow(occurrence))
                {
                    // A marker row whose anchor is not exactly one day earlier is neither moved nor
                    // counted; only a missing FollowUpAt counts as manual.
                    if (occurrence.Memory?.FollowUpAt is { } anchoredAt)
                    {
                        var anchored = StructuredMemoryBackfill.DayOfMarker(anchoredAt, calendar);
                        if (occurrence.StartsOn.DayNumber - anchored.DayNumber == 1)
                        {
                            occurrence.StartsOn = anchored;
                            occurrence.EndsOn = anchored;
                            occurrence.UpdatedAt = DateTimeOffset.UtcNow;
                            daysCorrected++;
                            continue;
                        }
                    }
                    else
                    {
                        // A marker row that is not corrected and has an anchor adds nothing to any
                        // counter.
                        manual++;
                        ignored.Add($"occurrence {occurrence.Id} has no anchor day");
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One malformed row must not abort the pass; it is counted, never corrected.
                manual++;
                ignored.Add($"occurrence {occurrence.Id} could not be read ({exception.GetType().Name})");
            }
        }

        // The marker is saved in the same SaveChanges as every removal and update, so the changes
        // and the run-once record land together.
        db.AppSettings.Add(new AppSetting { Key = AppliedKey, Value = DateTimeOffset.UtcNow.ToString("O") });
        await db.SaveChangesAsync(cancellationToken);
        // Cleared so later work on the same context does not see the removed and edited rows as
        // still tracked.
        db.ChangeTracker.Clear();

        return new OccurrenceRepairResult(metaRemoved, precisionWidened, daysCorrected, manual, Applied: true) { IgnoredReasons = ignored };
    }

    /// <summary>
    /// Matching on confidence within 0.0001 avoids relying on exact double equality; a row later
    /// given any other confidence is no longer treated as a marker.
    /// </summary>
    private static bool IsLegacyMarkerRow(MemoryOccurrence occurrence) =>
        occurrence.Precision == OccurrencePrecision.Exact &&
        occurrence.StartsOn == occurrence.EndsOn &&
        Math.Abs(occurrence.Confidence - LegacyMarkerConfidence) < 0.0001;

    /// <summary>
    /// Cuts to the first max characters after trimming whitespace; with max 100, a 130-character
    /// expression keeps 100.
    /// </summary>
    private static string Trim(string value, int max)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
