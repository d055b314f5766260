/*
 * Shows viewer cards one at a time in a single overlay window that is kept from taking focus.
 * QueueViewer filters requests by the overlay settings, reports each outcome through CardOutcome,
 * enqueues the request and starts RunQueueAsync if no worker is running. The worker waits for
 * ready items and the rate limiter, then fades each card in and out for its duration. After the
 * queue empties it shows any collected summary. Global hotkeys handled in WndProc cancel the
 * current card or raise the accept, deny, edit and pending events. Dragging snaps the window to a
 * screen edge and saves its position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using Beacon.Core;
namespace Beacon.Overlay;
public partial class ViewerCardWindow : Window
{
    /// <summary>
    /// Extended-style index and bits used by UpdateExtendedStyle; WsExTransparent follows
    /// click-through, while the other two bits are always added.
    /// </summary>
    private const int GwlExstyle = -20, WsExTransparent = 32, WsExNoactivate = 134217728, WsExToolwindow = 128;
    /// <summary>
    /// Flags for SetWindowPos so that refreshing the window's z-order never moves, resizes or
    /// activates it.
    /// </summary>
    private const uint SwpNoactivate = 16, SwpNomove = 2, SwpNosize = 1;
    /// <summary>
    /// WndProc handles only this message and returns every other message unhandled.
    /// </summary>
    private const int WmHotkey = 786;
    private readonly ViewerCardViewModel _viewModel;
    private readonly IOverlaySettingsStore _settingsStore;
    private readonly OverlayPlacementService _placement;
    private readonly ViewerCardQueue<OverlayRequest> _queue;
    private readonly CardRateLimiter _rateLimiter;
    private readonly QueueSummaryTracker _summary = new();
    /// <summary>
    /// _workerRunning keeps a second RunQueueAsync loop from starting. _allowClose is set only by
    /// Shutdown; until then the Closing handler cancels the close.
    /// </summary>
    private bool _locked, _clickThrough, _workerRunning, _allowClose;
    /// <summary>
    /// Cancelled by hotkey 1 or Shutdown to end the current card early; the worker replaces it for
    /// each card.
    /// </summary>
    private CancellationTokenSource? _displayCancellation;
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, int modifiers, int virtualKey);

    /// <summary>
    /// Settings are captured at enqueue time, so each card's duration, rate limits and staleness
    /// come from the settings it was queued with.
    /// </summary>
    private sealed record OverlayRequest(ViewerProfile Viewer, OverlaySettings Settings, string Reason, Guid? ActivityId);

    public ViewerCardWindow(ViewerCardViewModel viewModel, IOverlaySettingsStore settingsStore, OverlayPlacementService placement)
    {
        // The queue key joins the viewer Id, as 32 hex digits without hyphens, with the reason, so
        // the same viewer queued for a different reason gets a separate key.
        _queue = new ViewerCardQueue<OverlayRequest>(x => $"{x.Viewer.Id:N}:{x.Reason}", 6);
        _rateLimiter = new CardRateLimiter();
        InitializeComponent();
        _settingsStore = settingsStore;
        _placement = placement;
        DataContext = _viewModel = viewModel;
        // DragMove returns only once the button is released. The snap therefore uses the final
        // position, and the settings are reloaded so that only the position fields change before
        // saving.
        MouseLeftButtonDown += async (_, _) =>
        {
            if (_locked || _clickThrough) return;
            DragMove();
            SnapToNearestEdge();
            var settings = await _settingsStore.LoadAsync();
            CapturePosition(settings);
            await _settingsStore.SaveAsync(settings);
        };
        SourceInitialized += OnSourceInitialized;
        // The close is turned into a hide, so the window and its registered hotkeys stay alive for
        // later cards.
        Closing += (_, args) =>
        {
            if (!_allowClose) { args.Cancel = true; HideWithoutFocus(); }
        };
    }
    public event EventHandler? AcceptRequested; public event EventHandler? EditAcceptRequested; public event EventHandler? DenyRequested; public event EventHandler? PendingSuggestionsRequested;
    public event Action<OverlayCardOutcome>? CardOutcome;
    /// <summary>
    /// The card being shown has already been dequeued, so this counts only waiting cards.
    /// </summary>
    public int PendingCardCount => _queue.Count;
    public static IReadOnlyList<string> AvailableMonitorIds => Screen.AllScreens.Select(x => x.DeviceName).ToArray();
    /// <summary>
    /// Screen work areas come in device pixels and are converted to DIPs with the given scale
    /// before placement.
    /// </summary>
    public static IReadOnlyList<MonitorWorkArea> GetMonitorWorkAreas(double dipScale)
        => HudCoordinateSpace.ToDipSpace(Screen.AllScreens.Select(x => new MonitorWorkArea(x.DeviceName, x.WorkingArea.Left, x.WorkingArea.Top, x.WorkingArea.Width, x.WorkingArea.Height, x.Primary)).ToArray(), dipScale);
    public bool IsCardActive => IsVisible;
    public void InitializeForSession(OverlaySettings settings)
    {
        // Runs synchronously on the UI thread. EnsureHandle creates the native window without
        // showing it, so ApplySettings can set extended styles and read the DPI before the first
        // card.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => InitializeForSession(settings)); return; }
        new WindowInteropHelper(this).EnsureHandle();
        ApplySettings(settings);
    }
    public void ApplySettings(OverlaySettings settings)
    {
        Opacity = settings.OverallOpacity;
        Card.Opacity = settings.CardOpacity;
        Width = settings.Width * settings.Scale;
        var monitors = GetMonitorWorkAreas(VisualTreeHelper.GetDpi(this).DpiScaleX);
        // Before layout, ActualHeight is 0, so 300 DIPs is used until the window is taller than
        // 20. The resolved monitor is written back into the settings.
        var position = _placement.Resolve(settings, monitors, Width, ActualHeight > 20 ? ActualHeight : 300);
        Left = position.Left; Top = position.Top; settings.MonitorId = position.MonitorId;
        // The flags are set before UpdateExtendedStyle because it reads _clickThrough.
        _locked = settings.IsLocked; _clickThrough = settings.IsClickThrough; UpdateExtendedStyle();
    }
    public void CapturePosition(OverlaySettings settings)
    {
        var handle = new WindowInteropHelper(this).Handle;
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // With no native handle the monitor is recorded as "Primary".
        var monitorId = handle == IntPtr.Zero ? "Primary" : Screen.FromHandle(handle).DeviceName;
        settings.MonitorId = monitorId; settings.Left = Left; settings.Top = Top;
        var bounds = Screen.FromHandle(handle);
        var width = HudCoordinateSpace.ToDip(bounds.WorkingArea.Width, scale);
        var height = HudCoordinateSpace.ToDip(bounds.WorkingArea.Height, scale);
        // Positions are stored per monitor and work-area size. For example, monitor "Primary" with
        // a converted area of 1536.4 by 832 gives the key "Primary:1536x832".
        var positionKey = $"{monitorId}:{Math.Round(width)}x{Math.Round(height)}";
        settings.Positions[positionKey] = new OverlayPosition(Left, Top, (int)Math.Round(width), (int)Math.Round(height));
    }
    public bool QueueViewer(ViewerProfile viewer, OverlaySettings settings, ViewerCardPriority priority, string reason, Guid? activityId = null, TimeSpan? delay = null)
    {
        // Dispatcher.Invoke returns the nested call's result, so callers on other threads still
        // get the added flag.
        if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => QueueViewer(viewer, settings, priority, reason, activityId, delay));
        if (!settings.IsEnabled) { CardOutcome?.Invoke(new OverlayCardOutcome(viewer.Id, activityId, reason, OverlayCardStatus.Suppressed, "Not shown: overlay is disabled.")); return false; }
        // Cards at or below New priority that policy suppresses are collapsed into the summary
        // tracker, so they can still be counted in the summary shown after the queue drains.
        if (!IsEnabledByPolicy(priority, settings)) { if (priority <= ViewerCardPriority.New) _summary.Collapse(viewer.Id); CardOutcome?.Invoke(new OverlayCardOutcome(viewer.Id, activityId, reason, OverlayCardStatus.Suppressed, "Not shown: card category or priority is disabled in overlay settings.")); return false; }
        // Stale entries are removed and reported before the new request competes for queue
        // capacity.
        foreach (var item in _queue.DrainStale(DateTimeOffset.UtcNow)) CardOutcome?.Invoke(new OverlayCardOutcome(item.Value.Viewer.Id, item.Value.ActivityId, item.Value.Reason, OverlayCardStatus.Stale, "Discarded: queued card became stale."));
        var added = _queue.Enqueue(new OverlayRequest(viewer, settings, reason, activityId), priority, DateTimeOffset.UtcNow, delay, settings.MaximumQueueLength, TimeSpan.FromSeconds(settings.StaleCardSeconds));
        if (!added && priority <= ViewerCardPriority.New) _summary.Collapse(viewer.Id);
        // A positive delay means the card waits on a per-viewer cooldown; otherwise it is ready
        // now.
        CardOutcome?.Invoke(new OverlayCardOutcome(viewer.Id, activityId, reason, added ? OverlayCardStatus.Queued : OverlayCardStatus.Suppressed, added ? delay.GetValueOrDefault() > TimeSpan.Zero ? "Queued: waiting for per-viewer cooldown." : "Queued for overlay display." : "Not shown: duplicate card or queue capacity favored higher-priority context."));
        // Fire-and-forget start. This runs on the UI thread, so checking and setting
        // _workerRunning cannot interleave.
        if (added && !_workerRunning) _ = RunQueueAsync();
        return added;
    }
    public void PauseCards(TimeSpan duration) => _rateLimiter.Pause(DateTimeOffset.UtcNow, duration);
    public void ResumeCards() => _rateLimiter.Resume();
    public void Shutdown() { _displayCancellation?.Cancel(); _allowClose = true; Close(); }
    /// <summary>
    /// Previews go through the normal queue at Sidebar priority. The returned task completes at
    /// once, without waiting for the card to show.
    /// </summary>
    public Task ShowViewerAsync(ViewerProfile viewer, OverlaySettings settings, CancellationToken cancellationToken = default)
    { cancellationToken.ThrowIfCancellationRequested(); QueueViewer(viewer, settings, ViewerCardPriority.Sidebar, "Preview"); return Task.CompletedTask; }

    private async Task RunQueueAsync()
    {
        _workerRunning = true;
        try
        {
            while (_queue.Count > 0)
            {
                foreach (var staleItem in _queue.DrainStale(DateTimeOffset.UtcNow)) CardOutcome?.Invoke(new OverlayCardOutcome(staleItem.Value.Viewer.Id, staleItem.Value.ActivityId, staleItem.Value.Reason, OverlayCardStatus.Stale, "Discarded: queued card became stale."));
                var item = _queue.Dequeue(DateTimeOffset.UtcNow);
                // Items exist but none is ready yet, such as delayed cooldown entries, so the
                // worker polls every 250 ms.
                if (item is null) { await Task.Delay(250); continue; }
                var delay = _rateLimiter.GetDelay(DateTimeOffset.UtcNow, item.Value.Settings.MaximumCardsPerMinute, TimeSpan.FromSeconds(item.Value.Settings.MinimumGapSeconds));
                // The rate-limited item is re-enqueued with the limiter's delay, and the worker
                // sleeps at most 500 ms. For example, a 2 s delay gives a 500 ms sleep, then the
                // loop checks again.
                if (delay > TimeSpan.Zero) { _queue.Enqueue(item.Value, item.Priority, DateTimeOffset.UtcNow, delay, item.Value.Settings.MaximumQueueLength, TimeSpan.FromSeconds(item.Value.Settings.StaleCardSeconds)); await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(500, delay.TotalMilliseconds))); continue; }
                // The previous source is disposed before it is replaced, so each card has its own
                // token.
                _displayCancellation?.Dispose(); _displayCancellation = new CancellationTokenSource();
                await DisplayCoreAsync(item.Value, _displayCancellation.Token);
            }
            // The summary is shown only after the queue is empty, so it never cuts into queued
            // cards.
            if (_summary.TakeSummary() is { } summary) await DisplaySummaryAsync(summary);
        }
        finally { _workerRunning = false; }
        // Cards queued while the summary was showing did not start a worker because _workerRunning
        // was still true, so the worker restarts here.
        if (_queue.Count > 0) _ = RunQueueAsync();
    }
    private async Task DisplayCoreAsync(OverlayRequest request, CancellationToken cancellationToken)
    {
        _viewModel.Show(request.Viewer, request.Settings.CardMode);
        // Settings are applied again per card, because each request may carry different size,
        // opacity or placement.
        ApplySettings(request.Settings); ShowActivated = false;
        if (!IsVisible) Show(); UpdateExtendedStyle();
        CardOutcome?.Invoke(new OverlayCardOutcome(request.Viewer.Id, request.ActivityId, request.Reason, OverlayCardStatus.Displayed, "Displayed by the single overlay window."));
        _rateLimiter.RecordDisplay(DateTimeOffset.UtcNow);
        // Fades from 0 to OverallOpacity in 160 ms; the outcome and the rate-limiter display were
        // already recorded.
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, request.Settings.OverallOpacity, TimeSpan.FromMilliseconds(160)));
        try { await Task.Delay(TimeSpan.FromSeconds(request.Settings.DurationSeconds), cancellationToken); }
        catch (OperationCanceledException) { CardOutcome?.Invoke(new OverlayCardOutcome(request.Viewer.Id, request.ActivityId, request.Reason, OverlayCardStatus.Stale, "Display ended by the emergency hide shortcut.")); HideWithoutFocus(); return; }
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(request.Settings.OverallOpacity, 0, TimeSpan.FromMilliseconds(180)));
        // The 190 ms wait lets the 180 ms fade-out finish before hiding.
        await Task.Delay(190); HideWithoutFocus();
    }
    private async Task DisplaySummaryAsync(string summary)
    {
        _viewModel.ShowSummary(summary); ShowActivated = false; if (!IsVisible) Show(); UpdateExtendedStyle();
        await Task.Delay(TimeSpan.FromSeconds(3)); HideWithoutFocus();
    }
    private void HideWithoutFocus()
    { BeginAnimation(OpacityProperty, null); Hide(); }
    private void SnapToNearestEdge()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before the native window exists there is no screen to snap to.
        if (handle == IntPtr.Zero) return;
        var area = Screen.FromHandle(handle).WorkingArea;
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var areaLeft = HudCoordinateSpace.ToDip(area.Left, scale); var areaRight = HudCoordinateSpace.ToDip(area.Right, scale);
        var areaTop = HudCoordinateSpace.ToDip(area.Top, scale); var areaBottom = HudCoordinateSpace.ToDip(area.Bottom, scale);
        // The window snaps to the nearest work-area edge, with a 16-pixel inset, on one axis only.
        // A tie goes to the first edge in left, right, top, bottom order. Left and Top are in DIPs
        // while WorkingArea is in device pixels, so the edges are converted to DIPs first.
        var distances = new[] { Math.Abs(Left - areaLeft), Math.Abs(Left + ActualWidth - areaRight), Math.Abs(Top - areaTop), Math.Abs(Top + ActualHeight - areaBottom) };
        // For example, distances of 10, 500, 40 and 300 pick index 0, so the window moves to 16
        // DIPs inside the left edge.
        switch (Array.IndexOf(distances, distances.Min())) { case 0: Left = areaLeft + 16; break; case 1: Left = areaRight - ActualWidth - 16; break; case 2: Top = areaTop + 16; break; default: Top = areaBottom - ActualHeight - 16; break; }
    }
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Runs once the native window exists; the hook is needed for the hotkey messages
        // registered next.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        if (source is null) return;
        source.AddHook(WndProc);
        // Registers five global hotkeys with ids 1 to 5, all with the same modifier mask; the ids
        // match the cases in WndProc.
        RegisterHotKey(source.Handle, 1, 0x0006, 0x42); RegisterHotKey(source.Handle, 2, 0x0006, 0x41); RegisterHotKey(source.Handle, 3, 0x0006, 0x44); RegisterHotKey(source.Handle, 4, 0x0006, 0x45); RegisterHotKey(source.Handle, 5, 0x0006, 0x4D);
        UpdateExtendedStyle();
    }
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey) return IntPtr.Zero;
        handled = true;
        switch (wParam.ToInt32())
        {
            // Cancelling makes DisplayCoreAsync report Stale and return. The hide here also covers
            // a summary, which has no token.
            case 1: _displayCancellation?.Cancel(); HideWithoutFocus(); break;
            case 2: AcceptRequested?.Invoke(this, EventArgs.Empty); break;
            case 3: DenyRequested?.Invoke(this, EventArgs.Empty); break;
            case 4: EditAcceptRequested?.Invoke(this, EventArgs.Empty); break;
            case 5: PendingSuggestionsRequested?.Invoke(this, EventArgs.Empty); break;
        }
        return IntPtr.Zero;
    }
    private void UpdateExtendedStyle()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // Keeps the existing extended bits and always adds no-activate and tool-window.
        var style = GetWindowLong(handle, GwlExstyle) | WsExNoactivate | WsExToolwindow;
        style = _clickThrough ? style | WsExTransparent : style & ~WsExTransparent;
        // Re-applies the z-order position with the no-move, no-size and no-activate flags, so the
        // new style takes effect without moving the window or taking focus.
        SetWindowLong(handle, GwlExstyle, style); SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, SwpNoactivate | SwpNomove | SwpNosize);
    }

    /// <summary>
    /// Every priority must meet the threshold. New, Returning, Reminder and Join also need their
    /// own category switch, while other priorities such as Sidebar need only the threshold.
    /// </summary>
    private static bool IsEnabledByPolicy(ViewerCardPriority priority, OverlaySettings settings) =>
        priority >= settings.PriorityThreshold
        && (priority != ViewerCardPriority.New || settings.NewViewerCardsEnabled)
        && (priority != ViewerCardPriority.Returning || settings.ReturningViewerCardsEnabled)
        && (priority != ViewerCardPriority.Reminder || settings.ReminderCardsEnabled)
        && (priority != ViewerCardPriority.Join || settings.JoinCardsEnabled);
}
