/*
 * Shapes the viewer card as an immutable record of identity and text blocks. Settable extras ride
 * along: viewer state, platforms, support totals, memories and the HUD layout. All default to
 * empty except Hud, which may stay null.
 */
namespace Beacon.Core;

/// <summary>The viewer card shared by the OBS dock and the Companion phone.</summary>
public sealed record CompanionCard(Guid? ViewerId, string Name, string Username, string Status, IReadOnlyList<CompanionBlock> Blocks)
{
    public string ViewerState { get; set; } = "";
    public CompanionHudPlatform[] Platforms { get; set; } = [];
    public IReadOnlyList<CompanionBlock> SupportTotals { get; set; } = Array.Empty<CompanionBlock>();
    public CompanionBlock[] Memories { get; set; } = [];
    public HudDockPresentation? Hud { get; set; }
}

public sealed record CompanionBlock(string Label, string Text, bool Bold = false);

public sealed record CompanionHudPlatform(string Label, bool IsCurrentSource);
