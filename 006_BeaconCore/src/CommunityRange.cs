namespace Beacon.Core;

/// <summary>How far back the community pages look. Week is the Live Coach's rolling seven days.</summary>
public enum CommunityRange
{
    Last7Days,
    Last30Days,
    Last90Days,
    AllTime,
    Week
}
