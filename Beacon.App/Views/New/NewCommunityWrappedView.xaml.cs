/*
 * Code-behind for the community wrapped view, loading only its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views.New;

public partial class NewCommunityWrappedView : UserControl
{
    public NewCommunityWrappedView()
    {
        InitializeComponent();
    }
}
