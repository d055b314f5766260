namespace Beacon.Core;

/// <summary>Where the viewer HUD appears: the floating window, the OBS browser dock, or both; taskbar-only shows the window only when asked.</summary>
public enum HudDisplayMode
{
    FloatingWindow,
    ObsDock,
    Both,
    TaskbarOnly
}
