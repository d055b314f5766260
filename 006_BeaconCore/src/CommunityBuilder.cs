namespace Beacon.Core;

public static partial class CommunityBuilder
{
    /// <summary>Sessions that start within this long after the previous one ended count as one LIVE.</summary>
    public static readonly TimeSpan LogicalSessionContinuationWindow = TimeSpan.FromMinutes(5);
}
