/*
 * Code-behind that only loads the viewer memory view's XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class ViewerMemoryView : UserControl
{
    public ViewerMemoryView() => InitializeComponent();
}
