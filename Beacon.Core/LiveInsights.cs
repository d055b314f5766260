namespace Beacon.Core;

/// <summary>
/// Compares the creator's own LIVE types. A LIVE is left out of a type's figures when it, or a LIVE
/// in its newcomers' follow-up window, has a recorded connection gap.
/// </summary>
public static class LiveInsights
{
    public static IReadOnlyList<LiveInsightType> Build(CommunityHistory history, CommunityJourney journey)
    {
        var newcomers = journey.People.ToLookup(x => x.FirstSessionId);
        var gapStarts = history.Sessions.Where(x => x.CoverageGaps.Count > 0).Select(x => x.StartedAt).ToArray();
        return history.Sessions
            .Where(x => history.LiveTypes.ContainsKey(x.SessionId))
            .GroupBy(x => history.LiveTypes[x.SessionId].Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(type =>
            {
                var sessions = type.OrderByDescending(x => x.StartedAt).Select(x => new LiveInsightSession(x.SessionId, x.StartedAt,
                    x.PeopleObserved, x.NewPeople, gapStarts.Any(start => start >= x.StartedAt && start <= x.EndedAt + CommunityJourney.FollowUpWindow))).ToArray();
                var included = type.Where(x => !sessions.Single(y => y.SessionId == x.SessionId).Excluded).ToArray();
                return new LiveInsightType(type.Key, sessions, included.Length,
                    included.Length == 0 ? 0 : (int)Math.Round(included.Average(x => x.PeopleObserved)),
                    included.Length == 0 ? 0 : (int)Math.Round(included.Average(x => x.NewPeople)),
                    CommunityJourney.ComebackRate(included.SelectMany(x => newcomers[x.SessionId])));
            })
            .OrderBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}

/// <summary>One LIVE type's figures over its LIVEs that are not excluded.</summary>
public sealed record LiveInsightType(string Label, LiveInsightSession[] Sessions, int Lives, int AveragePeople, int AverageNewPeople, int? ComebackRate)
{
    public string Summary => Lives == 0
        ? "Every LIVE of this type has a connection gap."
        : $"{Lives} LIVEs · {AveragePeople} people and {AverageNewPeople} new on average"
          + (ComebackRate is int rate ? $" · {rate}% of newcomers came back" : string.Empty);
}

public sealed record LiveInsightSession(Guid SessionId, DateTimeOffset StartedAt, int PeopleObserved, int NewPeople, bool Excluded);

/// <summary>A completed LIVE whose type the creator can label.</summary>
public sealed class LiveTypeRow
{
    public Guid SessionId { get; set; }
    public string DateLabel { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
