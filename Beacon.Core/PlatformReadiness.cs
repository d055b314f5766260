namespace Beacon.Core;

/// <summary>One platform's line in the Live Room's connection list.</summary>
public sealed record PlatformConnectionRow(Platform Platform, string Name, string State, string Detail, bool IsReady);

public static class PlatformReadiness
{
    /// <summary>The row for a platform's status; the provider name tells which source carries it, as "TikTok · TikFinity".</summary>
    public static PlatformConnectionRow Describe(Platform platform, ConnectorStatus status, string? providerName)
    {
        var name = string.IsNullOrWhiteSpace(providerName) ? PlatformBadge.Label(platform) : $"{PlatformBadge.Label(platform)} · {providerName}";
        var state = status.State switch
        {
            ConnectorState.Connected => "Ready",
            ConnectorState.Connecting or ConnectorState.Reconnecting => "Connecting…",
            ConnectorState.Degraded or ConnectorState.Stale => "Interrupted",
            ConnectorState.NotConfigured or ConnectorState.NeedsAttention => "Needs setup",
            ConnectorState.Error or ConnectorState.Failed => "Connection failed",
            _ => "Not connected"
        };
        return new PlatformConnectionRow(platform, name, state, status.Message, status.State == ConnectorState.Connected);
    }
}
