namespace Beacon.Core;

public static class TwitchAuth
{
    /// <summary>Twitch asks apps to validate a token once an hour while it is in use.</summary>
    public static TimeSpan ValidationInterval { get; } = TimeSpan.FromHours(1);
}

public enum TwitchAuthenticationState
{
    NotConnected,
    Connected,
    Rejected,
    Unreachable
}

/// <summary>What the last validation of the stored Twitch token found.</summary>
public sealed record TwitchAuthenticationStatus(TwitchAuthenticationState State, string? Login = null);
