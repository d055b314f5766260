/*
 * Gathers the pure helpers for Twitch's EventSub WebSocket. They decide from a close code whether
 * to reconnect and how to word it, turn a raw text frame into a TwitchEventSubMessage, and vet
 * reconnect addresses. Parse reads metadata and payload through GetObject and GetString, which
 * return default or null instead of throwing when a property is missing or of the wrong kind, so a
 * partial frame still yields a record. TwitchNormalization imports the same internal helpers to
 * read fields of the detached event object.
 */
using System.Globalization;
using System.Text.Json;

namespace Beacon.Core;

/// <summary>Twitch's EventSub WebSocket: its address, close codes and message envelope.</summary>
public static class TwitchEventSubProtocol
{
    /// <summary>Twitch's own address; a session may be given another (a stand-in) from settings.</summary>
    public static Uri EndpointUri { get; } = new("wss://eventsub.wss.twitch.tv/ws");

    /// <summary>4001 (the client sent a message) and 4003 (no subscription in time) would only repeat on a new socket.</summary>
    public static bool ShouldReconnect(int? closeCode) => closeCode is not (4001 or 4003);

    /// <summary>
    /// A code outside 4000–4007 falls through to the generic wording with its number, so 1006 gives
    /// "...(code 1006)."
    /// </summary>
    public static string Describe(int? closeCode) => closeCode switch
    {
        null => "Twitch closed the event connection without a reason.",
        4000 => "Twitch had an internal problem with the event connection.",
        4001 => "Twitch closed the event connection because WelriTia sent it a message.",
        4002 => "Twitch closed the event connection after a failed ping.",
        4003 => "Twitch closed the event connection because no event subscription was made in time.",
        4004 => "Twitch closed the event connection after its reconnect time ran out.",
        4005 => "The Twitch event connection timed out.",
        4006 => "The Twitch event connection hit a network error.",
        4007 => "Twitch refused the reconnect address.",
        _ => $"Twitch closed the event connection (code {closeCode})."
    };

    /// <summary>Null for text that is not an EventSub message.</summary>
    public static TwitchEventSubMessage? Parse(string json)
    {
        try
        {
            // The document is disposed when the try block ends, so the event object is cloned
            // before it leaves; an uncloned JsonElement would refer to released memory.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var metadata = GetObject(root, "metadata");
            TwitchEventSubMessageType? type = GetString(metadata, "message_type") switch
            {
                "session_welcome" => TwitchEventSubMessageType.Welcome,
                "session_keepalive" => TwitchEventSubMessageType.Keepalive,
                "notification" => TwitchEventSubMessageType.Notification,
                "session_reconnect" => TwitchEventSubMessageType.Reconnect,
                "revocation" => TwitchEventSubMessageType.Revocation,
                _ => null
            };
            // A missing or unknown message_type marks the text as not an EventSub frame, and the
            // method returns null instead of guessing a type.
            if (type is null) return null;
            var payload = GetObject(root, "payload");
            var session = GetObject(payload, "session");
            var subscription = GetObject(payload, "subscription");
            var data = GetObject(payload, "event");
            // keepalive_timeout_seconds must be a JSON number that fits an Int32. A value of 10
            // gives ten seconds, while a string or 10.5 leaves KeepaliveTimeout null.
            var keepalive = session.ValueKind == JsonValueKind.Object && session.TryGetProperty("keepalive_timeout_seconds", out var seconds)
                            && seconds.ValueKind == JsonValueKind.Number && seconds.TryGetInt32(out var s) ? TimeSpan.FromSeconds(s) : (TimeSpan?)null;
            // SubscriptionType takes payload.subscription.type, else metadata.subscription_type,
            // else the empty string, so it is never null.
            return new TwitchEventSubMessage(
                type.Value,
                GetString(metadata, "message_id"),
                ParseTime(GetString(metadata, "message_timestamp")),
                GetString(session, "id"),
                keepalive,
                GetString(session, "reconnect_url"),
                GetString(subscription, "type") ?? GetString(metadata, "subscription_type") ?? string.Empty,
                GetString(subscription, "status"),
                data.ValueKind == JsonValueKind.Object ? data.Clone() : default);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // JsonException covers malformed text, and InvalidOperationException covers an element
            // read as the wrong kind. Either way the caller gets the same null as for a
            // non-EventSub frame.
            return null;
        }
    }

    /// <summary>Only a wss address, or a ws address on this machine (a stand-in), is followed.</summary>
    public static bool IsUsableReconnectUrl(string? url, out string? address)
    {
        address = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                  && (uri.Scheme == "wss" || uri.Scheme == "ws" && uri.IsLoopback)
            ? uri.AbsoluteUri
            : null;
        return address is not null;
    }

    /// <summary>
    /// A timestamp without an offset is taken as UTC rather than local time; null or unparsable
    /// text yields null.
    /// </summary>
    internal static DateTimeOffset? ParseTime(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;

    /// <summary>
    /// When the parent is not an object, or the child is missing or not an object, the result is
    /// default(JsonElement) with ValueKind Undefined, so calls can be chained without null checks.
    /// </summary>
    internal static JsonElement GetObject(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : default;

    /// <summary>
    /// Only string values are returned; a number, true or JSON null under the name gives null.
    /// </summary>
    internal static string? GetString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
