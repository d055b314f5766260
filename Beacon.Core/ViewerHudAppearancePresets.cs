namespace Beacon.Core;

/// <summary>The HUD's look: density presets, wheel scaling and the reset to the default look.</summary>
public static class ViewerHudAppearancePresets
{
    public const double MinimumScale = 0.75, MaximumScale = 1.6, ScaleStep = 0.05;

    /// <summary>One wheel notch (120) moves the scale by 0.05 within 0.75–1.6; 1.05 and one notch up gives 1.10.</summary>
    public static double AdjustScale(double scale, int wheelDelta)
    {
        if (!double.IsFinite(scale)) scale = 1;
        return Math.Round(Math.Clamp(scale + Math.Sign(wheelDelta) * ScaleStep, MinimumScale, MaximumScale), 2);
    }

    /// <summary>Compact sets the 0.9 scale that the dock also uses for it; the other densities go back to 1.</summary>
    public static void Apply(ViewerHudSettings settings, ViewerHudDensity density)
    {
        settings.Density = density;
        settings.FontScale = density == ViewerHudDensity.Compact ? 0.9 : 1;
    }

    /// <summary>Puts every appearance value back to its default; placement, triggers and hotkeys stay.</summary>
    public static void Reset(ViewerHudSettings settings)
    {
        var defaults = new ViewerHudSettings();
        settings.BackgroundOpacity = defaults.BackgroundOpacity;
        settings.ContentOpacity = defaults.ContentOpacity;
        settings.TopBarOpacity = defaults.TopBarOpacity;
        settings.BottomBarOpacity = defaults.BottomBarOpacity;
        settings.FontScale = defaults.FontScale;
        settings.ContentSize = defaults.ContentSize;
        settings.Density = defaults.Density;
        settings.AccentColor = defaults.AccentColor;
        settings.ShowBorder = defaults.ShowBorder;
        settings.ShowShadow = defaults.ShowShadow;
    }
}

/// <summary>"Reset HUD": brings a HUD that cannot be seen or reached back to safe defaults.</summary>
public static class ViewerHudRecovery
{
    /// <summary>
    /// Appearance, size and saved placements go back to defaults, and lock, click-through and
    /// start-minimised are turned off. Triggers, hotkeys, presets and the dock port are kept.
    /// </summary>
    public static void ResetPresentation(ViewerHudSettings settings)
    {
        var defaults = new ViewerHudSettings();
        ViewerHudAppearancePresets.Reset(settings);
        settings.Width = defaults.Width;
        settings.Height = defaults.Height;
        settings.Mode = defaults.Mode;
        settings.IsLocked = false;
        settings.IsClickThrough = false;
        settings.StartMinimized = false;
        settings.MonitorId = null;
        settings.Placements = [];
    }
}
