using Beacon.Core;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

/// <summary>
/// The Twitch connection as Settings and onboarding show it: the channel whose stored token Twitch
/// accepts. Signing in to Twitch is not done here; the token comes from the Twitch token store.
/// </summary>
public sealed partial class TwitchConnectionViewModel(TwitchAuthenticationService authentication) : ObservableObject
{
    [ObservableProperty] private string channel = string.Empty;

    /// <summary>Raised when the connected channel changes, so the creator's own Twitch account can be refreshed.</summary>
    public event Action? IdentityChanged;

    public async Task LoadAsync()
    {
        await authentication.ValidateAsync();
        var login = authentication.IsConnected ? authentication.Status.Login ?? string.Empty : string.Empty;
        if (string.Equals(login, Channel, StringComparison.Ordinal)) return;
        Channel = login;
        IdentityChanged?.Invoke();
    }
}
