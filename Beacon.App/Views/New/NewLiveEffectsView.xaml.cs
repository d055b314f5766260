using System.Windows;

namespace Beacon.App.Views.New;

public partial class NewLiveEffectsView
{
    public NewLiveEffectsView()
    {
        // Resources come from the XAML and the normal lookup.
        InitializeComponent();
    }

    /// <summary>
    /// Creates the view with a caller-supplied resource dictionary assigned
    /// before the XAML loads, so its resources resolve against it.
    /// </summary>
    public NewLiveEffectsView(ResourceDictionary resources)
    {
        // Must come before InitializeComponent so that resource lookups made while the XAML loads
        // find these entries.
        Resources = resources;
        InitializeComponent();
    }
}
