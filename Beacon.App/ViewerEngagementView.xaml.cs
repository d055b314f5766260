/*
 * Code-behind that only loads the engagement view's XAML markup.
 */
using System.Windows.Controls;

namespace Beacon.App;

public partial class ViewerEngagementView : UserControl
{
    public ViewerEngagementView()
    {
        InitializeComponent();
    }
}
