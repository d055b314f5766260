using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Beacon.Core;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;

namespace Beacon.App;

/// <summary>Binds a memory subject's stored hex colour to the <see cref="Brush"/> the
/// dot draws with, so a highlight whose subject has no colour shows nothing rather
/// than a default dot.</summary>
/// <remarks>
/// The brushes are built once per colour: this runs inside a binding, so a brush built per call
/// would be rebuilt on every item the list virtualises.
/// </remarks>
public sealed class MemorySubjectToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is MemoryCategory subject && MemorySubjects.Color(subject) is { } color
            ? MemorySubjectToLabelBrushConverter.Brush(color)
            : System.Windows.Media.Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// The same subject colour used as a text <see cref="System.Windows.Media.Brush"/>,
/// for the subject's label while the row is not selected. Built once per colour.
/// </summary>
public sealed class MemorySubjectToLabelBrushConverter : IValueConverter
{
    /// <summary>
    /// Keyed by colour, so a colour the creator chooses later gets its own brush, built once.
    /// </summary>
    private static readonly Dictionary<string, MediaBrush> Brushes = new();

    /// <summary>
    /// Fallback for a value that is not a MemoryCategory, so the label
    /// always has some colour.
    /// </summary>
    private static readonly MediaBrush Neutral = Brush("#93A0AA");

    internal static MediaBrush Brush(string hex) => Brushes.TryGetValue(hex, out var brush) ? brush
        : Brushes[hex] = new SolidColorBrush((MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is MemoryCategory subject
            ? Brush(MemorySubjects.LabelColor(subject))
            : Neutral;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
