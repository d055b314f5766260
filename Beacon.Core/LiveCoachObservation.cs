namespace Beacon.Core;

/// <summary>One thing Live Coach noticed, shown in its list; Detail is the cue's message.</summary>
public sealed record LiveCoachObservation(
    Guid Id,
    string Key,
    string Title,
    string Detail,
    DateTimeOffset OccurredAt,
    CreatorCueCategory Category,
    Guid? ViewerId = null,
    Guid? GoalId = null);
