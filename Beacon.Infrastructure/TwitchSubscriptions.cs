namespace Beacon.Infrastructure;

/// <summary>The EventSub subscriptions WelriTia opens for a creator's channel.</summary>
public static class TwitchSubscriptions
{
    public static IReadOnlyList<TwitchSubscription> For(string broadcasterUserId)
    {
        var channel = new Dictionary<string, string> { ["broadcaster_user_id"] = broadcasterUserId };
        // Chat is read as the creator, and follows are read with the creator as moderator.
        var asCreator = new Dictionary<string, string> { ["broadcaster_user_id"] = broadcasterUserId, ["user_id"] = broadcasterUserId };
        var asModerator = new Dictionary<string, string> { ["broadcaster_user_id"] = broadcasterUserId, ["moderator_user_id"] = broadcasterUserId };
        return
        [
            new("channel.chat.message", "1", asCreator),
            new("stream.online", "1", channel),
            new("stream.offline", "1", channel),
            new("channel.follow", "2", asModerator),
            new("channel.subscribe", "1", channel)
        ];
    }
}
