/*
 * Code-behind that only loads the view's XAML and adds no behaviour.
 */
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class CommunityTimelineView : UserControl
{
    public CommunityTimelineView() => InitializeComponent();
}
