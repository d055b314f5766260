using Beacon.App;

namespace Beacon.Core;

public interface IAppAppearanceSettingsStore
{
    Task<AppAppearanceSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppAppearanceSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// How the app looks: style, theme, scale and the background. The defaults are the ones the
/// Settings page starts from and returns to on Reset background.
/// </summary>
public sealed class AppAppearanceSettings
{
    public InterfaceStylePreference InterfaceStyle { get; set; }
    public AppThemePreference Theme { get; set; }
    public double InterfaceScale { get; set; } = 1.0;
    public bool FollowThemeInViewerHud { get; set; } = true;
    public BackgroundMode BackgroundMode { get; set; }
    public BackgroundFit BackgroundFit { get; set; }
    public double BackgroundOpacity { get; set; } = 1.0;
    public double BackgroundBlur { get; set; }
    public double BackgroundTintStrength { get; set; } = 0.55;
    public double PanelTransparency { get; set; }

    /// <summary>The imported copy of the background image in the app's data folder, if any.</summary>
    public string? BackgroundPath { get; set; }
}
