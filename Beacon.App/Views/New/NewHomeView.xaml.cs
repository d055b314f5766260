/*
 * Code-behind whose constructor only loads this view's XAML markup.
 */
namespace Beacon.App.Views.New;

public partial class NewHomeView
{
    public NewHomeView()
    {
        InitializeComponent();
    }
}
