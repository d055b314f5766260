/*
 * Code-behind for the ask view that passes mouse presses and releases on a push-to-talk element to
 * the hands-free view model.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Beacon.App.Views.New;

public partial class NewAskView : UserControl
{
    public NewAskView()
    {
        InitializeComponent();
    }

    private void HandsFreePushToTalkDown(object sender, MouseButtonEventArgs e)
    {
        // Acts only when the sender's DataContext is a HandsFreeViewModel; otherwise the press is
        // ignored.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is HandsFreeViewModel viewModel)
        {
            // The task is discarded, so the handler returns at once.
            _ = viewModel.BeginPushToTalkAsync();
        }
    }

    private void HandsFreePushToTalkUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is HandsFreeViewModel viewModel)
        {
            _ = viewModel.EndPushToTalkAsync();
        }
    }
}
