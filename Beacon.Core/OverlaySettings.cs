/*
 * Holds the viewer-card overlay's look, placement, pacing and allowed card kinds, loaded and saved
 * through a store contract. OverlayPlacementService uses MonitorId, Positions, Anchor and the
 * margins. A position saved for the monitor's work-area size wins; otherwise the card sits in the
 * anchor corner, inset by the margins. Either way it is clamped inside the work area.
 */
namespace Beacon.Core;

public enum OverlayCardMode { Compact, Standard, ExtendedReview }

public enum OverlayAnchor { TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>A saved card position, kept per monitor and work-area size.</summary>
public sealed record OverlayPosition(double Left, double Top, int WorkAreaWidth, int WorkAreaHeight);

public interface IOverlaySettingsStore
{
    Task<OverlaySettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(OverlaySettings settings, CancellationToken cancellationToken = default);
}

public sealed class OverlaySettings
{
    public bool IsEnabled { get; set; } = true;
    public double OverallOpacity { get; set; } = 0.96;
    public double CardOpacity { get; set; } = 0.92;
    public double Width { get; set; } = 380;
    public double Scale { get; set; } = 1;
    /// <summary>
    /// When no monitor has this id, placement falls back to the primary monitor, then to the first
    /// one.
    /// </summary>
    public string? MonitorId { get; set; } = "Primary";
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// Keyed as monitor id, colon, rounded work-area width x height: a 1919.6 by 1040 area on
    /// "Primary" gives "Primary:1920x1040". A position applies only at that size.
    /// </summary>
    public Dictionary<string, OverlayPosition> Positions { get; set; } = [];
    public OverlayAnchor Anchor { get; set; } = OverlayAnchor.TopLeft;
    /// <summary>
    /// Example: a 380-wide card anchored TopRight on a 1920-wide area at left 0 gets left 1920 −
    /// 380 − 24 = 1516.
    /// </summary>
    public double HorizontalMargin { get; set; } = 24;
    public double VerticalMargin { get; set; } = 24;
    public bool SafePlacementMode { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsClickThrough { get; set; }
    public int MaximumQueueLength { get; set; } = 6;
    public int StaleCardSeconds { get; set; } = 45;
    public int MaximumCardsPerMinute { get; set; } = 6;
    public int MinimumGapSeconds { get; set; } = 4;
    public int DurationSeconds { get; set; } = 8;
    public int ViewerCardCooldownSeconds { get; set; } = 30;
    public OverlayCardMode CardMode { get; set; } = OverlayCardMode.Compact;
    public ViewerCardPriority PriorityThreshold { get; set; } = ViewerCardPriority.Medium;
    public bool NewViewerCardsEnabled { get; set; } = true;
    public bool ReturningViewerCardsEnabled { get; set; } = true;
    public bool ReminderCardsEnabled { get; set; } = true;
    public bool JoinCardsEnabled { get; set; } = true;
    public bool MemorySuggestionsInOverlayEnabled { get; set; }
    public MemoryApprovalMode ApprovalMode { get; set; } = MemoryApprovalMode.Standard;
    public int BetweenActionChatThresholdPerMinute { get; set; } = 8;
}
