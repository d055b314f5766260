/*
 * Maps a connector state to what the connection card shows: whether it counts as connected, a
 * headline and detail naming the provider, and whether to offer a retry.
 */
namespace Beacon.Core;

/// <summary>The connection card's headline, detail and retry offer for a connector state.</summary>
public sealed record LiveConnectionPresentation(bool IsConnected, string Headline, string Detail, bool CanRetry)
{
    /// <summary>
    /// Arms are tried in order, so Connected with events received is matched before plain
    /// Connected. States not listed, such as Disconnected, fall to the connect prompt without a
    /// retry. IsConnected is true only for Connected. Retry is offered only for the interrupted,
    /// setup and failure groups.
    /// </summary>
    public static LiveConnectionPresentation From(ConnectorState state, LiveProvider provider, bool hasReceivedEvents) => state switch
    {
        ConnectorState.Connected when hasReceivedEvents =>
            new(true, "Receiving LIVE events", $"WelriTia is following your LIVE through {provider.Name}.", false),
        ConnectorState.Connected =>
            new(true, $"Connected to {provider.Name}", "Waiting for your first LIVE event.", false),
        ConnectorState.Connecting =>
            new(false, $"Connecting to {provider.Name}…", "Connecting to live chat…", false),
        ConnectorState.Reconnecting or ConnectorState.Degraded or ConnectorState.Stale =>
            new(false, $"{provider.Name} connection interrupted", "WelriTia is reconnecting. Your LIVE session continues.", true),
        ConnectorState.NotConfigured or ConnectorState.NeedsAttention =>
            new(false, $"{provider.Name} needs setup", $"Finish setting up {provider.Name} in Settings → Connection.", true),
        ConnectorState.Error or ConnectorState.Failed =>
            new(false, $"Couldn't connect to {provider.Name}", $"Make sure {provider.Name} is running and try again.", true),
        _ => new(false, "Connect WelriTia to your LIVE", "Choose your live source to start.", false)
    };
}
