namespace Beacon.Core;

/// <summary>
/// Where each newcomer went after their first LIVE: New until they come to a later LIVE, Back once
/// they do, Regular once they are seen in enough LIVEs within the regular window.
/// </summary>
public sealed class CommunityJourney
{
    /// <summary>How long after a newcomer's first LIVE a return counts toward the comeback rate.</summary>
    public static readonly TimeSpan FollowUpWindow = TimeSpan.FromDays(30);

    public CommunityJourney(IReadOnlyList<LiveRecap> sessions, DateTimeOffset now)
    {
        var lives = sessions.Where(x => x.StartedAt <= now).OrderBy(x => x.StartedAt).ToArray();
        var seen = lives.SelectMany(live => live.People.Select(person => (person.ViewerId, live.StartedAt)))
            .GroupBy(x => x.ViewerId)
            .ToDictionary(x => x.Key, x => x.Select(y => y.StartedAt).Distinct().Order().ToArray());
        var gapStarts = lives.Where(x => x.CoverageGaps.Count > 0).Select(x => x.StartedAt).ToArray();
        var people = new Dictionary<Guid, JourneyPerson>();
        foreach (var live in lives)
            foreach (var newcomer in live.Newcomers.Where(x => !people.ContainsKey(x.ViewerId)))
            {
                var own = seen.GetValueOrDefault(newcomer.ViewerId, [live.StartedAt]).Where(x => x >= live.StartedAt).ToArray();
                var followUpEnd = live.EndedAt + FollowUpWindow;
                var stage = CommunityBuilder.BecameRegular(own) ? JourneyPerson.Regular
                    : own.Length > 1 ? JourneyPerson.Back : JourneyPerson.New;
                people[newcomer.ViewerId] = new JourneyPerson(newcomer.ViewerId, newcomer.Name, newcomer.Handle, live.SessionId,
                    newcomer.ObservedAt, own.Length, stage,
                    CameBackInTime: own.Length > 1 && own[1] <= followUpEnd,
                    HasFollowUpCoverage: followUpEnd <= now && !gapStarts.Any(x => x >= live.StartedAt && x <= followUpEnd));
            }
        People = people.Values.OrderByDescending(x => x.FirstSeenAt).ToArray();
    }

    /// <summary>Every newcomer in the history, newest first.</summary>
    public JourneyPerson[] People { get; }

    /// <summary>The newcomers first seen inside the period, newest first, with returns followed through now.</summary>
    public JourneySnapshot Cohort(CommunityPeriod period)
    {
        var people = People.Where(x => period.Contains(x.FirstSeenAt)).ToArray();
        return new JourneySnapshot(people, people.Count(x => x.HasFollowUpCoverage), ComebackRate(people));
    }

    /// <summary>The share of newcomers with a complete follow-up window who came back in it; null when none has one.</summary>
    public static int? ComebackRate(IEnumerable<JourneyPerson> people)
    {
        var eligible = people.Where(x => x.HasFollowUpCoverage).ToArray();
        return eligible.Length == 0 ? null : (int)Math.Round(100.0 * eligible.Count(x => x.CameBackInTime) / eligible.Length);
    }
}

/// <summary>
/// A newcomer on their journey. HasFollowUpCoverage is true once the follow-up window after their
/// first LIVE has passed with no recorded connection gap in it.
/// </summary>
public sealed record JourneyPerson(
    Guid ViewerId,
    string DisplayName,
    string Handle,
    Guid FirstSessionId,
    DateTimeOffset FirstSeenAt,
    int Lives,
    string Stage,
    bool CameBackInTime,
    bool HasFollowUpCoverage)
{
    public const string New = "New";
    public const string Back = "Back";
    public const string Regular = "Regular";
}

/// <summary>A cohort of newcomers: Eligible of them have a complete follow-up window.</summary>
public sealed record JourneySnapshot(JourneyPerson[] People, int Eligible, int? ComebackRate);
