/*
 * Keeps one creator's viewer engagement totals and per-location display options in step with each
 * other and with stored settings. Apply swaps in a new activity snapshot, and Refresh turns it
 * into the windowed totals, the gift list and the status text. LoadPreferencesAsync reads the JSON
 * setting for a creator into the four location option sets. The Show* properties mirror whichever
 * location this instance was built for, and _applyingVisibility stops that mirroring from writing
 * back into the location. SnapshotBlocks and SnapshotTotals turn the current totals into display
 * blocks for any location.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class ViewerEngagementViewModel(
    IBeaconRepository repository,
    IClock clock,
    ViewerContextNotifier? notifier = null,
    Dispatcher? uiDispatcher = null,
    string location = "profile") : ObservableObject
{
    private readonly Dispatcher? _uiDispatcher = uiDispatcher;
    private readonly IBeaconRepository _repository = repository;
    private readonly IClock _clock = clock;
    private readonly ViewerContextNotifier? _notifier = notifier;
    /// <summary>
    /// Chooses which location's options drive the Show* flags. CurrentLocation uses Single, so it
    /// must equal one of the four keys below or the lookup throws.
    /// </summary>
    private readonly string preferenceLocation = location;
    private IReadOnlyList<ViewerSessionActivity> _activities = Array.Empty<ViewerSessionActivity>();
    private readonly ObservableCollection<ViewerEngagementLocationOptions> _displayLocations = new()
    {
        new("profile", "Profile"),
        new("live-room", "Live Room"),
        new("floating-hud", "Floating HUD"),
        new("obs-dock", "OBS Dock")
    };
    public event Action? Changed;
    public ObservableCollection<ViewerGiftTotal> GiftBreakdown { get; } = [];
    /// <summary>
    /// Reading this property wires the locations' change handlers the first time, so
    /// CurrentLocation and SnapshotBlocks never see unwired locations.
    /// </summary>
    public ObservableCollection<ViewerEngagementLocationOptions> DisplayLocations
    {
        get
        {
            WireLocations();
            return _displayLocations;
        }
    }
    private ViewerEngagementLocationOptions CurrentLocation =>
        DisplayLocations.Single(x => x.Key == preferenceLocation);
    [ObservableProperty] private bool _lifetime = true;
    public bool UsesDays => !Lifetime;
    [ObservableProperty] private string _days = "30"; [ObservableProperty] private string _giftSearch = string.Empty;
    [ObservableProperty] private bool _showLikes = true; [ObservableProperty] private bool _showGifts = true;
    [ObservableProperty] private bool _showDiamonds = true; [ObservableProperty] private bool _showFollows = true;
    [ObservableProperty] private bool _showShares = true; [ObservableProperty] private bool _showGiftBreakdown = true;
    [ObservableProperty] private bool _showHistoryNote = true;
    [ObservableProperty] private long _recordedLikes; [ObservableProperty] private long _recordedGifts;
    [ObservableProperty] private long _recordedDiamonds; [ObservableProperty] private long _recordedFollows;
    [ObservableProperty] private long _recordedShares;
    [ObservableProperty] private string _giftFilterSummary = "No matching gifts recorded.";
    [ObservableProperty] private string _windowLabel = "Lifetime recorded";
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _diamondCoverage = string.Empty;
    public bool HasDiamondCoverageGap => ShowDiamonds && !string.IsNullOrEmpty(DiamondCoverage);
    public bool HasVisibleSupport => ShowLikes || ShowGifts || ShowDiamonds || ShowShares || ShowGiftBreakdown;

    [RelayCommand]
    private async Task DismissHistoryNoteAsync()
    {
        // This write goes through OnShowHistoryNoteChanged into the current location, so the saved
        // snapshot carries it. If the days text is invalid, the save below returns without storing
        // anything.
        ShowHistoryNote = false;
        await SavePreferencesAsync();
    }
    public void Apply(IEnumerable<ViewerSessionActivity> activities)
    {
        // Copies the sequence first, so the UI-thread work uses a fixed snapshot however the
        // caller's enumerable changes.
        var snapshot = activities.ToArray();
        OnUi(() => { _activities = snapshot; Refresh(); });
    }
    private void OnUi(Action action)
    {
        // With no dispatcher, or when already on its thread, the action runs inline. Otherwise
        // Invoke blocks until the UI thread has run it.
        var dispatcher = _uiDispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
    public async Task LoadPreferencesAsync(Guid creatorId)
    {
        _creatorId = creatorId;
        WireLocations();
        // Subscribes once per instance. A save from any instance, this one included, notifies and
        // triggers a reload for the matching creator.
        if (!_wired && _notifier is not null)
        {
            _wired = true;
            _notifier.EngagementPreferencesChanged += id =>
            {
                if (_creatorId == id) _ = ReloadPreferencesAsync(id);
            };
        }
        ViewerEngagementPreferences prefs;
        try
        {
            var raw = await _repository.GetSettingAsync($"viewer-engagement:{creatorId}");
            // A missing setting deserialises from an empty object, and malformed JSON falls back
            // to defaults.
            prefs = JsonSerializer.Deserialize<ViewerEngagementPreferences>(raw ?? "{}")
                ?? new ViewerEngagementPreferences();
        }
        catch (JsonException) { prefs = new ViewerEngagementPreferences(); }
        OnUi(() =>
        {
            // Drops the result if another creator was loaded while the read was awaited.
            if (_creatorId != creatorId) return;
            Lifetime = prefs.Lifetime;
            // Only 1 to 36500 is kept; 0 or 40000 becomes "30".
            Days = prefs.Days is > 0 and <= 36500 ? prefs.Days.ToString() : "30";
            // Stops each location's change events from re-mirroring mid-batch. ApplyVisibility
            // runs once at the end instead.
            _applyingVisibility = true;
            try
            {
                // A location missing from the stored map takes the top-level flags.
                foreach (var location in DisplayLocations)
                    location.Apply(prefs.Locations?.GetValueOrDefault(location.Key) ?? new()
                    {
                        Likes = prefs.Likes,
                        Gifts = prefs.Gifts,
                        Diamonds = prefs.Diamonds,
                        Shares = prefs.Shares,
                        GiftBreakdown = prefs.GiftBreakdown
                    });
            }
            finally
            {
                _applyingVisibility = false;
            }
            ShowFollows = false;
            ApplyVisibility();
        });
    }
    private async Task ReloadPreferencesAsync(Guid id)
    {
        // The reload is started without being awaited, so failures are caught here and shown in
        // Status instead.
        try { await LoadPreferencesAsync(id); }
        catch { Status = "Couldn't reload display preferences. Try saving again."; }
    }
    [RelayCommand]
    private async Task SavePreferencesAsync()
    {
        // Nothing is stored while the day window is invalid or before any creator has been loaded.
        if (!TryDays(out var days) ||
            _creatorId == Guid.Empty) return;
        await _repository.SetSettingAsync(
            $"viewer-engagement:{_creatorId}",
            JsonSerializer.Serialize(new ViewerEngagementPreferences
            {
                Lifetime = Lifetime,
                Days = int.TryParse(Days, out var d) && d is > 0 and <= 36500 ? d : 30,
                Likes = ShowLikes,
                Gifts = ShowGifts,
                Diamonds = ShowDiamonds,
                Follows = false,
                Shares = ShowShares,
                GiftBreakdown = ShowGiftBreakdown,
                Locations = DisplayLocations.ToDictionary(x => x.Key, x => x.Snapshot())
            }));
        Status = "Display preferences saved for each location.";
        _notifier?.NotifyEngagementPreferencesChanged(_creatorId);
        Changed?.Invoke();
    }
    /// <summary>
    /// Lifetime gives true with null days. "45" gives 45; "0", "36501" or "abc" give false.
    /// </summary>
    private bool TryDays(out int? days)
    {
        days = null;
        if (Lifetime) return true;
        if (int.TryParse(Days, out var value) && value is > 0 and <= 36500)
        {
            days = value;
            return true;
        }
        return false;
    }
    private Guid _creatorId;
    private bool _wired;
    private bool _locationsWired;
    private bool _applyingVisibility;
    private void WireLocations()
    {
        if (_locationsWired) return;
        _locationsWired = true;
        foreach (var location in _displayLocations)
            location.PropertyChanged += (_, _) =>
            {
                // An outside change to a location's options re-mirrors the Show* flags, unless a
                // batch apply is in progress.
                if (!_applyingVisibility) ApplyVisibility();
            };
    }
    private void ApplyVisibility()
    {
        // Setting the Show* flags here must not write back into the location they were just read
        // from.
        _applyingVisibility = true;
        try
        {
            var location = CurrentLocation;
            ShowLikes = location.Likes;
            ShowGifts = location.Gifts;
            ShowDiamonds = location.Diamonds;
            ShowShares = location.Shares;
            ShowGiftBreakdown = location.GiftBreakdown;
            ShowHistoryNote = location.HistoryNote;
        }
        finally
        {
            _applyingVisibility = false;
        }
        // HasVisibleSupport is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(HasVisibleSupport));
        Refresh();
    }
    private void VisibilityChanged(Action<ViewerEngagementLocationOptions> update)
    {
        // Writes the toggle into the current location, except while that location is itself being
        // mirrored.
        if (!_applyingVisibility) update(CurrentLocation);
        OnPropertyChanged(nameof(HasVisibleSupport));
        Changed?.Invoke();
    }
    private void Refresh()
    {
        var valid = TryDays(out var days);
        Status = valid ? string.Empty : "Enter a whole number of days from 1 to 36500.";
        // Worked example: valid, not Lifetime, Days "7" gives "Last 7 days".
        WindowLabel = valid ? Lifetime ? "Lifetime recorded" : $"Last {days} days" : "Invalid time window";
        // An invalid window summarises an empty list instead of the activities.
        var t = valid
            ? ViewerEngagement.SummarizeInWindow(_activities, _clock.UtcNow, days)
            : ViewerEngagement.Summarize([]);
        RecordedLikes = t.Likes;
        RecordedGifts = t.Gifts;
        RecordedDiamonds = t.Diamonds;
        RecordedFollows = t.Follows;
        RecordedShares = t.Shares;
        // With 3 unvalued gifts this reads "Diamond value unavailable for 3 recorded gifts."; with
        // 0 it is empty, which clears HasDiamondCoverageGap.
        DiamondCoverage = t.UnvaluedGifts == 0 ? string.Empty
            : $"Diamond value unavailable for {t.UnvaluedGifts:N0} recorded gifts.";
        OnPropertyChanged(nameof(HasDiamondCoverageGap));
        var gifts = ViewerEngagement.Filter(t.GiftTypes, GiftSearch);
        GiftBreakdown.Clear();
        foreach (var g in gifts) GiftBreakdown.Add(g);
        // Gift types with quantities 5 and 7 give "12 gifts · 2 types".
        GiftFilterSummary = gifts.Count == 0
            ? "No matching gifts recorded."
            : $"{gifts.Sum(x => x.Quantity):N0} gifts · {gifts.Count:N0} types";
        Changed?.Invoke();
    }
    public IReadOnlyList<CompanionBlock> SnapshotBlocks(string? targetLocation = null)
    {
        // Takes the visibility policy from the requested location but the numbers from this
        // instance's current window. An unknown key throws from Single.
        var policy = targetLocation is null
            ? CurrentLocation
            : DisplayLocations.Single(x => x.Key == targetLocation);
        var blocks = new List<CompanionBlock>();
        if (policy.Likes) blocks.Add(new($"Likes · {WindowLabel}", RecordedLikes.ToString("N0")));
        if (policy.Gifts) blocks.Add(new($"Gifts · {WindowLabel}", RecordedGifts.ToString("N0")));
        if (policy.Diamonds)
            blocks.Add(new($"Diamonds · {WindowLabel}", RecordedDiamonds.ToString("N0") + (string.IsNullOrEmpty(DiamondCoverage) ? "" : " (partial)")));
        if (policy.Shares) blocks.Add(new($"Shares · {WindowLabel}", RecordedShares.ToString("N0")));
        if (policy.GiftBreakdown)
            blocks.AddRange(GiftBreakdown.Select(x => new CompanionBlock($"Gift · {x.Name}", $"{x.Quantity:N0} sent")));
        return blocks;
    }
    public IReadOnlyList<CompanionBlock> SnapshotTotals(string? targetLocation = null)
    {
        // Drops the per-gift blocks and strips the window suffix, so "Likes · Last 30 days"
        // becomes "Likes". Totals then sort as Likes, Gifts, Shares, with Diamonds last.
        return SnapshotBlocks(targetLocation)
            .Where(x => !x.Label.StartsWith("Gift ·", StringComparison.Ordinal))
            .Select(x => x with { Label = x.Label.Split(" · ")[0] })
            .OrderBy(x => x.Label switch { "Likes" => 0, "Gifts" => 1, "Shares" => 2, _ => 3 })
            .ToArray();
    }
    partial void OnLifetimeChanged(bool value)
    {
        OnPropertyChanged(nameof(UsesDays));
        Refresh();
    }
    partial void OnDaysChanged(string value) => Refresh();
    partial void OnGiftSearchChanged(string value) => Refresh();
    partial void OnShowLikesChanged(bool value) => VisibilityChanged(x => x.Likes = value);
    partial void OnShowGiftsChanged(bool value) => VisibilityChanged(x => x.Gifts = value);
    /// <summary>
    /// Refresh reruns because HasDiamondCoverageGap depends on ShowDiamonds.
    /// </summary>
    partial void OnShowDiamondsChanged(bool value)
    {
        VisibilityChanged(x => x.Diamonds = value);
        Refresh();
    }
    /// <summary>
    /// Follows isn't stored per location; this only raises Changed.
    /// </summary>
    partial void OnShowFollowsChanged(bool value) => Changed?.Invoke();
    partial void OnShowSharesChanged(bool value) => VisibilityChanged(x => x.Shares = value);
    partial void OnShowGiftBreakdownChanged(bool value) => VisibilityChanged(x => x.GiftBreakdown = value);
    partial void OnShowHistoryNoteChanged(bool value) => VisibilityChanged(x => x.HistoryNote = value);
}
