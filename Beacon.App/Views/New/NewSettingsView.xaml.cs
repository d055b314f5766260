/*
 * Code-behind for the settings view that only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views.New;

public partial class NewSettingsView : UserControl
{
    public NewSettingsView()
    {
        InitializeComponent();
    }
}
