/*
 * Turns a completed LiveRecap into ready-to-bind text: local date and time labels, a compact
 * duration, a one-line history summary, optional memory and classification notes, and one warning
 * per coverage gap. Everything is computed once in the constructor, and the Has flags only check
 * those results or the recap's counts.
 */
using Beacon.Core;

namespace Beacon.App;

public sealed class LiveRecapDisplay
{
    public string MemoriesDetail { get; } = string.Empty;
    public string ClassificationNote { get; } = string.Empty;

    public LiveRecapDisplay(LiveRecap recap)
    {
        Recap = recap;
        var localStart = recap.StartedAt.ToLocalTime();
        var localEnd = recap.EndedAt.ToLocalTime();
        DateLabel = localStart.ToString("dddd, MMMM d");
        // A window within one local day shows times only; a window crossing midnight adds the
        // month and day to both ends.
        WindowLabel = localStart.Date == localEnd.Date
            ? $"{localStart:h:mm tt} – {localEnd:h:mm tt}"
            : $"{localStart:MMM d, h:mm tt} – {localEnd:MMM d, h:mm tt}";
        DurationLabel = Duration(recap.ObservedDuration);
        HistoryDateLabel = localStart.ToString("MMM d, h:mm tt");
        HistorySummary = recap.HasObservedActivity
            ? $"{CountLabel(recap.PeopleObserved, "person", "people")} · {recap.NewPeople} new · {CountLabel(recap.MemoriesSaved, "memory", "memories")}"
            : "No community activity recorded";
        // MemoriesDetail and ClassificationNote stay empty unless their counts are positive, and
        // the Has flags test that emptiness.
        if (recap.MemoriesSaved > 0)
            MemoriesDetail = recap.PeopleWithMemories == 1
                ? "Across 1 person"
                : $"Across {recap.PeopleWithMemories} people";
        if (recap.UnclassifiedPeople > 0)
            ClassificationNote = recap.UnclassifiedPeople == 1
                ? "1 person isn’t labeled new or returning because earlier history could not be proven."
                : $"{recap.UnclassifiedPeople} people aren’t labeled new or returning because earlier history could not be proven.";
        CoverageWarnings = recap.CoverageGaps.Select(CoverageText).ToArray();
    }

    public Beacon.Core.LiveRecap Recap { get; }
    public string DateLabel { get; }
    public string WindowLabel { get; }
    public string DurationLabel { get; }
    public string HistoryDateLabel { get; }
    public string HistorySummary { get; }
    public bool HasMemoriesDetail => MemoriesDetail.Length > 0;
    public bool HasClassificationNote => ClassificationNote.Length > 0;
    public bool HasNewPeople => Recap.NewPeople > 0;
    public bool HasLongTimeReturns => Recap.LongTimeReturns > 0;
    public bool HasMemories => Recap.MemoriesSaved > 0;
    public IReadOnlyList<string> CoverageWarnings { get; }
    public bool HasCoverageWarnings => CoverageWarnings.Count > 0;

    private static string CoverageText(LiveRecapCoverageGap gap)
    {
        var platform = gap.Platform == Platform.TikTok ? "TikTok" : gap.Platform.ToString();
        var start = gap.StartedAt.ToLocalTime();
        // A gap with no end time means the connection never came back before observation stopped,
        // so a different sentence is used.
        return gap.EndedAt is { } ended
            ? $"WelriTia lost its {platform} connection from {start:h:mm tt} to {ended.ToLocalTime():h:mm tt}. Some activity may be missing from this session."
            : $"WelriTia lost its {platform} connection at {start:h:mm tt}, and observation ended before it returned. Some later activity may be missing from this session.";
    }

    /// <summary>
    /// Seconds are dropped: 1 day 2 h 5 m gives "1d 2h 5m", 90 minutes gives "1h 30m", and 59
    /// seconds gives "0m"; Math.Max keeps a negative minute part from printing.
    /// </summary>
    private static string Duration(TimeSpan duration) =>
        duration.TotalDays >= 1 ? $"{(int)duration.TotalDays}d {duration.Hours}h {duration.Minutes}m"
        : duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
        : $"{Math.Max(0, duration.Minutes)}m";

    /// <summary>
    /// For example, 1 gives "1 person", while 0 or 3 give the plural.
    /// </summary>
    private static string CountLabel(int count, string singular, string plural) =>
        $"{count} {(count == 1 ? singular : plural)}";
}
