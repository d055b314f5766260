namespace Beacon.Core;

/// <summary>Stored as an int in activity rows; keep the values of existing members.</summary>
public enum ChatEventType
{
    Chat,
    Gift,
    Follow,
    Like,
    Subscription,
    RedEnvelope,
    TreasureChest,
    /// <summary>A viewer joined the LIVE (TikFinity "member").</summary>
    JoinGalaxy,
    /// <summary>A viewer shared the LIVE (TikFinity "share").</summary>
    JoinStarrySky
}

/// <summary>One event from a live source, normalized across platforms.</summary>
public sealed record ChatEvent(
    string StableViewerId,
    string Username,
    string DisplayName,
    ChatEventType Type,
    string? Message,
    DateTimeOffset OccurredAt,
    string? EventId = null,
    string? AvatarUrl = null,
    string? RawEventType = null,
    ChatEventMetadata? Metadata = null,
    Platform Platform = Platform.TikTok);

/// <summary>Gift, subscription and envelope details that come with an event.</summary>
public sealed record ChatEventMetadata(
    string? GiftId,
    string? GiftName,
    int? DiamondCount,
    int RepeatCount,
    bool? RepeatEnd,
    string? SubscriptionType,
    string? EnvelopeId,
    int? EnvelopeDiamondCount,
    int? ReceiverCount,
    string RawPayload,
    int TotalDiamondsSpent,
    string? GroupId,
    int? GiftType)
{
    public int? LikeCount { get; init; }
    public int? TreasureChestDiamonds { get; init; }
}
