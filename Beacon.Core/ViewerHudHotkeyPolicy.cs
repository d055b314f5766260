namespace Beacon.Core;

/// <summary>
/// The HUD's global hotkeys: each action's name in ViewerHudSettings.Hotkeys and the id the HUD
/// window registers it under (101 up to LastHotkeyId).
/// </summary>
public static class ViewerHudHotkeyPolicy
{
    public const int Show = 101, Lock = 102, Pin = 103, Compact = 104, Previous = 105, Next = 106, Accept = 107, Deny = 108, Pause = 109;
    public const int LastHotkeyId = Pause;

    private static readonly Dictionary<string, int> Ids = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ShowHide"] = Show, ["Lock"] = Lock, ["Pin"] = Pin, ["Compact"] = Compact, ["Previous"] = Previous,
        ["Next"] = Next, ["Accept"] = Accept, ["Deny"] = Deny, ["Pause"] = Pause
    };

    /// <summary>The actions Settings lets the creator change.</summary>
    public static IReadOnlyList<string> CustomerConfigurable { get; } = ["ShowHide", "Lock", "Pin"];

    /// <summary>The window's actions that have a chord in the settings; other entries (ApprovalQueue) are not the HUD window's.</summary>
    public static IEnumerable<string> ActionsToRegister(ViewerHudSettings settings) =>
        Ids.Keys.Where(action => settings.Hotkeys?.ContainsKey(action) == true);

    public static int HotkeyId(string action) => Ids.GetValueOrDefault(action);
}

public static class ViewerHudHotkeyValidator
{
    /// <summary>
    /// One line for each chord given to more than one action, for example "Lock and Pin (Ctrl+Shift+L)".
    /// Chords match whatever the case, spelling (Control, Windows) or order of their modifiers; blank ones are skipped.
    /// </summary>
    public static IReadOnlyList<string> FindConflicts(IReadOnlyDictionary<string, string>? hotkeys) =>
        (hotkeys ?? new Dictionary<string, string>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .GroupBy(x => Chord(x.Value))
            .Where(x => x.Count() > 1)
            .Select(x => string.Join(" and ", x.Select(y => y.Key)) + " (" + x.First().Value.Trim() + ")")
            .ToList();

    private static string Chord(string text)
    {
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToLowerInvariant() switch { "control" => "ctrl", "windows" => "win", var part => part })
            .ToArray();
        if (parts.Length == 0) return "";
        // A bare digit names the same key as "D7", as HotkeyText reads it.
        var key = parts[^1].Length == 1 && char.IsAsciiDigit(parts[^1][0]) ? "d" + parts[^1] : parts[^1];
        return string.Join("+", parts[..^1].Distinct().Order(StringComparer.Ordinal).Append(key));
    }
}
