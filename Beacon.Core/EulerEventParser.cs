/*
 * Turns relay JSON frames into EulerParsedMessage records. ParseBatch accepts a batch under
 * "messages" or a lone object with a "type". ParseMessage maps each message's type, or
 * common.method when type is absent, to a short event name, then to a ChatEventType for six
 * forwarded kinds. ToEvent fills a ChatEvent from the data's user and common objects, adding gift
 * metadata for gifts. The Get helpers return null or default instead of throwing when a property
 * is absent or of another kind.
 */
using System.Text.Json;

namespace Beacon.Core;

/// <param name="EventName">Short name of the message: chat, gift, follow, share, member, like, streamEnd, or the Euler type itself.</param>
/// <param name="Event">The normalized event, or null for a message kind that is not forwarded.</param>
public sealed record EulerParsedMessage(string? EventName, ChatEvent? Event, string? MessageType, string? CommonMethod);

/// <summary>Reads Euler's JSON frames: <c>{"messages":[{"type":"WebcastChatMessage","data":{...}}]}</c>.</summary>
public static class EulerEventParser
{
    /// <summary>Malformed JSON throws JsonException.</summary>
    public static IReadOnlyList<EulerParsedMessage> ParseBatch(ReadOnlyMemory<byte> utf8Json)
    {
        // The document is disposed when the method returns, so every element must be read before
        // then.
        using var document = JsonDocument.Parse(utf8Json);
        var root = document.RootElement;
        // A root array, string or number yields an empty list rather than an error.
        if (root.ValueKind != JsonValueKind.Object) return [];
        // A frame is either a batch under "messages" or a single message.
        if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            return root.TryGetProperty("type", out _) ? [ParseMessage(root)] : [];
        // ToArray runs ParseMessage on each element while the document is still alive; non-object
        // entries in the array are skipped.
        return messages.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.Object).Select(ParseMessage).ToArray();
    }

    /// <summary>The category of an error frame (<c>{"error":{"code":"..."}}</c>); never the error's text.</summary>
    public static string? ErrorCategory(ReadOnlyMemory<byte> utf8Json)
    {
        using var document = JsonDocument.Parse(utf8Json);
        var root = document.RootElement;
        // A frame without an error property gives null; an error that is not an object, or has no
        // string code or category, gives "unknown".
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("error", out var error)) return null;
        var category = GetString(error, "code") ?? GetString(error, "category") ?? "unknown";
        // A category longer than 64 characters is cut to its first 64.
        return category.Length <= 64 ? category : category[..64];
    }

    public static bool IsStreamEnd(string? eventName) => LiveSessionEnd.IsStreamEndEvent(eventName);

    private static EulerParsedMessage ParseMessage(JsonElement message)
    {
        var type = GetString(message, "type");
        // A missing or non-object data becomes a default element, which the helpers treat as
        // having no properties.
        var data = message.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
        var common = GetObject(data, "common");
        var method = GetString(common, "method");
        // Example: with no type and common.method "WebcastGiftMessage", the name is "gift"; an
        // unlisted type passes through unchanged, and the name is null when both are absent.
        var eventName = (type ?? method) switch
        {
            "WebcastChatMessage" => "chat",
            "WebcastGiftMessage" => "gift",
            "WebcastMemberMessage" => "member",
            "WebcastLikeMessage" => "like",
            // Follows and shares both arrive as social messages, told apart by displayType.
            "WebcastSocialMessage" => GetString(data, "displayType")?.Contains("follow", StringComparison.OrdinalIgnoreCase) == true ? "follow"
                : GetString(data, "displayType")?.Contains("share", StringComparison.OrdinalIgnoreCase) == true ? "share" : null,
            // Control action 3 is the LIVE ending.
            "WebcastControlMessage" => GetInt(data, "action") == 3 ? "streamEnd" : null,
            var other => other
        };
        // Only these six names produce an event; streamEnd and passed-through types keep their
        // EventName but get a null Event.
        ChatEventType? eventType = eventName switch
        {
            "chat" => ChatEventType.Chat,
            "gift" => ChatEventType.Gift,
            "follow" => ChatEventType.Follow,
            "like" => ChatEventType.Like,
            "member" => ChatEventType.JoinGalaxy,
            "share" => ChatEventType.JoinStarrySky,
            _ => null
        };
        // eventName is non-null whenever eventType is, so the ! hides no null.
        return new EulerParsedMessage(eventName, eventType is null ? null : ToEvent(eventType.Value, eventName!, data, common), type, method);
    }

    private static ChatEvent ToEvent(ChatEventType type, string eventName, JsonElement data, JsonElement common)
    {
        var user = GetObject(data, "user");
        var username = GetString(user, "uniqueId") ?? string.Empty;
        var picture = GetObject(user, "profilePicture");
        // Only the first entry of profilePicture.url is used, and only when it is a string.
        var avatar = picture.ValueKind == JsonValueKind.Object && picture.TryGetProperty("url", out var urls)
                     && urls.ValueKind == JsonValueKind.Array && urls.GetArrayLength() > 0 && urls[0].ValueKind == JsonValueKind.String
            ? urls[0].GetString()
            : null;
        var createTime = GetScalar(common, "createTime");
        // createTime is read as Unix milliseconds; text that is not a whole number above zero
        // falls back to the current time.
        var occurredAt = long.TryParse(createTime, out var ms) && ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.UtcNow;
        ChatEventMetadata? metadata = null;
        if (type == ChatEventType.Gift)
        {
            var gift = GetObject(data, "giftDetails");
            // A repeatCount below 1 or missing becomes 1, so 0 gives 1 and 5 stays 5; the whole
            // data object is kept as raw JSON text.
            metadata = new ChatEventMetadata(GetScalar(data, "giftId"), GetString(gift, "giftName"), GetInt(gift, "diamondCount"),
                Math.Max(1, GetInt(data, "repeatCount") ?? 1), GetBool(data, "repeatEnd"), null, null, null, null,
                data.GetRawText(), 0, GetScalar(data, "groupId"), GetInt(gift, "giftType"));
        }
        // A missing userId becomes empty, the nickname falls back to the username, and comment
        // text is kept only for chat.
        return new ChatEvent(
            GetScalar(user, "userId") ?? string.Empty,
            username,
            GetString(user, "nickname") ?? username,
            type,
            type == ChatEventType.Chat ? GetString(data, "comment") : null,
            occurredAt,
            GetScalar(common, "msgId"),
            avatar,
            eventName,
            metadata);
    }

    private static JsonElement GetObject(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : default;

    private static string? GetString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Numbers keep their raw JSON text, so long ids are not rounded.</summary>
    private static string? GetScalar(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null }
            : null;

    /// <summary>
    /// Fractional or out-of-range numbers give null, so a diamondCount of 3000000000, beyond int,
    /// reads as null.
    /// </summary>
    private static int? GetInt(JsonElement parent, string name)
        => int.TryParse(GetScalar(parent, name), out var parsed) ? parsed : null;

    /// <summary>
    /// Only JSON true and false count; the string "true" gives null.
    /// </summary>
    private static bool? GetBool(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;
}
