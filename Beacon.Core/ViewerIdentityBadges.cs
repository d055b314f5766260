namespace Beacon.Core;

/// <summary>One of a person's platform accounts as the HUD shows it; IsCurrentSource marks the account the live event came from.</summary>
public sealed record ViewerIdentityBadge(Platform Platform, string Label, bool IsCurrentSource);

public static class ViewerIdentityBadges
{
    /// <summary>A badge for each linked account, or for the person's own account when none is on file.</summary>
    public static IEnumerable<ViewerIdentityBadge> For(ViewerProfile viewer, IReadOnlyList<ViewerPlatformIdentity> identities, Platform? sourcePlatform, string? sourceStableId)
    {
        var accounts = identities.Count > 0
            ? identities.Select(x => (x.Platform, x.StablePlatformViewerId, x.Username))
            : [(viewer.Platform, viewer.StablePlatformViewerId, viewer.Username)];
        return accounts.Select(x => new ViewerIdentityBadge(
            x.Platform,
            $"{x.Platform} · @{x.Username.TrimStart('@')}",
            x.Platform == sourcePlatform && string.Equals(x.StablePlatformViewerId, sourceStableId, StringComparison.Ordinal)));
    }
}
