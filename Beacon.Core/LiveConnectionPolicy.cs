namespace Beacon.Core;

/// <summary>When the Live Room processes events and when it connects by itself.</summary>
public static class LiveConnectionPolicy
{
    /// <summary>
    /// Events are processed only while a chat session is open. A platform the user stopped drops
    /// the events still in flight; a platform with no slot of its own (null, or Offline from the
    /// aggregate) or a degraded one keeps its comments.
    /// </summary>
    public static bool CanProcessEvents(bool hasSession, ConnectorState? platformState) =>
        hasSession && platformState is not (ConnectorState.Disconnected or ConnectorState.Stopped or ConnectorState.Off);

    /// <summary>
    /// A TikFinity profile set to auto-connect, with a dock URL, connects when the Live Room loads
    /// and is not already connecting or connected.
    /// </summary>
    public static bool ShouldAutoConnect(LiveProvider provider, TikFinityConnectionProfile? profile, ConnectorState state) =>
        provider.CanConnect
        && string.Equals(provider.Id, LiveProviderCatalog.Default.Id, StringComparison.OrdinalIgnoreCase)
        && profile is { AutoConnect: true }
        && TikFinityDockUrl.IsConfigured(profile)
        && state is not (ConnectorState.Connected or ConnectorState.Connecting or ConnectorState.Reconnecting);
}
