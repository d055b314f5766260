namespace Beacon.Core;

/// <summary>The calendar day that date rules count from.</summary>
public static class MemoryTemporal
{
    /// <summary>Today in the zone (the machine's own when none is given) at the instant now.</summary>
    public static DateOnly TodayIn(DateTimeOffset now, TimeZoneInfo? zone = null) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone ?? TimeZoneInfo.Local).DateTime);
}
