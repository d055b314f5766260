/*
 * Code-behind for the community timeline view, loading only its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views.New;

public partial class NewCommunityTimelineView : UserControl
{
    public NewCommunityTimelineView()
    {
        InitializeComponent();
    }
}
