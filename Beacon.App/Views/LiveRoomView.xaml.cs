/*
 * Moves the session action buttons beneath the session strip when it is narrow, and beside it
 * otherwise.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class LiveRoomView : UserControl
{
    public LiveRoomView() => InitializeComponent();

    private void SessionStrip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (SessionActions is null)
        {
            return;
        }

        // At a width of 850, the actions go to row 1 across four columns with a 10 top margin,
        // while 900 keeps them in row 0, column 3.
        var stack = e.NewSize.Width < 900;
        Grid.SetRow(SessionActions, stack ? 1 : 0);
        Grid.SetColumn(SessionActions, stack ? 0 : 3);
        Grid.SetColumnSpan(SessionActions, stack ? 4 : 1);
        SessionActions.Margin = new Thickness(0, stack ? 10 : 0, 0, 0);
    }
}
