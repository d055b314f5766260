namespace Beacon.Core;

/// <summary>Which account is the creator's workspace and which their community, and which viewer rows are the same person.</summary>
public static class CreatorOwnershipRules
{
    private static readonly string[] PlaceholderPrefixes = ["local:", "legacy:", "username:", "fallback:"];

    /// <summary>A provider's own viewer id, not blank and not a placeholder the app made up (such as "local:…").</summary>
    public static bool IsRealStableId(string? stableId) =>
        !string.IsNullOrWhiteSpace(stableId) && stableId.Trim() != "0"
        && !PlaceholderPrefixes.Any(prefix => stableId.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Leaves out the creator's own viewer profile when the creator has confirmed an account.</summary>
    public static IEnumerable<ViewerProfile> ExcludeCreatorSelf(this IEnumerable<ViewerProfile> viewers, CreatorIdentity? creatorSelf) =>
        creatorSelf is null ? viewers : viewers.Where(viewer =>
            !creatorSelf.Matches(viewer.Platform, viewer.StablePlatformViewerId, viewer.Username)
            && !viewer.Identities.Any(x => creatorSelf.Matches(x.Platform, x.StablePlatformViewerId, x.Username)));

    /// <summary>Among the accounts already marked Workspace (else all), the one holding the most creator-level data; ties go to the oldest.</summary>
    public static CreatorAccount ChooseWorkspace(List<CreatorAccount> accounts, Func<Guid, int> creatorDataCount)
    {
        var marked = accounts.Where(x => x.Kind == CreatorAccountKind.Workspace).ToList();
        return (marked.Count > 0 ? marked : accounts)
            .OrderByDescending(x => creatorDataCount(x.Id)).ThenBy(x => x.CreatedAt).ThenBy(x => x.Id).First();
    }

    /// <summary>
    /// The active profile's community when it names another account than the workspace; else the
    /// account marked as a community, or holding viewers, with the most viewers. Null when none.
    /// </summary>
    public static CreatorAccount? ChooseCommunity(List<CreatorAccount> accounts, Guid workspaceId, Guid? activeCommunityId, Func<Guid, int> viewerCount)
    {
        var others = accounts.Where(x => x.Id != workspaceId).ToList();
        if (activeCommunityId is { } active && others.FirstOrDefault(x => x.Id == active) is { } chosen) return chosen;
        return others
            .Where(x => x.Kind == CreatorAccountKind.ChannelCommunity || viewerCount(x.Id) > 0)
            .OrderByDescending(x => x.Kind == CreatorAccountKind.ChannelCommunity)
            .ThenByDescending(x => viewerCount(x.Id)).ThenBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .FirstOrDefault();
    }

    public static CreatorAccountKind Classify(Guid id, Guid workspaceId, Guid? communityId) =>
        id == workspaceId ? CreatorAccountKind.Workspace
        : id == communityId ? CreatorAccountKind.ChannelCommunity
        : CreatorAccountKind.Legacy;

    /// <summary>Two profiles are one person when they are different rows on one platform carrying the same real provider id.</summary>
    public static bool CanConsolidate(ViewerProfile canonical, ViewerProfile duplicate) =>
        canonical.Id != duplicate.Id && canonical.Platform == duplicate.Platform
        && IsRealStableId(canonical.StablePlatformViewerId)
        && string.Equals(canonical.StablePlatformViewerId.Trim(), duplicate.StablePlatformViewerId.Trim(), StringComparison.Ordinal);

    /// <summary>The merged seen window and the summed totals of two profiles of one person.</summary>
    public static (DateTimeOffset FirstSeenAt, DateTimeOffset LastSeenAt, int Sessions, int Comments) Reconcile(ViewerProfile canonical, ViewerProfile duplicate) =>
        (canonical.FirstSeenAt <= duplicate.FirstSeenAt ? canonical.FirstSeenAt : duplicate.FirstSeenAt,
         canonical.LastSeenAt >= duplicate.LastSeenAt ? canonical.LastSeenAt : duplicate.LastSeenAt,
         canonical.TotalSessionsSeen + duplicate.TotalSessionsSeen,
         canonical.TotalCommentsObserved + duplicate.TotalCommentsObserved);
}
