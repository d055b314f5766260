using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>Starts the Twitch connection at launch when a Twitch account is stored.</summary>
public sealed class TwitchRuntimeConnection
{
    private readonly TwitchConnector _connector;
    private readonly ITwitchTokenStore _tokens;

    public TwitchRuntimeConnection(TwitchConnector connector, ITwitchTokenStore tokens)
    {
        _connector = connector;
        _tokens = tokens;
    }

    /// <summary>Without a Twitch application or a stored token nothing is started.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!_connector.IsAvailable || await _tokens.LoadAsync(cancellationToken) is null) return;
        // The Twitch connection belongs to the channel, not to one creator profile.
        await _connector.ConnectAsync(Guid.Empty, cancellationToken);
    }
}
