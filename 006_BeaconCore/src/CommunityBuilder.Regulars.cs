namespace Beacon.Core;

public static partial class CommunityBuilder
{
    /// <summary>How far back from the latest LIVE appearances count toward being a regular.</summary>
    public static readonly TimeSpan RegularWindow = TimeSpan.FromDays(30);

    /// <summary>How many LIVEs within the window make someone a regular.</summary>
    public const int RegularMinimumLives = 3;

    /// <summary>
    /// The people seen in at least <see cref="RegularMinimumLives"/> LIVEs in the 30 days up to the
    /// latest LIVE, each by their latest appearance, most LIVEs first.
    /// </summary>
    public static IReadOnlyList<LiveRecapPerson> BuildRegulars(IEnumerable<LiveRecap> sessions)
    {
        var all = sessions.ToList();
        if (all.Count == 0) return [];
        var from = all.Max(x => x.EndedAt) - RegularWindow;
        return all.Where(x => x.EndedAt >= from)
            .SelectMany(session => session.People.DistinctBy(x => x.ViewerId))
            .GroupBy(x => x.ViewerId)
            .Where(x => x.Count() >= RegularMinimumLives)
            .OrderByDescending(x => x.Count()).ThenBy(x => x.First().Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.MaxBy(person => person.ObservedAt)!)
            .ToList();
    }
}
