using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>Runs the saved live-action rules that match each processed live event.</summary>
public sealed class LiveActionDispatcher(ILiveActionRuleStore store, ILiveActionExecutor executor, ILogger<LiveActionDispatcher>? logger = null) : ILiveActionDispatcher
{
    private IReadOnlyList<LiveActionRule> _rules = Array.Empty<LiveActionRule>();

    /// <summary>Loads the rules; call again after they are saved.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default) => _rules = await store.LoadAsync(cancellationToken);

    public async Task DispatchAsync(ChatEvent chatEvent, CancellationToken cancellationToken = default)
    {
        var context = LiveActionEventContext.From(chatEvent);
        foreach (var rule in _rules.Where(r => Matches(r, context)))
        {
            // One failing action (Streamer.bot closed, blank name) must not stop the others or
            // the live room.
            try { await executor.ExecuteAsync(rule, context, cancellationToken); }
            catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException)
            {
                logger?.LogWarning("Live action {Rule} failed: {Message}", rule.Name, e.Message);
            }
        }
    }

    internal static bool Matches(LiveActionRule rule, LiveActionEventContext context)
        => rule.IsEnabled && rule.Trigger.EventType == context.EventType
           && (rule.Trigger.Platform is null || rule.Trigger.Platform == context.Platform)
           && (string.IsNullOrWhiteSpace(rule.Trigger.GiftName) || string.Equals(rule.Trigger.GiftName.Trim(), context.GiftName, StringComparison.OrdinalIgnoreCase));
}
