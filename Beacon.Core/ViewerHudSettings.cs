/*
 * Holds every HUD option with its default, clamps numeric appearance values as they are set, and
 * declares the store that loads and saves them. Two normalizers repair a settings object in place.
 * One cleans the visible fact order, drops null presets, adds back missing built-in presets and
 * fills in live-information choices. The other gives back comment triggers when none is on.
 */
namespace Beacon.Core;

public interface IViewerHudSettingsStore
{
    Task<ViewerHudSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ViewerHudSettings settings, CancellationToken cancellationToken = default);
}

public sealed class ViewerHudSettings
{
    /// <summary>
    /// These initial values equal the fallbacks the matching setters use, so writing a non-finite
    /// value later restores the value the object started with.
    /// </summary>
    private double _backgroundOpacity = 0.88;
    private double _contentOpacity = 1;
    private double _topBarOpacity = 1;
    private double _bottomBarOpacity = 1;
    private double _width = 340;
    private double _height = 500;
    private double _fontScale = 1;

    public bool IsEnabled { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsClickThrough { get; set; }
    public bool StartMinimized { get; set; }
    public bool LaunchOnSessionStart { get; set; } = true;
    public bool CaptureExclusionEnabled { get; set; }
    public bool ShowBorder { get; set; } = true;
    public bool ShowShadow { get; set; } = true;
    public string AccentColor { get; set; } = "#8BE0B0";
    public int HudDockPort { get; set; } = 28765;
    public bool ManualOnly { get; set; }
    public bool NewViewerComment { get; set; } = true;
    public bool ReturningViewerComment { get; set; } = true;
    public bool EveryNewCommenter { get; set; }
    public bool FirstCommentOfSession { get; set; } = true;
    public bool ViewerJoin { get; set; }
    public bool JoinWithSavedContext { get; set; } = true;
    public bool JoinWithUnresolvedReminder { get; set; } = true;
    public List<string>? VisibleFactOrder { get; set; } = [];
    public Dictionary<string, string>? Placements { get; set; } = [];
    public Dictionary<string, string>? Hotkeys { get; set; } = new() { ["ShowHide"] = "Ctrl+Shift+H", ["Lock"] = "Ctrl+Shift+L", ["Pin"] = "Ctrl+Shift+P" };
    public HudDisplayMode DisplayMode { get; set; }
    public ViewerHudMode Mode { get; set; } = ViewerHudMode.Standard;
    public ViewerHudDensity Density { get; set; } = ViewerHudDensity.Compact;
    public ViewerHudContentSize ContentSize { get; set; } = ViewerHudContentSize.Medium;
    public double CornerRadius { get; set; } = 10;
    public bool SnapToEdges { get; set; } = true;
    public bool SnapToGrid { get; set; }
    public double GridSize { get; set; } = 8;
    /// <summary>The monitor the HUD last stood on; its position there is kept in Placements.</summary>
    public string? MonitorId { get; set; }
    /// <summary>
    /// BuiltIn builds new preset objects on each call, so each settings instance starts with its
    /// own copies.
    /// </summary>
    public List<ViewerHudPreset> Presets { get; set; } = [.. ViewerHudPreset.BuiltIn()];
    public string? ActivePresetId { get; set; } = ViewerHudPreset.DefaultId;
    public LiveInformationPreferences LiveInformation { get; set; } = new();

    /// <summary>
    /// Out-of-range values go to the nearest bound, so 0.1 becomes 0.2 and 1.3 becomes 1. NaN or an
    /// infinity becomes 0.88.
    /// </summary>
    public double BackgroundOpacity { get => _backgroundOpacity; set => _backgroundOpacity = Clamp(value, 0.2, 1, 0.88); }
    public double ContentOpacity { get => _contentOpacity; set => _contentOpacity = Clamp(value, 0.2, 1, 1); }
    public double TopBarOpacity { get => _topBarOpacity; set => _topBarOpacity = Clamp(value, 0, 1, 1); }
    public double BottomBarOpacity { get => _bottomBarOpacity; set => _bottomBarOpacity = Clamp(value, 0, 1, 1); }
    public double Width { get => _width; set => _width = Clamp(value, 240, 1200, 340); }
    public double Height { get => _height; set => _height = Clamp(value, 120, 1000, 500); }
    public double FontScale { get => _fontScale; set => _fontScale = Clamp(value, 0.75, 2, 1); }

    /// <summary>
    /// Both conversions clamp to 0–1 first, so transparency 0.3 gives opacity 0.7 and 1.5 gives 0.
    /// </summary>
    public static double OpacityOf(double transparency) => 1 - Math.Clamp(transparency, 0, 1);
    public static double TransparencyOf(double opacity) => 1 - Math.Clamp(opacity, 0, 1);

    /// <summary>
    /// The finite check comes first because Math.Clamp would pass NaN through and turn an infinity
    /// into a bound; both get the property's default instead.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

public static class ViewerHudPresetService
{
    // Drops blank and repeated fact names, keeping the first place of each, and puts back any
    // built-in preset that the stored list lacks.
    public static void Normalize(ViewerHudSettings settings)
    {
        // Blank names go before Distinct, which compares case-insensitively and keeps the first
        // spelling and position, so ["Age", "", "age", "City"] becomes ["Age", "City"].
        settings.VisibleFactOrder = (settings.VisibleFactOrder ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        settings.Presets ??= [];
        // Null entries are removed before the Id lookups below read x.Id.
        settings.Presets.RemoveAll(x => x is null);
        // Built-ins are matched by exact Id, and missing ones are appended at the end. A stored
        // preset carrying a built-in's Id is kept as stored.
        foreach (var preset in ViewerHudPreset.BuiltIn())
            if (!settings.Presets.Any(x => x.Id == preset.Id)) settings.Presets.Add(preset);
        // Either level may be null, so both are filled here.
        settings.LiveInformation ??= new();
        settings.LiveInformation.Choices ??= [];
    }
}

public static class ViewerHudCommentTriggers
{
    // A HUD that is not manual-only but has no trigger would never show; it gets the default
    // comment triggers back. Returns true when it changed anything.
    public static bool Normalize(ViewerHudSettings settings)
    {
        // If ManualOnly or any one trigger is on, the settings are left untouched and the method
        // returns false.
        if (settings.ManualOnly || settings.NewViewerComment || settings.ReturningViewerComment
            || settings.EveryNewCommenter || settings.FirstCommentOfSession || settings.ViewerJoin
            || settings.JoinWithSavedContext || settings.JoinWithUnresolvedReminder)
            return false;
        // Only these two comment triggers come back. FirstCommentOfSession and the join triggers
        // stay off even though their defaults are on.
        settings.NewViewerComment = true;
        settings.ReturningViewerComment = true;
        return true;
    }
}
