/*
 * Checks creator cues against the creator's saved preferences, queues the accepted ones, and
 * mirrors the queue's current cue into bindable properties. Preferences belong to the viewer-data
 * creator and are loaded by InitializeAsync or ReloadPreferencesAsync, or on the first publish if
 * still missing. Each queue change runs Refresh on the UI dispatcher. Refresh raises CueChanged
 * and arms a one-shot timer that completes the current cue once its duration has passed.
 */
using System.Windows.Threading;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

public sealed partial class CreatorCueService : ObservableObject, IDisposable
{
    private readonly CreatorCueQueue queue;
    private readonly ICreatorFeatureStore store;
    private readonly CreatorContextService context;
    /// <summary>
    /// Null until the first load, and while null ForCompanion returns null and
    /// ShouldShowCurrentOnDesktop returns false.
    /// </summary>
    private CreatorFeaturePreferences? _preferences;
    private Timer? _expiry;
    /// <summary>
    /// Id of the cue the expiry timer was armed for, so a refresh for the same cue does not restart
    /// its countdown.
    /// </summary>
    private Guid? _scheduledCue;

    [ObservableProperty]
    private CreatorCue? _current;

    [ObservableProperty]
    private bool _hasCurrent;

    public CreatorCueService(CreatorCueQueue queue, ICreatorFeatureStore store, CreatorContextService context)
    {
        this.queue = queue;
        this.store = store;
        this.context = context;
    }

    public event Action? CueChanged;
    public event Action<CreatorCue>? CueObserved;

    public async Task InitializeAsync()
    {
        var creator = await context.GetViewerDataCreatorAsync();
        _preferences = await store.LoadPreferencesAsync(creator.Id);
        queue.Changed += Refresh;
        Refresh();
    }

    public async Task ReloadPreferencesAsync()
    {
        var creator = await context.GetViewerDataCreatorAsync();
        _preferences = await store.LoadPreferencesAsync(creator.Id);
        Refresh();
    }

    public async Task<bool> PublishAsync(CreatorCue cue, TimeSpan cooldown)
    {
        if (_preferences is null)
        {
            var creator = await context.GetViewerDataCreatorAsync();
            _preferences = await store.LoadPreferencesAsync(creator.Id);
        }

        // Observers see every published cue, including ones the preference checks below reject.
        CueObserved?.Invoke(cue);
        // A cue is dropped if its category is disabled or no output is on; an enabled hands-free
        // cue passes even when desktop and companion cues are both off.
        var handsFreeCuePolicy = cue.Category == CreatorCueCategory.HandsFree
            && _preferences.HandsFreeEnabled;
        if (!_preferences.CueCategoryEnabled(cue.Category)
            || (!handsFreeCuePolicy
                && !_preferences.DesktopCuesEnabled
                && !_preferences.CompanionCuesEnabled))
        {
            return false;
        }
        // Preferences are explicitly captured and applied once at the queue boundary.
        // Downstream renderers must not reinterpret them or inherit a shorter cue than
        // the policy the creator configured.
        return queue.Enqueue(cue with
        {
            Duration = TimeSpan.FromSeconds(_preferences.CueDurationSeconds),
        }, cooldown);
    }

    public CreatorCue? ForCompanion()
    {
        var cue = queue.Current;
        // Reads the queue directly rather than Current, so it can differ from Current until the
        // dispatcher has run Refresh.
        return _preferences?.CompanionCuesEnabled == true
            && cue is not null && _preferences.CueCategoryEnabled(cue.Category)
                ? cue : null;
    }

    /// <summary>
    /// Hands-free cues follow the hands-free switch alone; other cues need desktop cues on.
    /// </summary>
    public bool ShouldShowCurrentOnDesktop => Current?.Category == CreatorCueCategory.HandsFree
        ? _preferences?.HandsFreeEnabled == true : _preferences?.DesktopCuesEnabled == true;

    public bool IsConversationRescueCue => Current?.Category == CreatorCueCategory.ConversationRescue;

    public void Dismiss(Guid id, bool forLive = true) => queue.Dismiss(id, forLive);
    public void Complete(Guid id) => queue.Complete(id);
    public void BeginLive() => queue.BeginLive();
    public void EndLive() => queue.EndLive();

    private void Refresh()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Changes arriving on another thread are re-posted so bound properties change on the UI
        // thread; with no application dispatcher the refresh runs on the caller's thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Refresh);
            return;
        }
        Current = queue.Current;
        HasCurrent = Current is not null;
        // IsConversationRescueCue is computed from Current, so its change notification is raised
        // by hand.
        OnPropertyChanged(nameof(IsConversationRescueCue));
        CueChanged?.Invoke();

        if (Current is null)
        {
            _expiry?.Dispose(); _expiry = null; _scheduledCue = null;
            return;
        }
        if (_scheduledCue != Current.Id)
        {
            _expiry?.Dispose();
            _scheduledCue = Current.Id;
            var id = Current.Id;
            // One-shot timer: with CueDurationSeconds set to 8 it fires once after 8 s and
            // completes the captured id, not whatever cue is current by then.
            _expiry = new Timer(_ => queue.Complete(id), null, Current.Duration, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        queue.Changed -= Refresh;
        _expiry?.Dispose(); _expiry = null;
    }
}
