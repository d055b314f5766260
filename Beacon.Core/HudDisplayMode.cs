namespace Beacon.Core;

/// <summary>Where the viewer HUD shows: its floating window, the OBS dock (the floating window only when asked for), or both.</summary>
public enum HudDisplayMode
{
    FloatingWindow,
    ObsDock,
    Both
}
