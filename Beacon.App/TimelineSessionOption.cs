using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

/// <summary>A past session available for timeline review.</summary>
/// <param name="SessionId">Session.</param>
/// <param name="Label">Display label.</param>
/// <param name="Recap">Recap.</param>
public sealed record TimelineSessionOption(Guid SessionId, string Label, LiveRecap Recap);
