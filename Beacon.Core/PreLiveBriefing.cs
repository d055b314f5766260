namespace Beacon.Core;

/// <summary>What the Home page puts in front of the creator before a LIVE, from the viewers' memories and follow-ups.</summary>
public static class PreLiveBriefing
{
    /// <summary>How far ahead Coming up looks.</summary>
    public const int ComingUpDays = 7;

    /// <summary>How long after its day a dated memory is still worth asking about.</summary>
    public const int FollowUpDays = 3;

    /// <summary>How long someone with saved context has to be away before they are someone to check in on.</summary>
    public static readonly TimeSpan CheckInAfter = TimeSpan.FromDays(14);

    /// <summary>
    /// Coming up: dated memories whose day falls in the next days, and open follow-ups due in them.
    /// Worth asking: dated memories whose day is today or has just gone, the moment to ask about
    /// them. Each list is soonest first and holds at most <paramref name="limit"/> lines.
    /// </summary>
    public static (IReadOnlyList<BriefingLine> ComingUp, IReadOnlyList<BriefingLine> WorthAsking) BeforeYouGoLive(
        IEnumerable<ViewerProfile> viewers, DateTimeOffset now, int limit, TimeZoneInfo zone)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        var comingUp = new List<(DateOnly Day, BriefingLine Line)>();
        var worthAsking = new List<(DateOnly Day, BriefingLine Line)>();
        foreach (var viewer in viewers)
        {
            var name = ViewerDisplayText.NameOf(viewer);
            foreach (var memory in MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now))
            {
                if (memory.Occurrence is not { } occurrence) continue;
                // A yearly memory is taken in the first year whose days are not more than FollowUpDays gone.
                var (start, end) = MemoryCalendar.ProjectedSpan(occurrence, today.AddDays(-FollowUpDays));
                // A snoozed line waits until the snooze ends; a done or dismissed one stays out for
                // the rest of this occurrence, and a yearly one comes back the next year.
                if (occurrence.EmphasisDismissedUntil is { } until
                    && (until > now || DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(until, zone).DateTime) > end)) continue;
                if (start > today && start.DayNumber - today.DayNumber <= ComingUpDays)
                    comingUp.Add((start, new(name, memory.Summary, DayText(start, today), viewer.Id, memory.Id)));
                else if (start <= today && today.DayNumber - end.DayNumber <= FollowUpDays)
                    worthAsking.Add((start, new(name, memory.Summary, end >= today ? "Today" : "Follow up", viewer.Id, memory.Id)));
            }
            foreach (var reminder in viewer.Reminders.Where(x => !x.IsResolved && x.DueAt > now))
            {
                var due = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(reminder.DueAt!.Value, zone).DateTime);
                if (due.DayNumber - today.DayNumber <= ComingUpDays)
                    comingUp.Add((due, new(name, reminder.Text, DayText(due, today), viewer.Id, null)));
            }
        }
        return (Take(comingUp, limit), Take(worthAsking, limit));
    }

    /// <summary>
    /// People the creator has saved something about (a memory, or a note or tag among
    /// <paramref name="notedViewerIds"/>) who have not been seen for a while, longest-known first.
    /// </summary>
    public static IEnumerable<BriefingLine> CheckInWith(
        IEnumerable<ViewerProfile> viewers, IReadOnlySet<Guid> notedViewerIds, DateTimeOffset now, int limit, TimeZoneInfo zone) =>
        viewers
            .Select(viewer => (Viewer: viewer, Memory: MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now)
                .OrderByDescending(x => x.ApprovedAt).FirstOrDefault()))
            .Where(x => (x.Memory is not null || notedViewerIds.Contains(x.Viewer.Id)) && now - x.Viewer.LastSeenAt >= CheckInAfter)
            .OrderByDescending(x => x.Viewer.TotalSessionsSeen).ThenByDescending(x => x.Viewer.LastSeenAt)
            .Take(limit)
            .Select(x => new BriefingLine(
                ViewerDisplayText.NameOf(x.Viewer),
                x.Memory?.Summary ?? "You saved a note about them.",
                $"Last seen {(int)(now - x.Viewer.LastSeenAt).TotalDays} days ago",
                x.Viewer.Id,
                null));

    /// <summary>Today, Tomorrow, or the weekday and date.</summary>
    internal static string DayText(DateOnly day, DateOnly today) => (day.DayNumber - today.DayNumber) switch
    {
        0 => "Today",
        1 => "Tomorrow",
        -1 => "Yesterday",
        _ => day.ToString("ddd, MMM d")
    };

    private static IReadOnlyList<BriefingLine> Take(List<(DateOnly Day, BriefingLine Line)> lines, int limit) =>
        lines.OrderBy(x => x.Day).ThenBy(x => x.Line.Headline, StringComparer.OrdinalIgnoreCase).Take(limit).Select(x => x.Line).ToList();
}
