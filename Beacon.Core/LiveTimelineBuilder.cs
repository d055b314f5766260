namespace Beacon.Core;

public enum LiveTimelineEventKind
{
    Started,
    Person,
    Memory,
    Goal,
    CoverageGap,
    Ended
}

/// <summary>One moment of a LIVE. ViewerId opens the person, GoalId the Goals tab.</summary>
public sealed record LiveTimelineEvent(DateTimeOffset At, LiveTimelineEventKind Kind, string Title, string Detail, Guid? ViewerId = null, Guid? GoalId = null)
{
    public string TimeLabel => At.ToLocalTime().ToString("h:mm tt");
}

/// <summary>A LIVE replayed as its events in time order.</summary>
public sealed record LiveTimeline(LiveRecap Recap, string? LiveType, IReadOnlyList<LiveTimelineEvent> Events);

/// <summary>Replays one LIVE: who arrived, which memories were saved, where the connection dropped and which goals moved.</summary>
public static class LiveTimelineBuilder
{
    public static LiveTimeline Build(
        LiveRecap recap,
        IReadOnlyList<LiveRecap> sessions,
        IReadOnlyDictionary<Guid, string> liveTypes,
        IReadOnlyList<ViewerMemory> memories,
        IReadOnlyList<CreatorCommunityGoal> goals)
    {
        var type = liveTypes.GetValueOrDefault(recap.SessionId);
        var names = recap.People.Select(x => (x.ViewerId, x.Name)).Concat(recap.Memories.Select(x => (x.ViewerId, x.Name)))
            .DistinctBy(x => x.ViewerId).ToDictionary(x => x.ViewerId, x => x.Name);
        var newcomers = recap.Newcomers.Select(x => x.ViewerId).ToHashSet();
        var events = new List<LiveTimelineEvent>
        {
            new(recap.StartedAt, LiveTimelineEventKind.Started, "LIVE started", type ?? string.Empty),
            new(recap.EndedAt, LiveTimelineEventKind.Ended, "LIVE ended",
                $"{recap.PeopleObserved} people · {recap.NewPeople} new · {recap.MemoriesSaved} memories")
        };
        events.AddRange(recap.People.Select(x => new LiveTimelineEvent(x.ObservedAt, LiveTimelineEventKind.Person, x.Name,
            newcomers.Contains(x.ViewerId) ? "First LIVE with you"
            : x.DaysSincePreviousActivity is >= 30 ? $"Back after {x.DaysSincePreviousActivity} days"
            : x.PreviousActivityAt is not null ? "Returning" : "Here again", x.ViewerId)));
        // Only people in this LIVE's history are shown, so people the history leaves out stay out.
        events.AddRange(memories.Where(x => !x.IsArchived && x.ApprovedAt >= recap.StartedAt && x.ApprovedAt <= recap.EndedAt
                && names.ContainsKey(x.ViewerProfileId))
            .Select(x => new LiveTimelineEvent(x.ApprovedAt, LiveTimelineEventKind.Memory, "Memory saved",
                $"{names[x.ViewerProfileId]}: {x.Summary}", x.ViewerProfileId)));
        events.AddRange(recap.CoverageGaps.Select(x => new LiveTimelineEvent(x.StartedAt, LiveTimelineEventKind.CoverageGap,
            $"{x.Platform} connection lost",
            x.EndedAt is { } ended ? $"Back at {ended.ToLocalTime():h:mm tt}. Some activity may be missing."
                : "Observation ended before it returned. Later activity may be missing.")));
        // A goal moment is a goal whose progress this LIVE moved: progress with the LIVEs up to it
        // against progress with those before it.
        var before = new CommunityHistory(sessions.Where(x => x.StartedAt < recap.StartedAt && x.SessionId != recap.SessionId).ToArray(),
            new Dictionary<Guid, string>(), new Dictionary<Guid, string[]>());
        var after = before with { Sessions = [.. before.Sessions, recap] };
        foreach (var goal in goals.Where(x => x.PeriodStart <= recap.StartedAt && x.PeriodEnd > recap.StartedAt))
        {
            var was = CommunityGoalCalculator.Calculate(goal, before, recap.EndedAt);
            var now = CommunityGoalCalculator.Calculate(goal, after, recap.EndedAt);
            if (now <= was) continue;
            events.Add(new(recap.EndedAt, LiveTimelineEventKind.Goal, was < goal.Target && now >= goal.Target ? "Goal reached" : "Goal progress",
                $"{CommunityGoalCalculator.Name(goal.Type)}: {Math.Min(now, goal.Target)} / {goal.Target}", GoalId: goal.Id));
        }
        return new LiveTimeline(recap, type, events.OrderBy(x => x.At).ThenBy(x => x.Kind).ToArray());
    }
}
