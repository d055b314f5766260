/*
 * Records that carry one completed LIVE's counts and the people, memories and connection gaps
 * behind them, as LiveRecapBuilder fills them in.
 */
namespace Beacon.Core;

/// <summary>What one completed LIVE (or one logical LIVE of several joined sessions) looked like.</summary>
public sealed record LiveRecap(
    Guid SessionId,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int PeopleObserved,
    int ReturningPeople,
    int NewPeople,
    int UnclassifiedPeople,
    int LongTimeReturns,
    int MemoriesSaved,
    int PeopleWithMemories,
    LiveRecapPerson[] Newcomers,
    LiveRecapPerson[] Comebacks,
    LiveRecapMemory[] Memories)
{
    /// <summary>
    /// Everyone observed, in arrival order as the builder sorts them; Newcomers and Comebacks are
    /// drawn from this list.
    /// </summary>
    public LiveRecapPerson[] People { get; init; } = [];
    public IReadOnlyList<LiveRecapCoverageGap> CoverageGaps { get; init; } = [];
    public bool HasObservedActivity => PeopleObserved > 0;
    /// <summary>
    /// Zero for a session with no end, because the builder then uses the start as the end.
    /// </summary>
    public TimeSpan ObservedDuration => EndedAt - StartedAt;
}

/// <summary>
/// DaysSincePreviousActivity is whole days rounded down, and null when the viewer had no earlier
/// activity.
/// </summary>
public sealed record LiveRecapPerson(
    Guid ViewerId,
    string Name,
    string Handle,
    DateTimeOffset ObservedAt,
    int? DaysSincePreviousActivity,
    DateTimeOffset? PreviousActivityAt,
    DateTimeOffset? FirstActivityAt);

public sealed record LiveRecapMemory(
    Guid MemoryId,
    Guid ViewerId,
    string Name,
    string Handle,
    string Summary,
    DateTimeOffset ApprovedAt);

public sealed record LiveRecapCoverageGap(Platform Platform, DateTimeOffset StartedAt, DateTimeOffset? EndedAt);
