/*
 * Loads the sync view model once, then refreshes it every two seconds while the view stays loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Beacon.App.Views;

public partial class SyncView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    public SyncView()
    {
        InitializeComponent();
        // Ticks are skipped while the view model reports busy.
        _timer.Tick += (_, _) => { if (DataContext is SyncViewModel vm && !vm.IsBusy) vm.Refresh(false); };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SyncViewModel vm)
        {
            await vm.LoadAsync();
        }
        // If the view unloaded during the await, starting here would leave the timer running with
        // no Unloaded left to stop it.
        if (IsLoaded) _timer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _timer.Stop();
}
