/*
 * Parses a webhook body into a chat event, reading fields from "data" when it is an object and
 * from the root otherwise. Each field tries several names in turn; the viewer id and display name
 * fall back to the username. The event time is the moment of parsing, not any time in the payload.
 */
using System.Text.Json;

namespace Beacon.Core;

/// <summary>Reads the chat webhook BetterTok Desktop posts; the fields may sit at the root or under "data".</summary>
public static class BetterTokEventParser
{
    /// <summary>Throws JsonException on bad JSON; returns null when no speaker or no message is named.</summary>
    public static ChatEvent? Parse(byte[] body)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        // A "data" that is present but not an object is ignored, and the root is read instead.
        var data = root.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : root;
        var username = Text(data, "username", "uniqueId", "user");
        var message = Text(data, "comment", "message", "text");
        if (username is null || message is null) return null;
        return new ChatEvent(
            Text(data, "userId") ?? username,
            username,
            Text(data, "nickname", "displayName") ?? username,
            ChatEventType.Chat,
            message,
            DateTimeOffset.UtcNow,
            Text(data, "msgId", "id"),
            Text(data, "profilePictureUrl", "avatarUrl"),
            "chat");
    }

    private static string? Text(JsonElement parent, params string[] names)
    {
        foreach (var name in names)
            if (parent.TryGetProperty(name, out var value))
            {
                // Numbers are kept as their raw text, so numeric ids still read; any other kind
                // yields null and the next name is tried.
                var text = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.GetRawText(),
                    _ => null
                };
                // A blank value also falls through to the next name, so an empty "username" still
                // lets "uniqueId" answer.
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
        return null;
    }
}
