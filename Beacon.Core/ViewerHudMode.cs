namespace Beacon.Core;

/// <summary>How much the floating HUD card shows: Compact keeps six rows, Standard expands for a new card and collapses again, Detailed stays expanded.</summary>
public enum ViewerHudMode
{
    Compact,
    Standard,
    Detailed
}
