namespace Beacon.Core;

/// <summary>
/// What a community goal counts. EndowSeedlings counts newcomers of the goal's month who came
/// back; GardenElements counts those of them who became regulars; ReturningPeople counts people
/// in the month's LIVEs who had been seen before.
/// </summary>
public enum CommunityGoalType
{
    EndowSeedlings,
    GardenElements,
    ReturningPeople
}

/// <summary>A goal with its progress at the moment it was calculated.</summary>
public sealed record CommunityGoalProgress(CreatorCommunityGoal Goal, int Current, string Name)
{
    public int Remaining => Math.Max(0, Goal.Target - Current);
    public string ProgressLabel => $"{Math.Min(Current, Goal.Target)} / {Goal.Target}";
}

/// <summary>Counts a goal's progress from the community history inside the goal's period.</summary>
public static class CommunityGoalCalculator
{
    /// <summary>Progress from the LIVEs that start inside the goal period and before now.</summary>
    public static int Calculate(CreatorCommunityGoal goal, CommunityHistory history, DateTimeOffset now, CommunityJourney? journey = null)
    {
        var end = goal.PeriodEnd < now ? goal.PeriodEnd : now;
        var period = new CommunityPeriod(goal.PeriodStart, end, string.Empty);
        return goal.Type switch
        {
            CommunityGoalType.ReturningPeople => history.Sessions.Where(x => period.Contains(x.StartedAt))
                .SelectMany(x => x.People).Where(x => x.PreviousActivityAt is not null).Select(x => x.ViewerId).Distinct().Count(),
            CommunityGoalType.GardenElements => Cohort().People.Count(x => x.Stage == JourneyPerson.Regular),
            _ => Cohort().People.Count(x => x.Stage != JourneyPerson.New)
        };

        JourneySnapshot Cohort() => (journey ?? new CommunityJourney(history.Sessions, now)).Cohort(period);
    }

    public static string Name(CommunityGoalType type) => type switch
    {
        CommunityGoalType.EndowSeedlings => "Newcomers who come back",
        CommunityGoalType.GardenElements => "Newcomers who become regulars",
        _ => "Returning viewers"
    };
}
