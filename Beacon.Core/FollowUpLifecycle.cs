namespace Beacon.Core;

public enum FollowUpDecision
{
    Create,
    Done,
    Snooze,
    Dismissed
}

/// <summary>How long a dated memory loses its extra calendar emphasis after the creator acts on its follow-up.</summary>
public static class FollowUpLifecycle
{
    /// <summary>
    /// Snooze dismisses until the start of tomorrow in the zone; every other decision until the
    /// day after the occurrence ends (for a yearly one, its next end on or after today).
    /// </summary>
    public static DateTimeOffset? EmphasisUntil(FollowUpDecision decision, MemoryOccurrence occurrence, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        if (decision == FollowUpDecision.Snooze) return StartOf(today.AddDays(1), zone);
        var end = occurrence.EndsOn;
        if (occurrence.Recurrence == OccurrenceRecurrence.Annual)
        {
            end = InYear(end, today.Year);
            if (end < today) end = InYear(occurrence.EndsOn, today.Year + 1);
        }
        return StartOf(end.AddDays(1), zone);
    }

    public static string Confirmation(FollowUpDecision decision) => decision switch
    {
        FollowUpDecision.Done => "Follow-up completed.",
        FollowUpDecision.Snooze => "Snoozed until tomorrow.",
        FollowUpDecision.Create => "Follow-up created.",
        _ => "Follow-up dismissed."
    };

    private static DateOnly InYear(DateOnly day, int year) =>
        new(year, day.Month, Math.Min(day.Day, DateTime.DaysInMonth(year, day.Month)));

    private static DateTimeOffset StartOf(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
}
