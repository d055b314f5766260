using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Beacon.App;

/// <summary>
/// Binds a string holding a colour, such as a theme role's hex value, to a brush to
/// paint with. Parses once per distinct string and reuses the brush, because this runs
/// inside a binding and rebuilding a brush per paint is wasteful.
/// </summary>
/// <remarks>
/// A colour that will not parse paints nothing rather than throwing, so a single
/// malformed value in a community theme cannot take the window down mid-render.
/// </remarks>
public sealed class StringToBrushConverter : IValueConverter
{
    /// <summary>
    /// Case-insensitive, so "#ff0000" and "#FF0000" share a single cached brush.
    /// </summary>
    private static readonly Dictionary<string, Brush> Cache = new(StringComparer.OrdinalIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string hex || string.IsNullOrWhiteSpace(hex))
        {
            return Brushes.Transparent;
        }

        // The lock guards the shared static dictionary from concurrent conversions.
        lock (Cache)
        {
            if (Cache.TryGetValue(hex, out var cached))
            {
                return cached;
            }

            Brush brush;
            try
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!;
                brush = new SolidColorBrush(color);
            }
            catch (FormatException)
            {
                // A value that fails to parse is cached as Transparent too, so it is not parsed
                // again on every paint.
                brush = Brushes.Transparent;
            }
            Cache[hex] = brush;
            return brush;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
