/*
 * Scrolls the coach panel back to the top on each tab click.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class LiveCoachView : UserControl
{
    public LiveCoachView() => InitializeComponent();

    private void TabClick(object sender, RoutedEventArgs e)
    {
        // Deferred until the current click handling finishes.
        Dispatcher.BeginInvoke(new Action(CoachScroll.ScrollToTop));
    }
}
