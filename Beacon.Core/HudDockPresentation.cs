namespace Beacon.Core;

/// <summary>What the OBS dock draws beyond the plain card: display flags, rows, review and appearance.</summary>
public sealed record HudDockPresentation
{
    public HudDockAppearance? Appearance { get; init; }
    public IReadOnlyList<ViewerHudBlockContent>? Rows { get; init; }
    public bool ShowAvatar { get; init; } = true;
    public string Initials { get; init; } = "";
    public bool ShowDisplayName { get; init; } = true;
    public bool ShowUsername { get; init; } = true;
    public bool ShowViewerStatus { get; init; } = true;
    public string? VipBadge { get; init; }
    public bool IsLocked { get; init; }
    public bool IsPinned { get; init; }
    public bool IsExpanded { get; init; }
    public HudDockRecall? Recall { get; init; }
    public HudDockSuggestion? Suggestion { get; init; }
    public int SavedMemoryCount { get; init; }
    public int HiddenMemoryCount { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FollowUpNotes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PrivateNotes { get; init; } = Array.Empty<string>();
    public string FollowingLabel { get; init; } = "Following chat";
    public int PendingSuggestions { get; init; }
    /// <summary>The "What to surface" rows the dock's preferences panel lists.</summary>
    public IReadOnlyList<HudDockPreference> Preferences { get; init; } = Array.Empty<HudDockPreference>();
}

public sealed record HudDockPreference(LiveInformationCategory Category, string Label, string Description, LivePreference Preference);

public sealed record HudDockRecall(string Question, string Answer, string Provenance);

public sealed record HudDockSuggestion(Guid Id, string Summary, string Meta);

/// <summary>The look shared by the floating HUD and the OBS dock.</summary>
public sealed class HudDockAppearance
{
    public string AccentColor { get; set; } = "#8BE0B0";
    public double BackgroundOpacity { get; set; } = 0.88;
    public double ContentOpacity { get; set; } = 1;
    public double TopBarOpacity { get; set; } = 1;
    public double BottomBarOpacity { get; set; } = 1;
    public double FontScale { get; set; } = 1;
    public ViewerHudContentSize ContentSize { get; set; } = ViewerHudContentSize.Medium;
    public ViewerHudDensity Density { get; set; } = ViewerHudDensity.Compact;
    public bool ShowBorder { get; set; } = true;
    public bool ShowShadow { get; set; } = true;
}

/// <summary>Compact is the dock's 0; Standard is shown there as Comfortable.</summary>
public enum ViewerHudDensity
{
    Compact,
    Standard,
    Relaxed
}

/// <summary>The dock offers Small, Medium and Large (0–2).</summary>
public enum ViewerHudContentSize
{
    Small,
    Medium,
    Large,
    ExtraLarge
}
