using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// Plain stand-in for the platform's own sign-in (TikTok's OAuth), which is an outside service this
/// build does not rebuild: opening it always ends in the message Home shows. TikTok is followed
/// through TikFinity, TikTok Direct or BetterTok instead, set up in Settings → Connection.
/// </summary>
public sealed class UnavailablePlatformAuthenticationService : IPlatformAuthenticationService
{
    public Task OpenAuthorizationAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException(
            "TikTok sign-in isn't available in this build. Connect your LIVE through TikFinity, TikTok Direct or BetterTok in Settings → Connection.");
}
