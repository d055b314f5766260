namespace Beacon.Core;

public static partial class CommunityBuilder
{
    /// <summary>Sessions that start within this long after the previous one ended count as one LIVE.</summary>
    public static readonly TimeSpan LogicalSessionContinuationWindow = TimeSpan.FromMinutes(5);

    /// <summary>A regular is seen in at least this many LIVEs within the regular window.</summary>
    public const int RegularLives = 3;
    public static readonly TimeSpan RegularWindow = TimeSpan.FromDays(30);

    /// <summary>The overview of the LIVEs that ended inside the range, newest first, with regulars counted as of now.</summary>
    public static CommunitySnapshot Build(IReadOnlyList<LiveRecap> recaps, CommunityRange range, DateTimeOffset now)
    {
        var period = CommunityPeriod.Rolling(range, now);
        var sessions = InRange(recaps, period.Start, now).OrderByDescending(x => x.EndedAt).ToArray();
        var recent = Seen(recaps, now);
        var comparisons = new List<CommunityComparison>();
        if (range != CommunityRange.AllTime)
        {
            var previous = InRange(recaps, period.Start - (now - period.Start), period.Start).ToArray();
            foreach (var (label, metric) in Metrics)
            {
                var (current, before) = (metric(sessions), metric(previous));
                // With nothing to compare against, no percentage can be given.
                if (before > 0) comparisons.Add(new(label, (int)Math.Round((current - before) * 100.0 / before)));
            }
        }
        return new CommunitySnapshot
        {
            Sessions = sessions,
            Trend = sessions.OrderBy(x => x.StartedAt)
                .Select(x => new CommunityTrendPoint(x.StartedAt, x.PeopleObserved, x.ReturningPeople, x.NewPeople, x.MemoriesSaved)).ToArray(),
            Comparisons = comparisons,
            RegularPeople = recent.Where(x => x.SessionsSeen >= RegularLives).ToArray(),
            BecomingRegularPeople = recent.Where(x => x.SessionsSeen == RegularLives - 1).ToArray(),
            CameBackRecently = sessions.SelectMany(x => x.Comebacks).GroupBy(x => x.ViewerId)
                .Select(x => x.MaxBy(y => y.ObservedAt)!).OrderByDescending(x => x.ObservedAt)
                .Select(x => new CommunityPerson(x.ViewerId, x.Name, x.Handle, sessions.Count(y => y.People.Any(p => p.ViewerId == x.ViewerId)),
                    x.ObservedAt, x.DaysSincePreviousActivity)).ToArray(),
            NewcomersWhoCameBack = new CommunityJourney(recaps, now).Cohort(period).People.Count(x => x.Stage != JourneyPerson.New)
        };
    }

    /// <summary>The people who are regulars now: seen in at least RegularLives LIVEs in the last RegularWindow.</summary>
    public static IReadOnlyList<CommunityPerson> BuildRegulars(IEnumerable<LiveRecap> sessions, DateTimeOffset? now = null) =>
        Seen(sessions, now ?? DateTimeOffset.UtcNow).Where(x => x.SessionsSeen >= RegularLives).ToArray();

    /// <summary>True when some RegularLives of the ordered LIVE start times fall within one regular window.</summary>
    public static bool BecameRegular(IReadOnlyList<DateTimeOffset> lives)
    {
        for (var i = RegularLives - 1; i < lives.Count; i++)
            if (lives[i] - lives[i - RegularLives + 1] <= RegularWindow) return true;
        return false;
    }

    private static readonly (string Label, Func<IReadOnlyList<LiveRecap>, int> Metric)[] Metrics =
    [
        ("Unique people", x => x.SelectMany(y => y.People).Select(y => y.ViewerId).Distinct().Count()),
        ("Returning people", x => x.SelectMany(y => y.People).Where(y => y.PreviousActivityAt is not null).Select(y => y.ViewerId).Distinct().Count()),
        ("New people", x => x.SelectMany(y => y.Newcomers).Select(y => y.ViewerId).Distinct().Count()),
        ("Memories saved", x => x.Sum(y => y.MemoriesSaved))
    ];

    private static IEnumerable<LiveRecap> InRange(IEnumerable<LiveRecap> recaps, DateTimeOffset start, DateTimeOffset end) =>
        recaps.Where(x => x.EndedAt >= start && x.EndedAt <= end);

    /// <summary>Everyone seen in the regular window before now, most LIVEs first.</summary>
    private static CommunityPerson[] Seen(IEnumerable<LiveRecap> recaps, DateTimeOffset now) =>
        InRange(recaps, now - RegularWindow, now)
            .SelectMany(live => live.People.DistinctBy(x => x.ViewerId))
            .GroupBy(x => x.ViewerId)
            .Select(x =>
            {
                var latest = x.MaxBy(y => y.ObservedAt)!;
                return new CommunityPerson(x.Key, latest.Name, latest.Handle, x.Count(), latest.ObservedAt, latest.DaysSincePreviousActivity);
            })
            .OrderByDescending(x => x.SessionsSeen).ThenByDescending(x => x.LastObservedAt)
            .ToArray();
}
