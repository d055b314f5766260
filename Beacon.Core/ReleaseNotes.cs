namespace Beacon.Core;

/// <summary>One release's highlights.</summary>
public sealed record ReleaseNote(string Version, IReadOnlyList<string> Highlights);

/// <summary>
/// The release notes the app carries, newest first: Home's "What's new" panel shows the running
/// version's until that version is dismissed, and the Release notes window lists them all.
/// </summary>
public static class ReleaseNotes
{
    public static IReadOnlyList<ReleaseNote> All { get; } =
    [
        new("1.0.0",
        [
            "Remember viewers: approved memories, follow-ups, notes, tags and linked accounts, all kept on this PC.",
            "Follow a LIVE through TikFinity, TikTok Direct, BetterTok Desktop or Twitch, with a viewer card and a HUD that also works as an OBS dock.",
            "The Calendar places dated memories on their day; Follow-ups and Before you go live bring them back when it is time to ask.",
            "Ask WelriTia answers questions about your viewers and your community from what is saved here.",
            "Community history, Live Effects, the phone Companion, encrypted backups and sync between PCs."
        ])
    ];

    /// <summary>The highlights of this version; none when it has no notes.</summary>
    public static IReadOnlyList<string> For(string version) =>
        All.FirstOrDefault(x => string.Equals(x.Version, version, StringComparison.OrdinalIgnoreCase))?.Highlights ?? [];

    /// <summary>"What's new" shows until this version is the one dismissed; a new version brings it back.</summary>
    public static bool ShouldShow(string version, string? dismissedVersion) =>
        !string.Equals(version, dismissedVersion, StringComparison.OrdinalIgnoreCase);
}
