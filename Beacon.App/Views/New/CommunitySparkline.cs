/*
 * Draws a small unlabeled line of one metric from CommunityTrendPoint values across the control's
 * full width. Metric selects the value through Value, and any unrecognized name falls back to
 * UniquePeople. Points scale against the largest value with 4 pixels of padding at the top and
 * bottom, and the control draws nothing when no matching points exist.
 */
using System.Collections;
using System.Windows;
using System.Windows.Media;
using Beacon.Core;

namespace Beacon.App.Views.New;

public sealed class CommunitySparkline : FrameworkElement
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IEnumerable), typeof(CommunitySparkline), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Points
    {
        get => (IEnumerable?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public static readonly DependencyProperty MetricProperty = DependencyProperty.Register(
        nameof(Metric), typeof(string), typeof(CommunitySparkline), new FrameworkPropertyMetadata("UniquePeople", FrameworkPropertyMetadataOptions.AffectsRender));

    public string Metric
    {
        get => (string)GetValue(MetricProperty);
        set => SetValue(MetricProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var values = (Points?.Cast<object>().OfType<CommunityTrendPoint>() ?? Array.Empty<CommunityTrendPoint>()).Select(Value).ToArray();
        if (values.Length == 0) return;
        // The floor of 1 prevents dividing by zero when all values are 0, which draws a flat line
        // at the bottom.
        var max = Math.Max(1, values.Max());
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            for (var i = 0; i < values.Length; i++)
            {
                // With a height of 40, the maximum value sits at y = 4 and 0 sits at y = 36; a
                // single point is centered horizontally.
                var point = new Point(values.Length == 1 ? ActualWidth / 2 : ActualWidth * i / (values.Length - 1D), ActualHeight - 4 - (ActualHeight - 8) * values[i] / max);
                if (i == 0) context.BeginFigure(point, false, false); else context.LineTo(point, true, false);
            }
        }
        geometry.Freeze();
        // Only NewPeople gets blue; ReturningPeople and UniquePeople share the purple.
        var color = Metric == "NewPeople" ? Color.FromRgb(51, 136, 255) : Color.FromRgb(139, 92, 246);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(color), 2.0), geometry);
    }

    private int Value(CommunityTrendPoint p) => Metric switch
    {
        "NewPeople" => p.NewPeople,
        "ReturningPeople" => p.ReturningPeople,
        _ => p.UniquePeople
    };
}
