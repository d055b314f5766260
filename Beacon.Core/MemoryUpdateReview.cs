/*
 * Builds the wording of the approval window's update panel for a suggestion that points at a saved
 * memory. MemoryUpdateDetector reads the suggestion's original chat message for its change kind,
 * and that one kind picks the panel's label, change line and button. The existing memory's date
 * comes from its occurrence, else its follow-up time, else a "No date yet" line.
 */
namespace Beacon.Core;

/// <summary>A saved memory that a suggestion changes, and how.</summary>
public sealed record MemoryUpdateMatch(Guid MemoryId, MemoryUpdateKind Kind, string ExistingSummary, string Reason);

/// <summary>The "update existing memory" panel of the approval window.</summary>
public sealed class MemoryUpdateReview
{
    public string? KindLabel { get; init; }
    public string? ExistingSummary { get; init; }
    public string? ExistingDate { get; init; }
    public string? ChangeLine { get; init; }
    public string? ActionLabel { get; init; }
}

/// <summary>Words the update panel by the same change kinds that accepting the suggestion applies.</summary>
public static class MemoryUpdateReviewBuilder
{
    public static MemoryUpdateReview? Build(MemorySuggestion suggestion, ViewerMemory? existing, TimeZoneInfo zone)
    {
        // Without a saved memory there is no panel, so the caller gets null.
        if (existing is null) return null;
        // A missing or blank message reads as a correction, as does one matching no date or repeat
        // words. Date words are checked before repeat words, so "again tomorrow" is a date link.
        var kind = MemoryUpdateDetector.ChangeKindOf(suggestion.OriginalSourceMessage);
        // Today is taken in the given zone from the current UTC clock, so the occurrence is worded
        // against the creator's calendar day. A follow-up instant is converted to that zone before
        // it is shown as a date.
        var date = existing.Occurrence is { } occurrence
            ? MemoryCalendar.WhenText(occurrence, MemoryTemporal.TodayIn(DateTimeOffset.UtcNow, zone))
            : existing.FollowUpAt is { } followUp
                ? $"Follow up {TimeZoneInfo.ConvertTime(followUp, zone):MMM d, yyyy}"
                : "No date yet";
        return new MemoryUpdateReview
        {
            KindLabel = kind switch
            {
                MemoryUpdateKind.Repeat => "Said again",
                MemoryUpdateKind.DateLink => "Adds a date",
                _ => "Correction"
            },
            ExistingSummary = existing.Summary,
            ExistingDate = date,
            ChangeLine = kind switch
            {
                MemoryUpdateKind.Repeat => "They mentioned this again. Approving keeps one memory with this wording.",
                MemoryUpdateKind.DateLink => $"Adds when: “{suggestion.ProposedSummary}”",
                _ => $"Changes it to “{suggestion.ProposedSummary}”"
            },
            ActionLabel = kind switch
            {
                MemoryUpdateKind.Repeat => "Refresh memory",
                MemoryUpdateKind.DateLink => "Add the date",
                _ => "Update memory"
            }
        };
    }
}
