/*
 * Forwards presses and releases on the push-to-talk control to the view model's begin and end
 * calls.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Beacon.App.Views;

public partial class HandsFreeView : UserControl
{
    public HandsFreeView()
    {
        InitializeComponent();
    }

    private void PushToTalkDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is HandsFreeViewModel vm)
        {
            // The task is discarded, so the mouse handler returns without awaiting it.
            _ = vm.BeginPushToTalkAsync();
        }
    }

    private void PushToTalkUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is HandsFreeViewModel vm)
        {
            _ = vm.EndPushToTalkAsync();
        }
    }
}
