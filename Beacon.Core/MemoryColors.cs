/*
 * Checks and canonicalises colour text: it trims, drops leading '#', needs six characters that
 * parse as hex, and returns them upper-case after one '#'.
 */
using System.Globalization;

namespace Beacon.Core;

/// <summary>Memory and accent colours are kept as "#RRGGBB".</summary>
public static class MemoryColors
{
    public static bool IsUsable(string? value) => Normalize(value) is not null;

    public static string? Normalize(string? value)
    {
        var hex = value?.Trim().TrimStart('#');
        // Example: " #a1b2c3 " gives "#A1B2C3"; "abc" and "12345G" give null.
        return hex is { Length: 6 } && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + hex.ToUpperInvariant() : null;
    }
}
