/*
 * Backs the live coaching screen. It shows the coordinator's recent observations as short
 * per-category lists, tracks the selected tab and observation, and edits the creator's cue
 * preferences. LoadAsync has to run first: it initializes the coordinator, subscribes once to its
 * Changed event, and copies the stored preferences into bindable properties. Coordinator changes
 * come back through RefreshStatus, which re-raises notifications for the computed lists.
 * SaveSettingsAsync writes the bound values into the same preferences object that was loaded,
 * saves it, and then has the coordinator and cue service reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class LiveCoachViewModel : ObservableObject
{
    private readonly LiveCoachCoordinator coordinator;
    private readonly ICreatorFeatureStore store;
    private readonly CreatorContextService context;
    private readonly CreatorCueService cues;
    /// <summary>
    /// Replaced in LoadAsync and changed in place by SaveSettingsAsync. If settings are saved
    /// before any load, this default-constructed object is what gets saved.
    /// </summary>
    private CreatorFeaturePreferences _preferences = new();
    /// <summary>
    /// Makes sure the Changed handler is added only once, even though LoadAsync runs again on every
    /// RefreshCoachAsync.
    /// </summary>
    private bool _attached;

    /// <summary>
    /// IsCoachTab and IsSettingsTab compare this against exact literals, so any other string makes
    /// both of them false.
    /// </summary>
    [ObservableProperty] private string _tab = "Coach";

    [ObservableProperty] private string _status = "Waiting for a LIVE.";
    [ObservableProperty] private bool _desktopCuesEnabled;
    [ObservableProperty] private bool _companionCuesEnabled;
    [ObservableProperty] private string _settingsStatus = string.Empty;
    [ObservableProperty] private int _cueDurationSeconds = 8;
    [ObservableProperty] private LiveCoachSensitivity _sensitivity = LiveCoachSensitivity.Balanced;
    [ObservableProperty] private bool _viewerStatusCues = true;
    [ObservableProperty] private bool _communityActivityCues = true;
    [ObservableProperty] private bool _goalCues = true;
    [ObservableProperty] private bool _conversationRescueCues = true;
    [ObservableProperty] private bool _systemConnectionCues = true;
    [ObservableProperty] private LiveCoachObservation? _selectedObservation;
    [ObservableProperty] private string _interactionStatus = string.Empty;

    public LiveCoachViewModel(
        LiveCoachCoordinator coordinator,
        ICreatorFeatureStore store,
        CreatorContextService context,
        CreatorCueService cues)
    {
        this.coordinator = coordinator;
        this.store = store;
        this.context = context;
        this.cues = cues;
    }

    /// <summary>
    /// This is the coordinator's own collection. The filtered views below are rebuilt on every read
    /// and raise no change events of their own; RefreshStatus raises those events for them.
    /// </summary>
    public ObservableCollection<LiveCoachObservation> Recent => coordinator.Recent;

    /// <summary>
    /// These are the first three entries in collection order, whatever their category.
    /// </summary>
    public IEnumerable<LiveCoachObservation> SuggestedObservations =>
        Recent.Take(3);

    /// <summary>
    /// The category views filter first and then take three, so each view can show up to three
    /// entries even when the category's items sit deep in Recent.
    /// </summary>
    public IEnumerable<LiveCoachObservation> ViewerObservations =>
        Recent.Where(x => x.Category == CreatorCueCategory.ViewerStatus).Take(3);

    public IEnumerable<LiveCoachObservation> RescueObservations =>
        Recent.Where(x => x.Category == CreatorCueCategory.ConversationRescue).Take(3);

    public IEnumerable<LiveCoachObservation> CelebrationObservations =>
        Recent.Where(x => x.Category == CreatorCueCategory.GoalCelebration).Take(3);

    public IEnumerable<LiveCoachObservation> CommunityObservations =>
        Recent.Where(x => x.Category == CreatorCueCategory.CommunityActivity).Take(3);

    public bool HasSuggestedObservations => SuggestedObservations.Any();

    public bool HasViewerObservations => ViewerObservations.Any();

    public bool HasRescueObservations => RescueObservations.Any();

    public bool HasCelebrationObservations => CelebrationObservations.Any();

    public bool HasCommunityObservations => CommunityObservations.Any();

    public bool HasSelectedObservation => SelectedObservation is not null;

    public bool IsCoachTab => Tab == "Coach";

    public bool IsSettingsTab => Tab == "Cue Settings";

    public Array Sensitivities => Enum.GetValues<LiveCoachSensitivity>();

    public async Task LoadAsync()
    {
        // Initialization is awaited before the subscription, so Changed events raised during
        // InitializeAsync are not handled here.
        await coordinator.InitializeAsync();
        if (!_attached)
        {
            coordinator.Changed += RefreshStatus;
            _attached = true;
        }

        var creator = await context.GetViewerDataCreatorAsync();
        // Preferences are stored per creator, keyed by the id returned from the context service.
        _preferences = await store.LoadPreferencesAsync(creator.Id);
        DesktopCuesEnabled = _preferences.DesktopCuesEnabled;
        CompanionCuesEnabled = _preferences.CompanionCuesEnabled;
        CueDurationSeconds = _preferences.CueDurationSeconds;
        Sensitivity = _preferences.CoachSensitivity;
        // Each category toggle is read on its own through CueCategoryEnabled; SaveSettingsAsync
        // later rebuilds the joined list from these toggles.
        ViewerStatusCues = _preferences.CueCategoryEnabled(CreatorCueCategory.ViewerStatus);
        CommunityActivityCues = _preferences.CueCategoryEnabled(CreatorCueCategory.CommunityActivity);
        GoalCues = _preferences.CueCategoryEnabled(CreatorCueCategory.GoalCelebration);
        ConversationRescueCues = _preferences.CueCategoryEnabled(CreatorCueCategory.ConversationRescue);
        SystemConnectionCues = _preferences.CueCategoryEnabled(CreatorCueCategory.SystemConnection);
        Status = CoachStatus();
    }

    /// <summary>
    /// The CommunityToolkit generator calls this hook. HasSelectedObservation is computed, so it
    /// needs an explicit notification.
    /// </summary>
    partial void OnSelectedObservationChanged(LiveCoachObservation? value) =>
        OnPropertyChanged(nameof(HasSelectedObservation));

    private void RefreshStatus()
    {
        void Apply()
        {
            Status = CoachStatus();
            OnPropertyChanged(nameof(SuggestedObservations));
            OnPropertyChanged(nameof(ViewerObservations));
            OnPropertyChanged(nameof(RescueObservations));
            OnPropertyChanged(nameof(CelebrationObservations));
            OnPropertyChanged(nameof(CommunityObservations));
            OnPropertyChanged(nameof(HasSuggestedObservations));
            OnPropertyChanged(nameof(HasViewerObservations));
            OnPropertyChanged(nameof(HasRescueObservations));
            OnPropertyChanged(nameof(HasCelebrationObservations));
            OnPropertyChanged(nameof(HasCommunityObservations));
        }

        // When Application.Current is null or we are already on the UI thread, the updates run
        // inline. Otherwise they are queued.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }

        // BeginInvoke is asynchronous, so the caller returns before the bindings update.
        dispatcher.BeginInvoke(Apply);
    }

    [RelayCommand]
    private void SelectObservation(LiveCoachObservation? observation)
    {
        SelectedObservation = observation;
        InteractionStatus = observation is null
            ? string.Empty
            : $"Selected: {observation.Title}. {observation.Detail}";
    }

    [RelayCommand]
    private async Task RefreshCoachAsync()
    {
        await coordinator.RefreshAsync();
        // Reloading here copies stored preferences back into the settings properties, which
        // discards any unsaved edits in the Cue Settings tab.
        await LoadAsync();
        // Raises the list notifications directly on this path, whether or not the coordinator
        // raised Changed during its refresh.
        RefreshStatus();
        InteractionStatus = coordinator.IsLive
            ? "Live Coach refreshed from current stream activity."
            : "Live Coach refreshed from your saved community history.";
    }

    private string CoachStatus()
    {
        if (coordinator.IsLive)
        {
            return "Watching this LIVE for meaningful community moments.";
        }

        // Recent.Count is checked only when not live. A non-empty collection means the history
        // view is being shown.
        return Recent.Count > 0
            ? "Showing grounded context from your last 30 days. Live cues replace this when you go live."
            : "No completed LIVE history is available yet. Live cues appear when activity arrives.";
    }

    [RelayCommand]
    private void SelectTab(string? tab)
    {
        // A null parameter falls back to the Coach tab.
        Tab = tab ?? "Coach";
        OnPropertyChanged(nameof(IsCoachTab));
        OnPropertyChanged(nameof(IsSettingsTab));
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        try
        {
            _preferences.DesktopCuesEnabled = DesktopCuesEnabled;
            _preferences.CompanionCuesEnabled = CompanionCuesEnabled;
            // Out-of-range durations are pulled into range: 45 becomes 30 and 1 becomes 3. The
            // next line writes the clamped value back so the UI shows what was saved.
            _preferences.CueDurationSeconds = Math.Clamp(CueDurationSeconds, 3, 30);
            CueDurationSeconds = _preferences.CueDurationSeconds;
            _preferences.CoachSensitivity = Sensitivity;
            // Test is always in the list, whatever the toggles say.
            var enabled = new List<CreatorCueCategory> { CreatorCueCategory.Test };
            if (ViewerStatusCues)
            {
                enabled.Add(CreatorCueCategory.ViewerStatus);
            }

            if (CommunityActivityCues)
            {
                enabled.Add(CreatorCueCategory.CommunityActivity);
            }

            if (GoalCues)
            {
                enabled.Add(CreatorCueCategory.GoalCelebration);
            }

            if (ConversationRescueCues)
            {
                enabled.Add(CreatorCueCategory.ConversationRescue);
            }

            if (SystemConnectionCues)
            {
                enabled.Add(CreatorCueCategory.SystemConnection);
            }

            // Stored as enum names joined by commas. For example, only viewer and goal toggles on
            // gives "Test,ViewerStatus,GoalCelebration".
            _preferences.EnabledCueCategories = string.Join(',', enabled);
            await store.SavePreferencesAsync(_preferences);
            // The two reloads run only after the save completes, so both read the preferences just
            // stored.
            await coordinator.ReloadPreferencesAsync();
            await cues.ReloadPreferencesAsync();
            SettingsStatus = "Cue settings saved.";
        }
        catch (Exception ex)
        {
            // A failure in the save or in either reload shows up here. Values already copied into
            // _preferences stay in memory, and a later save writes them.
            SettingsStatus = ex.Message;
        }
    }
}
