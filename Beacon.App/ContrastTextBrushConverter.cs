/*
 * Picks white or black text for a hex colour by comparing each one's contrast ratio against it,
 * computed from relative luminance, and returns the shared brush with the larger ratio; missing or
 * unparsable input gets white.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Beacon.App;

/// <summary>Chooses readable text for a colour highlighted on a dark row.</summary>
public sealed class ContrastTextBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Light = Frozen(Colors.White);
    private static readonly SolidColorBrush Dark = Frozen(Colors.Black);

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the shared static brush immutable, so every binding can reuse the same
        // instance.
        brush.Freeze();
        return brush;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string hex || string.IsNullOrWhiteSpace(hex))
        {
            return Light;
        }
        try
        {
            var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!;
            // Ties go to white; e.g. pure white has luminance 1, giving 1.05/1.05 = 1 against
            // white and 1.05/0.05 = 21 against black, so black is returned.
            return Contrast(color, Light.Color) >= Contrast(color, Dark.Color) ? Light : Dark;
        }
        catch (FormatException)
        {
            return Light;
        }
    }

    private static double Contrast(Color first, Color second)
    {
        var brighter = Math.Max(Luminance(first), Luminance(second));
        var darker = Math.Min(Luminance(first), Luminance(second));
        // The 0.05 offset keeps the ratio finite when the darker colour is black (luminance 0).
        return (brighter + 0.05) / (darker + 0.05);
    }

    private static double Luminance(Color color)
    {
        static double Channel(byte value)
        {
            var normalized = value / 255d;
            return normalized <= 0.04045
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
