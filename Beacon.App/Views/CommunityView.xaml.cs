using System;
using System.Windows.Controls;

namespace Beacon.App.Views;

public partial class CommunityView : UserControl
{
    public CommunityView() => InitializeComponent();

    /// <summary>
    /// Scrolls the Overview page to the given vertical offset.
    /// </summary>
    public void ScrollOverviewTo(double offset) =>
        OverviewScroll.ScrollToVerticalOffset(Math.Max(0, offset));
}
