/*
 * Runs a floating, non-activating WPF overlay that shows viewer cards, saves where it sits, and
 * reacts to global hotkeys through native Win32 calls. The constructor takes a single-instance
 * guard and wires view-model and window events. InitializeAsync loads settings, applies them,
 * creates the native handle, registers hotkeys and leaves the window hidden. Live events go
 * through HandleEventAsync: cards the live path already built are queued for one background loop
 * that holds each for three seconds, and other events go straight to the view model. Moves and
 * resizes restart a debounce timer whose tick snaps the position and saves, while WndProc handles
 * display changes, suppressed activation, edge resizing and hotkey dispatch.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Beacon.Core;
using Beacon.Overlay;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

public partial class ViewerHudWindow : Window
{
    /// <summary>
    /// Extended-style index and bits used by UpdateNativeStyles: ToolWindow is always set, while
    /// NoActivate and Transparent are switched per state.
    /// </summary>
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolwindow = 0x80;
    private const int WsExNoactivate = 0x08000000;
    /// <summary>
    /// Window messages WndProc reacts to: hotkeys, mouse activation, non-client hit testing, and
    /// three display-related messages that trigger EnsureReachable.
    /// </summary>
    private const int WmHotkey = 0x0312, WmMouseactivate = 0x0021, WmNchittest = 0x0084;
    private const int WmSettingChange = 0x001A, WmDisplayChange = 0x007E, WmDpiChanged = 0x02E0;
    private const int MaNoactivate = 3;
    private const int SwShowNoactivate = 4;
    /// <summary>
    /// Hit-test results WndProc returns for the edges and corners inside the grip band; 0 means no
    /// edge was hit and the message falls through.
    /// </summary>
    private const int HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13, HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
    /// <summary>
    /// Display affinity values passed to SetWindowDisplayAffinity, chosen by
    /// CaptureExclusionEnabled.
    /// </summary>
    private const uint WdaNone = 0x00000000, WdaExcludeFromCapture = 0x00000011;

    private readonly ViewerHudViewModel _viewModel;
    private readonly IViewerHudSettingsStore _settingsStore;
    private readonly ViewerHudPlacementService _placementService;
    private readonly ViewerHudInstanceGuard _instanceGuard;
    private readonly AppThemeService _themeService;

    private readonly MemoryApprovalWindow _approvalWindow;

    private readonly ILogger<ViewerHudWindow>? _logger;
    /// <summary>
    /// Debounce: each move or resize restarts this timer, so settings are written once the window
    /// has stayed still for 450 ms.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Set by the first LoadAsync in InitializeAsync; later loads, saves and view-model updates
    /// replace the whole object rather than editing it.
    /// </summary>
    private ViewerHudSettings _settings = null!;
    /// <summary>
    /// Latest write started by the timer, Shutdown or a lock toggle, exposed through PendingWrite
    /// so callers can await it; each new write replaces the reference.
    /// </summary>
    private Task? _pendingWrite;
    /// <summary>
    /// Holds automatic cards, bounded by the ranker's pending maximum with a two-minute span; the
    /// key joins session id and viewer id, and Viewer is non-null because only requests with a
    /// viewer are queued.
    /// </summary>
    private readonly ViewerCardQueue<HudEventRequest> _automaticCards = new(ViewerCardRelevanceRanker.MaximumPendingCards, TimeSpan.FromMinutes(2), request => $"{request.SessionId:N}:{request.Result.Viewer!.Id:N}");
    /// <summary>
    /// Per-session gate on people shown automatically; HandleEventAsync releases a person again
    /// when the card queue rejects them.
    /// </summary>
    private readonly ViewerCardSessionGate _automaticPeople = new(AppContracts.RecentViewerCardPeopleMaximum);
    /// <summary>
    /// Cancelled only by Shutdown and never replaced, so after shutdown any new card loop exits at
    /// its first check.
    /// </summary>
    private CancellationTokenSource _automaticCardCancellation = new();
    /// <summary>
    /// Keeps a single RunAutomaticCardsAsync loop running; it is read and written on the dispatcher
    /// thread because HandleEventAsync marshals there first.
    /// </summary>
    private bool _automaticCardWorkerRunning;
    /// <summary>
    /// _initialized gates saves, reachability checks and settings reloads; _allowClose is set only
    /// by Shutdown, which lets the Closing handler permit a real close.
    /// </summary>
    private bool _initialized, _allowClose;

    /// <summary>Returns the number of live native Viewer HUD windows. A test harness can use this to verify close-path cleanup.</summary>
    public static int InstanceCount { get; private set; }

    public string HotkeyWarning => _viewModel.HotkeyWarning;

    /// <summary>
    /// Starting diagnostics before any open or reset; OpenAsync updates them with step-by-step
    /// copies, so a failure still records how far it got.
    /// </summary>
    public ViewerHudDiagnostics LastDiagnostics { get; private set; } = new(false, false, false, false, false, "Hidden", "Normal", 1, .88, 340, 500, "Unavailable", 0, 0, 0, false, "Not requested", null);

    public ViewerHudWindow(ViewerHudViewModel viewModel, IViewerHudSettingsStore settingsStore, ViewerHudPlacementService placementService,
        ViewerHudInstanceGuard instanceGuard, AppThemeService themeService, MemoryApprovalWindow approvalWindow, ILogger<ViewerHudWindow>? logger = null)
    {
        // The guard is taken before anything else, so a second construction throws before wiring
        // any events; the Closed handler releases it.
        if (!instanceGuard.TryAcquire()) throw new InvalidOperationException("Only one Viewer HUD window can exist.");
        InitializeComponent();
        InstanceCount++;
        DataContext = _viewModel = viewModel;
        _settingsStore = settingsStore;
        _placementService = placementService;
        _instanceGuard = instanceGuard;
        _themeService = themeService;
        _approvalWindow = approvalWindow;
        _logger = logger;
        // Theme changes and appearance changes both adopt the view model's settings and reapply
        // visuals without repositioning.
        _themeService.ThemeChanged += ApplyViewModelSettings;
        _viewModel.AppearanceChanged += ApplyViewModelSettings;
        // Both hide and close requests only hide; the window is actually closed through Shutdown.
        _viewModel.HideRequested += HideWithoutActivation;
        _viewModel.CloseRequested += HideWithoutActivation;
        _viewModel.InteractivePanelChanged += UpdateInteractivePanel;
        SourceInitialized += OnSourceInitialized;
        Deactivated += (_, _) => _viewModel.CloseInteractivePanels();
        // Unless Shutdown has set _allowClose, closing is cancelled and the window is hidden
        // instead, so the single instance survives user close attempts.
        Closing += (_, e) => { if (!_allowClose) { e.Cancel = true; HideWithoutActivation(); } };
        Closed += (_, _) => { _themeService.ThemeChanged -= ApplyViewModelSettings; InstanceCount--; _instanceGuard.Release(); };
        // Size and location changes restart the debounce; ScheduleSave ignores them before
        // initialization, so the sizing done during startup is not saved.
        SizeChanged += (_, _) => ScheduleSave();
        LocationChanged += (_, _) => ScheduleSave();
        // The tick stops its own timer, so one burst of moves yields exactly one save.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); _pendingWrite = CaptureAndSaveAsync(); };
    }

    public async Task InitializeAsync()
    {
        // Returns at once after a completed run; most public entry points call this first.
        if (_initialized) return;
        _settings = await _settingsStore.LoadAsync();
        await _viewModel.InitializeAsync();
        // Settings are applied before _initialized is set, so the resize and move they cause
        // schedule no save.
        ApplySettings(reposition: true);
        _initialized = true;
        // Creates the native handle without showing the window, which raises SourceInitialized to
        // hook WndProc and gives RegisterConfiguredHotkeys a handle to use.
        new WindowInteropHelper(this).EnsureHandle();
        RegisterConfiguredHotkeys();
        // Startup must leave the native HUD passive; the show hotkey makes it visible.
        HideWithoutActivation();
    }

    public async Task ApplyStoredSettingsAsync()
    {
        // Does nothing before initialization; the first InitializeAsync loads fresh settings
        // anyway.
        if (!_initialized) return;
        // The view model reloads first, then this window loads its own copy; reposition is false,
        // so the current position is kept.
        await _viewModel.ReloadSettingsAsync();
        _settings = await _settingsStore.LoadAsync();
        ApplySettings(reposition: false);
        // OBS Dock mode also hides an already visible floating HUD.
        if (!_settings.IsEnabled || !FloatingEnabled)
            HideWithoutActivation();
    }

    public async Task ShowForSessionAsync()
    {
        await InitializeAsync();
        // Reloads and repositions on every session start, then shows only when the HUD is enabled
        // and set to launch with the session.
        _settings = await _settingsStore.LoadAsync();
        ApplySettings(reposition: true);
        if (_settings.IsEnabled && _settings.LaunchOnSessionStart)
            ShowWithoutActivation();
    }

    public async Task OpenAsync()
    {
        // Marks the request before any await, so a failure during initialization still reports
        // that a show was requested.
        LastDiagnostics = LastDiagnostics with { ShowRequested = true, LastOpenResult = "Starting" };
        try
        {
            await InitializeAsync();
            LastDiagnostics = LastDiagnostics with { SettingsLoaded = true, WindowInitialized = true };
            // Explicit show, so OBS Dock mode does not suppress it.
            ShowWithoutActivation(explicitRequest: true);
            LastDiagnostics = CaptureDiagnostics(true, "Success");
            _logger?.LogInformation("Viewer HUD show requested: {Diagnostics}", LastDiagnostics.ToSafeText());
        }
        catch (Exception ex)
        {
            // Only the exception's type name is recorded and logged, never its message.
            LastDiagnostics = CaptureDiagnostics(false, "Failed", ex.GetType().Name);
            _logger?.LogError("Viewer HUD could not open ({FailureCategory})", ex.GetType().Name);
            throw;
        }
    }

    public string GetSafeDiagnostics() => LastDiagnostics.ToSafeText();

    public async Task ResetPresentationAsync()
    {
        // Loads, resets presentation fields and saves before touching the window, so the reset is
        // stored even when the HUD was never initialized.
        var settings = await _settingsStore.LoadAsync();
        ViewerHudRecovery.ResetPresentation(settings);
        await _settingsStore.SaveAsync(settings);
        _settings = settings;
        // An initialized window re-syncs the view model, moves to the reset placement and hides.
        if (_initialized) { await _viewModel.ReloadSettingsAsync(); ApplySettings(reposition: true); HideWithoutActivation(); }
        LastDiagnostics = CaptureDiagnostics(false, "Reset complete");
    }

    public void HideHud() => HideWithoutActivation();

    // Backward-compatible names retained for automation and deep links.
    public Task CustomizeAsync() => PreviewPresetAsync("Conversation", builder: true);

    public void ToggleLockFromLiveRoom() => ToggleLock();

    /// <summary>Applies only cached, already-prepared data and never waits for SQLite.</summary>
    public async Task<bool> HandleEventAsync(ChatProcessingResult result, int viewers, int messages, bool isReferencedViewer = false)
    {
        // Calls from other threads are marshalled to the dispatcher; InvokeAsync returns a task of
        // the inner task, hence the double await.
        if (!Dispatcher.CheckAccess())
            return await await Dispatcher.InvokeAsync(() => HandleEventAsync(result, viewers, messages, isReferencedViewer));
        await InitializeAsync();
        // Engagement is refreshed for every event, whether or not a card follows.
        _viewModel.RefreshEngagement(result);
        // Only non-referenced events that the live path marked as shown, carrying a viewer and
        // card diagnostics but no recall, use the queue; everything else is passed to the view
        // model below.
        if (!isReferencedViewer && result.Recall is null && result.ViewerCardShown && result.Viewer is not null && result.CardDiagnostics is { } diagnostics)
        {
            // The live path has already composed the card. Its queue accepts only
            // the display order per session; expired people are discarded, and
            // the coordinator withholds ordinary cards until any required
            // approval reminder has been displayed.
            if (!_settings.IsEnabled || _settings.ManualOnly || _settings.StartMinimized) return false;
            // A false result from the gate drops the card without queueing it.
            if (!_automaticPeople.TryActivate(diagnostics.SessionId, result.Viewer.Id)) return false;
            var request = new HudEventRequest(result, viewers, messages, diagnostics.SessionId);
            // Checks run in order: an unresolved reminder wins, then a newly created viewer, then
            // a follow, and any other event type falls to Donation; a follow by a new viewer
            // therefore gets NewVerifiedViewer.
            var priority = diagnostics.HasUnresolvedReminder ? ViewerCardPriority.ApprovalReminder
                : diagnostics.ViewerCreated ? ViewerCardPriority.NewVerifiedViewer
                : result.Event.Type == ChatEventType.Follow ? ViewerCardPriority.Follow : ViewerCardPriority.Donation;
            // On rejection the person is released from the gate, so a later card for them can be
            // activated again.
            if (!_automaticCards.Enqueue(request, priority, DateTimeOffset.UtcNow, diagnostics.CooldownRemaining))
            {
                _automaticPeople.Release(diagnostics.SessionId, result.Viewer.Id);
                return false;
            }
            // The loop's task is not awaited, so the caller gets true as soon as the card is
            // queued, not when it is displayed.
            if (!_automaticCardWorkerRunning) _ = RunAutomaticCardsAsync();
            return true;
        }
        // On the direct path the view model decides whether a card appears; the return value
        // repeats the show condition, so callers get false when a card was handled but the HUD
        // stayed hidden.
        var shown = await _viewModel.HandleEventAsync(result, viewers, messages, isReferencedViewer);
        if (shown && _settings.IsEnabled && !_settings.StartMinimized) ShowWithoutActivation(false);
        return shown && _settings.IsEnabled && !_settings.StartMinimized;
    }

    /// <summary>Displays one selected card for three seconds before advancing.</summary>
    private async Task RunAutomaticCardsAsync()
    {
        // Set before the first await, so a second HandleEventAsync call sees the loop as running
        // and does not start another.
        _automaticCardWorkerRunning = true;
        try
        {
            // Runs until the queue is empty or Shutdown cancels; a later event starts a fresh
            // loop.
            while (_automaticCards.Count > 0 && !_automaticCardCancellation.IsCancellationRequested)
            {
                var item = _automaticCards.Dequeue(DateTimeOffset.UtcNow);
                // A null dequeue while Count is above zero means nothing can be taken yet, so the
                // loop waits 100 ms and tries again.
                if (item is null) { await Task.Delay(100, _automaticCardCancellation.Token); continue; }
                var request = item.Value;
                // Cards the view model declines are skipped without the three-second hold.
                if (await _viewModel.HandleEventAsync(request.Result, request.Viewers, request.Messages, false))
                {
                    ShowWithoutActivation(false);
                    // The event is reported only when the result carries an activity id.
                    if (request.Result.ActivityId is { } activityId)
                        AutomaticCardDisplayed?.Invoke(activityId);
                    // Hold time per card; cancelling during the wait ends the loop through the
                    // catch below.
                    await Task.Delay(TimeSpan.FromSeconds(3), _automaticCardCancellation.Token);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { _automaticCardWorkerRunning = false; }
    }

    public int PendingAutomaticCardCount => _automaticCards.Count;

    /// <summary>
    /// Raised by the card loop with the result's activity id each time an automatic card is shown.
    /// </summary>
    public event Action<Guid>? AutomaticCardDisplayed;

    public void UpdateConnection(Core.ConnectionHealthState state) => _viewModel.SetStatus(state);

    public async Task PreviewAsync(ViewerHudMode mode)
    {
        await InitializeAsync();
        _viewModel.SetPreviewMode(mode);
        // Preview is deliberately synthetic; it does not read or mutate the user's notes.
        var viewer = new ViewerProfile
        {
            Id = Guid.NewGuid(),
            DisplayName = "Jordan Rivers",
            Nickname = "Jordy",
            Username = "jordancreates",
            TotalSessionsSeen = 8,
            LastSeenAt = DateTimeOffset.UtcNow
        };
        viewer.Reminders.Add(new ViewerReminder { Text = "Ask how the Friday interview went" });
        viewer.Tags.Add(new ViewerTag { Name = "Regular" });
        viewer.Tags.Add(new ViewerTag { Name = "Co-op crew" });
        viewer.Notes.Add(new ViewerNote { Text = "Prefers cozy games after work" });
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Pet, Summary = "Dog: Cooper", LifecycleState = MemoryLifecycleState.Verified, LastUpdatedAt = DateTimeOffset.UtcNow });
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Event, Summary = "Training for a first half marathon", LifecycleState = MemoryLifecycleState.Verified, LastUpdatedAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        // A new controller checks whether the preview viewer qualifies for a manual card under
        // current settings; only then is a made-up event and diagnostics record sent through the
        // view model with 24 viewers and 186 messages.
        if (new Beacon.Core.ViewerHudController(new Beacon.Core.ViewerCardRelevanceRanker()).ShowManual(viewer, _settings) is not null)
        {
            var previewEvent = new ChatEvent(viewer.StablePlatformViewerId, viewer.Username, viewer.DisplayName, ChatEventType.Follow, "Preview", DateTimeOffset.UtcNow, null, null, null, null, Platform.TikTok);
            var diagnostics = new ViewerCardDiagnostics(ChatEventType.Follow, viewer.StablePlatformViewerId, viewer.Username, false, viewer.Id, Guid.NewGuid(), true, true, true, null, TimeSpan.Zero, true, "Preview", "Not attempted", "Not attempted");
            await _viewModel.HandleEventAsync(new ChatProcessingResult(previewEvent, false, viewer, true, false, "Preview", "No card requested.", null, null, diagnostics, null, false), 24, 186);
        }
        // Shown explicitly whether or not a preview card was produced.
        ShowWithoutActivation(explicitRequest: true);
    }

    internal async Task PreviewEmptyAsync()
    {
        await InitializeAsync();
        // Fixed size for the empty-state preview.
        Width = 340; Height = 690;
        ShowWithoutActivation(explicitRequest: true);
    }

    public async Task PreviewPresetAsync(string preset, bool appearance = false, bool builder = false)
    {
        // Empty is matched ignoring case; other presets must match exactly, so an unknown name
        // falls back to 340 by 500 in Detailed mode.
        if (preset.Equals("Empty", StringComparison.OrdinalIgnoreCase))
        {
            await PreviewEmptyAsync();
            return;
        }
        await InitializeAsync();
        _viewModel.SelectPreviewPreset(preset);
        _viewModel.SetPreviewMode(preset == "One-Monitor Compact" ? ViewerHudMode.Compact : ViewerHudMode.Detailed);
        (Width, Height) = preset switch
        {
            "Minimal" => (300d, 330d),
            "Conversation" => (340d, 500d),
            "Detailed" => (390d, 650d),
            "One-Monitor Compact" => (280d, 285d),
            _ => (340d, 500d)
        };
        // PreviewAsync receives the mode just set, so the preset's mode and size carry into the
        // card preview.
        await PreviewAsync(_viewModel.Mode);
        if (appearance) _viewModel.ToggleAppearanceCommand.Execute(null);
        // The builder preview grows to 780 tall before the builder panel opens.
        if (builder) { Height = 780; _viewModel.ToggleBuilderCommand.Execute(null); }
    }

    // Screenshot captures use Windows-rendered PNG output for verification.
    public void CapturePng(string path)
    {
        // Forces a layout pass so ActualWidth and ActualHeight are current before rendering.
        UpdateLayout();
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Pixel size is the DIP size times the DPI scale, rounded up and at least 1; 340 DIPs at
        // scale 1.5 gives 510 pixels.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY)), dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(Root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // Creates the target folder first so File.Create can write into it.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    public void Shutdown()
    {
        // Stops the card loop before the real close is allowed.
        _automaticCardCancellation.Cancel();
        _allowClose = true;
        // A save still waiting on the debounce is started at once instead of being dropped;
        // callers can await PendingWrite afterwards.
        if (_saveTimer.IsEnabled) { _saveTimer.Stop(); _pendingWrite = CaptureAndSaveAsync(); }
        // Hotkeys are unregistered while the handle still exists, before Close destroys it.
        _saveTimer.Stop(); UnregisterAllHotkeys(); Close();
    }

    public Task? PendingWrite => _pendingWrite;

    /// <summary>
    /// Adopts the view model's settings object and reapplies visuals without moving the window.
    /// </summary>
    private void ApplyViewModelSettings() { _settings = _viewModel.Settings; ApplySettings(reposition: false); }

    private void ApplySettings(bool reposition = false)
    {
        HudChrome.CornerRadius = new CornerRadius(_settings.CornerRadius);
        // The light palette is used only when the HUD follows the app theme and the effective
        // theme is Light.
        var lightHud = _themeService.Settings.FollowThemeInViewerHud && _themeService.EffectiveTheme == AppThemePreference.Light;
        ApplyHudTheme(lightHud);
        // Alpha is BackgroundOpacity times 255, truncated to a byte; 0.88 gives 224.4, stored as
        // 224.
        HudBodyFill.Background = new System.Windows.Media.SolidColorBrush(lightHud
            ? System.Windows.Media.Color.FromArgb((byte)(_settings.BackgroundOpacity * 255), 252, 251, 247)
            : System.Windows.Media.Color.FromArgb((byte)(_settings.BackgroundOpacity * 255), 19, 22, 27));
        HudChrome.BorderThickness = _settings.ShowBorder ? new Thickness(1) : new Thickness(0);
        HudShadow.Opacity = _settings.ShowShadow ? 0.6 : 0;
        // The grip is hidden only while locked with the builder closed.
        ResizeGrip.Visibility = _settings.IsLocked && !_viewModel.IsBuilderOpen ? Visibility.Collapsed : Visibility.Visible;
        if (reposition)
        {
            Width = _settings.Width;
            Height = _settings.Height;
            // The horizontal DPI scale is used for both the monitor list and placement.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
            var workAreas = ViewerCardWindow.GetMonitorWorkAreas(dpi);
            // The placement service picks position and monitor from saved settings and current
            // work areas; the chosen monitor id goes into _settings but is not saved here.
            var placement = _placementService.Resolve(_settings, workAreas, dpi);
            Left = placement.Left;
            Top = placement.Top;
            _settings.MonitorId = placement.MonitorId;
        }
        // Styles and hotkeys are reapplied on each settings change; both return early until a
        // native handle exists.
        UpdateNativeStyles();
        RegisterConfiguredHotkeys();
    }

    private void ApplyHudTheme(bool light)
    {
        var dictionaries = Resources.MergedDictionaries;
        // Finds the current theme dictionary by its source path; if none is merged yet, the new
        // one is inserted first so later dictionaries can still override its keys.
        var theme = dictionaries.FirstOrDefault(x => x.Source?.OriginalString.Contains("Themes/Theme.", StringComparison.OrdinalIgnoreCase) == true);
        var next = new ResourceDictionary { Source = new Uri($"Themes/Theme.{(light ? "Light" : "Dark")}.xaml", UriKind.Relative) };
        if (theme is null) dictionaries.Insert(0, next); else dictionaries[dictionaries.IndexOf(theme)] = next;
    }

    /// <summary>
    /// OBS Dock mode is the only display mode that turns off the floating window.
    /// </summary>
    private bool FloatingEnabled => _settings.DisplayMode != HudDisplayMode.ObsDock;

    private void ShowWithoutActivation(bool explicitRequest = false)
    {
        // Automatic shows respect OBS Dock mode; explicit requests always show.
        if (!explicitRequest && !FloatingEnabled) return;
        // Pulls the window back onto a monitor in case displays changed while it was hidden.
        EnsureReachable();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (!IsVisible) Show();
        var handle = new WindowInteropHelper(this).Handle;
        // Native show with the no-activate command, so showing the HUD does not take focus from
        // the current application.
        ShowWindow(handle, SwShowNoactivate);
        SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, 0x0013);
        // Extended styles are reapplied after showing.
        UpdateNativeStyles();
    }

    private ViewerHudDiagnostics CaptureDiagnostics(bool showCalled, string result, string? failureCategory = null)
    {
        // Looks up the saved monitor among current work areas; recovered is true when that monitor
        // is gone but others exist.
        var workAreas = ViewerCardWindow.GetMonitorWorkAreas(VisualTreeHelper.GetDpi(this).DpiScaleX);
        var monitor = workAreas.FirstOrDefault(x => x.Id == _settings.MonitorId);
        var recovered = monitor is null && workAreas.Count > 0;
        // Request flags come from the previous diagnostics, so OpenAsync's step-by-step updates
        // are kept; WindowInitialized also becomes true once _initialized is set.
        return new ViewerHudDiagnostics(LastDiagnostics.ShowRequested, LastDiagnostics.SettingsLoaded, LastDiagnostics.WindowInitialized || _initialized,
            showCalled, IsVisible, Visibility.ToString(), WindowState.ToString(), _settings.ContentOpacity, _settings.BackgroundOpacity,
            Width, Height, monitor?.Id ?? _settings.MonitorId, Left, Top, workAreas.Count, recovered, result, failureCategory);
    }

    private void HideWithoutActivation() { if (IsVisible) Hide(); }

    private void EnsureReachable()
    {
        // Skipped before initialization, while the window has not been placed from settings.
        if (!_initialized) return;
        // When the recovery helper reports the window as unreachable, it is moved to the returned
        // position and the new monitor id is recorded; the move raises LocationChanged, which
        // schedules a save.
        var decision = HudPlacementRecovery.Resolve(new HudWindowRect(Left, Top, Width, Height), ViewerCardWindow.GetMonitorWorkAreas(VisualTreeHelper.GetDpi(this).DpiScaleX), 48);
        if (!decision.WasRecovered) return;
        Left = decision.Left;
        Top = decision.Top;
        _settings.MonitorId = decision.MonitorId;
    }

    private async Task CaptureAndSaveAsync()
    {
        // Nothing is saved before initialization or while minimized or maximized, so those bounds
        // are never stored.
        if (!_initialized || WindowState != WindowState.Normal) return;
        // Bounds are read before the first await, so the values from the moment of the tick are
        // saved even if the window moves during the load.
        var left = Left;
        var top = Top;
        var width = Width;
        var height = Height;
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var monitors = ViewerCardWindow.GetMonitorWorkAreas(dpiScale);
        // Picks the monitor holding the window centre, else the primary, else the first; a
        // 340-wide window at Left 1800 has centre X 1970, inside a monitor starting at 1920.
        var monitor = monitors.FirstOrDefault(x => left + width / 2 >= x.Left && left + width / 2 <= x.Left + x.Width && top + height / 2 >= x.Top && top + height / 2 <= x.Top + x.Height)
            ?? monitors.FirstOrDefault(x => x.IsPrimary) ?? monitors[0];
        var loaded = await _settingsStore.LoadAsync();
        // Grid snapping rounds to the nearest multiple of the grid size, with a floor of 4; grid
        // 10 turns Left 123 into 120, and grid 2 is treated as 4.
        var snapX = loaded.SnapToGrid ? Math.Round(left / Math.Max(4, loaded.GridSize)) * Math.Max(4, loaded.GridSize) : left;
        var snapY = loaded.SnapToGrid ? Math.Round(top / Math.Max(4, loaded.GridSize)) * Math.Max(4, loaded.GridSize) : top;
        // Edge snapping pulls any edge within 20 DIPs onto the work-area edge; right and bottom
        // are checked last, so a window near both sides ends on the right or bottom edge.
        if (loaded.SnapToEdges)
        {
            if (Math.Abs(snapX - monitor.Left) < 20) snapX = monitor.Left;
            if (Math.Abs(snapY - monitor.Top) < 20) snapY = monitor.Top;
            if (Math.Abs(snapX + width - (monitor.Left + monitor.Width)) < 20) snapX = monitor.Left + monitor.Width - width;
            if (Math.Abs(snapY + height - (monitor.Top + monitor.Height)) < 20) snapY = monitor.Top + monitor.Height - height;
        }
        // Moving to the snapped position raises LocationChanged when it differs, which restarts
        // the debounce for one more save at the same spot.
        Left = snapX;
        Top = snapY;
        // The placement is stored under a key for this monitor and DPI scale, with monitor size
        // converted to pixels; the result replaces _settings before it is saved.
        _settings = ViewerHudPlacementService.ApplyPlacement(loaded, ViewerHudPlacementService.Key(monitor, dpiScale), new HudWindowPlacement(snapX, snapY, width, height, (int)Math.Round(HudCoordinateSpace.ToPixels(monitor.Width, dpiScale)), (int)Math.Round(HudCoordinateSpace.ToPixels(monitor.Height, dpiScale)), dpiScale), monitor.Id);
        await _settingsStore.SaveAsync(_settings);
    }

    private void ScheduleSave()
    {
        if (!_initialized) return;
        // Stop then Start restarts the full 450 ms interval from now.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging is blocked while locked or click-through.
        if (_settings.IsLocked || _settings.IsClickThrough || e.ChangedButton != MouseButton.Left) return;
        // DragMove returns only when the mouse is released, so the save is scheduled for the final
        // position.
        DragMove();
        ScheduleSave();
    }

    private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_settings.IsLocked || _settings.IsClickThrough) return;
        // Gated only by lock and click-through; any size change caused by the native message
        // raises SizeChanged, which schedules a save.
        _ = SendMessage(new WindowInteropHelper(this).Handle, 0x0112, new IntPtr(0xF008), IntPtr.Zero);
    }

    private void Lock_Click(object sender, RoutedEventArgs e) => ToggleLock();

    private void ToggleLock()
    {
        _viewModel.ToggleLock();
        // Styles follow the new lock state at once, while saving continues in the background.
        UpdateNativeStyles();
        _pendingWrite = PersistLockAsync();
    }

    private async Task PersistLockAsync()
    {
        // Loads fresh settings and changes only the lock flag, so other stored values are kept;
        // the loaded copy then becomes _settings.
        var loaded = await _settingsStore.LoadAsync();
        loaded.IsLocked = _viewModel.IsLocked;
        _settings = loaded;
        await _settingsStore.SaveAsync(loaded);
    }

    private void Appearance_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleAppearanceCommand.Execute(null);

    private void Builder_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleBuilderCommand.Execute(null);

    private async void ApprovalQueue_Click(object sender, RoutedEventArgs e) => await _approvalWindow.OpenAsync();

    private void UpdateInteractivePanel()
    {
        UpdateNativeStyles();
        ResizeGrip.Visibility = _settings.IsLocked && !_viewModel.IsBuilderOpen ? Visibility.Collapsed : Visibility.Visible;
        // An open appearance or builder panel makes the window focusable and activates it so its
        // inputs get keyboard focus; UpdateNativeStyles has already cleared NoActivate for this
        // case.
        if (_viewModel.IsAppearanceOpen || _viewModel.IsBuilderOpen)
        {
            Focusable = true;
            Activate();
            Focus();
        }
        else
        {
            Focusable = false;
        }
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl plus wheel scales the content while unlocked; the raw Delta, usually 120 per notch,
        // is passed on and the event is consumed.
        if (!_settings.IsLocked && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            _viewModel.ScaleContent(e.Delta);
            e.Handled = true;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the interactive panels and is consumed.
        if (e.Key == Key.Escape)
        {
            _viewModel.CloseInteractivePanels();
            e.Handled = true;
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Hooks WndProc as soon as the native handle exists, then applies the styles and hotkeys
        // that needed it.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        UpdateNativeStyles();
        RegisterConfiguredHotkeys();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Display, DPI or setting changes can move monitors, so the window is pulled back into
        // reach; handled stays false so WPF still processes these messages.
        if (msg is WmSettingChange or WmDisplayChange or WmDpiChanged)
        {
            EnsureReachable();
            return IntPtr.Zero;
        }
        // Hotkeys request visibility themselves; normal clicks stay non-activating unless a panel is open.
        if (msg == WmMouseactivate && !_viewModel.IsAppearanceOpen && !_viewModel.IsBuilderOpen)
        {
            // MaNoactivate tells Windows not to activate the window when it is clicked.
            handled = true;
            return new IntPtr(MaNoactivate);
        }
        // Custom resize edges: a 7-DIP band inside each border reports an edge, with corners
        // checked first; local (3, 3) gives HtTopLeft, and (100, 3) on a 340-wide window gives
        // HtTop.
        if (msg == WmNchittest && !_settings.IsLocked && !_settings.IsClickThrough)
        {
            // lParam carries screen coordinates, converted here to window-local DIPs.
            var point = PointFromLParam(lParam);
            var local = PointFromScreen(point);
            var grip = 7.0;
            var left = local.X <= grip;
            var right = local.X >= ActualWidth - grip;
            var top = local.Y <= grip;
            var bottom = local.Y >= ActualHeight - grip;
            var hit = top && left ? HtTopLeft : top && right ? HtTopRight : bottom && left ? HtBottomLeft : bottom && right ? HtBottomRight : left ? HtLeft : right ? HtRight : top ? HtTop : bottom ? HtBottom : 0;
            if (hit != 0) { handled = true; return new IntPtr(hit); }
        }
        // Messages other than hotkeys return unhandled.
        if (msg != WmHotkey) return IntPtr.Zero;
        handled = true;
        // wParam is the id given to RegisterHotKey in RegisterConfiguredHotkeys.
        switch (wParam.ToInt32())
        {
            case ViewerHudHotkeyPolicy.Show:
                // The show hotkey toggles, and its show path is explicit so it works even in
                // OBS Dock mode.
                if (IsVisible) HideWithoutActivation();
                else ShowWithoutActivation(explicitRequest: true);
                break;
            case ViewerHudHotkeyPolicy.Lock: ToggleLock(); break;
            case ViewerHudHotkeyPolicy.Pin: _viewModel.TogglePinCommand.Execute(null); break;
            case ViewerHudHotkeyPolicy.Compact: _viewModel.ToggleExpandedCommand.Execute(null); break;
            case ViewerHudHotkeyPolicy.Previous: _viewModel.PreviousCommand.Execute(null); break;
            case ViewerHudHotkeyPolicy.Next: _viewModel.NextCommand.Execute(null); break;
            case ViewerHudHotkeyPolicy.Accept: _viewModel.AcceptSuggestionCommand.Execute(null); break;
            case ViewerHudHotkeyPolicy.Deny: _viewModel.DenySuggestionCommand.Execute(null); break;
            case ViewerHudHotkeyPolicy.Pause: _viewModel.TogglePauseCommand.Execute(null); break;
        }
        return IntPtr.Zero;
    }

    private void UpdateNativeStyles()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // ToolWindow is always added; NoActivate is cleared only while a panel is open, and
        // Transparent follows the click-through setting.
        var style = GetWindowLong(handle, GwlExstyle) | WsExToolwindow;
        style = _viewModel.IsAppearanceOpen || _viewModel.IsBuilderOpen ? style & ~WsExNoactivate : style | WsExNoactivate;
        style = _settings.IsClickThrough ? style | WsExTransparent : style & ~WsExTransparent;
        SetWindowLong(handle, GwlExstyle, style);
        // Capture exclusion is reapplied along with the styles each time.
        SetWindowDisplayAffinity(handle, _settings.CaptureExclusionEnabled ? WdaExcludeFromCapture : WdaNone);
    }

    private void RegisterConfiguredHotkeys()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // Every id is cleared before re-registering, so changed bindings leave no old registration
        // behind.
        UnregisterAllHotkeys();
        var skipped = new List<string>();
        var failed = new List<string>();
        foreach (var action in ViewerHudHotkeyPolicy.ActionsToRegister(_settings))
        {
            // Unbound actions are skipped silently; unparseable text is listed as skipped and a
            // failed RegisterHotKey, such as a combination another program holds, as failed.
            if (!_settings.Hotkeys.TryGetValue(action, out var value) || string.IsNullOrWhiteSpace(value)) continue;
            if (!HotkeyText.TryParse(value, out var modifiers, out var key))
            {
                skipped.Add($"{action} ({value})");
                continue;
            }
            if (!RegisterHotKey(handle, ViewerHudHotkeyPolicy.HotkeyId(action), modifiers, key)) failed.Add($"{action} ({value})");
        }
        // The view model receives the combined description of skipped and failed bindings after
        // every registration pass.
        _viewModel.ReportHotkeyError(HotkeyText.DescribeProblems(skipped, failed));
    }

    private void UnregisterAllHotkeys()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // Unregisters every id from 101 through LastHotkeyId, whether or not it was registered.
        for (var id = 101; id <= ViewerHudHotkeyPolicy.LastHotkeyId; id++) UnregisterHotKey(handle, id);
    }

    // Screen coordinates arrive as signed 16-bit values packed into lParam.
    private static Point PointFromLParam(IntPtr value) => new((short)(value.ToInt64() & 0xffff), (short)((value.ToInt64() >> 16) & 0xffff));

    // Native, narrowly scoped Windows APIs required for no-focus Viewer HUD behavior.
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, int modifiers, int virtualKey);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// A queued card request, holding the viewer and message counts from when it was queued plus
    /// its session id.
    /// </summary>
    private sealed record HudEventRequest(ChatProcessingResult Result, int Viewers, int Messages, Guid SessionId);
}
