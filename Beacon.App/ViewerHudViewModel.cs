/*
 * Drives the floating viewer card and the OBS dock that mirrors it. Chat events, manual
 * navigation, refresh notices and dock commands are turned into a presentation by the controller.
 * ApplyPresentation copies that presentation onto observable properties and collections, and a
 * snapshot is republished to the optional dock hub after most changes. InitializeAsync must run
 * first: it sets the creator id that every repository call uses, loads settings, and wires the
 * notifier, engagement and dock handlers. Appearance edits flow from the bound properties into the
 * in-memory settings and reach the store through PersistAsync. The _loading and
 * _applyingPresentation flags mute change handlers while state is being copied in.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class ViewerHudViewModel : ObservableObject
{
    private readonly IViewerHudController _controller;
    private readonly IViewerHudSettingsStore _settingsStore;
    private readonly IBeaconRepository _repository;
    private readonly IMemoryWorkflowService _memoryWorkflow;
    private readonly CreatorContextService _creatorContext;
    private readonly ViewerContextNotifier _viewerContext;
    /// <summary>
    /// Optional; when null, PublishDockState does nothing and no dock command handler is
    /// registered.
    /// </summary>
    private readonly HudDockHub? _dockHub;
    /// <summary>
    /// Guards the Engagement.Changed subscription so repeated InitializeAsync calls attach it only
    /// once.
    /// </summary>
    private bool _engagementWired;
    /// <summary>
    /// True only inside ApplyPresentation, so the IsExpanded change handler does not render blocks
    /// halfway through an update.
    /// </summary>
    private bool _applyingPresentation;
    /// <summary>
    /// Every row the current presentation offers. Blocks holds only the part of this list that is
    /// currently rendered.
    /// </summary>
    private IReadOnlyList<ViewerHudBlockContent> _availableBlocks = Array.Empty<ViewerHudBlockContent>();
    /// <summary>
    /// Memories the presentation itself left out. RenderAvailableBlocks adds them to the hidden
    /// count.
    /// </summary>
    private int _presetHiddenMemories;
    /// <summary>
    /// A one-slot gate, so dock commands run one after another even when the browser sends several
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _dockCommands = new(1, 1);
    /// <summary>
    /// Guards the notifier subscriptions in InitializeAsync so each is attached once.
    /// </summary>
    private bool _viewerContextWired;
    private ViewerHudSettings _settings = new();
    /// <summary>
    /// Guid.Empty until InitializeAsync resolves the creator. Several methods treat Empty as "not
    /// initialized yet".
    /// </summary>
    private Guid _viewerCreatorId;
    /// <summary>
    /// The viewer currently on the card. After each await, methods compare its Id with the one they
    /// started with and stop if the card has moved on.
    /// </summary>
    private ViewerProfile? _viewer;
    private MemorySuggestion? _suggestion;
    /// <summary>
    /// Platform and stable id of the chat event that put the viewer on the card, passed to the
    /// identity badges. Both are cleared for manual navigation and for referenced viewers.
    /// </summary>
    private Platform? _sourcePlatform;
    private string? _sourceStableId;
    /// <summary>
    /// Collapses an auto-expanded card eight seconds after a new viewer appears in Standard mode.
    /// ApplyPresentation arms it, and a manual expand toggle stops it.
    /// </summary>
    private readonly DispatcherTimer _collapseTimer = new();
    /// <summary>
    /// While true, the change handlers for presets, content size, density, appearance preview and
    /// live preferences return early, so copying settings into properties writes nothing back.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private string _status = "Offline";
    [ObservableProperty] private string _displayName = "Waiting for a viewer";
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _initials = "SS";
    [ObservableProperty] private string _viewerState = "Waiting";
    [ObservableProperty] private bool _isWaitingForViewer = true;
    [ObservableProperty] private string _lastSeen = "No viewer selected";
    [ObservableProperty] private string _sessionCount = string.Empty;
    [ObservableProperty] private int _pendingSuggestions;
    [ObservableProperty] private int _waitingViewerCount;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isAppearanceOpen;
    [ObservableProperty] private bool _isBuilderOpen;
    [ObservableProperty] private bool _isSuggestionOpen;
    [ObservableProperty] private bool _hasSuggestion;
    [ObservableProperty] private bool _hasRecall;
    [ObservableProperty] private string _recallQuestion = string.Empty;
    [ObservableProperty] private string _recallAnswer = string.Empty;
    [ObservableProperty] private string _recallProvenance = string.Empty;
    [ObservableProperty] private string _suggestionSummary = string.Empty;
    [ObservableProperty] private string _suggestionMeta = string.Empty;
    [ObservableProperty] private string _editedSuggestion = string.Empty;
    [ObservableProperty] private bool _showAvatar = true;
    [ObservableProperty] private bool _showDisplayName = true;
    [ObservableProperty] private bool _showUsername = true;
    [ObservableProperty] private bool _showViewerStatus = true;
    [ObservableProperty] private bool _showVipBadge;
    [ObservableProperty] private string _vipBadge = string.Empty;
    [ObservableProperty] private bool _hasIdentities;
    [ObservableProperty] private string _hotkeyWarning = string.Empty;
    [ObservableProperty] private string _builderStatus = "Saved automatically.";
    [ObservableProperty] private ViewerHudPreset? _selectedPreset;
    [ObservableProperty] private double _backgroundOpacity = 0.88;
    [ObservableProperty] private double _contentOpacity = 1d;
    [ObservableProperty] private double _bottomBarOpacity = 1d;
    [ObservableProperty] private double _topBarOpacity = 1d;
    [ObservableProperty] private double _fontScale = 1d;
    [ObservableProperty] private ViewerHudContentSize _contentSize = ViewerHudContentSize.Medium;
    [ObservableProperty] private ViewerHudDensity _density = ViewerHudDensity.Compact;
    [ObservableProperty] private ViewerHudMode _mode = ViewerHudMode.Standard;
    [ObservableProperty] private string _accentColor = "#8BE0B0";
    [ObservableProperty] private bool _showBorder = true;
    [ObservableProperty] private bool _showShadow = true;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _isClickThrough;
    [ObservableProperty] private bool _showUnreadableWarning;
    /// <summary>
    /// Memories not shown as rows: those cut by the row limit plus those the presentation already
    /// withheld.
    /// </summary>
    [ObservableProperty] private int _hiddenBlockCount;
    [ObservableProperty] private bool _hasHiddenBlocks;
    [ObservableProperty] private string _hiddenBlockSummary = string.Empty;

    public ViewerHudViewModel(IViewerHudController controller, IViewerHudSettingsStore settingsStore, IBeaconRepository repository, IMemoryWorkflowService memoryWorkflow, CreatorContextService creatorContext, ViewerContextNotifier viewerContext, HudDockHub? dockHub = null)
    {
        _controller = controller;
        _settingsStore = settingsStore;
        _repository = repository;
        _memoryWorkflow = memoryWorkflow;
        _creatorContext = creatorContext;
        _viewerContext = viewerContext;
        _dockHub = dockHub;
        // The engagement model is created once here and kept for the lifetime of this view model.
        // InitializeAsync loads its preferences for the resolved creator.
        Engagement = new ViewerEngagementViewModel(_repository, SystemClock.Instance, _viewerContext, null, "floating-hud");
    }

    public CompanionCard CompanionSnapshot(Guid creatorId)
    {
        // A full card is built only when a viewer is shown and the request is for the same creator
        // the card's data belongs to.
        if (_viewer is not null && _viewerCreatorId == creatorId)
        {
            // The main block list is the rendered rows followed by the engagement totals taken for
            // the dock.
            return new CompanionCard(
                _viewer.Id,
                DisplayName,
                Username,
                Status,
                Blocks.Select(x => new CompanionBlock(x.Eyebrow, x.Value, x.IsPrimary))
                    .Concat(Engagement.SnapshotTotals("obs-dock")).ToArray())
            {
                // Memories repeats only the memory rows, without the totals, so the dock can draw
                // them separately.
                Memories = Blocks.Where(IsMemoryRow)
                    .Select(x => new CompanionBlock(x.Eyebrow, x.Value, x.IsPrimary)).ToArray(),
                SupportTotals = Engagement.SnapshotTotals("obs-dock"),
                ViewerState = ViewerState,
                Platforms = Identities.Select(x => new CompanionHudPlatform(x.Label, x.IsCurrentSource)).ToArray(),
                Hud = DockPresentation()
            };
        }

        // With no viewer, or a different creator, an empty waiting card is returned.
        var empty = new CompanionCard(null, "Waiting for a viewer", "", Status, Array.Empty<CompanionBlock>());
        // For the card's own creator, the empty card still carries the dock look, but every
        // viewer-specific part is blanked. For any other creator, Hud is not set here.
        if (creatorId == _viewerCreatorId) empty.Hud = DockPresentation() with
        {
            Rows = Array.Empty<ViewerHudBlockContent>(),
            Recall = null,
            Suggestion = null,
            Tags = Array.Empty<string>(),
            FollowUpNotes = Array.Empty<string>(),
            PrivateNotes = Array.Empty<string>(),
            SavedMemoryCount = 0,
            HiddenMemoryCount = 0
        };
        return empty;
    }

    public ViewerEngagementViewModel Engagement { get; }
    public IReadOnlyList<CompanionBlock> SupportTotals => Engagement.SnapshotTotals();
    /// <summary>
    /// Counts visible memory rows plus hidden ones. Example: 9 memories with 6 shown and 2 withheld
    /// by the presentation gives HiddenBlockCount 3 + 2 = 5, so the count is 6 + 5 = 11.
    /// </summary>
    public int SavedMemoryCount => Blocks.Count(IsMemoryRow) + HiddenBlockCount;
    public IReadOnlyList<ViewerHudBlockContent> ContextBlocks => Blocks.Where(x => !x.IsMemory).ToArray();
    public bool HasContextBlocks => ContextBlocks.Count > 0;

    /// <summary>Publish the curated OBS state whenever something dock-relevant changes.</summary>
    private void PublishDockState() => _dockHub?.Publish(CompanionSnapshot(_viewerCreatorId));

    /// <summary>Execute a browser-origin command with the exact same code paths as the compact HUD's own buttons.</summary>
    private async Task<bool> DispatchDockCommandAsync(HudDockCommand command)
    {
        // When called off the UI thread, the command is marshalled to the dispatcher. InvokeAsync
        // yields an operation wrapping the command's task, so two awaits are needed to reach the
        // bool.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            return await await dispatcher.InvokeAsync(() => ExecuteDockCommandAsync(command));

        return await ExecuteDockCommandAsync(command);
    }

    private async Task<bool> ExecuteDockCommandAsync(HudDockCommand command)
    {
        // Released in the finally block, so a failing command does not block later ones.
        await _dockCommands.WaitAsync();
        try
        {
            // review-next needs no shown viewer and skips the viewer id check below. It opens the
            // oldest-returned pending suggestion's viewer, and ShowViewerAsync republishes the
            // dock state on the way.
            if (command.Action == "review-next")
            {
                var pending = (await _repository.GetPendingSuggestionsAsync(_viewerCreatorId)).FirstOrDefault();
                if (pending is null) return false;
                await ShowViewerAsync(pending.ViewerProfileId);
                return true;
            }

            // Every other command must name the viewer on the card. With no viewer shown, only
            // appearance, reset-appearance, preference and lock get through, and only when the
            // command carries no viewer id.
            if (command.ViewerId != _viewer?.Id || (_viewer is null && command.Action is not "appearance" and not "reset-appearance" and not "preference" and not "lock"))
                return false;

            switch (command.Action)
            {
                case "previous":
                case "next":
                case "follow-chat":
                    // All three ask the controller for a presentation. follow-chat unpins, which
                    // returns the card to following chat.
                    var presentation = command.Action == "previous" ? _controller.Previous(_settings) : command.Action == "next" ? _controller.Next(_settings) : _controller.Unpin(_settings);
                    if (presentation is not null) await NavigateToAsync(presentation);
                    break;
                case "pin": TogglePin(); break;
                case "expand": ToggleExpanded(); break;
                // ToggleLock only changes the in-memory settings, so the dock path saves straight
                // after.
                case "lock": ToggleLock(); await PersistAsync(); break;
                case "pause": TogglePause(); break;
                case "deny" or "edit-accept" or "accept" or "snooze":
                    // Suggestion actions must target the exact suggestion on the card, for the
                    // viewer on the card. This stops a stale dock from resolving a different
                    // suggestion.
                    if (_suggestion is null || _suggestion.ViewerProfileId != _viewer?.Id || command.ItemId != _suggestion.Id) return false;
                    if (command.Action == "accept") await AcceptSuggestionAsync();
                    else if (command.Action == "deny") await DenySuggestionAsync();
                    else if (command.Action == "snooze") await SnoozeSuggestionAsync();
                    else
                    {
                        // Edited text must be non-blank and at most 2000 characters before it
                        // replaces EditedSuggestion.
                        if (string.IsNullOrWhiteSpace(command.Text) || command.Text.Length > 2000) return false;
                        EditedSuggestion = command.Text;
                        await EditAcceptSuggestionAsync();
                    }
                    break;
                case "follow-up-done" or "follow-up-snooze" or "follow-up-dismiss":
                    // Follow-ups are found among the rendered rows only, so a row cut by the row
                    // limit cannot be resolved from the dock.
                    var row = Blocks.FirstOrDefault(x => x.IsFollowUp && x.MemoryId == command.ItemId);
                    if (row is null) return false;
                    await ResolveFollowUpAsync(row, command.Action == "follow-up-done" ? FollowUpDecision.Done : command.Action == "follow-up-snooze" ? FollowUpDecision.Snooze : FollowUpDecision.Dismissed);
                    break;
                case "preference":
                    // Both the category and the preference must be present and defined enum
                    // values. After saving, the rows are rebuilt and the preview is recomputed
                    // under the new preference.
                    if (command.Category is null || !Enum.IsDefined(command.Category.Value) || command.Preference is null || !Enum.IsDefined(command.Preference.Value)) return false;
                    _settings.LiveInformation.Set(command.Category.Value, command.Preference.Value);
                    await PersistAsync();
                    LoadLivePreferences();
                    RebuildPreview();
                    break;
                case "appearance":
                    var a = command.Appearance;
                    // The incoming appearance is checked before any property is touched. A
                    // rejected request changes nothing.
                    if (a is null || !ValidAppearance(a)) return false;
                    BackgroundOpacity = a.BackgroundOpacity; ContentOpacity = a.ContentOpacity; TopBarOpacity = a.TopBarOpacity; BottomBarOpacity = a.BottomBarOpacity;
                    // FontScale is assigned after ContentSize and Density because their change
                    // handlers reset FontScale. Assigning it last means the scale sent by the dock
                    // is the one that remains.
                    ContentSize = a.ContentSize; Density = a.Density; FontScale = a.FontScale; AccentColor = MemoryColors.Normalize(a.AccentColor);
                    ShowBorder = a.ShowBorder; ShowShadow = a.ShowShadow;
                    // Each assignment above previews on its own. SaveAppearanceAsync then copies
                    // everything into the settings and persists it.
                    await SaveAppearanceAsync();
                    break;
                case "reset-appearance":
                    await ResetAppearanceAsync();
                    break;
                default:
                    return false;
            }

            // Reached only when a command succeeded. Early returns of false skip publishing.
            PublishDockState();
            return true;
        }
        finally
        {
            _dockCommands.Release();
        }
    }

    /// <summary>
    /// Each opacity must be finite and within 0 to 1, and the font scale within 0.75 to 1.6.
    /// ContentSize may only be Small, Medium or Large, so ExtraLarge is refused, and Density only
    /// Standard or Compact, so Relaxed is refused. NaN fails the IsFinite checks.
    /// </summary>
    private static bool ValidAppearance(HudDockAppearance a) =>
        new[] { a.BackgroundOpacity, a.ContentOpacity, a.TopBarOpacity, a.BottomBarOpacity }.All(x => double.IsFinite(x) && x is >= 0 and <= 1d)
        && double.IsFinite(a.FontScale) && a.FontScale is >= 0.75 and <= 1.6d
        && a.ContentSize is ViewerHudContentSize.Small or ViewerHudContentSize.Medium or ViewerHudContentSize.Large
        && a.Density is ViewerHudDensity.Standard or ViewerHudDensity.Compact
        && MemoryColors.IsUsable(a.AccentColor);

    /// <summary>Refresh the card totals right away instead of on the next navigation.
    /// Safe to call repeatedly: the selected viewer always gets the fresh activity list.</summary>
    public void RefreshEngagement(ChatProcessingResult result)
    {
        // Ignored events, events for another viewer, and viewers owned by a different creator
        // leave the totals unchanged.
        if (!result.WasIgnored && _viewer?.Id == result.Viewer?.Id && result.Viewer is not null
            && result.Viewer.CreatorAccountId == _viewerCreatorId)
            Engagement.Apply(result.Viewer.Activities);
    }
    public ObservableCollection<ViewerHudBlockContent> Blocks { get; } = new();
    public ObservableCollection<string> Tags { get; } = new();
    public ObservableCollection<string> FollowUpNotes { get; } = new();
    public ObservableCollection<string> PrivateNotes { get; } = new();
    public bool HasTags => Tags.Count > 0;
    public bool HasFollowUpNotes => FollowUpNotes.Count > 0;
    public bool HasPrivateNotes => PrivateNotes.Count > 0;
    public ObservableCollection<ViewerIdentityBadge> Identities { get; } = new();
    public ObservableCollection<LivePreferenceRow> LivePreferences { get; } = new();
    public ObservableCollection<ViewerHudPreset> Presets { get; } = new();
    public Array Modes => Enum.GetValues(typeof(ViewerHudMode));
    public ViewerHudContentSize[] ContentSizes { get; } = new[] { ViewerHudContentSize.Small, ViewerHudContentSize.Medium, ViewerHudContentSize.Large };
    public ViewerHudDensity[] Densities { get; } = new[] { ViewerHudDensity.Standard, ViewerHudDensity.Compact };
    public ViewerHudSettings Settings => _settings;
    public string LockLabel => IsLocked ? "Unlock HUD" : "Lock HUD";
    public string PinLabel => _controller.PinnedViewerId is null ? "Pin viewer" : "Unpin viewer";
    /// <summary>
    /// Pinning takes precedence, then following chat. Otherwise the label shows the controller's
    /// history position, e.g. "Browsing 2 of 5".
    /// </summary>
    public string FollowingLabel => _controller.PinnedViewerId is not null ? $"Holding on {DisplayName}" : _controller.IsFollowingChat ? "Following chat" : $"Browsing {_controller.HistoryPosition} of {_controller.HistoryCount}";
    public bool IsBrowsingManually => !_controller.IsFollowingChat;
    public event Action? AppearanceChanged;
    public event Action? HideRequested;
    public event Action? CloseRequested;
    public event Action? InteractivePanelChanged;

    public void SetPreviewMode(ViewerHudMode mode)
    {
        Mode = mode;
        // Written straight into the settings without persisting or rebuilding the preview.
        _settings.Mode = mode;
    }

    public void SelectPreviewPreset(string name)
    {
        // Preset names are matched without regard to case. An unknown name leaves the selection as
        // it was.
        var preset = _settings.Presets.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (preset is not null)
            SelectedPreset = preset;
    }

    public async Task ReloadSettingsAsync()
    {
        _settings = await _settingsStore.LoadAsync();
        // Normalize runs before LoadSettings so the presets are in normalized form when properties
        // read them.
        ViewerHudPresetService.Normalize(_settings);
        LoadSettings();
        RebuildPreview();
        PublishDockState();
    }

    public async Task InitializeAsync()
    {
        // The creator id is resolved first because every repository call below depends on it.
        _viewerCreatorId = (await _creatorContext.GetViewerDataCreatorAsync()).Id;
        await Engagement.LoadPreferencesAsync(_viewerCreatorId);
        // Any change to engagement totals refreshes the SupportTotals binding and the dock.
        if (!_engagementWired) { _engagementWired = true; Engagement.Changed += () => { OnPropertyChanged(nameof(SupportTotals)); PublishDockState(); }; }
        _settings = await _settingsStore.LoadAsync();
        ViewerHudPresetService.Normalize(_settings);
        LoadSettings();
        PendingSuggestions = await _repository.CountPendingSuggestionsAsync(_viewerCreatorId);
        // Collapses only while still in Standard mode, so switching mode before the tick keeps the
        // card open.
        _collapseTimer.Tick += (_, _) =>
        {
            _collapseTimer.Stop();
            if (Mode == ViewerHudMode.Standard) IsExpanded = false;
        };
        // Browser commands are routed through the dispatcher-aware entry point so they run on the
        // UI thread.
        if (_dockHub is not null) _dockHub.CommandHandler = DispatchDockCommandAsync;
        PublishDockState();
        if (!_viewerContextWired)
        {
            _viewerContextWired = true;
            // Notifier events may arrive on any thread. Work runs inline on the UI thread or when
            // no application dispatcher exists, and is queued to the dispatcher otherwise.
            _viewerContext.MemoryColorsChanged += () =>
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.CheckAccess()) RebuildPreview();
                else dispatcher.BeginInvoke(RebuildPreview);
            };
            _viewerContext.ViewerMemoryChanged += viewerId =>
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.CheckAccess()) _ = RefreshViewerAsync(viewerId);
                else dispatcher.BeginInvoke(() => RefreshViewerAsync(viewerId));
            };
        }
    }

    public async Task RefreshViewerAsync(Guid viewerId)
    {
        // Workflow outcomes that did not come from chat (accepting a Home suggestion) still need the
        // card to re-read its own profile, or the viewer keeps looking the way the card was built.
        if (_viewerCreatorId == Guid.Empty) return;
        // The pending count is refreshed even when the changed viewer is not the one on the card.
        PendingSuggestions = await _repository.CountPendingSuggestionsAsync(_viewerCreatorId);
        if (viewerId == Guid.Empty || _viewer?.Id != viewerId) return;
        var viewer = await _repository.GetViewerAsync(_viewerCreatorId, viewerId);
        // Checked again after the repository await because the card may have switched viewers
        // meanwhile.
        if (viewer is null || _viewer?.Id != viewerId) return;
        var presentation = _controller.ShowManual(viewer, _settings);
        if (presentation is null) return;
        ApplyPresentation(presentation, viewer);
        await LoadIdentitiesAsync(viewer);
    }

    public async Task ShowViewerAsync(Guid viewerId)
    {
        // Calling ShowViewerAsync before initialization initializes on demand.
        if (_viewerCreatorId == Guid.Empty) await InitializeAsync();
        var viewer = await _repository.GetViewerAsync(_viewerCreatorId, viewerId);
        if (viewer is null) return;
        var p = _controller.ShowManual(viewer, _settings);
        if (p is null) return;
        // The source platform and id describe the chat event that brought the previous viewer in,
        // so they are dropped when another viewer is shown manually.
        if (_viewer?.Id != viewerId)
        {
            _sourcePlatform = null;
            _sourceStableId = null;
        }
        ApplyPresentation(p, viewer);
        await LoadIdentitiesAsync(viewer);
        await LoadSuggestionAsync(viewer.Id);
    }

    public async Task<bool> HandleEventAsync(ChatProcessingResult result, int sessionViewers, int messageCount, bool isReferencedViewer = false)
    {
        if (result.Viewer is null) return false;
        // Refreshed before the controller runs, so the count is current even when this event puts
        // nothing on the card.
        PendingSuggestions = await _repository.CountPendingSuggestionsAsync(_viewerCreatorId);
        var card = result.CardDiagnostics;
        // A greeting is a chat message that was not ignored and was not sent by the creator's own
        // account. It is passed as a reason to show the card alongside ViewerCardShown.
        var isGreeting = result.Event.Type == ChatEventType.Chat && !result.WasIgnored && !result.IsCreatorAccount;
        var context = new ViewerHudEventContext(
            result.Viewer, result.Event.Type,
            card?.IsFirstComment ?? false,
            card?.ViewerCreated ?? false,
            card?.HasApprovedMemories == true || (result.Event.Type == ChatEventType.Gift && result.ViewerCardShown),
            card?.HasUnresolvedReminder ?? false,
            result.Event.Type == ChatEventType.Chat && card?.IsFirstComment != true,
            result.Event.OccurredAt, result.Recall, isReferencedViewer,
            result.ViewerCardShown || isGreeting);
        // The controller decides whether this event changes the card. A null presentation leaves
        // the card untouched and returns false.
        var presentation = _controller.Handle(context, _settings);
        if (presentation is null) return false;
        // A referenced viewer was mentioned rather than chatting, so no event platform is attached
        // to that viewer's badges.
        _sourcePlatform = isReferencedViewer ? null : result.Event.Platform;
        _sourceStableId = isReferencedViewer ? null : result.Event.StableViewerId;
        ApplyPresentation(presentation, result.Viewer);
        Status = "Receiving events";
        await LoadIdentitiesAsync(result.Viewer);
        await LoadSuggestionAsync(result.Viewer.Id);
        return true;
    }

    /// <summary>
    /// Active receiving maps to "Receiving events". The connecting, reconnecting, waiting and
    /// deferred states map to "Waiting". Any other state maps to "Offline".
    /// </summary>
    public void SetStatus(Beacon.Core.ConnectionHealthState state) => Status = state switch { Beacon.Core.ConnectionHealthState.Actively_Receiving => "Receiving events", Beacon.Core.ConnectionHealthState.Connecting or Beacon.Core.ConnectionHealthState.Reconnecting or Beacon.Core.ConnectionHealthState.Waiting_For_Activity or Beacon.Core.ConnectionHealthState.Offline_Deferred => "Waiting", _ => "Offline" };

    /// <summary>
    /// Opening one panel always closes the other, so at most one is open.
    /// </summary>
    [RelayCommand] private void ToggleAppearance() { IsAppearanceOpen = !IsAppearanceOpen; IsBuilderOpen = false; InteractivePanelChanged?.Invoke(); }
    [RelayCommand] private void ToggleBuilder() { IsBuilderOpen = !IsBuilderOpen; IsAppearanceOpen = false; InteractivePanelChanged?.Invoke(); }
    [RelayCommand] private void Hide() => HideRequested?.Invoke();
    [RelayCommand] private void CloseHud() => CloseRequested?.Invoke();
    /// <summary>
    /// Stopping the timer keeps a manual toggle from being undone by the eight-second
    /// auto-collapse.
    /// </summary>
    [RelayCommand] private void ToggleExpanded() { IsExpanded = !IsExpanded; _collapseTimer.Stop(); }
    /// <summary>
    /// Does nothing when there is no suggestion, so the panel cannot open empty.
    /// </summary>
    [RelayCommand] private void ToggleSuggestion() { if (HasSuggestion) IsSuggestionOpen = !IsSuggestionOpen; }
    /// <summary>
    /// Pins when nothing is pinned, otherwise unpins. The pin and following labels refresh either
    /// way, but the card is redrawn only when the controller returns a presentation and a viewer is
    /// shown.
    /// </summary>
    [RelayCommand] private void TogglePin() { var pinned = _controller.PinnedViewerId is null ? _controller.PinCurrent(_settings) : _controller.Unpin(_settings); OnPropertyChanged(nameof(PinLabel)); RefreshFollowingState(); if (pinned is not null && _viewer is not null) ApplyPresentation(pinned, _viewer); }
    /// <summary>
    /// The navigation task is discarded, unlike the dock path, which awaits it.
    /// </summary>
    [RelayCommand] private void Previous() => ApplyNavigation(_controller.Previous(_settings));
    [RelayCommand] private void Next() => ApplyNavigation(_controller.Next(_settings));
    [RelayCommand] private void ReturnToAutoFocus() => ApplyNavigation(_controller.Unpin(_settings));
    /// <summary>
    /// Only swaps between "Paused" and "Waiting". From "Offline" or "Receiving events" it goes to
    /// "Paused".
    /// </summary>
    [RelayCommand] private void TogglePause() => Status = Status == "Paused" ? "Waiting" : "Paused";
    [RelayCommand] private Task AcceptSuggestionAsync() => ResolveSuggestionAsync("accept");
    [RelayCommand] private Task EditAcceptSuggestionAsync() => ResolveSuggestionAsync("edit-accept");
    [RelayCommand] private Task DenySuggestionAsync() => ResolveSuggestionAsync("deny");
    [RelayCommand] private Task SnoozeSuggestionAsync() => ResolveSuggestionAsync("snooze");

    private async Task ResolveSuggestionAsync(string action)
    {
        // Capture first: the field can change while the workflow call is awaited.
        var suggestion = _suggestion;
        // edit-accept with blank edited text is ignored. The trimmed text is what gets saved.
        if (suggestion is null || (action == "edit-accept" && string.IsNullOrWhiteSpace(EditedSuggestion))) return;
        if (action == "accept" || action == "edit-accept")
        {
            // A null accept result stops here, so the panel stays open and nothing is reloaded.
            if (await _memoryWorkflow.AcceptAsync(_viewerCreatorId, suggestion.Id, action == "edit-accept" ? EditedSuggestion.Trim() : null) is null) return;
        }
        else if (action == "deny") await _memoryWorkflow.DenyAsync(_viewerCreatorId, suggestion.Id);
        else await _memoryWorkflow.SnoozeAsync(_viewerCreatorId, suggestion.Id, DateTimeOffset.UtcNow.AddDays(1));
        IsSuggestionOpen = false;
        // Both calls use the suggestion's own viewer. Each returns without changes if the card has
        // moved to someone else.
        await RefreshViewerAsync(suggestion.ViewerProfileId);
        await LoadSuggestionAsync(suggestion.ViewerProfileId);
    }

    [RelayCommand] private Task FollowUpDoneAsync(ViewerHudBlockContent row) => ResolveFollowUpAsync(row, FollowUpDecision.Done);
    [RelayCommand] private Task FollowUpSnoozeAsync(ViewerHudBlockContent row) => ResolveFollowUpAsync(row, FollowUpDecision.Snooze);
    [RelayCommand] private Task FollowUpDismissAsync(ViewerHudBlockContent row) => ResolveFollowUpAsync(row, FollowUpDecision.Dismissed);

    private async Task ResolveFollowUpAsync(ViewerHudBlockContent row, FollowUpDecision decision)
    {
        // Needs a row with a memory id and a shown viewer. The viewer id is captured before the
        // await.
        if (row?.MemoryId is not { } memoryId || _viewer is null) return;
        var viewerId = _viewer.Id;
        await _repository.ResolveFollowUpAsync(_viewerCreatorId, memoryId, decision, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        // The row is also removed from _availableBlocks, so a later render does not bring the
        // resolved follow-up back.
        Blocks.Remove(row);
        _availableBlocks = _availableBlocks.Where(x => x.MemoryId != memoryId).ToArray();
        // The notifier is told which viewer's memories changed, for any listeners it has.
        _viewerContext.NotifyMemoryChanged(viewerId);
    }

    [RelayCommand] private async Task SaveAppearanceAsync() { SyncAppearance(); await PersistAsync(); IsAppearanceOpen = false; InteractivePanelChanged?.Invoke(); }
    /// <summary>
    /// Reset runs on the settings first, then the properties are reloaded from them under _loading,
    /// so no preview handler writes the old values back.
    /// </summary>
    [RelayCommand] private async Task ResetAppearanceAsync() { ViewerHudAppearancePresets.Reset(_settings); LoadAppearance(); await PersistAsync(); AppearanceChanged?.Invoke(); PublishDockState(); }
    public void ToggleLock()
    {
        IsLocked = !IsLocked;
        _settings.IsLocked = IsLocked;
        OnPropertyChanged(nameof(LockLabel));
        AppearanceChanged?.Invoke();
        PublishDockState();
    }
    /// <summary>
    /// The size picker follows the adjusted scale: below 0.93 is Small, above 1.08 is Large, and
    /// anything between is Medium.
    /// </summary>
    public void ScaleContent(int wheelDelta) { FontScale = ViewerHudAppearancePresets.AdjustScale(FontScale, wheelDelta); ContentSize = FontScale < 0.93 ? ViewerHudContentSize.Small : FontScale > 1.08 ? ViewerHudContentSize.Large : ViewerHudContentSize.Medium; }
    public void ReportHotkeyError(string message) => HotkeyWarning = message;

    public void CloseInteractivePanels()
    {
        // Returns early so InteractivePanelChanged is raised only when a panel actually closes.
        if (!IsAppearanceOpen && !IsBuilderOpen) return;
        IsAppearanceOpen = false;
        IsBuilderOpen = false;
        InteractivePanelChanged?.Invoke();
    }

    private void RefreshFollowingState() { OnPropertyChanged(nameof(FollowingLabel)); OnPropertyChanged(nameof(IsBrowsingManually)); }
    private void ApplyNavigation(ViewerHudPresentation? p) { if (p is not null) _ = NavigateToAsync(p); }
    /// <summary>LoadAndApplyAsync does not load the suggestion, so it is loaded here for the viewer navigated to.</summary>
    private async Task NavigateToAsync(ViewerHudPresentation p) { await LoadAndApplyAsync(p); await LoadSuggestionAsync(p.ViewerId); }
    /// <summary>
    /// Manual navigation clears the chat source, so identity badges mark no originating platform.
    /// </summary>
    private async Task LoadAndApplyAsync(ViewerHudPresentation p) { var v = await _repository.GetViewerAsync(_viewerCreatorId, p.ViewerId); if (v is null) return; _sourcePlatform = null; _sourceStableId = null; ApplyPresentation(p, v); await LoadIdentitiesAsync(v); }

    private async Task LoadIdentitiesAsync(ViewerProfile viewer)
    {
        var identities = await _repository.GetIdentitiesAsync(_viewerCreatorId, viewer.Id);
        // Dropped if another viewer was shown while identities were loading, so badges never
        // belong to the wrong viewer.
        if (_viewer?.Id != viewer.Id) return;
        Identities.Clear();
        foreach (var badge in ViewerIdentityBadges.For(viewer, identities, _sourcePlatform, _sourceStableId))
            Identities.Add(badge);
        HasIdentities = Identities.Count > 0;
        PublishDockState();
    }

    private static bool IsMemoryRow(ViewerHudBlockContent block) => block.IsMemory;

    private void RenderAvailableBlocks()
    {
        Blocks.Clear();
        // Six rows while collapsed or in Compact mode, otherwise every available row.
        var limit = Mode == ViewerHudMode.Compact || !IsExpanded ? 6 : _availableBlocks.Count;
        // Memory context stays above profile rows.
        foreach (var block in _availableBlocks.OrderByDescending(IsMemoryRow).Take(limit))
            Blocks.Add(block);
        // Example: 9 memory rows with 6 shown and 2 preset-hidden gives 3 + 2 = 5 and "5 more
        // memories". Zero gives "0 more memories", but HasHiddenBlocks is false then.
        var totalMemories = _availableBlocks.Count(IsMemoryRow);
        HiddenBlockCount = Math.Max(0, totalMemories - Blocks.Count(IsMemoryRow)) + _presetHiddenMemories;
        HasHiddenBlocks = HiddenBlockCount > 0;
        HiddenBlockSummary = HiddenBlockCount == 1 ? "1 more memory" : $"{HiddenBlockCount} more memories";
        // These computed properties depend on Blocks and have no backing field, so they are raised
        // by hand.
        OnPropertyChanged(nameof(SavedMemoryCount));
        OnPropertyChanged(nameof(ContextBlocks));
        OnPropertyChanged(nameof(HasContextBlocks));
    }

    private static void ReplaceProfileContext(ObservableCollection<string> target, IEnumerable<string> values)
    {
        target.Clear();
        // Blank entries are dropped and the rest are trimmed, then duplicates are removed ignoring
        // case, keeping the first. Example: " VIP", "vip", "" gives just "VIP".
        var unique = values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var item in unique) target.Add(item);
    }
    private async Task LoadSuggestionAsync(Guid viewerId)
    {
        var viewer = await _repository.GetViewerAsync(_viewerCreatorId, viewerId);
        if (_viewer?.Id != viewerId) return;
        // The newest pending suggestion by detection time wins. A missing viewer clears the
        // suggestion.
        _suggestion = viewer?.Suggestions.Where(x => x.Status == SuggestionStatus.Pending).OrderByDescending(x => x.DetectedAt).FirstOrDefault();
        HasSuggestion = _suggestion is not null;
        SuggestionSummary = _suggestion?.ProposedSummary ?? string.Empty;
        // The confidence is formatted with P0 as a whole percentage after the category.
        SuggestionMeta = _suggestion is null ? string.Empty : $"{_suggestion.Category} · {_suggestion.Confidence:P0} confidence";
        EditedSuggestion = _suggestion?.ProposedSummary ?? string.Empty;
        PendingSuggestions = await _repository.CountPendingSuggestionsAsync(_viewerCreatorId);
        PublishDockState();
    }

    private void LoadLivePreferences()
    {
        // Rows raise Changed as they are built, and the flag keeps those events from saving.
        _loading = true;
        LivePreferences.Clear();
        foreach (var category in LiveInformationCategories.All)
        {
            var row = new LivePreferenceRow(category, _settings.LiveInformation.For(category));
            row.Changed += OnLivePreferenceChanged;
            LivePreferences.Add(row);
        }
        _loading = false;
    }

    /// <summary>
    /// async void because it is an event handler, so a failing save surfaces as an unhandled
    /// exception rather than to a caller.
    /// </summary>
    private async void OnLivePreferenceChanged(LivePreferenceRow row)
    {
        if (_loading) return;
        _settings.LiveInformation.Set(row.Category, row.Preference);
        await PersistAsync();
        BuilderStatus = "Saved automatically.";
        RebuildPreview();
    }

    private async Task PersistAsync()
    {
        // The native placement keeper owns the exact corner and ratio after geometry changes.
        // Saving the older model snapshot here can overwrite it before the queued transaction saves.
        ViewerHudPlacementService.CarryPlacementForward(await _settingsStore.LoadAsync(), _settings);
        await _settingsStore.SaveAsync(_settings);
    }

    private void LoadSettings()
    {
        // Mode, lock and click-through are copied under _loading so their setting handlers do not
        // fire a preview.
        _loading = true;
        Mode = _settings.Mode;
        IsLocked = _settings.IsLocked;
        IsClickThrough = _settings.IsClickThrough;
        RefreshPresets();
        LoadAppearance();
        _loading = false;
        // Called after _loading is cleared; it sets the flag again itself while building rows.
        LoadLivePreferences();
        OnPropertyChanged(nameof(LockLabel));
    }

    private void LoadAppearance()
    {
        _loading = true;
        BackgroundOpacity = _settings.BackgroundOpacity;
        ContentOpacity = _settings.ContentOpacity;
        BottomBarOpacity = _settings.BottomBarOpacity;
        TopBarOpacity = _settings.TopBarOpacity;
        FontScale = _settings.FontScale;
        // ExtraLarge and Relaxed are not offered by the ContentSizes and Densities pickers, so
        // they are shown as Large and Compact.
        ContentSize = _settings.ContentSize == ViewerHudContentSize.ExtraLarge ? ViewerHudContentSize.Large : _settings.ContentSize;
        Density = _settings.Density == ViewerHudDensity.Relaxed ? ViewerHudDensity.Compact : _settings.Density;
        AccentColor = _settings.AccentColor;
        ShowBorder = _settings.ShowBorder;
        ShowShadow = _settings.ShowShadow;
        // Warns when content opacity is under 0.48 or background opacity is under 0.28. Example:
        // content 0.4 triggers it.
        ShowUnreadableWarning = ContentOpacity < 0.48 || BackgroundOpacity < 0.28;
        _loading = false;
        foreach (var property in new[] { nameof(BackgroundTransparency), nameof(ContentTransparency), nameof(BottomBarTransparency), nameof(TopBarTransparency) })
            OnPropertyChanged(property);
    }

    private void RefreshPresets()
    {
        _loading = true;
        Presets.Clear();
        // Default presets come first, then the rest by name.
        foreach (var preset in _settings.Presets.OrderByDescending(x => x.IsDefault).ThenBy(x => x.Name))
            Presets.Add(preset);
        // The stored active preset is selected, or the first preset if the id matches none.
        // _loading keeps this from writing ActivePresetId back.
        SelectedPreset = Presets.FirstOrDefault(x => x.Id == _settings.ActivePresetId) ?? Presets.FirstOrDefault();
        _loading = false;
    }

    private void RebuildPreview()
    {
        if (_viewer is null) return;
        // Asks the controller again for the same viewer under the current settings, e.g. after a
        // preset or preference change.
        var presentation = _controller.ShowManual(_viewer, _settings);
        if (presentation is not null) ApplyPresentation(presentation, _viewer);
    }

    private void SyncAppearance()
    {
        _settings.BackgroundOpacity = BackgroundOpacity; _settings.ContentOpacity = ContentOpacity;
        _settings.BottomBarOpacity = BottomBarOpacity; _settings.TopBarOpacity = TopBarOpacity;
        _settings.FontScale = FontScale; _settings.ContentSize = ContentSize; _settings.Density = Density;
        _settings.AccentColor = AccentColor; _settings.ShowBorder = ShowBorder; _settings.ShowShadow = ShowShadow;
        // Mode, lock and click-through are also written, so saving appearance stores those too.
        _settings.Mode = Mode; _settings.IsLocked = IsLocked; _settings.IsClickThrough = IsClickThrough;
        ShowUnreadableWarning = ContentOpacity < 0.48 || BackgroundOpacity < 0.28;
    }

    public double BackgroundTransparency { get => ViewerHudSettings.TransparencyOf(BackgroundOpacity); set => BackgroundOpacity = ViewerHudSettings.OpacityOf(value); }
    public double ContentTransparency { get => ViewerHudSettings.TransparencyOf(ContentOpacity); set => ContentOpacity = ViewerHudSettings.OpacityOf(value); }
    public double BottomBarTransparency { get => ViewerHudSettings.TransparencyOf(BottomBarOpacity); set => BottomBarOpacity = ViewerHudSettings.OpacityOf(value); }
    public double TopBarTransparency { get => ViewerHudSettings.TransparencyOf(TopBarOpacity); set => TopBarOpacity = ViewerHudSettings.OpacityOf(value); }
    private void PreviewAppearance()
    {
        // Skipped while loading and before InitializeAsync sets the creator id, so defaults are
        // not pushed into the settings or the dock early.
        if (_loading || _viewerCreatorId == Guid.Empty) return;
        SyncAppearance();
        AppearanceChanged?.Invoke();
        PublishDockState();
    }

    partial void OnStatusChanged(string value) => PublishDockState();
    partial void OnPendingSuggestionsChanged(int value) => PublishDockState();

    partial void OnIsExpandedChanged(bool value)
    {
        // ApplyPresentation sets IsExpanded and then renders once itself.
        if (_applyingPresentation) return;
        RenderAvailableBlocks();
        PublishDockState();
    }

    partial void OnSelectedPresetChanged(ViewerHudPreset? value)
    {
        if (_loading || value is null) return;
        // Only the in-memory settings change here; nothing is saved.
        _settings.ActivePresetId = value.Id;
        RebuildPreview();
    }

    partial void OnBackgroundOpacityChanged(double value) { OnPropertyChanged(nameof(BackgroundTransparency)); PreviewAppearance(); }
    partial void OnContentOpacityChanged(double value) { OnPropertyChanged(nameof(ContentTransparency)); PreviewAppearance(); }
    partial void OnBottomBarOpacityChanged(double value) { OnPropertyChanged(nameof(BottomBarTransparency)); PreviewAppearance(); }
    partial void OnTopBarOpacityChanged(double value) { OnPropertyChanged(nameof(TopBarTransparency)); PreviewAppearance(); }
    partial void OnFontScaleChanged(double value) => PreviewAppearance();

    partial void OnContentSizeChanged(ViewerHudContentSize value)
    {
        if (_loading) return;
        // Picking a size band sets its scale: Small is 0.88, Large is 1.15, and Medium or any
        // other value is 1.
        FontScale = value switch
        {
            ViewerHudContentSize.Small => 0.88,
            ViewerHudContentSize.Large => 1.15,
            _ => 1d
        };
    }

    partial void OnDensityChanged(ViewerHudDensity value)
    {
        if (_loading) return;
        // The density preset is applied to the settings, then FontScale takes the scale it left
        // there.
        ViewerHudAppearancePresets.Apply(_settings, value);
        FontScale = _settings.FontScale;
        PreviewAppearance();
    }

    partial void OnAccentColorChanged(string value) => PreviewAppearance();
    partial void OnShowBorderChanged(bool value) => PreviewAppearance();
    partial void OnShowShadowChanged(bool value) => PreviewAppearance();

    /// <summary>
    /// Puts a presentation on the card. A viewer new to the card opens expanded unless the mode is
    /// Compact; in Standard mode it folds back after eight seconds unless the creator toggles it.
    /// </summary>
    private void ApplyPresentation(ViewerHudPresentation p, ViewerProfile viewer)
    {
        // Compared before _viewer is replaced. Only a change of viewer resets expansion and the
        // collapse timer.
        var newViewer = _viewer?.Id != viewer.Id;
        _viewer = viewer;
        _applyingPresentation = true;
        DisplayName = p.DisplayName;
        Username = p.Username;
        Initials = p.Initials;
        ViewerState = p.ViewerState;
        IsWaitingForViewer = false;
        LastSeen = p.LastSeen;
        SessionCount = p.SessionCount;
        VipBadge = p.VipBadge ?? string.Empty;
        ShowVipBadge = p.VipBadge is not null;
        HasRecall = p.Recall is not null;
        RecallQuestion = p.Recall?.Question ?? string.Empty;
        RecallAnswer = p.Recall?.Answer ?? string.Empty;
        RecallProvenance = p.Recall?.Provenance ?? string.Empty;
        ReplaceProfileContext(Tags, p.Tags);
        ReplaceProfileContext(FollowUpNotes, p.FollowUpNotes);
        ReplaceProfileContext(PrivateNotes, p.PrivateNotes);
        _availableBlocks = p.Blocks;
        _presetHiddenMemories = p.HiddenMemoryCount;
        // Viewers who came after the one shown, while pinned or browsing back.
        WaitingViewerCount = Math.Max(0, _controller.HistoryCount - _controller.HistoryPosition);
        if (newViewer)
        {
            IsExpanded = Mode != ViewerHudMode.Compact;
            _collapseTimer.Stop();
            _collapseTimer.Interval = TimeSpan.FromSeconds(8);
            if (Mode == ViewerHudMode.Standard) _collapseTimer.Start();
        }
        // Cleared before rendering so later IsExpanded changes render normally again.
        _applyingPresentation = false;
        RenderAvailableBlocks();
        OnPropertyChanged(nameof(HasTags));
        OnPropertyChanged(nameof(HasFollowUpNotes));
        OnPropertyChanged(nameof(HasPrivateNotes));
        OnPropertyChanged(nameof(PinLabel));
        RefreshFollowingState();
        PublishDockState();
    }

    /// <summary>The card as the OBS dock draws it, with the same look and the "What to surface" rows.</summary>
    private HudDockPresentation DockPresentation() => new()
    {
        Appearance = new HudDockAppearance
        {
            AccentColor = AccentColor, BackgroundOpacity = BackgroundOpacity, ContentOpacity = ContentOpacity,
            TopBarOpacity = TopBarOpacity, BottomBarOpacity = BottomBarOpacity, FontScale = FontScale,
            ContentSize = ContentSize, Density = Density, ShowBorder = ShowBorder, ShowShadow = ShowShadow
        },
        Rows = Blocks.ToArray(),
        ShowAvatar = ShowAvatar,
        Initials = Initials,
        ShowDisplayName = ShowDisplayName,
        ShowUsername = ShowUsername,
        ShowViewerStatus = ShowViewerStatus,
        VipBadge = ShowVipBadge ? VipBadge : null,
        IsLocked = IsLocked,
        IsPinned = _controller.PinnedViewerId is not null,
        IsExpanded = IsExpanded,
        Recall = HasRecall ? new HudDockRecall(RecallQuestion, RecallAnswer, RecallProvenance) : null,
        Suggestion = _suggestion is { } suggestion && suggestion.ViewerProfileId == _viewer?.Id ? new HudDockSuggestion(suggestion.Id, SuggestionSummary, SuggestionMeta) : null,
        SavedMemoryCount = SavedMemoryCount,
        HiddenMemoryCount = HiddenBlockCount,
        Tags = Tags.ToArray(),
        FollowUpNotes = FollowUpNotes.ToArray(),
        PrivateNotes = PrivateNotes.ToArray(),
        FollowingLabel = FollowingLabel,
        PendingSuggestions = PendingSuggestions,
        Preferences = LivePreferences.Select(x => new HudDockPreference(x.Category, x.Label, x.Description, x.Preference)).ToArray()
    };
}
