namespace Beacon.Core;

/// <summary>A monitor's work area; the overlay and HUD work in DIPs.</summary>
public sealed record MonitorWorkArea(string Id, double Left, double Top, double Width, double Height, bool IsPrimary);

public static class HudCoordinateSpace
{
    public static double ToDip(double pixels, double dipScale) => pixels / dipScale;
    public static double ToPixels(double dips, double dipScale) => dips * dipScale;
    public static IReadOnlyList<MonitorWorkArea> ToDipSpace(IReadOnlyList<MonitorWorkArea> areas, double dipScale)
        => areas.Select(x => x with { Left = ToDip(x.Left, dipScale), Top = ToDip(x.Top, dipScale), Width = ToDip(x.Width, dipScale), Height = ToDip(x.Height, dipScale) }).ToArray();
}

public sealed record OverlayPlacement(double Left, double Top, string MonitorId);

public sealed class OverlayPlacementService
{
    /// <summary>
    /// The saved monitor, else the primary, else the first. A position saved for that monitor and
    /// work-area size wins over the anchor corner; the card is then kept inside the work area.
    /// </summary>
    public OverlayPlacement Resolve(OverlaySettings settings, IReadOnlyList<MonitorWorkArea> monitors, double width, double height)
    {
        var monitor = monitors.FirstOrDefault(x => x.Id == settings.MonitorId) ?? monitors.FirstOrDefault(x => x.IsPrimary) ?? monitors[0];
        double left, top;
        if (settings.Positions.TryGetValue($"{monitor.Id}:{Math.Round(monitor.Width)}x{Math.Round(monitor.Height)}", out var saved)) (left, top) = (saved.Left, saved.Top);
        else
        {
            var right = settings.Anchor is OverlayAnchor.TopRight or OverlayAnchor.BottomRight;
            var bottom = settings.Anchor is OverlayAnchor.BottomLeft or OverlayAnchor.BottomRight;
            left = right ? monitor.Left + monitor.Width - width - settings.HorizontalMargin : monitor.Left + settings.HorizontalMargin;
            top = bottom ? monitor.Top + monitor.Height - height - settings.VerticalMargin : monitor.Top + settings.VerticalMargin;
        }
        left = Math.Max(monitor.Left, Math.Min(left, monitor.Left + monitor.Width - width));
        top = Math.Max(monitor.Top, Math.Min(top, monitor.Top + monitor.Height - height));
        return new OverlayPlacement(left, top, monitor.Id);
    }
}
