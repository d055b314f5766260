namespace Beacon.Core;

public static class MemoryReviewQueue
{
    /// <summary>Pending suggestions, and snoozed ones whose snooze has no end or has run out, wait for review.</summary>
    public static bool IsAwaitingReview(MemorySuggestion suggestion, DateTimeOffset now) =>
        suggestion.Status == SuggestionStatus.Pending
        || (suggestion.Status == SuggestionStatus.Snoozed && (suggestion.SnoozedUntil is null || suggestion.SnoozedUntil <= now));
}
