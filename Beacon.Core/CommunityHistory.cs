namespace Beacon.Core;

/// <summary>A community's completed LIVEs, newest first, with their titles and each person's other names.</summary>
public sealed record CommunityHistory(
    LiveRecap[] Sessions,
    Dictionary<Guid, string> LiveTypes,
    Dictionary<Guid, string[]> Aliases)
{
    public IReadOnlyList<CommunityActivityCount> ActivityCounts { get; init; } = [];
}

public sealed record CommunityActivityCount(Guid SessionId, Guid ViewerId, ChatEventType EventType, int Count);
