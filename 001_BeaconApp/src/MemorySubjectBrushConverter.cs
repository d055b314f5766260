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
/// The brushes are built once: this runs inside a binding, so a brush built per call
/// would be rebuilt on every item the list virtualises.
/// </remarks>
public sealed class MemorySubjectToBrushConverter : IValueConverter
{
    /// <summary>
    /// Built once for every subject in MemorySubjects.All, so Convert can index without a lookup
    /// check; a subject whose colour is null gets Transparent, not a default.
    /// </summary>
    private static readonly Dictionary<MemoryCategory, MediaBrush> Brushes =
        MemorySubjects.All.ToDictionary(subject => subject, subject =>
        {
            var color = MemorySubjects.Color(subject);
            // ConvertFromString throws on malformed hex, and as this runs in a static initialiser,
            // one bad stored colour fails the type's first use.
            return color is null
                ? (MediaBrush)System.Windows.Media.Brushes.Transparent
                : new SolidColorBrush((MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(color)!);
        });

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is MemoryCategory subject ? Brushes[subject] : System.Windows.Media.Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// The same subject colour used as a text <see cref="System.Windows.Media.Brush"/>,
/// for the subject's label while the row is not selected. Built once per brush.
/// </summary>
public sealed class MemorySubjectToLabelBrushConverter : IValueConverter
{
    private static readonly Dictionary<MemoryCategory, MediaBrush> Brushes =
        MemorySubjects.All.ToDictionary(subject => subject,
            subject => Brush(MemorySubjects.LabelColor(subject)));

    /// <summary>
    /// Fallback for a value that is not a MemoryCategory or has no dictionary entry, so the label
    /// always has some colour.
    /// </summary>
    private static readonly MediaBrush Neutral = Brush("#93A0AA");

    private static MediaBrush Brush(string hex) =>
        new SolidColorBrush((MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is MemoryCategory subject && Brushes.TryGetValue(subject, out var brush)
            ? brush
            : Neutral;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
