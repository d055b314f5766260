/*
 * Builds CSS custom properties for the dock theme from a HudDockPresentation, plus one
 * .color-XXXXXX rule for each distinct usable row accent. A null presentation gets a default
 * HudDockAppearance and no row rules. The accent text color is chosen from the accent's sRGB
 * relative luminance.
 */
using System.Globalization;
using System.Text;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// Maps the normalized HUD presentation contract onto a small, self-contained stylesheet.
/// It deliberately contains no Beacon UI framework or OBS-only chrome code.
/// </summary>
internal static class HudDockTheme
{
    public static string Css(HudDockPresentation? hud)
    {
        var appearance = hud?.Appearance ?? new HudDockAppearance();
        var accent = Hex(appearance.AccentColor, "#8BE0B0");
        // The weights are the Rec. 709 coefficients for relative luminance, applied to the
        // linearized channels.
        var luminance = 0.2126 * Component(accent.Substring(1, 2))
            + 0.7152 * Component(accent.Substring(3, 2))
            + 0.0722 * Component(accent.Substring(5, 2));
        // Contrast against white, 1.05/(L+0.05), is compared with contrast against black,
        // (L+0.05)/0.05, and white wins ties. For L = 0.5, white gives about 1.9 and black 11, so
        // the text is black.
        var text = 1.05 / (luminance + 0.05) >= (luminance + 0.05) / 0.05
            ? "#FFFFFF" : "#000000";
        var css = new StringBuilder(":root{");
        css.Append("--accent:").Append(accent)
            .Append(";--accent-text:").Append(text)
            .Append(";--background-opacity:").Append(Percent(appearance.BackgroundOpacity))
            .Append(";--content-opacity:").Append(Percent(appearance.ContentOpacity))
            .Append(";--header-opacity:").Append(Percent(appearance.TopBarOpacity))
            .Append(";--footer-opacity:").Append(Percent(appearance.BottomBarOpacity))
            .Append(";--font-scale:").Append(Percent(appearance.FontScale, ViewerHudAppearancePresets.MinimumScale, ViewerHudAppearancePresets.MaximumScale))
            .Append(";--row-padding:").Append(appearance.Density == ViewerHudDensity.Compact ? "7px" : "10px")
            .Append(";--card-border:").Append(appearance.ShowBorder ? "1px" : "0")
            .Append(";--card-shadow:").Append(appearance.ShowShadow ? "0 8px 24px #0005" : "none")
            .Append(";}");
        // Distinct compares the raw accent strings before Hex normalizes them.
        foreach (var color in (hud?.Rows ?? Array.Empty<ViewerHudBlockContent>())
            .Select(x => x.Accent).Where(MemoryColors.IsUsable).Distinct())
        {
            var hex = Hex(color, "#98A4AF");
            css.Append(".color-").Append(hex[1..]).Append("{--memory-accent:").Append(hex).Append(";}");
        }
        return css.ToString();
    }

    /// <summary>
    /// Non-finite input yields the maximum. Finite input is clamped and printed with up to three
    /// decimals in invariant culture, so 1.5 with the default range prints 1.
    /// </summary>
    internal static string Percent(double value, double minimum = 0, double maximum = 1)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum).ToString(
            "0.###", CultureInfo.InvariantCulture) : maximum.ToString("0.###", CultureInfo.InvariantCulture);

    internal static string Hex(string value, string fallback)
        => MemoryColors.IsUsable(value) ? MemoryColors.Normalize(value)! : fallback;
    internal static double Component(string hex)
    {
        var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
        // This is sRGB decoding: a channel of 0.04 stays linear as about 0.0031, while FF decodes
        // to 1.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

}
