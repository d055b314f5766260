/*
 * Puts keyboard focus in the query box on load, but only when the page model is on the search tab.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class AskWelriTiaView : UserControl
{
    public AskWelriTiaView() => InitializeComponent();

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AskWelriTiaPageViewModel { IsSearchTab: true })
        {
            QueryBox.Focus();
            // Focus() sets logical focus and Keyboard.Focus sets keyboard focus, so the caret
            // lands in the box.
            System.Windows.Input.Keyboard.Focus(QueryBox);
        }
    }
}
