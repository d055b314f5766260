namespace Beacon.Core;

/// <summary>Who has been seen lately: a person not seen for 15 days or more counts as inactive.</summary>
public static class ViewerActivity
{
    private static readonly TimeSpan InactiveAfter = TimeSpan.FromDays(15);

    public static IReadOnlyList<ViewerProfile> Active(IEnumerable<ViewerProfile> viewers, DateTimeOffset now) =>
        viewers.Where(x => now - x.LastSeenAt < InactiveAfter).ToList();

    public static IReadOnlyList<ViewerProfile> Inactive(IEnumerable<ViewerProfile> viewers, DateTimeOffset now) =>
        viewers.Where(x => now - x.LastSeenAt >= InactiveAfter).ToList();
}
