/*
 * Holds a snapshot of the HUD window's last show attempt (request and show flags, visibility,
 * opacity, size, position, monitor and result) and turns it into a single line of text.
 */
using System.Globalization;

namespace Beacon.Core;

/// <summary>What the last attempt to show the HUD found, without any viewer data.</summary>
public sealed record ViewerHudDiagnostics(
    bool ShowRequested, bool SettingsLoaded, bool WindowInitialized, bool ShowCalled, bool IsVisible,
    string Visibility, string WindowState, double ContentOpacity, double BackgroundOpacity, double Width, double Height,
    string? MonitorId, double Left, double Top, int MonitorCount, bool PlacementRecovered, string LastOpenResult, string? FailureCategory)
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark on any locale. Opacities keep up to two
    /// decimals, so 0.875 prints as 0.88, and size and position print as whole numbers. The failure
    /// category is added in parentheses only when non-null, and a null monitor prints as "none".
    /// </summary>
    public string ToSafeText() => string.Create(CultureInfo.InvariantCulture,
        $"Viewer HUD: result {LastOpenResult}{(FailureCategory is null ? "" : " (" + FailureCategory + ")")}; show requested {ShowRequested}; " +
        $"settings loaded {SettingsLoaded}; window initialized {WindowInitialized}; show called {ShowCalled}; visible {IsVisible} ({Visibility}, {WindowState}); " +
        $"content opacity {ContentOpacity:0.##}; background opacity {BackgroundOpacity:0.##}; size {Width:0}x{Height:0}; position {Left:0},{Top:0}; " +
        $"monitor {MonitorId ?? "none"} of {MonitorCount}; placement recovered {PlacementRecovered}");
}
