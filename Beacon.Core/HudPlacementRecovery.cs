namespace Beacon.Core;

/// <summary>A window's bounds in DIPs.</summary>
public sealed record HudWindowRect(double Left, double Top, double Width, double Height);

/// <summary>
/// Where the HUD stood on one monitor, in DIPs, with that monitor's work-area size in pixels and its
/// DPI scale, so a later change of resolution can keep the HUD's place in proportion.
/// </summary>
public sealed record HudWindowPlacement(double Left, double Top, double Width, double Height, int WorkAreaPixelWidth, int WorkAreaPixelHeight, double DpiScale);

/// <summary>Where the HUD goes, on which monitor, and whether it had to be moved there.</summary>
public sealed record HudPlacementDecision(double Left, double Top, string MonitorId, bool WasRecovered);

public static class HudPlacementRecovery
{
    /// <summary>
    /// A window is reachable when, on some work area, at least <paramref name="minimumVisible"/> DIPs
    /// of it show both across and down and its top edge (the drag header) is inside that area. One
    /// that is not, for example saved on a monitor that is gone, is moved fully onto the work area
    /// nearest its centre.
    /// </summary>
    public static HudPlacementDecision Resolve(HudWindowRect window, IReadOnlyList<MonitorWorkArea> workAreas, int minimumVisible)
    {
        if (workAreas.Count == 0) return new(window.Left, window.Top, "", false);
        var needX = Math.Min(minimumVisible, window.Width);
        var needY = Math.Min(minimumVisible, window.Height);
        foreach (var area in workAreas)
        {
            var across = Math.Min(window.Left + window.Width, area.Left + area.Width) - Math.Max(window.Left, area.Left);
            var down = Math.Min(window.Top + window.Height, area.Top + area.Height) - Math.Max(window.Top, area.Top);
            if (across >= needX && down >= needY && window.Top >= area.Top && window.Top <= area.Top + area.Height - needY)
                return new(window.Left, window.Top, area.Id, false);
        }
        var centreX = window.Left + window.Width / 2;
        var centreY = window.Top + window.Height / 2;
        var nearest = workAreas.MinBy(x => Distance(centreX, x.Left, x.Left + x.Width) + Distance(centreY, x.Top, x.Top + x.Height))!;
        return new(Fit(window.Left, window.Width, nearest.Left, nearest.Width), Fit(window.Top, window.Height, nearest.Top, nearest.Height), nearest.Id, true);
    }

    /// <summary>Keeps a span inside an area; one larger than the area starts at the area's start.</summary>
    internal static double Fit(double start, double size, double areaStart, double areaSize) =>
        Math.Max(areaStart, Math.Min(start, areaStart + areaSize - size));

    private static double Distance(double value, double from, double to) => value < from ? from - value : value > to ? value - to : 0;
}
