/*
 * Display-only records for a trend bar chart and a comparison caption; IsPositive defaults to
 * false when not set.
 */
using System.Windows;

namespace Beacon.App;

public sealed class CommunityTrendBar
{
    public required Beacon.Core.CommunityTrendPoint Point { get; init; }
    public required string DateLabel { get; init; }
    public required int Value { get; init; }
    public required double Height { get; init; }
}

public sealed class CommunityComparisonDisplay
{
    public required string Text { get; init; }
    public bool IsPositive { get; init; }
}
