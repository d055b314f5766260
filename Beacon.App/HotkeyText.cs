using System.Windows.Input;

namespace Beacon.App;

/// <summary>
/// Parses a keyboard shortcut as the user types it, such as <c>Ctrl+Alt+F10</c>, into
/// the modifier and virtual-key pair the operating system registers. The rule a shortcut
/// has to meet lives here rather than in the settings panel, because the OS enforces it.
/// </summary>
/// <remarks>
/// A global shortcut must carry at least one modifier, unless it is one of the function
/// keys. Beacon never consumes a plain letter, digit or space from across the whole
/// desktop: that would stop anyone typing or shouting that key anywhere outside the
/// application the moment Beacon starts. A function key is exempt because nothing types
/// one, so nothing is lost by stealing it.
/// </remarks>
public static class HotkeyText
{
    /// <summary>
    /// Win32 RegisterHotKey modifier flags; Modifier maps typed names onto these bits, and OR-ing
    /// them lets any mix of modifiers combine.
    /// </summary>
    private const int ModAlt = 0x0001;

    private const int ModControl = 0x0002;

    private const int ModShift = 0x0004;

    private const int ModWin = 0x0008;

    private static readonly KeyConverter KeyNames = new();

    /// <summary>
    /// Parses a shortcut such as <c>Ctrl+Alt+F10</c> into an OS modifier mask and a
    /// virtual-key code, the form the operating system registers.
    /// </summary>
    /// <returns>False for text that does not name a usable shortcut.</returns>
    public static bool TryParse(string? text, out int modifiers, out int virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Empty entries are dropped, so "Ctrl++F5" reads as Ctrl+F5, and a lone "+" leaves no
        // parts at all.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        // Every part but the last has to be a modifier; a key name in front, as in "F5+Ctrl",
        // fails the whole shortcut instead of being skipped.
        foreach (var part in parts[..^1])
        {
            var modifier = Modifier(part);
            if (modifier == 0)
            {
                return false;
            }

            // A repeated modifier ORs in the same bit again, so "Ctrl+Ctrl+F1" parses like
            // "Ctrl+F1".
            modifiers |= modifier;
        }

        if (!TryKey(parts[^1], out var key))
        {
            return false;
        }

        // A WPF key with no virtual-key equivalent gives 0 here, which the operating system cannot
        // register.
        virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
        {
            return false;
        }

        // The shortcut rule from the class remarks: "A" fails, "Ctrl+A" and a bare "F10" pass.
        return modifiers != 0 || IsFunctionKey(key);
    }

    /// <summary>True when <paramref name="text"/> names a shortcut the software can use.</summary>
    public static bool IsUsable(string? text) => TryParse(text, out _, out _);

    /// <summary>
    /// Says why shortcuts did not all start, for the options panel's call on the user:
    /// some are not usable ones, and some are held by something else. One sentence
    /// covering both, or an empty string when nothing went wrong.
    /// </summary>
    public static string DescribeProblems(
        IReadOnlyCollection<string> unusable,
        IReadOnlyCollection<string> failed)
    {
        var problems = new List<string>();
        if (unusable.Count > 0)
        {
            problems.Add(
                $"Not a usable shortcut: {string.Join(", ", unusable)}. " +
                "Use a key with Ctrl, Alt, Shift or Win, or a function key.");
        }
        if (failed.Count > 0)
        {
            problems.Add(
                $"Already taken by another application: {string.Join(", ", failed)}.");
        }
        // Both sentences joined by a space; with neither list populated this yields an empty
        // string.
        return string.Join(" ", problems);
    }

    /// <summary>
    /// Matched without regard to case, so "CTRL" and "ctrl" give the same bit; anything unknown
    /// gives 0, which TryParse treats as a failure.
    /// </summary>
    private static int Modifier(string part) => part.ToLowerInvariant() switch
    {
        "alt" => ModAlt,
        "ctrl" or "control" => ModControl,
        "shift" => ModShift,
        "win" or "windows" => ModWin,
        _ => 0
    };

    private static bool TryKey(string name, out Key key)
    {
        key = Key.None;

        // Writing "7" for the key named "D7" is what people expect, so a bare digit is
        // read that way.
        var asKeyName = name.Length == 1 && char.IsAsciiDigit(name[0]) ? $"D{name}" : name;
        try
        {
            // Key.None is rejected even when it parses, so it can never stand as a shortcut's key.
            if (KeyNames.ConvertFromInvariantString(asKeyName) is Key parsed && parsed != Key.None)
            {
                key = parsed;
                return true;
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or ArgumentException)
        {
            return false;
        }
        return false;
    }

    private static bool IsFunctionKey(Key key) => key >= Key.F1 && key <= Key.F24;
}
