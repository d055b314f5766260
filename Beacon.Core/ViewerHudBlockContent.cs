namespace Beacon.Core;

/// <summary>One row of the viewer HUD: a memory or a piece of context.</summary>
public sealed class ViewerHudBlockContent
{
    public string Eyebrow { get; set; } = "";
    public string Value { get; set; } = "";
    public bool IsMemory { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsSecondary { get; set; }
    public bool IsFollowUp { get; set; }
    public Guid? MemoryId { get; set; }
    public string? TemporalLabel { get; set; }
    public string Accent { get; set; } = "";
}
