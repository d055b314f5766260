namespace Beacon.Core;

/// <summary>Stored as an int; keep the values of existing members when adding one.</summary>
public enum Platform
{
    TikTok,
    Twitch,
    YouTube,
    WelriTiaLive,
    Local,
    Unknown
}
