namespace Beacon.Core;

/// <summary>What the live pipeline asks of the viewer card for one event.</summary>
public enum OverlayDecisionType
{
    /// <summary>Nothing worth a card: no approved memory, no reminder, not a new viewer.</summary>
    None,
    /// <summary>A card was worth showing, but the session gate, the overlay settings or an earlier card held it back.</summary>
    Suppressed,
    /// <summary>A card with the viewer's approved memories or open reminder, or a returning viewer's join card.</summary>
    QueueMemories,
    /// <summary>A first card for a viewer seen for the first time.</summary>
    QueueNewViewer
}

/// <summary>The card decision for one event: the memories it shows, its priority, why, and how long it waits for the viewer's cooldown.</summary>
public sealed record OverlayDecision(
    OverlayDecisionType Type,
    IReadOnlyList<ViewerMemory> Memories,
    ViewerCardPriority Priority,
    string Reason,
    TimeSpan Delay)
{
    public bool ShowsCard => Type is OverlayDecisionType.QueueMemories or OverlayDecisionType.QueueNewViewer;
}
