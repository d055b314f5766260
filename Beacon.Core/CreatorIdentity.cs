namespace Beacon.Core;

/// <summary>The creator's own platform account, so the creator is never listed as a viewer; other platforms' accounts sit in OtherAccounts.</summary>
public sealed class CreatorIdentity
{
    public Platform Platform { get; set; }
    public string StablePlatformUserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public DateTimeOffset? ConfirmedAt { get; set; }
    public List<CreatorIdentity> OtherAccounts { get; set; } = [];

    public bool IsConfirmed => ConfirmedAt is not null
        && (CreatorOwnershipRules.IsRealStableId(StablePlatformUserId) || !string.IsNullOrWhiteSpace(Username));

    /// <summary>The account in use: this first one; <see cref="OtherAccounts"/> hold the other platforms.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CreatorIdentity ActiveAccount => this;

    /// <summary>The real platform id the creator's data is kept under, or null while the account has none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SyncUserId => CreatorOwnershipRules.IsRealStableId(StablePlatformUserId) ? StablePlatformUserId.Trim() : null;

    public CreatorIdentity? AccountFor(Platform platform) =>
        Platform == platform && IsConfirmed ? this : OtherAccounts.FirstOrDefault(x => x.Platform == platform);

    public void SetAccount(Platform platform, string stableUserId, string username, DateTimeOffset confirmedAt)
    {
        var account = Platform == platform || !IsConfirmed ? this : AccountFor(platform);
        if (account is null) OtherAccounts.Add(account = new CreatorIdentity());
        account.Platform = platform;
        account.StablePlatformUserId = stableUserId.Trim();
        account.Username = username.Trim().TrimStart('@');
        account.ConfirmedAt = confirmedAt;
    }

    /// <summary>
    /// Forgets this platform's account. When it was the first account, the next one takes its
    /// place, so the identity stays confirmed while any account is left.
    /// </summary>
    public void ClearAccount(Platform platform)
    {
        OtherAccounts.RemoveAll(x => x.Platform == platform);
        if (Platform != platform) return;
        var next = OtherAccounts.FirstOrDefault() ?? new CreatorIdentity { Platform = platform };
        OtherAccounts.Remove(next);
        Platform = next.Platform;
        StablePlatformUserId = next.StablePlatformUserId;
        Username = next.Username;
        ConfirmedAt = next.ConfirmedAt;
    }

    /// <summary>True when a confirmed account of this platform has the same real stable id, or the same username ignoring case and '@'.</summary>
    public bool Matches(Platform platform, string? stableId, string? username)
    {
        var account = AccountFor(platform);
        if (account is not { IsConfirmed: true }) return false;
        if (CreatorOwnershipRules.IsRealStableId(account.StablePlatformUserId) && CreatorOwnershipRules.IsRealStableId(stableId))
            return string.Equals(account.StablePlatformUserId, stableId!.Trim(), StringComparison.Ordinal);
        var name = username?.Trim().TrimStart('@');
        return !string.IsNullOrWhiteSpace(account.Username) && !string.IsNullOrEmpty(name)
            && string.Equals(account.Username.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase);
    }
}
