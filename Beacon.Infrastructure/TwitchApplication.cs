using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// The registered Twitch application and the addresses its clients call, read from the
/// <c>twitch.*</c> settings so that a stand-in can take Twitch's place. This build carries no
/// client id, so without the <c>twitch.client.id</c> setting it has no Twitch application.
/// </summary>
public sealed record TwitchApplication(string? ClientId, Uri ValidateUri, Uri HelixUri, Uri EventSubUri)
{
    public static TwitchApplication Default { get; } = new(null,
        new Uri("https://id.twitch.tv/oauth2/validate"), new Uri("https://api.twitch.tv/helix/"), TwitchEventSubProtocol.EndpointUri);

    public static async Task<TwitchApplication> FromSettingsAsync(IBeaconRepository settings, CancellationToken cancellationToken = default)
    {
        async Task<string?> Read(string key) => await settings.GetSettingAsync(key, cancellationToken) is { Length: > 0 } value ? value : null;
        return new TwitchApplication(
            await Read("twitch.client.id"),
            await Read("twitch.validate.endpoint") is { } validate ? new Uri(validate) : Default.ValidateUri,
            await Read("twitch.helix.endpoint") is { } helix ? new Uri(helix) : Default.HelixUri,
            await Read("twitch.eventsub.endpoint") is { } eventSub ? new Uri(eventSub) : Default.EventSubUri);
    }
}
