/*
 * Hosts the main view model and holds back closing until the shared shutdown coordinator finishes,
 * then ends the application.
 */
using System.Windows;
using System.ComponentModel;

namespace Beacon.App;

public partial class MainWindow : System.Windows.Window
{
    private readonly ShutdownCoordinator _shutdown;

    public MainWindow(MainWindowViewModel viewModel, ShutdownCoordinator shutdown)
    {
        InitializeComponent();
        NativeWindowTheme.UseDarkTitleBar(this);
        DataContext = viewModel; _shutdown = shutdown;
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_shutdown.HasCompleted) { base.OnClosing(e); return; }
        // The first close is cancelled so the async shutdown can run. Any later close sees
        // HasCompleted and proceeds normally.
        e.Cancel = true;
        base.OnClosing(e);
        await _shutdown.ShutdownAsync();
        System.Windows.Application.Current?.Shutdown();
    }
}
