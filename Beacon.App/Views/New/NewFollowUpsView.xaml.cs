/*
 * Code-behind for the follow-ups view that only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views.New;

public partial class NewFollowUpsView : UserControl
{
    public NewFollowUpsView()
    {
        InitializeComponent();
    }
}
