namespace Beacon.Core;

/// <summary>How far back the community pages look.</summary>
public enum CommunityRange
{
    Last7Days,
    Last30Days,
    Last90Days,
    AllTime
}
