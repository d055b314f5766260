using System.Text.Json;

namespace Beacon.Core;

public enum TwitchEventSubMessageType
{
    Welcome,
    Keepalive,
    Notification,
    Reconnect,
    Revocation
}

/// <summary>One EventSub WebSocket message. <see cref="Event" /> is the notification's event object, detached from its document.</summary>
public sealed record TwitchEventSubMessage(
    TwitchEventSubMessageType Type,
    string? MessageId = null,
    DateTimeOffset? Timestamp = null,
    string? SessionId = null,
    TimeSpan? KeepaliveTimeout = null,
    string? ReconnectUrl = null,
    string SubscriptionType = "",
    string? SubscriptionStatus = null,
    JsonElement Event = default);
