/*
 * Broadcasts app-wide change signals through three events and defines the shapes for viewer
 * engagement preferences. ViewerEngagementLocationOptions is an observable, per-location editor
 * whose six flags mirror ViewerEngagementVisibilityPreferences. Snapshot copies the flags out and
 * Apply copies them back in.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

public sealed class ViewerContextNotifier
{
    public event Action<Guid>? EngagementPreferencesChanged;
    public void NotifyEngagementPreferencesChanged(Guid creatorId) =>
        EngagementPreferencesChanged?.Invoke(creatorId);

    public event Action<Guid>? ViewerMemoryChanged;

    /// <summary>
    /// An empty viewer id is dropped here, so handlers never receive Guid.Empty. The other two
    /// notify methods do no such filtering.
    /// </summary>
    public void NotifyMemoryChanged(Guid viewerId)
    {
        if (viewerId != Guid.Empty)
        {
            ViewerMemoryChanged?.Invoke(viewerId);
        }
    }

    public event Action? MemoryColorsChanged;
    public void NotifyMemoryColorsChanged() => MemoryColorsChanged?.Invoke();
}

public sealed class ViewerEngagementPreferences
{
    public bool Lifetime { get; set; } = true;
    public int Days { get; set; } = 30;
    public bool Likes { get; set; } = true;
    public bool Gifts { get; set; } = true;
    public bool Diamonds { get; set; } = true;
    public bool Follows { get; set; } = true;
    public bool Shares { get; set; } = true;
    public bool GiftBreakdown { get; set; } = true;
    /// <summary>
    /// Per-location visibility is keyed by string. Null is allowed, so readers must handle a
    /// missing map.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, ViewerEngagementVisibilityPreferences>? Locations { get; set; }
}

public sealed class ViewerEngagementVisibilityPreferences
{
    public bool Likes { get; set; } = true;
    public bool Gifts { get; set; } = true;
    public bool Diamonds { get; set; } = true;
    public bool Shares { get; set; } = true;
    public bool GiftBreakdown { get; set; } = true;
    public bool HistoryNote { get; set; } = true;
}

public sealed partial class ViewerEngagementLocationOptions : ObservableObject
{
    /// <summary>
    /// All six flags start true, matching the defaults of ViewerEngagementVisibilityPreferences.
    /// </summary>
    public ViewerEngagementLocationOptions(string key, string label)
    {
        Key = key;
        Label = label;
        // Writing the backing fields directly means construction raises no PropertyChanged
        // notifications.
        _likes = true;
        _gifts = true;
        _diamonds = true;
        _shares = true;
        _giftBreakdown = true;
        _historyNote = true;
    }

    public string Key { get; }
    public string Label { get; }
    /// <summary>
    /// Only the keys "profile" and "live-room" qualify. The history explanation follows the same
    /// rule.
    /// </summary>
    public bool HasGiftBreakdown => Key is "profile" or "live-room";
    public bool HasHistoryExplanation => HasGiftBreakdown;

    [ObservableProperty] private bool _likes;
    [ObservableProperty] private bool _gifts;
    [ObservableProperty] private bool _diamonds;
    [ObservableProperty] private bool _shares;
    [ObservableProperty] private bool _giftBreakdown;
    [ObservableProperty] private bool _historyNote;

    /// <summary>
    /// Returns a new object, so later edits to these options do not change a snapshot already
    /// taken.
    /// </summary>
    public ViewerEngagementVisibilityPreferences Snapshot() => new()
    {
        Likes = Likes,
        Gifts = Gifts,
        Diamonds = Diamonds,
        Shares = Shares,
        GiftBreakdown = GiftBreakdown,
        HistoryNote = HistoryNote
    };

    /// <summary>
    /// Goes through the generated setters, so bound views are notified of each changed flag.
    /// </summary>
    public void Apply(ViewerEngagementVisibilityPreferences value)
    {
        Likes = value.Likes;
        Gifts = value.Gifts;
        Diamonds = value.Diamonds;
        Shares = value.Shares;
        GiftBreakdown = value.GiftBreakdown;
        HistoryNote = value.HistoryNote;
    }
}
