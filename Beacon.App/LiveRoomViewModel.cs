/*
 * Runs the live-room screen. It opens a chat session through the connector, or through a developer
 * simulation, and sends every incoming ChatEvent through ProcessEventAsync. That method turns the
 * processor's result into the event feed, live chat, viewer focus panel, overlay card queue and
 * HUD updates. Connector status changes start and end the observed LIVE session, tracked in _live
 * and _platforms, and a TikTok drop opens a five-minute continuation window first. _eventGate
 * keeps session creation and event writes from interleaving. LoadAsync must run first: it loads
 * the creator id and settings and wires the event handlers, guarded by one-time flags.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Beacon.Core;
using Beacon.Integrations.TikTok;
using Beacon.Infrastructure;
using Beacon.Overlay;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Threading;

namespace Beacon.App;

public sealed partial class LiveRoomViewModel(
    ITikFinityConnector connector,
    ITikFinitySettingsStore tikFinitySettingsStore,
    ITikFinityProfileStore tikFinityProfiles,
    CreatorContextService creatorContext,
    IOverlaySettingsStore overlaySettingsStore,
    IBeaconRepository repository,
    IChatEventProcessor processor,
    IMemoryWorkflowService memoryWorkflow,
    MemoryApprovalPolicy approvalPolicy,
    LiveSessionCoordinator sessionCoordinator,
    IMemoryRecallService recall,
    ILogger<LiveRoomViewModel> logger,
    SimulatedChatConnector simulatedConnector,
    WelriTiaResourceSampler resourceSampler,
    ViewerCardWindow overlay,
    ViewerHudWindow viewerHud,
    AggregateLiveConnector platforms,
    MemoryApprovalWindow approvalWindow,
    ViewerContextNotifier viewerContext,
    ILiveActionDispatcher liveActions) : ObservableObject
{
    /// <summary>
    /// Constructor parameters are copied into fields, and the methods read the fields rather than
    /// the parameters.
    /// </summary>
    private ITikFinityConnector _connector = connector;

    private ITikFinitySettingsStore _settingsStore = tikFinitySettingsStore;

    private ITikFinityProfileStore _profileStore = tikFinityProfiles;

    private CreatorContextService _creatorContext = creatorContext;

    private IOverlaySettingsStore _overlaySettingsStore = overlaySettingsStore;

    private IBeaconRepository _repository = repository;

    private IChatEventProcessor _processor = processor;

    private IMemoryWorkflowService _memoryWorkflow = memoryWorkflow;

    private MemoryApprovalPolicy _approvalPolicy = approvalPolicy;

    private LiveSessionCoordinator _sessionCoordinator = sessionCoordinator;

    private IMemoryRecallService _recall = recall;

    private ILogger<LiveRoomViewModel> _logger = logger;

    private SimulatedChatConnector _simulatedConnector = simulatedConnector;

    private WelriTiaResourceSampler _resourceSampler = resourceSampler;

    private ViewerCardWindow _overlay = overlay;

    private ViewerHudWindow _viewerHud = viewerHud;

    /// <summary>
    /// May be null. Each use checks it or goes through ?., falling back to the single _connector
    /// when no aggregate is present.
    /// </summary>
    private AggregateLiveConnector _liveConnectors = platforms;

    private MemoryApprovalWindow _approvalWindow = approvalWindow;

    private ViewerContextNotifier _viewerContext = viewerContext;

    private ILiveActionDispatcher _liveActions = liveActions;

    /// <summary>
    /// Built straight from the primary-constructor parameters, so it shares the same repository and
    /// viewer-context notifier as the fields below.
    /// </summary>
    public ViewerEngagementViewModel Engagement { get; } = new(repository, SystemClock.Instance, viewerContext);

    /// <summary>
    /// Single-permit gate shared by ProcessEventAsync, StartSessionAsync and BeginLiveSessionAsync.
    /// SemaphoreSlim is not reentrant, so EnsureSessionAsync relies on its caller holding the gate
    /// and never takes it itself.
    /// </summary>
    private readonly SemaphoreSlim _eventGate = new(1, 1);

    /// <summary>
    /// Assigned in LoadAsync from the creator context. Every repository call and command below uses
    /// it, so they assume LoadAsync has completed.
    /// </summary>
    private Guid _creatorId;

    /// <summary>
    /// Non-null while a connection or simulation is open. ConnectAsync refuses to start a second
    /// one while it is set, and DisconnectCoreAsync clears it.
    /// </summary>
    private IChatSession? _session;

    /// <summary>
    /// Set only during a developer simulation, when it is also stored in _session.
    /// DisconnectCoreAsync checks it to choose between stopping the simulated session and
    /// disconnecting the real connector.
    /// </summary>
    private SimulatedChatSession? _simulatedSession;

    private TikFinitySettings _settings = new();

    /// <summary>
    /// Viewer shown in the focus panel. LoadViewerFocusAsync replaces it together with
    /// _pendingSuggestion, on the UI thread.
    /// </summary>
    private ViewerProfile? _selectedViewer;

    /// <summary>
    /// Suggestion that the accept, edit, deny, snooze and suppress commands act on. It is null when
    /// the focused viewer has nothing awaiting review.
    /// </summary>
    private MemorySuggestion? _pendingSuggestion;

    /// <summary>
    /// One-time wiring flag. LoadAsync can run more than once, and without these flags each run
    /// would stack duplicate handlers.
    /// </summary>
    private bool _overlayEventsAttached;

    private bool _viewerContextWired;

    private bool _connectorWired;

    /// <summary>
    /// Holds the current session id, its start time and the on-air and persisted flags that decide
    /// whether events are written.
    /// </summary>
    private readonly LiveSessionState _live = new();

    /// <summary>
    /// Per-platform live tracking. MarkLive and MarkEnded report whether the state changed, so a
    /// session starts or ends only on a real transition.
    /// </summary>
    private readonly PlatformLiveState _platforms = new();

    /// <summary>
    /// Covers the await gap in ConnectAsync, when _session is still null, so a second click does
    /// not open a second connection.
    /// </summary>
    private bool _connecting;

    /// <summary>
    /// Viewer ids seen in the current session. Its count feeds UniqueViewerCount, and
    /// ResetCurrentSessionView clears it.
    /// </summary>
    private readonly HashSet<Guid> _uniqueViewers = [];

    /// <summary>
    /// Refreshes SessionDuration every second. Its Tick handler is attached once in LoadAsync; the
    /// timer is started by ShowOnAir and stopped when the session ends.
    /// </summary>
    private readonly DispatcherTimer _sessionTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Samples process resources every five seconds, and only in developer mode.
    /// </summary>
    private readonly DispatcherTimer _resourceTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Exists only while a session is on air. The null-conditional calls elsewhere make counting a
    /// no-op when no session is running.
    /// </summary>
    private SessionSummaryAccumulator? _summaryAccumulator;

    /// <summary>
    /// While a viewer is pinned, new events stop replacing SelectedEvent, so the focus panel stays
    /// on that viewer.
    /// </summary>
    private readonly PinnedViewerFocus _viewerFocus = new();

    private readonly ConnectionHealthTracker _health = new();

    private readonly Queue<DateTimeOffset> _recentComments = new();

    /// <summary>
    /// Unfiltered feed of up to 250 items, newest first. Events is the filtered view, rebuilt from
    /// this list when the filters change.
    /// </summary>
    private readonly List<LiveRoomEventItem> _eventHistory = [];

    /// <summary>
    /// Repository setting key under which the JSON-serialized EventFeedState stores the event types
    /// chosen per provider.
    /// </summary>
    private const string EventFeedSettingsKey = "live-room.event-feed.v1";

    /// <summary>
    /// How long a TikTok drop may last before EndAfterTikTokContinuationWindowAsync ends the
    /// session.
    /// </summary>
    public static readonly TimeSpan TikTokContinuationWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Non-null exactly while a TikTok reconnect countdown is pending. Its presence is what stops a
    /// second countdown from starting.
    /// </summary>
    private CancellationTokenSource? _tikTokInterruption;

    /// <summary>
    /// Cancels the pending auto-hide of the creator-account notice when the selection changes.
    /// </summary>
    private CancellationTokenSource? _creatorNoticeCancellation;

    [ObservableProperty]
    private string connectionState = "Disconnected";

    [ObservableProperty]
    private string connectionMessage = "TikFinity is disconnected.";

    [ObservableProperty]
    private string lastEventTimestamp = "No events received";

    [ObservableProperty]
    private bool autoConnect;

    partial void OnAutoConnectChanged(bool value)
    {
        // The setting is saved, fire-and-forget, on every change. This includes the assignment in
        // LoadAsync, which writes back the value it just loaded.
        _settings.AutoConnect = value;
        _ = _settingsStore.SaveAsync(_settings);
    }

    [ObservableProperty]
    private bool isConnected;

    [ObservableProperty]
    private string primaryActionLabel = "Connect TikFinity";

    [ObservableProperty]
    private string connectLabel = "Connect TikFinity";

    [ObservableProperty]
    private bool isPrimaryActionEnabled = true;

    [ObservableProperty]
    private bool isDeveloperMode;

    [ObservableProperty]
    private bool isSimulationReady;

    [ObservableProperty]
    private LiveRoomEventItem? selectedEvent;

    partial void OnSelectedEventChanged(LiveRoomEventItem? value)
    {
        // An earlier 10-second hide task is cancelled first. Without this it could hide the notice
        // that belongs to a newer selection.
        _creatorNoticeCancellation?.Cancel();
        _creatorNoticeCancellation?.Dispose();
        _creatorNoticeCancellation = null;
        ShowCreatorAccountNotice = value?.IsCreatorAccount ?? false;
        if (ShowCreatorAccountNotice)
        {
            _creatorNoticeCancellation = new CancellationTokenSource();
            _ = HideCreatorAccountNoticeAsync(_creatorNoticeCancellation.Token);
        }
        // Events without a viewer id leave the focus panel as it was; otherwise the viewer's focus
        // loads in the background.
        if (value?.ViewerId is { } viewerId)
            _ = LoadViewerFocusAsync(viewerId, value.CardReason, value.MemorySuggestionId, value.Platform);
    }

    [ObservableProperty]
    private string currentViewerName = "No viewer selected";

    [ObservableProperty]
    private string currentViewerUsername = string.Empty;

    [ObservableProperty]
    private string currentViewerContext = "Select an event to inspect its viewer and card decision.";

    [ObservableProperty]
    private string currentViewerPlatform = string.Empty;

    [ObservableProperty]
    private bool hasCurrentViewerPlatform;

    /// <summary>
    /// Gray until a platform with an accent colour is focused. LoadViewerFocusAsync changes it only
    /// when a platform is passed.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Brush currentViewerPlatformAccent =
        System.Windows.SystemColors.GrayTextBrush;

    [ObservableProperty]
    private string cardDecision = "No card decision yet.";

    [ObservableProperty]
    private string pendingSuggestionSummary = string.Empty;

    [ObservableProperty]
    private string editedSuggestionSummary = string.Empty;

    [ObservableProperty]
    private string suggestionState = "No pending suggestion";
    [ObservableProperty]
    private string suggestionCategory = string.Empty;
    [ObservableProperty]
    private string suggestionReason = string.Empty;
    [ObservableProperty]
    private string suggestionSource = string.Empty;
    [ObservableProperty]
    private string suggestionConfidence = string.Empty;
    [ObservableProperty]
    private string suggestionSensitivityWarning = string.Empty;
    [ObservableProperty]
    private string suggestionFollowUp = string.Empty;

    [ObservableProperty]
    private bool hasPendingSuggestion;

    [ObservableProperty]
    private string newReminderText = string.Empty;

    [ObservableProperty]
    private string newMemoryText = string.Empty;

    [ObservableProperty]
    private string viewerActionStatus = "Waiting for the first message.";

    [ObservableProperty]
    private string sessionTitle = "OFF AIR";

    [ObservableProperty]
    private string sessionDuration = "00:00:00";

    [ObservableProperty]
    private bool isSessionActive;

    [ObservableProperty]
    private int uniqueViewerCount;

    [ObservableProperty]
    private int messageCount;

    [ObservableProperty]
    private bool isChatPaused;

    partial void OnPendingSuggestionCountChanged(int value) =>
        RefreshCreatorAlertVisibility();

    [ObservableProperty]
    private bool showDiagnostics;

    [ObservableProperty]
    private string suggestedResponse = "No follow-up is waiting for this viewer.";

    [ObservableProperty]
    private int pendingSuggestionCount;

    [ObservableProperty]
    private bool isSuggestionReviewVisible;

    [ObservableProperty]
    private bool isViewerPinned;

    [ObservableProperty]
    private string pinViewerLabel = "Pin viewer";

    [ObservableProperty]
    private string connectionHealthDetails = "No connection details yet.";

    [ObservableProperty]
    private bool hasSessionSummary;

    [ObservableProperty]
    private string sessionSummaryText = string.Empty;

    [ObservableProperty]
    private string recoveryNotice = string.Empty;

    [ObservableProperty]
    private string resourceDiagnostics = "Developer resource sampling is off.";

    [ObservableProperty]
    private string providerEventSummary = "TikFinity events";

    [ObservableProperty]
    private bool showEventFilters;

    [ObservableProperty]
    private bool hasConfigurableEventFilters = true;

    [ObservableProperty]
    private bool isCommentsOnlyEventFeed;

    [ObservableProperty]
    private bool showCreatorAccountNotice;

    public ObservableCollection<LiveRoomEventItem> Events { get; } = [];

    public ObservableCollection<LiveChatItem> LiveChat { get; } = [];

    public ObservableCollection<string> FocusMemories { get; } = [];

    public ObservableCollection<string> FocusReminders { get; } = [];

    public ObservableCollection<string> CreatorAlerts { get; } = [];

    [ObservableProperty]
    private bool hasCreatorAlerts;

    /// <summary>
    /// The alert badge shows when there are alert lines or any pending suggestions, so both changes
    /// call this method.
    /// </summary>
    private void RefreshCreatorAlertVisibility() =>
        HasCreatorAlerts = CreatorAlerts.Count > 0 || PendingSuggestionCount > 0;

    public ObservableCollection<LiveEventFilterOption> EventFilterOptions { get; } = [];

    /// <summary>
    /// Raised once per processed event that carries an Activity, before the feed updates are
    /// dispatched.
    /// </summary>
    public event Action<ProcessedLiveActivity>? ActivityProcessed;

    /// <summary>
    /// Carries true and the session id when the room goes on air, and false and the ended session's
    /// id when it leaves.
    /// </summary>
    public event Action<bool, Guid>? LiveStateChanged;

    [ObservableProperty]
    private bool hasPlatformConnections;

    public ObservableCollection<PlatformConnectionRow> PlatformConnections { get; } = [];

    public async Task LoadAsync()
    {
        // Live actions are initialized and the creator id and settings loaded before anything
        // else. The later steps and any auto-connect depend on them.
        await _liveActions.InitializeAsync();
        var creator = await _creatorContext.GetViewerDataCreatorAsync();
        _creatorId = creator.Id;
        _settings = await _settingsStore.LoadAsync();
        // The event feed is configured before handlers are wired, so IsEventVisible has filter
        // options when the first event arrives.
        await ConfigureEventFeedAsync();
        AutoConnect = _settings.AutoConnect;
        ConnectLabel = "Connect " + CurrentProvider.Name;
        IsDeveloperMode = _settings.DeveloperMode;
        // The IsEnabled check keeps a second LoadAsync from restarting the sampler, and from
        // adding another Tick handler while it runs.
        if (IsDeveloperMode && !_resourceTimer.IsEnabled)
        {
            _resourceTimer.Tick += (_, _) =>
            {
                var sample = _resourceSampler.Capture();
                ResourceDiagnostics = $"WelriTia CPU {sample.CpuPercent:F1}% · working set {sample.WorkingSetMb:F1} MB · private {sample.PrivateBytesMb} MB · {sample.ThreadCount} threads";
            };
            // The result of this first capture is discarded. The first figures appear at the first
            // tick, five seconds later.
            _resourceSampler.Capture();
            _resourceTimer.Start();
        }
        var overlaySettings = await _overlaySettingsStore.LoadAsync();
        _overlay.InitializeForSession(overlaySettings);
        // Wire viewer-engagement after shared services are constructed, but before live events can run.
        if (!_overlayEventsAttached)
        {
            // These handlers run through Dispatch, so events raised off the UI thread still update
            // bound state on it.
            _overlay.AcceptRequested += (_, _) => Dispatch(() => _ = AcceptSuggestionAsync());
            _overlay.EditAcceptRequested += (_, _) => Dispatch(() => _ = EditAcceptSuggestionAsync());
            _overlay.DenyRequested += (_, _) => Dispatch(() => _ = DenySuggestionAsync());
            _overlay.PendingSuggestionsRequested += (_, _) => Dispatch(() => _ = _approvalWindow.OpenAsync());
            _overlay.CardOutcome += outcome => Dispatch(() => _ = HandleCardOutcomeAsync(outcome));
            _viewerHud.AutomaticCardDisplayed += activityId => Dispatch(() => _ = HandleHudCardDisplayedAsync(activityId));
            _overlayEventsAttached = true;
            // The session timer's handler is attached under the same one-time flag. The timer
            // itself only starts when a session goes on air.
            _sessionTimer.Tick += (_, _) =>
            {
                if (_live.StartedAt is { } start)
                    SessionDuration = (DateTimeOffset.UtcNow - start).ToString(@"hh\:mm\:ss");
            };
        }
        if (!_viewerContextWired)
        {
            _viewerContextWired = true;
            _viewerContext.ViewerMemoryChanged += viewerId => Dispatch(() => _ = RefreshViewerContextAsync(viewerId));
        }
        if (!_connectorWired)
        {
            _connectorWired = true;
            _connector.StatusChanged += OnStatusChanged;
            // The aggregate hands on every platform's events (Twitch's beside the active TikTok
            // source's), each once; without one, the connector's own.
            if (_liveConnectors is not null) _liveConnectors.EventReceived += OnEventReceived;
            else _connector.EventReceived += OnEventReceived;
            if (_liveConnectors is not null) _liveConnectors.PlatformStatusChanged += OnPlatformStatusChanged;
        }
        // Brings labels, the primary action and platform rows in line with the current connector
        // state before the counts load.
        ApplyRoomStatus();
        PendingSuggestionCount = await _repository.CountPendingSuggestionsAsync(_creatorId);
        var recoverable = await _repository.GetInterruptedSessionsAsync(_creatorId);
        // Pluralizes the count: 1 gives "1 session can be reviewed", 3 gives "3 sessions can be
        // reviewed".
        if (recoverable.Count > 0)
            RecoveryNotice = $"A previous stream ended unexpectedly. {recoverable.Count} session{(recoverable.Count == 1 ? string.Empty : "s")} can be reviewed safely.";
        var profile = await _profileStore.GetActiveAsync();
        var currentProvider = LiveProviderCatalog.Find(_settings.ProviderId) ?? LiveProviderCatalog.Default;
        // Auto-connects only when no session exists, and when either the user setting or
        // LiveConnectionPolicy asks for it.
        if (_session is null && (AutoConnect || LiveConnectionPolicy.ShouldAutoConnect(currentProvider, profile, _connector.Status.State)))
            await ConnectAsync();
    }

    private async Task HideCreatorAccountNoticeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // After 10 seconds the notice is hidden on the UI thread. A newer selection cancels
            // the token, and the filtered catch swallows that cancellation.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            if (!cancellationToken.IsCancellationRequested)
                Dispatch(() => ShowCreatorAccountNotice = false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The selection changed before the notice duration elapsed.
        }
    }

    public event Action<string>? ConnectionSetupRequested;

    /// <summary>
    /// An unknown or missing provider id falls back to the catalog default, so this never yields
    /// null.
    /// </summary>
    private LiveProvider CurrentProvider =>
        LiveProviderCatalog.Find(_settings.ProviderId) ?? LiveProviderCatalog.Default;

    public async Task SwitchProviderAsync()
    {
        // The current connection is closed first, which completes any persisted session under the
        // old provider. Then settings are re-read to pick up the new provider id.
        await DisconnectCoreAsync();
        _settings = await _settingsStore.LoadAsync();
        ConnectLabel = "Connect " + CurrentProvider.Name;
        await ConfigureEventFeedAsync();
        ApplyRoomStatus();
        await ConnectAsync();
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Re-entry guard for a session that is already open or still connecting. Only the message
        // changes.
        if (_session is not null || _connecting)
        {
            ConnectionMessage = _session is not null ? "Already connected through " + CurrentProvider.Name + "." : "Connecting to " + CurrentProvider.Name + "…";
            return;
        }
        // Settings are reloaded so the provider used is the one currently stored, not the value
        // loaded earlier.
        _settings = await _settingsStore.LoadAsync();
        var provider = CurrentProvider;
        ConnectLabel = "Connect " + provider.Name;
        // Only the provider whose id matches this literal needs a dock URL. When the active
        // profile has none, the user is sent to setup and nothing connects.
        bool tikFinitySetupMissing = string.Equals(provider.Id, "tikfinity", StringComparison.OrdinalIgnoreCase)
            && !TikFinityDockUrl.IsConfigured(await _profileStore.GetActiveAsync());
        if (tikFinitySetupMissing)
        {
            ConnectionState = "Setup needed";
            ConnectionMessage = "Paste your TikFinity OBS Dock URL in Settings → Connection, then choose Connect.";
            ConnectionSetupRequested?.Invoke(provider.Id);
            return;
        }
        // Set after the setup check so the early returns never leave it stuck true. The finally
        // block clears it on both success and failure.
        _connecting = true;
        try
        {
            _session = await _connector.ConnectAsync(_creatorId);
            await _session.StartAsync();
        }
        catch (Exception exception)
        {
            ConnectionState = "Connection failed";
            ConnectionMessage = "Could not start the " + CurrentProvider.Name + " connection: " + exception.Message;
            // The failure path tears down through DisconnectCoreAsync, which clears _session so a
            // later Connect can retry.
            await DisconnectCoreAsync();
        }
        finally { _connecting = false; }
    }

    [RelayCommand]
    private async Task DisconnectAsync() => await DisconnectCoreAsync();

    [RelayCommand]
    private async Task StartSimulationAsync()
    {
        // The existing connection ends before the developer-mode check. Invoking this without
        // developer mode therefore still disconnects.
        await DisconnectCoreAsync();
        if (!IsDeveloperMode)
        {
            ConnectionMessage = "Enable developer simulation in Settings first.";
            return;
        }

        // The simulated connector's session is cast to reach Emit. Its EventReceived subscription
        // is removed again in DisconnectCoreAsync.
        _simulatedSession = (SimulatedChatSession)await _simulatedConnector.ConnectAsync(_creatorId);
        _session = _simulatedSession;
        _simulatedSession.EventReceived += OnEventReceived;
        await _session.StartAsync();
        IsSimulationReady = true;
        ConnectionState = "Developer mode";
        ConnectionMessage = "Deterministic local simulation is ready. No external service is used.";
        IsConnected = true;
    }

    [RelayCommand] private void SimulateFirstViewer() => EmitSimulation(SimulationScenario.FirstTimeViewer);

    [RelayCommand] private void SimulateSarah() => EmitSimulation(SimulationScenario.SarahReturns);

    [RelayCommand] private void SimulateNursing() => EmitSimulation(SimulationScenario.NursingJourneyReturns);

    [RelayCommand] private void SimulateRepeat() => EmitSimulation(SimulationScenario.RepeatNormalMessage);

    [RelayCommand] private void SimulateReminder() => EmitSimulation(SimulationScenario.ViewerWithReminder);

    [RelayCommand]
    private async Task RunHighTrafficSimulationAsync()
    {
        // Needs developer mode and an open session. Events go straight into ProcessEventAsync, one
        // at a time, bypassing the connector.
        if (!IsDeveloperMode || _session is null)
        {
            ConnectionMessage = "Start developer simulation first.";
            return;
        }

        for (var index = 0; index < 50; index++)
        {
            // The 50 comments cycle through 20 viewers: index 26 goes to viewer 6. Multiples of 13
            // (0, 13, 26, 39) send the interview text; multiples of 11 (11, 22, 33, 44) send the
            // dog text; the rest send a numbered comment.
            var viewerIndex = index % 20;
            var text = (index % 13) == 0
                ? "My interview is Friday and I hope it goes well"
                : (index % 11) == 0
                    ? "My dog is Cooper and we are training for agility"
                    : $"Rapid test comment {index + 1}";
            await ProcessEventAsync(new ChatEvent(
                $"traffic-{viewerIndex}",
                $"traffic{viewerIndex}",
                $"Traffic Viewer {viewerIndex + 1}",
                ChatEventType.Chat,
                text,
                DateTimeOffset.UtcNow,
                $"traffic-event-{Guid.NewGuid():N}"));
        }

        ConnectionMessage = "High-traffic simulation completed: 20 viewers and 50 comments.";
    }

    [RelayCommand]
    private void ClearEventFeed()
    {
        // Clears only the visible feed. _eventHistory keeps its items, so a later filter change
        // brings them back through RebuildVisibleEvents.
        Events.Clear();
        SelectedEvent = null;
    }

    [RelayCommand]
    private void TogglePause() => IsChatPaused = !IsChatPaused;

    [RelayCommand]
    private async Task OpenViewerHudAsync()
    {
        try
        {
            // An opening failure is turned into a status message instead of escaping the command.
            await _viewerHud.OpenAsync();
            ViewerActionStatus = "Viewer HUD opened.";
        }
        catch (Exception)
        {
            ViewerActionStatus = "Viewer HUD couldn’t open. Try Reset HUD in Settings → Viewer HUD.";
        }
    }

    [RelayCommand]
    private void HideViewerHud()
    {
        _viewerHud.HideHud();
        ViewerActionStatus = "Viewer HUD hidden.";
    }

    [RelayCommand]
    private async Task CustomizeViewerHudAsync()
    {
        await _viewerHud.CustomizeAsync();
        ViewerActionStatus = "HUD customization opened in the HUD.";
    }

    [RelayCommand]
    private void ToggleHudLock()
    {
        _viewerHud.ToggleLockFromLiveRoom();
        ViewerActionStatus = "HUD position lock updated.";
    }

    [RelayCommand]
    private void ToggleDiagnostics() => ShowDiagnostics = !ShowDiagnostics;

    [RelayCommand]
    private async Task StartSessionAsync()
    {
        // Serialize with event processing so the Start command can't create a duplicate persisted session.
        await _eventGate.WaitAsync();
        try { await EnsureSessionAsync(); }
        finally { _eventGate.Release(); }
    }

    [RelayCommand] private void PauseCards1() => PauseCards(1);
    [RelayCommand] private void PauseCards5() => PauseCards(5);
    [RelayCommand] private void PauseCards10() => PauseCards(10);
    [RelayCommand] private void PauseCards30() => PauseCards(30);
    [RelayCommand]
    private void ResumeCards()
    {
        _overlay.ResumeCards();
        ViewerActionStatus = "Viewer cards resumed.";
    }
    private void PauseCards(int minutes)
    {
        _overlay.PauseCards(TimeSpan.FromMinutes(minutes));
        // Builds the status text with a plural: 1 gives "1 minute", 30 gives "30 minutes".
        ViewerActionStatus = $"Viewer cards paused for {minutes} minute{(minutes == 1 ? string.Empty : "s")}.";
    }

    [RelayCommand]
    private void TogglePinViewer()
    {
        // Pinning needs a selected viewer. Unpinning clears the pin whichever viewer is currently
        // shown.
        if (_selectedViewer is null) return;
        if (_viewerFocus.IsPinned) _viewerFocus.Unpin();
        else _viewerFocus.Pin(_selectedViewer.Id);
        IsViewerPinned = _viewerFocus.IsPinned;
        PinViewerLabel = IsViewerPinned ? "Unpin viewer" : "Pin viewer";
    }

    [RelayCommand]
    private async Task ReviewPendingSuggestionsAsync() => await _approvalWindow.OpenAsync();

    [RelayCommand]
    private async Task CreateReminderAsync()
    {
        // Both a selected viewer and non-blank text are required. The text is trimmed before
        // saving.
        if (_selectedViewer is null || string.IsNullOrWhiteSpace(NewReminderText))
        {
            ViewerActionStatus = "Select a viewer and enter a reminder.";
            return;
        }

        await _repository.AddReminderAsync(new ViewerReminder
        {
            CreatorAccountId = _creatorId,
            ViewerProfileId = _selectedViewer.Id,
            Text = NewReminderText.Trim()
        });
        // Counted as a follow-up in the session summary only while a session is on air.
        _summaryAccumulator?.FollowUpCreated(_selectedViewer.Id);
        NewReminderText = string.Empty;
        ViewerActionStatus = "Reminder created.";
        // Reloads focus with the current card reason and keeps the pending suggestion as the
        // preferred one.
        await LoadViewerFocusAsync(_selectedViewer.Id, CardDecision, _pendingSuggestion?.Id);
    }

    [RelayCommand]
    private async Task CompleteFollowUpAsync()
    {
        // Resolves the first unresolved reminder in the viewer's loaded list order; the change is
        // made in memory and then persisted.
        if (_selectedViewer?.Reminders.FirstOrDefault(x => !x.IsResolved) is not { } reminder)
        {
            ViewerActionStatus = "No unresolved follow-up for this viewer.";
            return;
        }
        reminder.IsResolved = true;
        await _repository.UpdateReminderAsync(reminder);
        ViewerActionStatus = "Follow-up marked complete.";
        await LoadViewerFocusAsync(_selectedViewer.Id, CardDecision, _pendingSuggestion?.Id);
    }

    [RelayCommand]
    private async Task ToggleFavoriteViewerAsync()
    {
        if (_selectedViewer is null) return;
        // The flag is flipped in memory before the update is awaited.
        _selectedViewer.IsFavorite = !_selectedViewer.IsFavorite;
        await _repository.UpdateViewerAsync(_selectedViewer);
        ViewerActionStatus = _selectedViewer.IsFavorite ? "Viewer added to favorites." : "Viewer removed from favorites.";
    }

    [RelayCommand]
    private async Task SuppressViewerSuggestionsAsync()
    {
        if (_selectedViewer is null) return;
        // Sets the opt-out flag on the loaded profile and persists it.
        _selectedViewer.MemoryOptOut = true;
        await _repository.UpdateViewerAsync(_selectedViewer);
        ViewerActionStatus = "Memory suggestions disabled for this viewer.";
    }

    [RelayCommand]
    private async Task AddMemoryAsync()
    {
        if (_selectedViewer is null || string.IsNullOrWhiteSpace(NewMemoryText))
        {
            ViewerActionStatus = "Select a viewer and enter an approved memory.";
            return;
        }
        // The id is captured before the await. The panel reloads only if that same viewer is still
        // selected when saving finishes.
        var viewerId = _selectedViewer.Id;
        try
        {
            // Validation errors come back as ArgumentException, whose message is shown as is. Any
            // other failure shows a generic message and keeps the draft.
            await new ManualMemoryService(_repository, _viewerContext).SaveAsync(_creatorId, viewerId, NewMemoryText);
            NewMemoryText = string.Empty;
            ViewerActionStatus = "Memory saved.";
            if (_selectedViewer?.Id == viewerId)
                await LoadViewerFocusAsync(viewerId, CardDecision, _pendingSuggestion?.Id);
        }
        catch (ArgumentException exception) { ViewerActionStatus = exception.Message; }
        catch (Exception)
        {
            ViewerActionStatus = "Memory couldn’t be saved. Your draft is still here. Try again.";
        }
    }

    [RelayCommand]
    private async Task AcceptSuggestionAsync()
    {
        if (_pendingSuggestion is null) { ViewerActionStatus = "No pending suggestion selected."; return; }
        // A null result means nothing was accepted. The message then depends on whether the
        // suggestion needs review or was already resolved.
        if (await _memoryWorkflow.AcceptAsync(_creatorId, _pendingSuggestion.Id) is null)
        {
            ViewerActionStatus = _pendingSuggestion.SensitivityLevel == SensitivityLevel.NeedsReview
                ? "Review-required suggestions must be edited before acceptance."
                : "This suggestion was already resolved.";
            return;
        }
        await CompleteSuggestionActionAsync("Suggestion accepted as an approved memory.");
        _summaryAccumulator?.SuggestionAccepted();
    }

    [RelayCommand]
    private async Task EditAcceptSuggestionAsync()
    {
        if (_pendingSuggestion is null || string.IsNullOrWhiteSpace(EditedSuggestionSummary))
        {
            ViewerActionStatus = "Enter the edited memory before accepting.";
            return;
        }
        // Saves the trimmed edited text in place of the proposed summary.
        await _memoryWorkflow.AcceptAsync(_creatorId, _pendingSuggestion.Id, EditedSuggestionSummary.Trim());
        await CompleteSuggestionActionAsync("Edited suggestion accepted as an approved memory.");
        _summaryAccumulator?.SuggestionAccepted();
    }

    [RelayCommand]
    private async Task DenySuggestionAsync()
    {
        if (_pendingSuggestion is null) { ViewerActionStatus = "No pending suggestion selected."; return; }
        await _memoryWorkflow.DenyAsync(_creatorId, _pendingSuggestion.Id);
        await CompleteSuggestionActionAsync("Suggestion denied. Nothing was saved as a memory.");
        _summaryAccumulator?.SuggestionDenied();
    }

    [RelayCommand]
    private async Task SnoozeSuggestionAsync()
    {
        if (_pendingSuggestion is null) return;
        // Hides the suggestion for one day from the current UTC time.
        await _memoryWorkflow.SnoozeAsync(_creatorId, _pendingSuggestion.Id, DateTimeOffset.UtcNow.AddDays(1));
        await CompleteSuggestionActionAsync("Suggestion snoozed until tomorrow.");
    }

    [RelayCommand]
    private async Task SuppressSuggestionCategoryAsync()
    {
        if (_pendingSuggestion is null || _selectedViewer is null) return;
        var category = _pendingSuggestion.Category;
        // Suppresses the category for this viewer first, then denies the suggestion in front of
        // the creator.
        await _memoryWorkflow.SuppressCategoryAsync(_creatorId, _selectedViewer.Id, category);
        await _memoryWorkflow.DenyAsync(_creatorId, _pendingSuggestion.Id);
        await CompleteSuggestionActionAsync($"{category} suggestions disabled for this viewer.");
    }

    private async Task CompleteSuggestionActionAsync(string status)
    {
        // Expects _pendingSuggestion and _selectedViewer to be set. Both ids are read before the
        // awaits, because the focus reload below replaces those fields.
        var suggestionId = _pendingSuggestion!.Id;
        var viewerId = _selectedViewer!.Id;
        ViewerActionStatus = status;
        IsSuggestionReviewVisible = false;
        PendingSuggestionCount = await _repository.CountPendingSuggestionsAsync(_creatorId);
        // A null preferred id means the reloaded panel does not reopen a suggestion review.
        await LoadViewerFocusAsync(viewerId, CardDecision, null);
        _viewerContext.NotifyMemoryChanged(viewerId);
        var item = Events.FirstOrDefault(x => x.MemorySuggestionId == suggestionId);
        // The feed item's status is derived from the message text. Both accept messages contain
        // "accepted"; the snooze message gives Snoozed; the deny and category-suppress messages
        // give Denied.
        if (item is not null)
            item.SuggestionStatus = status.Contains("accepted", StringComparison.Ordinal) ? "Accepted"
                : status.StartsWith("Suggestion snoozed", StringComparison.Ordinal) ? "Snoozed" : "Denied";
    }

    private async Task<ReferencedViewerFocus> FindReferencedViewerAsync(ChatEvent chatEvent, ViewerProfile sender)
    {
        // Only chat messages can mention another viewer. All of the creator's viewers are loaded
        // on each call for the lookup.
        if (chatEvent.Type != ChatEventType.Chat) return ReferencedViewerFocus.None;
        var viewers = await _repository.GetViewersAsync(_creatorId);
        return ReferencedViewerFlow.Resolve(chatEvent, sender, viewers, _recall);
    }

    private async Task RefreshViewerContextAsync(Guid viewerId)
    {
        // The pending count is refreshed for any viewer, while the focus panel reloads only for
        // the selected viewer.
        PendingSuggestionCount = await _repository.CountPendingSuggestionsAsync(_creatorId);
        if (_selectedViewer?.Id != viewerId) return;
        await LoadViewerFocusAsync(viewerId, CardDecision, null);
    }

    private async Task LoadViewerFocusAsync(
        Guid viewerId,
        string cardReason,
        Guid? preferredSuggestionId,
        Platform? platform = null)
    {
        // Repository work happens off the dispatcher, and all UI state is then set in one
        // dispatched block. An unknown viewer returns and leaves the panel unchanged.
        var viewer = await _repository.GetViewerAsync(_creatorId, viewerId);
        if (viewer is null) return;
        await Engagement.LoadPreferencesAsync(_creatorId);
        var now = DateTimeOffset.UtcNow;
        // The preferred suggestion id is passed through, so the suggestion tied to the selected
        // event can be picked over other pending ones.
        var suggestion = Beacon.Core.CreatorAlertLines.AwaitingReview(viewer, now, preferredSuggestionId);
        Dispatch(() =>
        {
            Engagement.Apply(viewer.Activities);
            _selectedViewer = viewer;
            _pendingSuggestion = suggestion;
            CurrentViewerName = viewer.DisplayName;
            // With no platform argument, the badge keeps whatever the previous viewer set.
            if (platform is { } activePlatform)
            {
                CurrentViewerPlatform = PlatformBadge.Label(activePlatform);
                HasCurrentViewerPlatform = PlatformBadge.IsShown(activePlatform);
                // PlatformBadge supplies the accent as a colour string, which ColorConverter
                // parses. A null accent falls back to gray.
                CurrentViewerPlatformAccent = PlatformBadge.Accent(activePlatform) is { } accent
                    ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accent))
                    : System.Windows.SystemColors.GrayTextBrush;
            }
            // All leading @ signs are trimmed before one is added, so "@@sam" shows as "@sam".
            CurrentViewerUsername = string.IsNullOrWhiteSpace(viewer.Username) ? string.Empty : "@" + viewer.Username.TrimStart('@');
            CurrentViewerContext = $"{viewer.TotalSessionsSeen} sessions · {viewer.TotalCommentsObserved} comments · Last seen {viewer.LastSeenAt.ToLocalTime():MMM d, h:mm tt}";
            CardDecision = cardReason;
            // The review UI shows only when review is visible and the picked suggestion is the one
            // the caller asked for.
            HasPendingSuggestion = IsSuggestionReviewVisible && suggestion is not null && suggestion.Id == preferredSuggestionId;
            PendingSuggestionSummary = suggestion?.ProposedSummary ?? string.Empty;
            EditedSuggestionSummary = string.Empty;
            SuggestionCategory = suggestion?.Category.ToString() ?? string.Empty;
            SuggestionReason = suggestion?.ExtractionReason ?? string.Empty;
            SuggestionSource = suggestion?.OriginalSourceMessage ?? string.Empty;
            // A 0.85 confidence formats as 85% in an English culture, followed by "confidence".
            SuggestionConfidence = suggestion is null ? string.Empty : suggestion.Confidence.ToString("P0") + " confidence";
            SuggestionSensitivityWarning = suggestion?.SensitivityLevel == SensitivityLevel.NeedsReview ? "Sensitive context: edit before accepting." : string.Empty;
            SuggestionFollowUp = suggestion?.FollowUpAt is { } followUp ? "Suggested follow-up: " + followUp.ToLocalTime().ToString("MMM d, yyyy") : string.Empty;
            SuggestionState = suggestion is null ? "No pending suggestion" : "PENDING · review required · never auto-saved";
            FocusMemories.Clear();
            // Shows up to four unarchived memories, newest first, and a placeholder line when
            // there are none.
            foreach (var memory in viewer.Memories.Where(x => !x.IsArchived).OrderByDescending(x => x.LastUpdatedAt).Take(4))
                FocusMemories.Add(memory.Summary);
            if (FocusMemories.Count == 0) FocusMemories.Add("No approved memories yet.");
            FocusReminders.Clear();
            // Shows up to three unresolved reminders in list order. The first of them also builds
            // the suggested response.
            foreach (var reminder in viewer.Reminders.Where(x => !x.IsResolved).Take(3))
                FocusReminders.Add(reminder.Text);
            if (FocusReminders.Count == 0) FocusReminders.Add("No unresolved reminders.");
            SuggestedResponse = viewer.Reminders.FirstOrDefault(x => !x.IsResolved) is { } nextFollowUp
                ? "Follow up naturally: " + nextFollowUp.Text
                : "No follow-up is waiting for this viewer.";
            // Alert lines are rebuilt from the viewer and the current time, then badge visibility
            // is recomputed.
            CreatorAlerts.Clear();
            foreach (var line in CreatorAlertLines.For(viewer, now)) CreatorAlerts.Add(line);
            RefreshCreatorAlertVisibility();
        });
    }

    private async Task DisconnectCoreAsync()
    {
        // The reconnect countdown is cancelled first so it cannot end the session after this
        // teardown.
        CancelTikTokInterruption();
        // The session id and on-air flag are captured before _live.Reset() so the final
        // LiveStateChanged reports the session that ended.
        var endedSessionId = _live.SessionId;
        var wasLive = _live.IsOnAir;
        // Only a persisted session with an open chat session is completed and summarized here.
        if (_session is not null && _live.IsPersisted)
        {
            await _sessionCoordinator.CompleteAsync(_creatorId, _live.SessionId, DateTimeOffset.UtcNow);
            var summary = _summaryAccumulator?.Build(DateTimeOffset.UtcNow);
            if (summary is not null) ShowSessionSummary(summary);
        }
        // A simulation is stopped and disposed here, while a real connection is closed through the
        // connector.
        if (_simulatedSession is not null)
        {
            _simulatedSession.EventReceived -= OnEventReceived;
            await _simulatedSession.StopAsync();
            await _simulatedSession.DisposeAsync();
        }
        else await _connector.DisconnectAsync();

        _simulatedSession = null;
        _session = null;
        IsSimulationReady = false;
        ApplyRoomStatus();
        _summaryAccumulator = null;
        _live.Reset();
        _platforms.Reset();
        IsSessionActive = false;
        _sessionTimer.Stop();
        // Raised only if the room was on air, so disconnecting an idle room does not signal a
        // session end.
        if (wasLive) LiveStateChanged?.Invoke(false, endedSessionId);
        ResetCurrentSessionView();
    }

    private void ResetCurrentSessionView()
    {
        // Clears the per-session counters, chat, feed and selection. _eventHistory is left as it
        // is.
        SessionDuration = "00:00:00";
        MessageCount = 0;
        UniqueViewerCount = 0;
        _uniqueViewers.Clear();
        LiveChat.Clear();
        Events.Clear();
        SelectedEvent = null;
    }

    public async Task ShutdownAsync()
    {
        // The resource timer stops before the disconnect and summary work.
        _resourceTimer.Stop();
        await DisconnectCoreAsync();
    }

    private void EmitSimulation(SimulationScenario scenario)
    {
        // Scenarios can only be emitted into an open simulated session.
        if (_simulatedSession is null)
        {
            ConnectionMessage = "Start the developer simulation first.";
            return;
        }

        _simulatedSession.Emit(scenario);
    }

    private void ApplyPrimaryAction(ConnectorState state)
    {
        (PrimaryActionLabel, IsPrimaryActionEnabled) = state switch
        {
            ConnectorState.Connected => ("Ready for LIVE events", false),
            ConnectorState.Connecting => ("Connecting…", false),
            ConnectorState.Degraded => ("Retry connection", true),
            ConnectorState.Failed => ("Retry connection", true),
            _ => (_liveConnectors is not null && _liveConnectors.Platforms.Count > 1 ? "Connect a streaming platform" : ConnectLabel, true)
        };
    }

    private void OnStatusChanged(ConnectorStatus status) => Dispatch(() =>
    {
        ApplyLiveEnd(status);
        ApplyRoomStatus();
    });

    private void OnPlatformStatusChanged(ConnectorStatus status) => Dispatch(() =>
    {
        ApplyLiveLifecycle(status);
        ApplyPlatformConnections();
    });

    private void ApplyLiveLifecycle(ConnectorStatus status)
    {
        // Order: coverage gaps are recorded against the session while it is still on air, then
        // start, end and TikTok loss are applied, and the labels are refreshed last.
        ApplyConnectionCoverage(status);
        ApplyLiveStart(status);
        ApplyLiveEnd(status);
        ApplyTikTokConnectionLoss(status);
        ApplyRoomStatus();
    }

    private void ApplyRoomStatus()
    {
        // The aggregate's overall status is used when present; otherwise the single connector's.
        ApplyStatus(_liveConnectors?.OverallStatus ?? _connector.Status);
        SessionTitle = IsSessionActive ? "LIVE" : "OFF AIR";
        // For this one provider id, once connected, the message reflects whether a TikTok event
        // has arrived yet. It overwrites the state text ApplyStatus set.
        if (string.Equals(CurrentProvider.Id, "bettertok", StringComparison.OrdinalIgnoreCase) && IsConnected)
        {
            var receiving = (_liveConnectors?.StatusFor(Platform.TikTok) ?? _connector.Status).LastEventAt;
            var message = receiving is null ? "Waiting for BetterTok comments." : "Receiving comments from BetterTok.";
            ConnectionState = message;
            ConnectionMessage = message;
        }
        ApplyPlatformConnections();
    }

    private void ApplyPlatformConnections()
    {
        if (_liveConnectors is null)
            return;
        // Builds one readiness row per platform, naming the provider only for TikTok, and drops
        // platforms whose badge is hidden.
        var rows = _liveConnectors.Platforms
            .Select(platform => PlatformReadiness.Describe(
                platform,
                _liveConnectors.StatusFor(platform),
                platform == Platform.TikTok ? CurrentProvider.Name : null))
            .Where(row => PlatformBadge.IsShown(row.Platform))
            .ToList();
        // Preserve the view binding by updating the existing collection, not replacing it.
        PlatformConnections.Clear();
        foreach (var row in rows)
            PlatformConnections.Add(row);
        HasPlatformConnections = PlatformConnections.Count > 0;
    }

    private void ApplyLiveStart(ConnectorStatus status)
    {
        // Statuses without a start time are ignored. A missing platform is treated as TikTok.
        if (status.LiveStartedAt is not { } startedAt) return;
        var platform = status.Platform ?? Platform.TikTok;
        // MarkLive returns false when the platform was already live, so repeated status reports
        // start the session only once.
        if (!_platforms.MarkLive(platform)) return;
        _ = BeginLiveSessionAsync(platform, startedAt);
    }

    private async Task BeginLiveSessionAsync(Platform platform, DateTimeOffset startedAt)
    {
        // Takes the gate like event processing does, then shows on-air synchronously on the UI
        // thread after releasing it.
        await _eventGate.WaitAsync();
        try { await EnsureSessionAsync(platform, startedAt); }
        finally { _eventGate.Release(); }
        DispatchSync(ShowOnAir);
    }

    private void ApplyLiveEnd(ConnectorStatus status)
    {
        if (status.LiveEndedAt is not { } endedAt) return;
        var changed = status.Platform ?? Platform.TikTok;
        // A TikTok end cancels any reconnect countdown, so the countdown cannot fire a second end
        // later.
        if (changed == Platform.TikTok) CancelTikTokInterruption();
        // MarkEnded returns true only on a transition, so the session end runs once per platform
        // end.
        if (_platforms.MarkEnded(changed, endedAt))
            _ = EndLiveSessionAsync(endedAt, status.Message);
    }

    private void ApplyConnectionCoverage(ConnectorStatus status)
    {
        // Gaps are recorded only for a persisted on-air session and a known platform. Degraded and
        // Failed open a gap, Connected closes it, and other states change nothing.
        if (!_live.IsOnAir || !_live.IsPersisted || status.Platform is not { } platform) return;
        var transitionAt = DateTimeOffset.UtcNow;
        if (status.State is ConnectorState.Degraded or ConnectorState.Failed)
            _ = _repository.OpenSessionCoverageGapAsync(_creatorId, _live.SessionId, platform, transitionAt);
        else if (status.State == ConnectorState.Connected)
            _ = _repository.CloseSessionCoverageGapAsync(_creatorId, _live.SessionId, platform, transitionAt);
    }

    private void ApplyTikTokConnectionLoss(ConnectorStatus status)
    {
        // If the TikTok connection disappears, leave the session active
        // for a short reconnect window instead of immediately finalizing it.
        if ((status.Platform ?? Platform.TikTok) != Platform.TikTok || !_live.IsOnAir)
            return;
        // Returning to Connected during a pending countdown cancels it and marks TikTok live
        // again, so the same session carries on.
        if (status.State == ConnectorState.Connected)
        {
            if (_tikTokInterruption is null)
                return;
            CancelTikTokInterruption();
            _platforms.MarkLive(Platform.TikTok);
            ConnectionMessage = "TikFinity reconnected. WelriTia continued the same LIVE session.";
            return;
        }
        // Only Failed or Degraded start a countdown, and only when none is already running.
        if (status.State is not (ConnectorState.Failed or ConnectorState.Degraded) || _tikTokInterruption is not null)
            return;
        // The session id is captured so the delayed end cannot close a later session.
        var sessionId = _live.SessionId;
        _tikTokInterruption = new CancellationTokenSource();
        _ = EndAfterTikTokContinuationWindowAsync(sessionId, _tikTokInterruption.Token);
    }

    private async Task EndAfterTikTokContinuationWindowAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // After the full window, with no cancellation, the session is checked again. Cancellation
        // simply returns.
        try { await Task.Delay(TikTokContinuationWindow, cancellationToken); }
        catch (OperationCanceledException) { return; }
        // Does nothing if the session already ended or was replaced during the wait.
        if (!_live.IsOnAir || _live.SessionId != sessionId) return;
        _tikTokInterruption?.Dispose();
        _tikTokInterruption = null;
        // Ends the session only if _platforms still reports TikTok as disconnected.
        if (!_platforms.Disconnected(Platform.TikTok)) return;
        await EndLiveSessionAsync(DateTimeOffset.UtcNow, "TikFinity stayed unavailable for 5 minutes, so WelriTia ended the observed LIVE session.");
    }

    private void CancelTikTokInterruption()
    {
        // The field is cleared before Cancel runs, so code that reacts to the cancellation already
        // sees no pending countdown.
        var interruption = _tikTokInterruption;
        _tikTokInterruption = null;
        if (interruption is null) return;
        interruption.Cancel();
        interruption.Dispose();
    }

    private void ApplyStatus(ConnectorStatus status)
    {
        ApplyLiveEnd(status);
        // ConnectionState is set here and then overwritten by the health label below;
        // ConnectionMessage keeps the connector's text.
        ConnectionState = status.State.ToString();
        ConnectionMessage = status.Message;
        IsConnected = status.State == ConnectorState.Connected;
        ApplyPrimaryAction(status.State);
        if (status.LastEventAt.HasValue)
            LastEventTimestamp = status.LastEventAt.Value.ToLocalTime().ToString("MMM d, h:mm:ss tt");
        var details = _health.Evaluate(status, DateTimeOffset.UtcNow, _session?.SessionId);
        ConnectionState = details.Label;
        // The session id is shown as its first eight hex digits: the N format gives 32 digits
        // without hyphens, and [..8] keeps the first eight.
        ConnectionHealthDetails = $"Socket: {details.SocketStatus} · Last event: {details.LastEventAt?.ToLocalTime().ToString("h:mm:ss tt") ?? "none"} · Reconnects: {details.ReconnectCount} · Events: {details.EventTotal} · Session: {details.SessionId?.ToString("N")[..8] ?? "none"}";
        _viewerHud.UpdateConnection(details.State);
    }

    /// <summary>
    /// Processing needs an open chat session. The aggregate platform state, which is null when no
    /// aggregate connector is wired, is left to LiveConnectionPolicy to judge; during a simulation
    /// the simulated connector stands in for the platform it simulates.
    /// </summary>
    private bool CanProcess(Platform platform) => LiveConnectionPolicy.CanProcessEvents(
        _session is not null,
        (_simulatedSession is not null && _simulatedConnector.Status.Platform == platform ? _simulatedConnector.Status : _liveConnectors?.StatusFor(platform))?.State);

    /// <summary>
    /// Fire-and-forget. ProcessEventAsync catches its own exceptions, logs them and reports them in
    /// ConnectionMessage.
    /// </summary>
    private void OnEventReceived(ChatEvent chatEvent) => _ = ProcessEventAsync(chatEvent);

    private async Task ProcessEventAsync(ChatEvent chatEvent)
    {
        try
        {
            // Keep event writes serialized so ended_at can never overtake the
            // comment's session_id reference.
            await _eventGate.WaitAsync();
            try
            {
            // The return happens inside the inner try, so the finally still releases the gate.
            if (!CanProcess(chatEvent.Platform)) return;
                // Another platform's idle/degraded state must not pause its comments.
                if (!PlatformLiveState.ReportsOwnLiveState(chatEvent.Platform))
                    _platforms.MarkLive(chatEvent.Platform);
            // The session is ensured under the gate. When it cannot be persisted yet, the event is
            // dropped and the next event retries.
            await EnsureSessionAsync(chatEvent.Platform);
            if (!_live.IsOnAir || !_live.IsPersisted)
                return;
            // Persists the event and returns the viewer, decision, suggestion and counts that the
            // rest of this method uses.
            var result = await _processor.ProcessAsync(_creatorId, chatEvent);
            _summaryAccumulator?.Processed(result);
            // Card gating runs on whichever profile the processor just persisted,
            // never a cached snapshot.
            var decision = result.Activity?.Decision ?? result.Decision;
            // Only a decision that shows a card (memories or a new viewer) carries a viewer into
            // the overlay card; any other decision leaves the card viewer null so no card is queued.
            var queuedCardViewer = decision is { ShowsCard: true }
                ? result.Viewer
                : null;
            // Overlay settings are read per event, so changes apply from the next event onward.
            var overlaySettings = await _overlaySettingsStore.LoadAsync();
            // QueueViewer reports whether the card was queued, and the feed item records that
            // result.
            var queued = queuedCardViewer is not null && _overlay.QueueViewer(queuedCardViewer, overlaySettings, decision!.Priority, result.CardReason, result.ActivityId, decision.Delay);
            var item = LiveRoomEventItem.From(result, queued);
            // The Dock, HUD, Events feed and live actions all read the same activity and outcome.
            if (result.Activity is not null)
            {
                ActivityProcessed?.Invoke(result.Activity);
                // The counts passed here are the values before this event's dispatched feed update
                // below.
                _ = _viewerHud.HandleEventAsync(result, UniqueViewerCount, MessageCount);
                // A chat message that mentions another known viewer sends a second HUD event for
                // that viewer, carrying the recall from the lookup.
                if (await FindReferencedViewerAsync(chatEvent, result.Activity.Viewer) is { Viewer: { } referenced } focus)
                    _ = _viewerHud.HandleEventAsync(result with { Viewer = referenced, Recall = focus.Recall }, UniqueViewerCount, MessageCount, isReferencedViewer: true);
                _ = _liveActions.DispatchAsync(result.Activity.Event);
            }
            Dispatch(() =>
            {
                if (!result.WasIgnored && result.Viewer is not null
                    && _selectedViewer?.Id == result.Viewer.Id)
                    Engagement.Apply(result.Viewer.Activities);
                // The history is capped at 250 items and the visible feed at 250 as well, dropping
                // the oldest from the end.
                _eventHistory.Insert(0, item);
                while (_eventHistory.Count > 250)
                    _eventHistory.RemoveAt(_eventHistory.Count - 1);
                if (IsEventVisible(item))
                {
                    Events.Insert(0, item);
                    while (Events.Count > 250)
                        Events.RemoveAt(Events.Count - 1);
                }
                // HashSet.Add returns false for a viewer already seen, so the count changes only
                // for new ones.
                if (result.Viewer is not null && _uniqueViewers.Add(result.Viewer.Id))
                    UniqueViewerCount = _uniqueViewers.Count;
                if (chatEvent.Type == ChatEventType.Chat)
                {
                    MessageCount++;
                    if (!IsChatPaused)
                    {
                        // Live chat keeps at most 200 lines, newest first.
                        LiveChat.Insert(0, LiveChatItem.From(result));
                        while (LiveChat.Count > 200) LiveChat.RemoveAt(LiveChat.Count - 1);
                    }
                }
                // Unless a viewer is pinned, selecting the new item triggers
                // OnSelectedEventChanged, which reloads the focus panel.
                if (!_viewerFocus.IsPinned) SelectedEvent = item;
                LastEventTimestamp = chatEvent.OccurredAt.ToLocalTime().ToString("MMM d, h:mm:ss tt");
            });
            var shouldPrompt = result.Suggestion?.ShouldPromptCreator == true;
            Dispatch(() =>
            {
                // Runs as a second dispatch after the feed update. Setting SelectedEvent above
                // reloads viewer focus, whose dispatch may come after this one; it keeps
                // HasPendingSuggestion for the suggestion prompted here.
                IsSuggestionReviewVisible = shouldPrompt && overlaySettings.MemorySuggestionsInOverlayEnabled;
                HasPendingSuggestion = IsSuggestionReviewVisible;
            });
            // Example: 2 extracted and 1 merged are logged as Updated=3.
            var coalescedCount = result.ExtractedCount + result.MergedCount;
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Processed live activity Type={EventType} IsNewViewer={IsNewViewer} Extracted={Extracted} Updated={CoalescedCount} Suggestions={MemoryWorkflowSuggestionCount}", new object[] { chatEvent.Type, result.IsNewViewer, result.ExtractedCount, coalescedCount, result.SuggestionCount });
        }
        finally { _eventGate.Release(); }
        }
        catch (Exception exception)
        {
            // Logs the failure with the event type and the session id.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, exception, "A live event could not be processed safely. EventType={EventType} EventText={EventText} StreamSessionId={StreamSessionId}", new object[] { chatEvent.Type, chatEvent.Message, _session?.SessionId });
            Dispatch(() => ConnectionMessage = "An event could not be processed safely: " + exception.Message);
        }
    }

    private async Task HandleCardOutcomeAsync(OverlayCardOutcome outcome)
    {
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Viewer card overlay outcome ViewerProfileId={ViewerProfileId} ActivityId={ActivityId} Status={Status} Reason={Reason} Details={Details}", new object[] { outcome.ViewerId, outcome.ActivityId, outcome.Status, outcome.Reason, outcome.Details });
        var item = outcome.ActivityId is { } activityId
            ? Events.FirstOrDefault(x => x.ActivityId == activityId)
            : Events.FirstOrDefault(x => x.ViewerId == outcome.ViewerId && x.CardStatus == "Queued");
        if (item is not null)
        {
            item.CardStatus = outcome.Status.ToString();
            item.QueueResult = outcome.Details;
        }
        // Only a displayed card with an activity id is counted and persisted as displayed.
        if (outcome.Status == OverlayCardStatus.Displayed && outcome.ActivityId is { } displayedActivityId)
        {
            _summaryAccumulator?.CardDisplayed();
            await _repository.MarkActivityCardDisplayedAsync(_creatorId, displayedActivityId);
        }
    }

    private async Task HandleHudCardDisplayedAsync(Guid activityId)
    {
        // Counts the card, persists the display, then updates the matching feed item if it is
        // still visible.
        _summaryAccumulator?.CardDisplayed();
        await _repository.MarkActivityCardDisplayedAsync(_creatorId, activityId);
        if (Events.FirstOrDefault(x => x.ActivityId == activityId) is { } item)
        {
            item.CardStatus = "Displayed";
            item.QueueResult = "Displayed in the Viewer HUD.";
        }
    }

    private void ShowOnAir()
    {
        // Needs at least one live platform. LiveStateChanged is raised only when the room was not
        // already on air.
        if (!_platforms.IsAnyLive) return;
        var wasOnAir = IsSessionActive;
        IsSessionActive = true;
        SessionTitle = "LIVE";
        _sessionTimer.Start();
        if (!wasOnAir) LiveStateChanged?.Invoke(true, _live.SessionId);
    }

    private async Task EnsureSessionAsync(Platform platform = Platform.TikTok, DateTimeOffset? startedAt = null)
    {
        // Platforms that do not report their own live state are marked live by their activity.
        if (!PlatformLiveState.ReportsOwnLiveState(platform))
            _platforms.MarkLive(platform);
        // Returns early when events may not be processed, or when a session is already on air and
        // persisted.
        if (!CanProcess(platform) || (_live.IsOnAir && _live.IsPersisted))
            return;
        // The session id comes from the open chat session when it has one, otherwise a new Guid. A
        // true result means a session began, so a fresh summary starts and the view is reset.
        if (_live.BeginOrResume(_session?.SessionId ?? Guid.NewGuid(), startedAt ?? DateTimeOffset.UtcNow))
        {
            _summaryAccumulator = new SessionSummaryAccumulator(_live.SessionId, _live.StartedAt!.Value);
            // Runs synchronously so the view is cleared before this event's own UI update is
            // queued.
            DispatchSync(() =>
            {
                ResetCurrentSessionView();
                ShowOnAir();
            });
        }
        try
        {
            // When saving fails, the session stays unpersisted, so the check above lets the next
            // event call EnsureAsync again.
            await _sessionCoordinator.EnsureAsync(_creatorId, _live.SessionId, _simulatedSession is not null, _live.StartedAt);
            _live.MarkPersisted();
        }
        catch (Exception exception)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, exception, "The live session could not be saved. WelriTia is on air and will retry on the next event. Operation={Operation} StreamSessionId={StreamSessionId} Simulated={Simulated}", new object[] { "EnsureLiveSession", _live.SessionId, _simulatedSession is not null });
            return;
        }
        // The HUD is shown for the session only after persistence succeeds.
        await DispatchAsync(_viewerHud.ShowForSessionAsync);
    }

    private async Task EndLiveSessionAsync(DateTimeOffset endedAt, string notice)
    {
        // The id and persisted flag are read before _live.End(), so completion and
        // LiveStateChanged use the session that is ending. Only persisted sessions are completed
        // in the repository.
        if (!_live.IsOnAir) return;
        CancelTikTokInterruption();
        var sessionId = _live.SessionId;
        var wasPersisted = _live.IsPersisted;
        _live.End();
        if (wasPersisted) await _sessionCoordinator.CompleteAsync(_creatorId, sessionId, endedAt);
        // The summary is built at the end time and the accumulator dropped, so further events
        // cannot add to it.
        var summary = _summaryAccumulator?.Build(endedAt);
        _summaryAccumulator = null;
        Dispatch(() =>
        {
            _sessionTimer.Stop();
            IsSessionActive = false;
            SessionTitle = "OFF AIR";
            LiveStateChanged?.Invoke(false, sessionId);
            ResetCurrentSessionView();
            ConnectionMessage = notice;
            ViewerActionStatus = notice;
            if (summary is not null) ShowSessionSummary(summary);
        });
    }

    [RelayCommand]
    private async Task EndSessionAsync()
    {
        // A manual end closes the session but keeps the connection open.
        if (!_live.IsOnAir)
        {
            ViewerActionStatus = "No session is running.";
            return;
        }
        await EndLiveSessionAsync(DateTimeOffset.UtcNow, "Session ended. WelriTia is still connected to " + CurrentProvider.Name + ".");
    }

    private void ShowSessionSummary(SessionSummary summary)
    {
        HasSessionSummary = true;
        // Duration formats as hours, minutes and seconds. Cards are shown as displayed over
        // queued, so 3 displayed of 5 queued reads 3/5.
        SessionSummaryText = $"{summary.Duration:hh\\:mm\\:ss} · {summary.UniqueCommenters} unique commenters · {summary.NewViewers} new · {summary.ReturningViewers} returning · {summary.CardsDisplayed}/{summary.CardsQueued} cards displayed/queued · {summary.SuggestionsCreated} suggestions · {summary.SuggestionsAccepted} accepted · {summary.SuggestionsDenied} denied · {summary.FollowUpsCreated} follow-ups";
        // The summary is placed first among the alerts, and badge visibility is recomputed.
        CreatorAlerts.Insert(0, "Session review: " + SessionSummaryText);
        RefreshCreatorAlertVisibility();
    }

    [RelayCommand]
    private async Task ExportSessionSummaryAsync()
    {
        if (!HasSessionSummary) return;
        // Creates the summaries folder if needed, then writes the text to a file named from the
        // local time to the second.
        var directory = WelriTiaPaths.DocumentsSessionSummaries;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"session-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, SessionSummaryText);
        ViewerActionStatus = "Session summary exported to " + path;
    }

    private static void Dispatch(Action action)
    {
        // Runs inline on the UI thread, or when no Application exists. Otherwise BeginInvoke
        // queues the action and returns without waiting.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private static void DispatchSync(Action action)
    {
        // Unlike Dispatch, Invoke blocks the caller until the UI thread has run the action.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    private static Task DispatchAsync(Func<Task> action)
    {
        // InvokeAsync yields a task of a task. Unwrap makes the caller wait until the asynchronous
        // action itself completes.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) return action();
        return dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    [RelayCommand]
    private void ToggleEventFilters() => ShowEventFilters = !ShowEventFilters;

    [RelayCommand]
    private async Task UpdateEventFiltersAsync()
    {
        // Only a configurable provider saves filters. The saved JSON is read and updated, so other
        // providers' selections are kept.
        if (!HasConfigurableEventFilters)
            return;
        var json = await _repository.GetSettingAsync(EventFeedSettingsKey);
        var state = string.IsNullOrWhiteSpace(json)
            ? new EventFeedState()
            : JsonSerializer.Deserialize<EventFeedState>(json) ?? new();
        // Overwrites this provider's entry with the currently ticked types, then rebuilds the
        // visible feed.
        state.SelectedByProvider[CurrentProvider.Id] = EventFilterOptions.Where(x => x.IsSelected).Select(x => x.Type).ToList();
        await _repository.SetSettingAsync(EventFeedSettingsKey, JsonSerializer.Serialize(state));
        RebuildVisibleEvents();
    }

    private async Task ConfigureEventFeedAsync()
    {
        var provider = CurrentProvider;
        // The options come only from the provider's supported types. Saved types it no longer
        // supports are ignored, and a provider with no saved entry starts with all supported types
        // selected.
        var supported = LiveProviderEventFeed.TypesFor(provider.Id);
        var json = await _repository.GetSettingAsync(EventFeedSettingsKey);
        var state = string.IsNullOrWhiteSpace(json)
            ? new EventFeedState()
            : JsonSerializer.Deserialize<EventFeedState>(json) ?? new();
        var selected = state.SelectedByProvider.TryGetValue(provider.Id, out var savedTypes)
            ? savedTypes.ToHashSet()
            : supported.ToHashSet();

        EventFilterOptions.Clear();
        foreach (var type in supported)
            EventFilterOptions.Add(new LiveEventFilterOption(type, LiveProviderEventFeed.Label(type), selected.Contains(type)));
        // Filters are editable only for this provider id; any other provider gets a fixed feed
        // with the filter panel closed.
        HasConfigurableEventFilters = string.Equals(provider.Id, "tikfinity", StringComparison.OrdinalIgnoreCase);
        IsCommentsOnlyEventFeed = !HasConfigurableEventFilters;
        ProviderEventSummary = HasConfigurableEventFilters
            ? "TikFinity · choose which supported events appear"
            : "TikTok LIVE activity";
        ShowEventFilters = false;
        RebuildVisibleEvents();
    }

    private bool IsEventVisible(LiveRoomEventItem item) =>
        item.Platform == Platform.YouTube ||
        EventFilterOptions.Any(x => x.Type == item.Type && x.IsSelected);

    private void RebuildVisibleEvents()
    {
        // Rebuilds from the newest-first history, so the order is the same as live inserts
        // produce.
        Events.Clear();
        foreach (var item in _eventHistory.Where(IsEventVisible))
            Events.Add(item);
    }

    private sealed class EventFeedState
    {
        /// <summary>
        /// Keys are provider ids; the comparer ignores case for lookups on a newly created state.
        /// </summary>
        public Dictionary<string, List<ChatEventType>> SelectedByProvider { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
