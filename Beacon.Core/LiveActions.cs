/*
 * Defines rules that run an action when a live event matches a trigger, and the context the
 * executor receives. Also defines contracts for storing rules, executing them and dispatching
 * events to them. The dispatcher contract has an initialise call and a per-event dispatch call. A
 * rule's configuration may be null, and the configuration holds only an optional action name.
 */
namespace Beacon.Core;

/// <summary>A saved rule: when a live event matches Trigger, run ActionConfiguration.</summary>
public sealed record LiveActionRule(Guid Id, string Name, bool IsEnabled, LiveActionTrigger Trigger, LiveActionConfiguration? ActionConfiguration);

/// <summary>Null fields match anything; GiftName compares without case.</summary>
public sealed record LiveActionTrigger(ChatEventType EventType, Platform? Platform = null, string? GiftName = null);

public sealed record LiveActionConfiguration(string? StreamerBotActionName);

public sealed record LiveActionEventContext(
    Platform Platform,
    ChatEventType EventType,
    string? ViewerId,
    string? ViewerUsername,
    string? ViewerDisplayName,
    string? CommentText,
    string? GiftName,
    int? GiftCount,
    int? GiftDiamondCount)
{
    /// <summary>
    /// Copies the event's platform, type and viewer fields. The comment text is kept only for Chat
    /// events. The gift name, repeat count and diamond count come through Gift, which returns
    /// metadata only for Gift events. Any other event type therefore yields all four of these as
    /// null.
    /// </summary>
    public static LiveActionEventContext From(ChatEvent e) => new(e.Platform, e.Type, e.StableViewerId, e.Username, e.DisplayName,
        e.Type == ChatEventType.Chat ? e.Message : null, Gift(e)?.GiftName, Gift(e)?.RepeatCount, Gift(e)?.DiamondCount);

    private static ChatEventMetadata? Gift(ChatEvent e) => e.Type == ChatEventType.Gift ? e.Metadata : null;
}

public interface ILiveActionRuleStore
{
    Task<IReadOnlyList<LiveActionRule>> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(IReadOnlyList<LiveActionRule> rules, CancellationToken cancellationToken = default);
}

public interface ILiveActionExecutor
{
    Task ExecuteAsync(LiveActionRule rule, LiveActionEventContext context, CancellationToken cancellationToken = default);
}

/// <summary>Matches each processed live event to the saved rules and runs their actions.</summary>
public interface ILiveActionDispatcher
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task DispatchAsync(ChatEvent chatEvent, CancellationToken cancellationToken = default);
}
