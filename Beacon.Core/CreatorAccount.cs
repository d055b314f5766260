/*
 * Models a creator account: a generated id, display name, kind, platform, optional platform
 * account id, creation time and the viewer profiles it owns, starting empty.
 */
namespace Beacon.Core;

public enum CreatorAccountKind
{
    CompatibilityLocalCreator,
    Workspace,
    ChannelCommunity,
    Legacy,
    MyProfile
}

public sealed class CreatorAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public CreatorAccountKind Kind { get; set; }
    public Platform Platform { get; set; }
    public string? StablePlatformAccountId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<ViewerProfile> Viewers { get; set; } = [];
}
