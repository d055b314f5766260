using System.Windows;

namespace Beacon.App;

public partial class ActivationWindow : Window
{
    public ActivationWindow(ActivationViewModel viewModel)
    {
        InitializeComponent();
        // The titlebar is drawn by Windows, so it stays the OS white unless we ask otherwise.
        NativeWindowTheme.UseDarkTitleBar(this);
        DataContext = viewModel;
        ViewModel = viewModel;
        // Activated fires only on success, so WasActivated stays false if the window is closed any
        // other way.
        viewModel.Activated += () =>
        {
            WasActivated = true;
            Close();
        };
    }

    public ActivationViewModel ViewModel { get; }

    /// <summary>
    /// True once activation succeeded in this window. Lets the owner distinguish "the customer
    /// activated" from "the customer closed the window".
    /// </summary>
    public bool WasActivated { get; private set; }
}
