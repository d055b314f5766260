/*
 * Code-behind that only loads the settings view's XAML content.
 */
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
