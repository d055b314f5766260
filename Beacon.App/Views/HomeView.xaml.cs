/*
 * Starts the desk illustration's looping ambient storyboard on load, unless Windows client-area
 * animations are off.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();

    private void DeskIllustration_Loaded(object sender, RoutedEventArgs e)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        if (sender is Canvas c && FindResource("DeskAmbientLoop") is System.Windows.Media.Animation.Storyboard story)
        {
            // Passing true makes the storyboard controllable, so it can be paused or stopped
            // later.
            story.Begin(c, true);
        }
    }
}
