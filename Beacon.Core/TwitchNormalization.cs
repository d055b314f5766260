/*
 * Reads detached EventSub notifications into app-level values: checks for stream online and
 * offline by subscription type, the stream start time, and a ChatEvent for chat, follow and
 * subscribe notifications. Field access goes through the protocol's GetString and GetObject, so
 * missing fields become null or empty strings rather than exceptions.
 */
using System.Text.Json;
using static Beacon.Core.TwitchEventSubProtocol;

namespace Beacon.Core;

/// <summary>Turns EventSub notifications into the app's events.</summary>
public static class TwitchNormalization
{
    public static bool IsStreamOnline(TwitchEventSubMessage message) => message.SubscriptionType == "stream.online";

    public static bool IsStreamOffline(TwitchEventSubMessage message) => message.SubscriptionType == "stream.offline";

    public static DateTimeOffset? StartedAt(TwitchEventSubMessage message) => ParseTime(GetString(message.Event, "started_at"));

    /// <summary>Chat messages, follows and subscriptions; null for any other notification.</summary>
    public static ChatEvent? ToChatEvent(TwitchEventSubMessage message)
    {
        ChatEventType? type = message.SubscriptionType switch
        {
            "channel.chat.message" => ChatEventType.Chat,
            "channel.follow" => ChatEventType.Follow,
            "channel.subscribe" => ChatEventType.Subscription,
            _ => null
        };
        var data = message.Event;
        // Also null when Event is not an object, such as the default element Parse leaves for
        // frames without an event.
        if (type is null || data.ValueKind != JsonValueKind.Object) return null;
        // Chat names its viewer "chatter"; the other events name the viewer "user".
        var who = type == ChatEventType.Chat ? "chatter_user" : "user";
        // A missing login becomes empty, and the display name falls back to the login. The event's
        // message_id is preferred over the envelope id, and a missing timestamp is replaced by the
        // current UTC time.
        var login = GetString(data, who + "_login") ?? string.Empty;
        return new ChatEvent(
            GetString(data, who + "_id") ?? string.Empty,
            login,
            GetString(data, who + "_name") ?? login,
            type.Value,
            type == ChatEventType.Chat ? GetString(GetObject(data, "message"), "text") : null,
            message.Timestamp ?? DateTimeOffset.UtcNow,
            GetString(data, "message_id") ?? message.MessageId,
            RawEventType: message.SubscriptionType,
            Platform: Platform.Twitch);
    }
}
