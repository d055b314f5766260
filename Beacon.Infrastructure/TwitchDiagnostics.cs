/*
 * Collects the EventIds for Twitch log entries, plus two helpers for writing values into those
 * entries. The ids are grouped by number: 7100–7106 for connector, auth and stream events,
 * 7110–7122 for the socket and its messages, and 7130–7133 for subscriptions. Each id uses its
 * field name as the event name, so a new one needs an unused number. Sanitize and Presence are
 * static functions with no shared state.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>Event ids of the Twitch log lines, and the helpers that keep tokens and ids out of them.</summary>
public static class TwitchDiagnostics
{
    public static readonly EventId ConnectorUnavailable = new(7100, nameof(ConnectorUnavailable));
    public static readonly EventId AuthValidated = new(7101, nameof(AuthValidated));
    public static readonly EventId NoBroadcaster = new(7102, nameof(NoBroadcaster));
    public static readonly EventId PeriodicValidationFailed = new(7103, nameof(PeriodicValidationFailed));
    public static readonly EventId StreamOnline = new(7104, nameof(StreamOnline));
    public static readonly EventId StreamOffline = new(7105, nameof(StreamOffline));
    public static readonly EventId FirstNotification = new(7106, nameof(FirstNotification));
    public static readonly EventId SocketStopping = new(7110, nameof(SocketStopping));
    public static readonly EventId SocketStopped = new(7111, nameof(SocketStopped));
    public static readonly EventId SocketConnecting = new(7112, nameof(SocketConnecting));
    public static readonly EventId SocketOpened = new(7113, nameof(SocketOpened));
    public static readonly EventId SocketFaulted = new(7114, nameof(SocketFaulted));
    public static readonly EventId SocketConnectFailed = new(7115, nameof(SocketConnectFailed));
    public static readonly EventId SocketRetryScheduled = new(7116, nameof(SocketRetryScheduled));
    public static readonly EventId SocketQuiet = new(7117, nameof(SocketQuiet));
    public static readonly EventId SocketClosed = new(7118, nameof(SocketClosed));
    public static readonly EventId FrameTooLarge = new(7119, nameof(FrameTooLarge));
    public static readonly EventId Welcome = new(7120, nameof(Welcome));
    public static readonly EventId ReconnectRequested = new(7121, nameof(ReconnectRequested));
    public static readonly EventId SubscriptionRevoked = new(7122, nameof(SubscriptionRevoked));
    public static readonly EventId SubscriptionPlan = new(7130, nameof(SubscriptionPlan));
    public static readonly EventId SubscriptionRequested = new(7131, nameof(SubscriptionRequested));
    public static readonly EventId SubscriptionRefused = new(7132, nameof(SubscriptionRefused));
    public static readonly EventId SubscriptionAccepted = new(7133, nameof(SubscriptionAccepted));

    /// <summary>Masks bearer/OAuth tokens, drops control characters and caps the length.</summary>
    public static string Sanitize(string? value, int max = 200)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Case-insensitive: a keyword, then one or more of '=', ':' or space, then the value up to
        // '&', whitespace, ',' or ';'. For example, "Authorization: Bearer abc123" becomes
        // "Authorization: Bearer [redacted]" and "access_token=xyz&scope=chat" becomes
        // "access_token=[redacted]&scope=chat".
        var text = Regex.Replace(value, "(?i)(bearer|oauth|access_token|token)([=: ]+)[^&\\s,;]+", "$1$2[redacted]");
        // Control characters such as CR and LF become spaces, so one value cannot split a log
        // entry across lines.
        text = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        // The cap applies after redaction, so it counts the replacement text; with the default max
        // of 200, a 250-character result keeps its first 200 characters.
        return text.Length <= max ? text : text[..max];
    }

    /// <summary>Whether a value is there, without logging the value.</summary>
    public static string Presence(string? value) => string.IsNullOrWhiteSpace(value) ? "absent" : "present";
}
