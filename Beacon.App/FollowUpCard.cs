/*
 * Builds one follow-up card from either a viewer's reminder or a briefing memory line, keeping
 * that source object on the card so later code can tell which kind it holds.
 */
using Beacon.Core;

namespace Beacon.App;

public sealed record FollowUpCard(
    string ViewerName,
    string Detail,
    string When,
    DateTimeOffset? DueAt,
    Guid? ViewerId,
    Guid? MemoryId,
    ViewerReminder? Reminder,
    BriefingLine? SourceLine)
{
    public static FollowUpCard FromReminder(ViewerProfile viewer, ViewerReminder reminder, DateTimeOffset now) =>
        new(viewer.DisplayName, reminder.Text, Describe(reminder.DueAt, now), reminder.DueAt, viewer.Id, null, reminder, null);

    public static FollowUpCard FromMemory(BriefingLine line) =>
        new(line.Headline, line.Detail, line.When ?? "Community moment", null, line.ViewerId, line.MemoryId, null, line);

    private static string Describe(DateTimeOffset? dueAt, DateTimeOffset now)
    {
        if (dueAt is not { } value) return "No date";
        var local = TimeZoneInfo.ConvertTime(value, TimeZoneInfo.Local);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime);
        // Counts calendar days in local time, not elapsed hours: due 1 a.m. tomorrow, seen at 11
        // p.m. today, gives 1, so "Tomorrow"; two days past gives "2 days overdue".
        var days = DateOnly.FromDateTime(local.DateTime).DayNumber - today.DayNumber;
        if (days < 0) return $"{Math.Abs(days)} day{(Math.Abs(days) == 1 ? "" : "s")} overdue";
        if (days == 0) return "Today";
        if (days == 1) return "Tomorrow";
        return local.ToString("MMM d");
    }
}
