using System;
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class ConversationRescueView : UserControl
{
    public ConversationRescueView() => InitializeComponent();

    /// <summary>Returns the newly shown pane to its top so switching
    /// tabs never leaves you at a stale scroll position.</summary>
    void TabClick(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(RescueScroll.ScrollToTop));
}
