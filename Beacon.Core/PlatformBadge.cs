namespace Beacon.Core;

/// <summary>The small platform label shown beside a viewer: its text, whether it shows, and its accent colour.</summary>
public static class PlatformBadge
{
    /// <summary>Only streaming platforms get a badge; local, simulated and unknown sources do not.</summary>
    public static bool IsShown(Platform platform) => platform is Platform.TikTok or Platform.Twitch or Platform.YouTube;

    public static string Label(Platform platform) => platform switch
    {
        Platform.TikTok => "TikTok",
        Platform.Twitch => "Twitch",
        Platform.YouTube => "YouTube",
        Platform.WelriTiaLive => "WelriTia Live",
        _ => string.Empty
    };

    /// <summary>A colour ColorConverter reads, or null for the system grey.</summary>
    public static string? Accent(Platform platform) => platform switch
    {
        Platform.TikTok => "#FE2C55",
        Platform.Twitch => "#9146FF",
        Platform.YouTube => "#FF0000",
        _ => null
    };
}
