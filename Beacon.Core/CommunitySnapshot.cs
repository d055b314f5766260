namespace Beacon.Core;

/// <summary>The community over one range: its LIVEs newest first, the trend per LIVE oldest first, and its people.</summary>
public sealed class CommunitySnapshot
{
    public IReadOnlyList<LiveRecap> Sessions { get; init; } = [];
    public IReadOnlyList<CommunityTrendPoint> Trend { get; init; } = [];
    /// <summary>Each metric against the same length of time just before the range; empty for All time.</summary>
    public IReadOnlyList<CommunityComparison> Comparisons { get; init; } = [];
    public IReadOnlyList<CommunityPerson> RegularPeople { get; init; } = [];
    public IReadOnlyList<CommunityPerson> BecomingRegularPeople { get; init; } = [];
    /// <summary>People back in the range after a long time away, latest first.</summary>
    public IReadOnlyList<CommunityPerson> CameBackRecently { get; init; } = [];
    /// <summary>Newcomers first seen in the range who came to a later LIVE.</summary>
    public int NewcomersWhoCameBack { get; init; }
    public int Regulars => RegularPeople.Count;
    public bool HasSessions => Sessions.Count > 0;
    public LiveRecap? LatestSession => Sessions.FirstOrDefault();
}

/// <summary>A person in the community overview; SessionsSeen counts their LIVEs in the regular window.</summary>
public sealed record CommunityPerson(
    Guid ViewerId,
    string DisplayName,
    string Handle,
    int SessionsSeen,
    DateTimeOffset LastObservedAt,
    int? DaysSincePreviousActivity);

/// <summary>One LIVE's counts on the trend chart.</summary>
public sealed record CommunityTrendPoint(DateTimeOffset At, int UniquePeople, int ReturningPeople, int NewPeople, int MemoriesSaved);

public enum CommunityTrendMetric
{
    UniquePeople,
    ReturningPeople,
    NewPeople,
    MemoriesSaved
}

/// <summary>A metric's change against the previous period of the same length, in whole percent.</summary>
public sealed record CommunityComparison(string Label, int PercentChange);
