using System;

namespace Beacon.Overlay;

/// <summary>
/// Modifier bits for a hotkey.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// Powers of two so modifiers combine; Control | Shift is 5.
    /// </summary>
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Windows = 8,
}
