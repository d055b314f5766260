namespace Beacon.Core;

/// <summary>A verified account that owned sessions recorded before ownership was tracked, and where it was read from.</summary>
public sealed record VerifiedSessionOwner(string UserId, string Source);

/// <summary>Chooses the verified owner of legacy sessions from the creator's confirmed account or the active TikFinity source.</summary>
public static class SessionOwnershipPolicy
{
    public static VerifiedSessionOwner? VerifiedCreatorFromAccount(CreatorIdentity? account) =>
        account is { IsConfirmed: true } && CreatorOwnershipRules.IsRealStableId(account.StablePlatformUserId)
            ? new VerifiedSessionOwner(account.StablePlatformUserId.Trim(), "creator")
            : null;

    /// <summary>The TikFinity source's owner; with validateSelection the profile must be the selected one.</summary>
    public static VerifiedSessionOwner? VerifiedTikFinityFromProfile(
        TikFinityConnectionProfile profile, Guid activeProfileId, bool validateSelection) =>
        (!validateSelection || profile.Id == activeProfileId) && CreatorOwnershipRules.IsRealStableId(profile.SourceCustomerId)
            ? new VerifiedSessionOwner(profile.SourceCustomerId!.Trim(), "tikfinity")
            : null;

    /// <summary>The creator's confirmed account wins; a TikFinity owner counts only when it has a synchronization token.</summary>
    public static async Task<VerifiedSessionOwner?> SelectLegacySessionOwnerAsync(
        VerifiedSessionOwner? creator,
        Func<string, Task<string?>> synchronizationToken,
        VerifiedSessionOwner? tikFinity)
    {
        if (creator is not null) return creator;
        if (tikFinity is null) return null;
        return string.IsNullOrWhiteSpace(await synchronizationToken(tikFinity.UserId)) ? null : tikFinity;
    }
}

/// <summary>When a stored creator account may be repaired at start-up.</summary>
public enum CreatorRepairCondition
{
    /// <summary>Only while the account still holds the legacy fallback identity.</summary>
    HasLegacyFallback
}
