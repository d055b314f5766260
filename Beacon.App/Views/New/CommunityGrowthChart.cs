/*
 * Draws a multi-series line chart of CommunityTrendPoint values and shows a tooltip for the point
 * nearest the pointer. OnRender lays out a plot area, draws five horizontal grid lines, then draws
 * the unique, new and returning series scaled against one shared maximum, with axis and date
 * labels. OnMouseMove uses the same plot margins to map the pointer's X position to a point index.
 * Points are spaced evenly by their index, not by their timestamps. Both paths read Points through
 * Values, which ignores items of any other type.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Beacon.Core;

namespace Beacon.App.Views.New;

public sealed class CommunityGrowthChart : FrameworkElement
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IEnumerable), typeof(CommunityGrowthChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Points
    {
        get => (IEnumerable?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var values = Values();
        // The margins are 42 on the left for value labels, 10 on the right, 8 on the top and 28 on
        // the bottom for date labels. A 400x200 control gets a plot of (42, 8, 348, 164), and the
        // width and height never drop below 1.
        var plot = new Rect(42, 8, Math.Max(1, ActualWidth - 52), Math.Max(1, ActualHeight - 36));
        var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(29, 52, 76)), 1);
        var labelBrush = new SolidColorBrush(Color.FromRgb(143, 160, 191));

        // The loop runs from i = 0 to 4, which gives five lines at 0, 1/4, 1/2, 3/4 and the full
        // height of the plot.
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Top + plot.Height * i / 4;
            dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
        }

        if (values.Length == 0)
        {
            DrawText(dc, "Complete a LIVE to begin this chart", 13, labelBrush, new Point(plot.Left + 12, plot.Top + plot.Height / 2));
            return;
        }

        // One maximum across all three series keeps them on the same scale; the floor of 1 avoids
        // dividing by zero when every value is 0.
        var max = Math.Max(1, values.Max(p => Math.Max(p.UniquePeople, Math.Max(p.NewPeople, p.ReturningPeople))));
        DrawSeries(dc, values, plot, max, p => p.UniquePeople, Color.FromRgb(168, 85, 247));
        DrawSeries(dc, values, plot, max, p => p.NewPeople, Color.FromRgb(51, 136, 255));
        DrawSeries(dc, values, plot, max, p => p.ReturningPeople, Color.FromRgb(45, 212, 191));
        DrawText(dc, max.ToString("N0"), 11, labelBrush, new Point(2, plot.Top - 4));
        DrawText(dc, "0", 11, labelBrush, new Point(18, plot.Bottom - 8));
        var first = values[0].At.ToLocalTime().ToString("MMM d");
        var last = values[^1].At.ToLocalTime().ToString("MMM d");
        DrawText(dc, first, 11, labelBrush, new Point(plot.Left, plot.Bottom + 6));
        var lastText = MakeText(last, 11, labelBrush);
        // The last date is measured first so that it can be right-aligned to the plot's right
        // edge.
        dc.DrawText(lastText, new Point(plot.Right - lastText.Width, plot.Bottom + 6));
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var values = Values();
        if (values.Length == 0) { ToolTip = null; return; }
        var plotWidth = Math.Max(1, ActualWidth - 52);
        // This must use the same 42 and 52 margins as OnRender. With a plot width of 348 and 5
        // points, X = 217 gives a ratio of about 0.503, and round(2.01) selects index 2.
        var ratio = Math.Clamp((e.GetPosition(this).X - 42) / plotWidth, 0, 1);
        var index = (int)Math.Round(ratio * (values.Length - 1));
        var point = values[index];
        ToolTip = $"{point.At.ToLocalTime():MMM d, yyyy}\nTotal {point.UniquePeople:N0}  •  New {point.NewPeople:N0}  •  Returning {point.ReturningPeople:N0}";
    }

    /// <summary>
    /// Items that are not CommunityTrendPoint are dropped silently, and a null Points gives an
    /// empty array.
    /// </summary>
    private CommunityTrendPoint[] Values() => Points?.Cast<object>().OfType<CommunityTrendPoint>().ToArray() ?? Array.Empty<CommunityTrendPoint>();

    private static void DrawSeries(DrawingContext dc, CommunityTrendPoint[] points, Rect plot, int max, Func<CommunityTrendPoint, int> value, Color color)
    {
        var brush = new SolidColorBrush(color);
        var pen = new Pen(brush, 2.2);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            for (var i = 0; i < points.Length; i++)
            {
                // A single point is centered; otherwise point i sits at i/(n-1) of the width. With
                // 5 points, i = 2 lands at the midpoint.
                var x = points.Length == 1 ? plot.Left + plot.Width / 2 : plot.Left + plot.Width * i / (points.Length - 1D);
                // A value equal to max reaches the plot's top and 0 sits on its bottom. A value of
                // 50 with max 100 and a height of 164 is drawn 82 above the bottom.
                var y = plot.Bottom - plot.Height * value(points[i]) / max;
                if (i == 0) ctx.BeginFigure(new Point(x, y), false, false);
                else ctx.LineTo(new Point(x, y), true, false);
            }
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
        // Markers recompute the same coordinates as the line so that each dot sits on a vertex.
        for (var i = 0; i < points.Length; i++)
        {
            var x = points.Length == 1 ? plot.Left + plot.Width / 2 : plot.Left + plot.Width * i / (points.Length - 1D);
            var y = plot.Bottom - plot.Height * value(points[i]) / max;
            dc.DrawEllipse(brush, new Pen(new SolidColorBrush(Color.FromRgb(215, 200, 255)), 1), new Point(x, y), 3, 3);
        }
    }

    private static FormattedText MakeText(string text, double size, Brush brush) => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, 1);

    private static void DrawText(DrawingContext dc, string text, double size, Brush brush, Point point)
    {
        dc.DrawText(MakeText(text, size, brush), point);
    }
}
