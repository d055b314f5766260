namespace Beacon.Core;

/// <summary>Where the viewer HUD shows: its floating window, the OBS dock, both, or only from the taskbar.</summary>
public enum HudDisplayMode
{
    FloatingWindow,
    ObsDock,
    Both,
    TaskbarOnly
}
