using System;
using System.Windows;

namespace Beacon.App;

/// <summary>
/// Calendar drag gesture: arms on a card's left-down, and reports when the
/// armed card should start a drag once the pointer has moved past the system
/// drag thresholds.
/// </summary>
public struct CalendarDragGesture
{
    /// <summary>
    /// Guid.Empty means unarmed; a card whose id is Guid.Empty can never arm a drag.
    /// </summary>
    private Guid _memoryId;
    private Point _from;

    /// <summary>True while a card is armed by a left-down.</summary>
    public readonly bool IsArmed => _memoryId != Guid.Empty;

    /// <summary>A left-down over a card: arm at that point.</summary>
    public void Press(Guid memoryId, Point at)
    {
        _memoryId = memoryId;
        _from = at;
    }

    /// <summary>Clear the gesture.</summary>
    public void Release() => this = default;

    /// <summary>
    /// True when the still-armed card is under the pointer
    /// (<paramref name="overMemoryId"/>), the left button is still down, and
    /// the pointer is past the system drag threshold. Outputs the armed card's id.
    /// </summary>
    public readonly bool ShouldStart(Guid overMemoryId, Point at, bool leftButtonDown, out Guid memoryId)
    {
        // Set even when the result is false, so callers should read it only on true.
        memoryId = _memoryId;
        // Either axis alone reaching its threshold starts the drag, e.g. a 4 px sideways move with
        // a 4 px horizontal threshold.
        return IsArmed
            && leftButtonDown
            && overMemoryId == _memoryId
            && (Math.Abs(at.X - _from.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(at.Y - _from.Y) >= SystemParameters.MinimumVerticalDragDistance);
    }
}
