/*
 * Keeps a single approval window alive for the app's lifetime and brings it forward on demand,
 * either from app code through OpenAsync or from a system-wide hotkey registered on the window
 * handle. Close requests are turned into hides, so the same instance and its hotkey registration
 * stay available until Shutdown runs. Keyboard shortcuts in the window map letters to the view
 * model's approve, edit, deny, snooze and next commands.
 */
using Beacon.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Beacon.App;

public readonly record struct ApprovalSurfaceAction(bool Show, bool Restore);

public static class ApprovalSurface
{
    /// <summary>
    /// Show only when the window is hidden and Restore only when it is minimized, so a visible
    /// minimized window gives (Show false, Restore true).
    /// </summary>
    public static ApprovalSurfaceAction Decide(bool isVisible, bool isMinimized) => new(!isVisible, isMinimized);
}

public partial class MemoryApprovalWindow : Window
{
    private const int WmHotkey = 0x0312;
    private readonly MemoryApprovalQueueViewModel _viewModel;
    private bool _allowClose;
    public MemoryApprovalWindow(MemoryApprovalQueueViewModel viewModel)
    {
        InitializeComponent();
        NativeWindowTheme.UseDarkTitleBar(this);
        DataContext = _viewModel = viewModel;
        _viewModel.CloseRequested += Hide;
        // Closing is cancelled and the window hidden unless Shutdown has set _allowClose first.
        Closing += (_, e) => { if (!_allowClose) { e.Cancel = true; Hide(); } };
        // Hotkey id 201 is matched in WndProc and released in Shutdown.
        SourceInitialized += (_, _) => { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc); _ = RegisterHotKey(new WindowInteropHelper(this).Handle, 201, 0x0002 | 0x0004, 0x41); };
    }
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hWnd, int id, int modifiers, int key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hWnd, int id);
    /// <summary>
    /// EnsureHandle creates the native window without showing it, which raises SourceInitialized
    /// and registers the hotkey before the window is ever opened.
    /// </summary>
    public void InitializeHotkey() => _ = new WindowInteropHelper(this).EnsureHandle();
    public async Task OpenAsync()
    {
        // The queue is loaded before showing, so the window appears with current items.
        await _viewModel.LoadAsync(); Owner = Application.Current.MainWindow;
        var action = ApprovalSurface.Decide(IsVisible, WindowState == WindowState.Minimized);
        if (action.Show) Show();
        if (action.Restore) WindowState = WindowState.Normal;
        // Toggling Topmost raises the window above others without leaving it always on top.
        Activate(); Topmost = true; Topmost = false; Focus();
    }
    public void Shutdown() { _allowClose = true; var h = new WindowInteropHelper(this).Handle; if (h != IntPtr.Zero) UnregisterHotKey(h, 201); Close(); }
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Hide(); e.Handled = true; return; }
        // Letter shortcuts are skipped while a text box has focus so typing is not taken as
        // commands; Escape above still hides.
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
        switch (e.Key)
        {
            case Key.A: _viewModel.ApproveCommand.Execute(null); break;
            case Key.E: _viewModel.EditApproveCommand.Execute(null); break;
            case Key.D: _viewModel.DenyCommand.Execute(null); break;
            case Key.S: _viewModel.SnoozeCommand.Execute(null); break;
            case Key.N: case Key.Right: _viewModel.NextCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }
    /// <summary>
    /// Only the hotkey with id 201 is marked handled; all other messages pass through.
    /// </summary>
    private nint WndProc(nint h, int msg, nint w, nint l, ref bool handled) { if (msg == WmHotkey && w.ToInt32() == 201) { handled = true; _ = OpenAsync(); } return IntPtr.Zero; }
}
