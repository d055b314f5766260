/*
 * Code-behind whose constructor only loads this view's XAML markup.
 */
namespace Beacon.App.Views.New;

public partial class NewCommunityGoalsView
{
    public NewCommunityGoalsView()
    {
        InitializeComponent();
    }
}
