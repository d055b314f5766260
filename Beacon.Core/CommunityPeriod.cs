using System.Globalization;

namespace Beacon.Core;

/// <summary>A stretch of time the community is measured over: Start is included, End is not.</summary>
public sealed record CommunityPeriod(DateTimeOffset Start, DateTimeOffset End, string Label)
{
    /// <summary>The range's days back from now; All time starts at the earliest instant.</summary>
    public static CommunityPeriod Rolling(CommunityRange range, DateTimeOffset now) => range switch
    {
        CommunityRange.Last7Days => new(now.AddDays(-7), now, "Last 7 days"),
        CommunityRange.Last30Days => new(now.AddDays(-30), now, "Last 30 days"),
        CommunityRange.Last90Days => new(now.AddDays(-90), now, "Last 90 days"),
        _ => new(DateTimeOffset.MinValue, now, "All time")
    };

    /// <summary>One calendar month, from local midnight on the 1st to local midnight on the 1st of the next.</summary>
    public static CommunityPeriod CalendarMonth(int year, int month, TimeZoneInfo zone)
    {
        var start = new DateTime(year, month, 1);
        return new(At(start, zone), At(start.AddMonths(1), zone), start.ToString("MMMM yyyy", CultureInfo.CurrentCulture));
    }

    /// <summary>One calendar year in the given time zone.</summary>
    public static CommunityPeriod CalendarYear(int year, TimeZoneInfo zone)
    {
        var start = new DateTime(year, 1, 1);
        return new(At(start, zone), At(start.AddYears(1), zone), year.ToString(CultureInfo.InvariantCulture));
    }

    public bool Contains(DateTimeOffset at) => at >= Start && at < End;

    private static DateTimeOffset At(DateTime local, TimeZoneInfo zone) => new(local, zone.GetUtcOffset(local));
}
