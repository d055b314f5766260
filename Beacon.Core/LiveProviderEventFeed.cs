namespace Beacon.Core;

/// <summary>The event types a provider's feed can show, and their labels.</summary>
public static class LiveProviderEventFeed
{
    private static readonly IReadOnlyList<ChatEventType> TikFinityTypes =
    [
        ChatEventType.Chat, ChatEventType.Gift, ChatEventType.Follow, ChatEventType.Subscription,
        ChatEventType.JoinGalaxy, ChatEventType.JoinStarrySky, ChatEventType.RedEnvelope
    ];

    private static readonly IReadOnlyList<ChatEventType> CommentsOnly = [ChatEventType.Chat];

    /// <summary>TikFinity's Event API gives every supported type; the other sources are shown as comments only.</summary>
    public static IReadOnlyList<ChatEventType> TypesFor(string? providerId) =>
        string.Equals(providerId, LiveProviderCatalog.Default.Id, StringComparison.OrdinalIgnoreCase) ? TikFinityTypes : CommentsOnly;

    public static string Label(ChatEventType type) => type switch
    {
        ChatEventType.Chat => "Comment",
        ChatEventType.Gift => "Gift",
        ChatEventType.Follow => "Follow",
        ChatEventType.Like => "Likes",
        ChatEventType.Subscription => "Subscription",
        ChatEventType.RedEnvelope or ChatEventType.TreasureChest => "Treasure chest",
        ChatEventType.JoinGalaxy => "Join",
        ChatEventType.JoinStarrySky => "Share",
        _ => type.ToString()
    };
}
