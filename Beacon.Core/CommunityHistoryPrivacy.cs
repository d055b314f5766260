namespace Beacon.Core;

/// <summary>Leaves people (such as the creator's own accounts) out of a community history.</summary>
public static class CommunityHistoryPrivacy
{
    /// <summary>
    /// Removes the people from every LIVE, its memories, activity counts and aliases, and counts each
    /// LIVE again by the reader's rules: returning is seen within 30 days, the rest is unclassified.
    /// </summary>
    public static CommunityHistory WithoutPeople(CommunityHistory history, IReadOnlySet<Guid> people)
    {
        if (people.Count == 0) return history;
        return history with
        {
            Sessions = history.Sessions.Select(session => Without(session, people)).ToArray(),
            Aliases = history.Aliases.Where(x => !people.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value),
            ActivityCounts = history.ActivityCounts.Where(x => !people.Contains(x.ViewerId)).ToArray()
        };
    }

    private static LiveRecap Without(LiveRecap session, IReadOnlySet<Guid> people)
    {
        var kept = session.People.Where(x => !people.Contains(x.ViewerId)).ToArray();
        if (kept.Length == session.People.Length && !session.Memories.Any(x => people.Contains(x.ViewerId))) return session;
        var newcomers = session.Newcomers.Where(x => !people.Contains(x.ViewerId)).ToArray();
        var comebacks = session.Comebacks.Where(x => !people.Contains(x.ViewerId)).ToArray();
        var memories = session.Memories.Where(x => !people.Contains(x.ViewerId)).ToArray();
        var returning = kept.Count(x => x.DaysSincePreviousActivity is <= 30);
        return session with
        {
            PeopleObserved = kept.Length,
            ReturningPeople = returning,
            NewPeople = newcomers.Length,
            UnclassifiedPeople = kept.Length - returning - newcomers.Length,
            LongTimeReturns = comebacks.Length,
            MemoriesSaved = memories.Length,
            PeopleWithMemories = memories.Select(x => x.ViewerId).Distinct().Count(),
            Newcomers = newcomers,
            Comebacks = comebacks,
            Memories = memories,
            People = kept
        };
    }
}
