namespace Beacon.Core;

/// <summary>
/// A block the HUD card can leave out. The numbers place each block in the builder's groups:
/// 0–4 core, 5–9 conversation, 10–19 memories, 20 and up activity.
/// </summary>
public enum ViewerHudBlock
{
    FavoriteVipBadge = 4,
    MostImportantReminder = 5,
    ApprovedMemories = 10,
    SessionsSeen = 20
}

/// <summary>A named choice of blocks; the built-in presets are marked IsDefault.</summary>
public sealed class ViewerHudPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public List<ViewerHudBlock> Blocks { get; set; } = [];

    public const string DefaultId = "conversation";

    public static IReadOnlyList<ViewerHudPreset> BuiltIn() =>
    [
        new() { Id = "minimal", Name = "Minimal", IsDefault = true, Blocks = [ViewerHudBlock.FavoriteVipBadge, ViewerHudBlock.MostImportantReminder] },
        new() { Id = DefaultId, Name = "Conversation", IsDefault = true, Blocks = [ViewerHudBlock.FavoriteVipBadge, ViewerHudBlock.MostImportantReminder, ViewerHudBlock.ApprovedMemories] },
        new() { Id = "detailed", Name = "Detailed", IsDefault = true, Blocks = [ViewerHudBlock.FavoriteVipBadge, ViewerHudBlock.MostImportantReminder, ViewerHudBlock.ApprovedMemories, ViewerHudBlock.SessionsSeen] },
        new() { Id = "one-monitor-compact", Name = "One-Monitor Compact", IsDefault = true, Blocks = [ViewerHudBlock.MostImportantReminder, ViewerHudBlock.ApprovedMemories] }
    ];
}
