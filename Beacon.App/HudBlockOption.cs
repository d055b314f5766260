/*
 * Wraps one HUD block as a toggle option with a display label, a group and a visibility flag that
 * reports each change through the supplied callback.
 */
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

public sealed partial class HudBlockOption(ViewerHudBlock block, bool visible, Action changed) : ObservableObject
{
    public ViewerHudBlock Block { get; } = block;
    /// <summary>
    /// Unmapped blocks get a space before each inner capital, so "AbCd" becomes "Ab Cd".
    /// </summary>
    public string Label => Block switch
    {
        ViewerHudBlock.MostImportantReminder => "Most important reminder", ViewerHudBlock.FavoriteVipBadge => "Favorite / VIP badge",
        ViewerHudBlock.ApprovedMemories => "Other approved memories", ViewerHudBlock.SessionsSeen => "Sessions seen", _ => string.Concat(Block.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()))
    };
    /// <summary>
    /// Groups by the enum's numeric value: 7 gives CONVERSATION, 12 gives MEMORIES, and negatives
    /// fall into CORE.
    /// </summary>
    public string Group => (int)Block switch { <= 4 => "CORE", <= 9 => "CONVERSATION", <= 19 => "MEMORIES", _ => "ACTIVITY" };
    /// <summary>
    /// The initial value is set on the field, so building the option does not fire the callback.
    /// </summary>
    [ObservableProperty] private bool _isVisible = visible; private Action _changed = changed; partial void OnIsVisibleChanged(bool value) => _changed();
}
