namespace Beacon.App;

/// <summary>
/// One named value shown in the Briefing's Inventory tile: a tier, or a
/// Source/Trigger type. An empty category's item is a greyed-out placeholder
/// that still renders the bubble.
/// </summary>
public sealed record BriefingItem(string Name, string Detail, bool IsPlaceholder = false);
