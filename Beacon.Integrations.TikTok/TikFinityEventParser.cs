/*
 * Turns one UTF-8 JSON frame into a ChatEvent, or reports just its event name. Parse reads the
 * string "event" and the object "data", maps known event names to ChatEventType, then pulls actor,
 * id, timestamp and gift, subscription and envelope details through helpers that return null for
 * missing or mistyped properties, so absent fields fall back instead of failing. Every value is
 * copied out as a string or number before the JsonDocument is disposed at method exit.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Integrations.TikTok;

/// <summary>Parses TikFinity frames without materializing intermediate frame objects.</summary>
public static class TikFinityEventParser
{
    /// <summary>
    /// Hands the event name, which may be null, to LiveSessionEnd.IsStreamEndEvent; this parses the
    /// frame on its own, apart from any Parse call.
    /// </summary>
    public static bool IsStreamEnd(ReadOnlyMemory<byte> utf8Json)
        => LiveSessionEnd.IsStreamEndEvent(EventName(utf8Json));

    /// <summary>
    /// Returns null when the root is not an object or "event" is missing or not a string; malformed
    /// JSON still throws from JsonDocument.Parse.
    /// </summary>
    public static string? EventName(ReadOnlyMemory<byte> utf8Json)
    {
        using var document = JsonDocument.Parse(utf8Json);
        var root = document.RootElement;
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("event", out var type) &&
               type.ValueKind == JsonValueKind.String
            ? type.GetString()
            : null;
    }

    public static ChatEvent? Parse(ReadOnlyMemory<byte> utf8Json)
    {
        using var document = JsonDocument.Parse(utf8Json);
        var root = document.RootElement;
        // Frames lacking a string "event" or an object "data" yield null rather than an exception.
        if (!root.TryGetProperty("event", out var eventType) || eventType.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return null;

        var rawType = eventType.GetString()?.Trim();
        // Names are trimmed and lower-cased before matching, so " Gift " maps to Gift, while
        // rawType keeps its original case; any other name yields null.
        var type = rawType?.ToLowerInvariant() switch
        {
            "chat" => ChatEventType.Chat,
            "member" => ChatEventType.JoinGalaxy,
            "follow" => ChatEventType.Follow,
            "share" => ChatEventType.JoinStarrySky,
            "gift" => ChatEventType.Gift,
            "subscribe" => ChatEventType.Subscription,
            "envelope" => ChatEventType.RedEnvelope,
            _ => (ChatEventType?)null
        };
        if (type is null) return null;

        // User fields come from data.user when it is an object, else from data itself, and the
        // identity lookups below also retry on data directly.
        var actor = data.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object ? user : data;
        var envelope = GetObject(data, "envelopeInfo");
        var userId = GetScalarString(actor, "userId") ?? GetScalarString(data, "userId") ?? string.Empty;
        // Username falls back further to the envelope's sender name, then to an empty string.
        var username = GetString(actor, "uniqueId") ?? GetString(data, "uniqueId") ?? GetString(envelope, "sendUserName") ?? string.Empty;
        var displayName = GetString(actor, "nickname") ?? GetString(data, "nickname") ?? username;
        var avatar = GetString(actor, "profilePictureUrl") ?? GetString(data, "profilePictureUrl");
        var message = type == ChatEventType.Chat ? GetString(data, "comment") : null;
        // A red envelope frame without msgId uses its envelopeId as event id, which the
        // deduplicator then keys on.
        var eventId = GetScalarString(data, "msgId") ?? (type == ChatEventType.RedEnvelope ? GetScalarString(envelope, "envelopeId") : null);
        // A missing or unparseable createTime stamps the event with the current UTC time.
        var timestamp = ParseTimestamp(GetScalarString(data, "createTime")) ?? DateTimeOffset.UtcNow;

        var giftDetails = GetObject(data, "giftDetails");
        var giftId = GetScalarString(data, "giftId");
        var giftName = GetString(giftDetails, "giftName");
        var diamondCount = GetInt(giftDetails, "diamondCount");
        // Clamped to at least 1: a missing value or 0 or -3 gives 1, and 5 stays 5.
        var repeatCount = Math.Max(1, GetInt(data, "repeatCount") ?? 1);
        var repeatEnd = GetBool(data, "repeatEnd");
        var subscriptionType = GetScalarString(data, "subscriptionType");
        var envelopeId = GetScalarString(envelope, "envelopeId");
        var envelopeDiamondCount = GetInt(envelope, "diamondCount");
        var receiverCount = GetInt(envelope, "peopleCount");
        var rawPayload = data.GetRawText();
        var totalDiamondsSpent = 0;
        var groupId = GetScalarString(data, "groupId");
        var giftType = GetInt(giftDetails, "giftType");
        var metadata = new ChatEventMetadata(
            giftId,
            giftName,
            diamondCount,
            repeatCount,
            repeatEnd,
            subscriptionType,
            envelopeId,
            envelopeDiamondCount,
            receiverCount,
            rawPayload,
            totalDiamondsSpent,
            groupId,
            giftType);

        return new ChatEvent(
            userId,
            username,
            displayName,
            type.Value,
            message,
            timestamp,
            eventId,
            avatar,
            rawType,
            metadata);
    }

    /// <summary>
    /// Returns default(JsonElement), whose kind is Undefined, when the property is absent; the
    /// other helpers check for Object first, so lookups on a missing object return null.
    /// </summary>
    private static JsonElement GetObject(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : default;

    private static string? GetString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Numbers come back as their raw JSON text, so a long id such as 7300000000000000000 keeps
    /// every digit instead of being rounded.
    /// </summary>
    private static string? GetScalarString(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Accepts an Int32 JSON number or a string that int.TryParse accepts; fractions, values beyond
    /// Int32 range and other kinds give null.
    /// </summary>
    private static int? GetInt(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var numeric))
            return numeric;

        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Only JSON true and false tokens count; the string "true" gives null.
    /// </summary>
    private static bool? GetBool(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object &&
           parent.TryGetProperty(name, out var value) &&
           value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Values above 10,000,000,000 are read as milliseconds and others as seconds, so 1700000000 is
    /// seconds and 1700000000000 is milliseconds. Non-numeric text or a value outside the
    /// DateTimeOffset range gives null.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? value)
    {
        if (!long.TryParse(value, out var raw)) return null;
        try
        {
            return raw > 10_000_000_000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(raw)
                : DateTimeOffset.FromUnixTimeSeconds(raw);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
