namespace Beacon.Core;

/// <summary>What WelriTia has remembered lately, newest first, for the Home page.</summary>
public static class RecentMemories
{
    /// <summary>Shareable memories approved within <paramref name="window"/> before now, newest first, at most <paramref name="limit"/>.</summary>
    public static IEnumerable<BriefingLine> Recent(IEnumerable<ViewerProfile> viewers, DateTimeOffset now, TimeSpan window, int limit) =>
        viewers
            .SelectMany(viewer => MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now)
                .Where(memory => memory.ApprovedAt <= now && now - memory.ApprovedAt <= window)
                .Select(memory => (Viewer: viewer, Memory: memory)))
            .OrderByDescending(x => x.Memory.ApprovedAt)
            .Take(limit)
            .Select(x => new BriefingLine(
                ViewerDisplayText.NameOf(x.Viewer),
                x.Memory.Summary,
                PreLiveBriefing.DayText(LocalDay(x.Memory.ApprovedAt), LocalDay(now)),
                x.Viewer.Id,
                x.Memory.Id));

    private static DateOnly LocalDay(DateTimeOffset at) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).DateTime);
}
