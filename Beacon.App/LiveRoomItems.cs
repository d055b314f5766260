/*
 * Turns processed chat results into display rows for the live room: detailed event-log entries and
 * compact chat lines with a platform badge. It also holds selectable filter options and small
 * result records for microphone and recognition checks. `LiveRoomEventItem` keeps its card, queue
 * and suggestion text as observable properties, so bound views refresh when these change after the
 * row is built; all other values are fixed at creation by the `From` factories.
 */
using System.Windows;
using System.Windows.Media;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

public sealed partial class LiveRoomEventItem : ObservableObject
{
    /// <summary>
    /// Starts as "Not shown"; `From` replaces it with "Queued" when the event was queued for the
    /// overlay.
    /// </summary>
    [ObservableProperty]
    private string _cardStatus = "Not shown";

    [ObservableProperty]
    private string _queueResult = "Not attempted";

    [ObservableProperty]
    private string _suggestionStatus = "None";

    public required string EventType { get; init; }

    public required string Viewer { get; init; }

    public required string Details { get; init; }

    public required string Timestamp { get; init; }

    public ChatEventType Type { get; init; } = ChatEventType.Chat;

    public Guid? ViewerId { get; init; }

    public Guid? MemorySuggestionId { get; init; }

    public Guid? ActivityId { get; init; }

    public bool IsCreatorAccount { get; init; }

    public required string CardReason { get; init; }

    public required Platform Platform { get; init; }

    public required string StableViewerId { get; init; }

    public required string SessionId { get; init; }

    public required string PolicyFacts { get; init; }

    public static LiveRoomEventItem From(ChatProcessingResult result, bool queued)
    {
        var chat = result.Event;
        // Missing metadata falls back to defaults per type, so a gift with no metadata reads "Gift
        // ×1" and a like reads "0 likes"; any other event type uses the result's own details.
        var details = chat.Type switch
        {
            ChatEventType.Chat => chat.Message ?? "Chat message",
            ChatEventType.Like => $"{chat.Metadata?.LikeCount ?? 0} likes",
            ChatEventType.Gift => $"{chat.Metadata?.GiftName ?? "Gift"} ×{chat.Metadata?.RepeatCount ?? 1}",
            ChatEventType.Subscription => chat.Metadata?.SubscriptionType ?? "New subscription",
            ChatEventType.TreasureChest => chat.Metadata?.TreasureChestDiamonds is { } diamonds
                ? $"Treasure chest · {diamonds} diamonds"
                : "Treasure chest",
            _ => result.Details,
        };

        var diagnostics = result.CardDiagnostics;
        return new LiveRoomEventItem
        {
            Type = chat.Type,
            EventType = LiveProviderEventFeed.Label(chat.Type),
            Viewer = result.Viewer?.DisplayName ?? FirstNonEmpty(chat.DisplayName, chat.Username),
            Details = details,
            Timestamp = chat.OccurredAt.ToLocalTime().ToString("h:mm:ss tt"),
            ViewerId = result.Viewer?.Id,
            MemorySuggestionId = result.MemorySuggestionId,
            ActivityId = result.ActivityId,
            IsCreatorAccount = result.IsCreatorAccount,
            CardReason = result.CardReason,
            Platform = chat.Platform,
            StableViewerId = result.CardDiagnostics?.StableViewerId ?? chat.StableViewerId,
            SessionId = result.CardDiagnostics?.SessionId.ToString("N") ?? "No active session",
            PolicyFacts = diagnostics is null
                ? "No policy diagnostics available"
                : $"first comment: {diagnostics.IsFirstComment} · memories: {diagnostics.HasApprovedMemories} · reminder: {diagnostics.HasUnresolvedReminder} · cooldown: {Math.Ceiling(diagnostics.CooldownRemaining.TotalSeconds)}s",
            CardStatus = queued ? "Queued" : "Not shown",
            QueueResult = queued ? "Queued for overlay display." : result.CardReason,
            SuggestionStatus = result.IsCreatorAccount
                ? "Creator account · memory capture is off for your own chat"
                : result.MemorySuggestionCreated
                    ? "Pending approval"
                    : result.WasIgnored ? "Ignored" : "None",
        };
    }

    /// <summary>
    /// Returns the first name unless it is null or whitespace, then the second under the same test,
    /// and otherwise "System event".
    /// </summary>
    private static string FirstNonEmpty(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? string.IsNullOrWhiteSpace(second) ? "System event" : second : first;
}

public sealed partial class LiveEventFilterOption(ChatEventType type, string label, bool isSelected) : ObservableObject
{
    /// <summary>
    /// Observable so that toggling a filter notifies any bound control.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = isSelected;

    public ChatEventType Type { get; } = type;

    public string Label { get; } = label;
}

public sealed record LiveChatItem(
    Guid? ViewerId,
    string Initial,
    string DisplayName,
    string Username,
    string Message,
    string Timestamp,
    Platform Platform = Platform.Local)
{
    public string PlatformLabel => PlatformBadge.Label(Platform);

    public bool HasPlatform => PlatformBadge.IsShown(Platform);

    /// <summary>
    /// Builds a new brush on each read from the badge's hex colour; platforms with no accent get
    /// the system gray text brush.
    /// </summary>
    public Brush PlatformAccent
    {
        get
        {
            var hex = PlatformBadge.Accent(Platform);
            return hex is null
                ? SystemColors.GrayTextBrush
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))
                {
                    Opacity = 1,
                };
        }
    }

    public static LiveChatItem From(ChatProcessingResult result)
    {
        var viewer = result.Viewer;
        var name = viewer?.DisplayName ?? result.Event.DisplayName;
        // Uses the first character of the trimmed name, upper-cased; a blank name gives "?".
        var initial = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[0].ToString().ToUpperInvariant();
        var username = viewer?.Username ?? result.Event.Username;
        return new LiveChatItem(
            viewer?.Id,
            initial,
            name,
            string.IsNullOrWhiteSpace(username) ? string.Empty : "@" + username.TrimStart('@'),
            result.Event.Message ?? string.Empty,
            Relative(result.Event.OccurredAt),
            result.Event.Platform);
    }

    /// <summary>
    /// Under 60 seconds reads "just now", under 60 minutes reads whole minutes, and otherwise whole
    /// hours, truncated: 125 minutes gives "2h ago". A timestamp in the future has negative elapsed
    /// time and also reads "just now".
    /// </summary>
    private static string Relative(DateTimeOffset timestamp)
    {
        var elapsed = DateTimeOffset.UtcNow - timestamp;
        return elapsed.TotalSeconds < 60 ? "just now" : elapsed.TotalMinutes < 60 ? $"{(int)elapsed.TotalMinutes}m ago" : $"{(int)elapsed.TotalHours}h ago";
    }
}

public sealed record MicrophoneDevice(
    string Id,
    string Name);

public sealed record MicrophoneTestResult(
    bool Success,
    double Peak,
    string Message);

public sealed record LocalRecognitionResult(
    bool Success,
    string? Text,
    double Confidence,
    string Message);
