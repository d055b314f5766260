using System.Globalization;
using System.Text.Json;

namespace Beacon.Core;

/// <summary>
/// Keeps the floating HUD's place per monitor and DPI scale in ViewerHudSettings.Placements and
/// finds where it goes when it opens.
/// </summary>
public sealed class ViewerHudPlacementService
{
    private const double Margin = 24;

    public static string Key(MonitorWorkArea monitor, double dpiScale) =>
        monitor.Id + "@" + dpiScale.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Stores the placement under its key and makes its monitor and size the HUD's current ones.</summary>
    public static ViewerHudSettings ApplyPlacement(ViewerHudSettings settings, string key, HudWindowPlacement placement, string monitorId)
    {
        settings.Placements ??= [];
        settings.Placements[key] = JsonSerializer.Serialize(placement);
        settings.MonitorId = monitorId;
        settings.Width = placement.Width;
        settings.Height = placement.Height;
        return settings;
    }

    /// <summary>Copies the stored placement onto settings about to be saved, so an older copy cannot undo a move.</summary>
    public static void CarryPlacementForward(ViewerHudSettings stored, ViewerHudSettings target)
    {
        target.Placements = new(stored.Placements ?? []);
        target.MonitorId = stored.MonitorId;
        target.Width = stored.Width;
        target.Height = stored.Height;
    }

    /// <summary>
    /// The saved monitor, else the primary, else the first. A place saved there at this DPI scale is
    /// used, moved in proportion when the work area's size changed since; without one the HUD goes to
    /// the top-right corner. Either way it is kept inside the work area.
    /// </summary>
    public HudPlacementDecision Resolve(ViewerHudSettings settings, IReadOnlyList<MonitorWorkArea> workAreas, double dpiScale)
    {
        if (workAreas.Count == 0) return new(0, 0, settings.MonitorId ?? "", false);
        var monitor = workAreas.FirstOrDefault(x => x.Id == settings.MonitorId) ?? workAreas.FirstOrDefault(x => x.IsPrimary) ?? workAreas[0];
        double left, top;
        if (Saved(settings, Key(monitor, dpiScale)) is { } saved)
        {
            var savedWidth = HudCoordinateSpace.ToDip(saved.WorkAreaPixelWidth, saved.DpiScale);
            var savedHeight = HudCoordinateSpace.ToDip(saved.WorkAreaPixelHeight, saved.DpiScale);
            left = monitor.Left + (saved.Left - monitor.Left) * (savedWidth > 0 ? monitor.Width / savedWidth : 1);
            top = monitor.Top + (saved.Top - monitor.Top) * (savedHeight > 0 ? monitor.Height / savedHeight : 1);
        }
        else
        {
            left = monitor.Left + monitor.Width - settings.Width - Margin;
            top = monitor.Top + Margin;
        }
        return new(HudPlacementRecovery.Fit(left, settings.Width, monitor.Left, monitor.Width),
            HudPlacementRecovery.Fit(top, settings.Height, monitor.Top, monitor.Height), monitor.Id, settings.MonitorId is not null && monitor.Id != settings.MonitorId);
    }

    private static HudWindowPlacement? Saved(ViewerHudSettings settings, string key)
    {
        if (settings.Placements?.TryGetValue(key, out var json) != true) return null;
        try { return JsonSerializer.Deserialize<HudWindowPlacement>(json!); }
        catch (JsonException) { return null; }
    }
}
