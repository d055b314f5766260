namespace Beacon.Core;

/// <summary>A memory placed on the calendar; a yearly memory gives one entry per year in the window.</summary>
public sealed class CalendarEntry
{
    public Guid MemoryId { get; init; }
    public Guid ViewerProfileId { get; init; }
    public string? ViewerName { get; init; }
    public string? Title { get; init; }
    public string? Summary { get; init; }
    public DateOnly StartsOn { get; init; }
    public DateOnly EndsOn { get; init; }
    public OccurrencePrecision Precision { get; init; }
    public OccurrenceRecurrence? Recurrence { get; init; }
    public string? SourceNote { get; init; }
    public bool IsRange => EndsOn > StartsOn;
    public bool IsRecurring => Recurrence == OccurrenceRecurrence.Annual;
    public string DateLabel => IsRange ? $"{StartsOn:MMM d} – {EndsOn:MMM d}" : $"{StartsOn:MMM d}";
    public string PrecisionNote => IsRecurring ? "Every year" : Precision == OccurrencePrecision.Range ? "Date range" : string.Empty;
}

/// <summary>A remembered item that has no date yet.</summary>
public sealed class UnplacedMemory
{
    public Guid MemoryId { get; init; }
    public Guid ViewerProfileId { get; init; }
    public string? ViewerName { get; init; }
    public string? Title { get; init; }
    public string? Summary { get; init; }
    public string? SourceExpression { get; init; }
    public bool IsDated { get; set; }
    public bool HasSourceExpression => !string.IsNullOrWhiteSpace(SourceExpression);
    public string Label => $"{ViewerName}: {Summary}";
    /// <summary>What is known of its day: the words it was said in, or the date it carries.</summary>
    public string? When { get; init; }
}

/// <summary>One cell of the month grid: its day and the entries that fall on it.</summary>
public sealed class CalendarDay
{
    public DateOnly Date { get; init; }
    public bool IsInMonth { get; init; }
    public bool IsToday { get; init; }
    public IReadOnlyList<CalendarEntry> Entries { get; init; } = [];
    public int DayNumber => Date.Day;
}

/// <summary>A month as the Calendar draws it: the grid's days, the entries placed on them, and dated entries with no day to sit on.</summary>
public sealed class CalendarMonth
{
    public string Title { get; init; } = string.Empty;
    public IReadOnlyList<CalendarDay> Days { get; init; } = [];
    public IReadOnlyList<CalendarEntry> Entries { get; init; } = [];
    public IReadOnlyList<CalendarEntry> UnplacedEntries { get; init; } = [];
    public bool IsEmpty => Entries.Count == 0;
}

public static class MemoryCalendar
{
    /// <summary>The occurrence's days as they next fall: a yearly one in the year it next ends on or after today (last year's when it runs into this one).</summary>
    public static (DateOnly Start, DateOnly End) ProjectedSpan(MemoryOccurrence occurrence, DateOnly today) =>
        occurrence.Recurrence != OccurrenceRecurrence.Annual ? (occurrence.StartsOn, occurrence.EndsOn)
        : new[] { today.Year - 1, today.Year, today.Year + 1 }.Select(year => Shift(occurrence, year)).First(x => x.Item2 >= today);

    /// <summary>When a memory happens, in words: its days and how far they are from today.</summary>
    public static string WhenText(MemoryOccurrence? occurrence, DateOnly today)
    {
        if (occurrence is null) return "No date yet";
        var (start, end) = ProjectedSpan(occurrence, today);
        var format = start.Year == today.Year ? "MMM d" : "MMM d, yyyy";
        var days = end > start ? $"{start.ToString(format)} – {end.ToString(format)}" : start.ToString(format);
        var distance = start <= today && today <= end ? "today"
            : start > today
                ? start.DayNumber - today.DayNumber == 1 ? "tomorrow" : $"in {start.DayNumber - today.DayNumber} days"
                : today.DayNumber - end.DayNumber == 1 ? "yesterday" : $"{today.DayNumber - end.DayNumber} days ago";
        return occurrence.Recurrence == OccurrenceRecurrence.Annual
            ? $"Every year · {days} ({distance})"
            : $"{days} ({distance})";
    }

    /// <summary>The month to draw: today's while the calendar follows today (or has none yet), else the one chosen.</summary>
    public static (int Year, int Month) MonthToShow(bool followsToday, int year, int month, DateOnly today) =>
        followsToday || year < 1 || month is < 1 or > 12 ? (today.Year, today.Month) : (year, month);

    /// <summary>The days a Monday-first grid shows for the month: from the Monday on or before the 1st to the Sunday on or after its last day.</summary>
    public static (DateOnly From, DateOnly To) GridRange(int year, int month)
    {
        var first = new DateOnly(year, month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        return (first.AddDays(-(((int)first.DayOfWeek + 6) % 7)), last.AddDays((7 - (int)last.DayOfWeek) % 7));
    }

    /// <summary>
    /// The month's grid with each entry on every day it covers. Entries of unknown precision carry a
    /// date but no day to stand on, so they are handed back as unplaced, once per memory.
    /// </summary>
    public static CalendarMonth Build(int year, int month, IReadOnlyList<CalendarEntry> entries, DateOnly today)
    {
        var (from, to) = GridRange(year, month);
        var placed = entries.Where(x => x.Precision != OccurrencePrecision.Unknown).ToList();
        var days = new List<CalendarDay>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var date = day;
            days.Add(new CalendarDay
            {
                Date = date,
                IsInMonth = date.Month == month,
                IsToday = date == today,
                Entries = placed.Where(x => x.StartsOn <= date && x.EndsOn >= date).ToList()
            });
        }
        return new CalendarMonth
        {
            Title = new DateOnly(year, month, 1).ToString("MMMM yyyy"),
            Days = days,
            Entries = placed.Where(x => x.StartsOn <= to && x.EndsOn >= from).ToList(),
            UnplacedEntries = entries.Where(x => x.Precision == OccurrencePrecision.Unknown).DistinctBy(x => x.MemoryId).ToList()
        };
    }

    /// <summary>A dated entry that cannot be placed, listed with the memories waiting for a day.</summary>
    public static UnplacedMemory AsUnplaced(CalendarEntry entry) => new()
    {
        MemoryId = entry.MemoryId,
        ViewerProfileId = entry.ViewerProfileId,
        ViewerName = entry.ViewerName,
        Title = entry.Title,
        Summary = entry.Summary,
        IsDated = true,
        When = entry.DateLabel
    };

    /// <summary>Entries overlapping the window, ordered by start day then viewer name.</summary>
    public static IReadOnlyList<CalendarEntry> Entries(IEnumerable<(ViewerProfile viewer, ViewerMemory memory)> memories, DateOnly from, DateOnly to)
    {
        var entries = new List<CalendarEntry>();
        foreach (var (viewer, memory) in memories)
        {
            if (memory.Occurrence is not { } occurrence) continue;
            var spans = occurrence.Recurrence == OccurrenceRecurrence.Annual
                ? Enumerable.Range(from.Year - 1, to.Year - from.Year + 2).Select(year => Shift(occurrence, year))
                : [(occurrence.StartsOn, occurrence.EndsOn)];
            foreach (var (start, end) in spans.Where(x => x.Item1 <= to && x.Item2 >= from))
                entries.Add(new CalendarEntry
                {
                    MemoryId = memory.Id,
                    ViewerProfileId = viewer.Id,
                    ViewerName = ViewerDisplayText.NameOf(viewer),
                    Title = memory.Summary,
                    Summary = memory.Summary,
                    StartsOn = start,
                    EndsOn = end,
                    Precision = occurrence.Precision,
                    Recurrence = occurrence.Recurrence,
                    SourceNote = string.IsNullOrWhiteSpace(occurrence.SourceExpression) ? null : $"From “{occurrence.SourceExpression}”"
                });
        }
        return entries.OrderBy(x => x.StartsOn).ThenBy(x => x.ViewerName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Memories with no occurrence, newest first; alsoInclude is listed even when it has one.</summary>
    public static IReadOnlyList<UnplacedMemory> NeedingADate(IEnumerable<(ViewerProfile viewer, ViewerMemory memory)> memories, Guid? alsoInclude) =>
        memories.Where(x => x.memory.Occurrence is null || x.memory.Id == alsoInclude)
            .OrderByDescending(x => x.memory.ApprovedAt)
            .Select(x => new UnplacedMemory
            {
                MemoryId = x.memory.Id,
                ViewerProfileId = x.viewer.Id,
                ViewerName = ViewerDisplayText.NameOf(x.viewer),
                Title = x.memory.Summary,
                Summary = x.memory.Summary,
                SourceExpression = x.memory.UnresolvedTemporalExpression,
                When = x.memory.UnresolvedTemporalExpression,
                IsDated = x.memory.Occurrence is not null
            }).ToList();

    private static (DateOnly, DateOnly) Shift(MemoryOccurrence occurrence, int year)
    {
        var start = new DateOnly(year, occurrence.StartsOn.Month, Math.Min(occurrence.StartsOn.Day, DateTime.DaysInMonth(year, occurrence.StartsOn.Month)));
        return (start, start.AddDays(occurrence.EndsOn.DayNumber - occurrence.StartsOn.DayNumber));
    }
}
