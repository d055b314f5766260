namespace Beacon.Core;

/// <summary>What the Live Room's focus panel tells the creator about the viewer in focus.</summary>
public static class CreatorAlertLines
{
    /// <summary>The suggestion to review for this viewer: the preferred one while it waits for review, else the newest that waits.</summary>
    public static MemorySuggestion? AwaitingReview(ViewerProfile viewer, DateTimeOffset now, Guid? preferredSuggestionId)
    {
        var waiting = viewer.Suggestions.Where(x => MemoryReviewQueue.IsAwaitingReview(x, now)).ToList();
        return waiting.FirstOrDefault(x => x.Id == preferredSuggestionId)
            ?? waiting.OrderByDescending(x => x.DetectedAt).FirstOrDefault();
    }

    /// <summary>Follow-ups that are due, memories dated today, suggestions waiting for review, and a memory opt-out.</summary>
    public static IEnumerable<string> For(ViewerProfile viewer, DateTimeOffset now)
    {
        foreach (var reminder in viewer.Reminders.Where(x => !x.IsResolved && x.DueAt <= now).OrderBy(x => x.DueAt))
            yield return "Follow-up due: " + reminder.Text;
        var today = DateOnly.FromDateTime(now.ToLocalTime().Date);
        foreach (var memory in MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now))
            if (memory.Occurrence is { } occurrence && IsOn(occurrence, today))
                yield return "Today: " + memory.Summary;
        var waiting = viewer.Suggestions.Count(x => MemoryReviewQueue.IsAwaitingReview(x, now));
        if (waiting > 0)
            yield return $"{waiting} memory suggestion{(waiting == 1 ? string.Empty : "s")} waiting for review.";
        if (viewer.MemoryOptOut)
            yield return "Memory suggestions are off for this viewer.";
    }

    /// <summary>A yearly date matches on its month and day (29 February on 28 February in other years).</summary>
    private static bool IsOn(MemoryOccurrence occurrence, DateOnly day)
    {
        if (occurrence.Recurrence != OccurrenceRecurrence.Annual) return occurrence.StartsOn <= day && day <= occurrence.EndsOn;
        var start = occurrence.StartsOn;
        var thisYear = new DateOnly(day.Year, start.Month, Math.Min(start.Day, DateTime.DaysInMonth(day.Year, start.Month)));
        return thisYear == day;
    }
}
