using System.Windows;
using Beacon.Core;

namespace Beacon.App;

public partial class App
{
    /// <summary>
    /// The licence gate, called at start-up before the main window opens. When the licence does not
    /// allow use, the Activation window opens first (refreshed, so an ended trial or subscription
    /// shows its notice). Start-up goes on only when the licence was activated there and now allows
    /// use; otherwise the app shuts down and false is returned.
    /// </summary>
    internal static bool PassLicenseGate(LicenseService license)
    {
        if (license.AllowsUseNow()) return true;
        var viewModel = new ActivationViewModel(license);
        viewModel.Refresh();
        var window = new ActivationWindow(viewModel);
        // It is the only window yet, so closing it must not end the app before the main window opens.
        var shutdownMode = Current.ShutdownMode;
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.ShowDialog();
        Current.ShutdownMode = shutdownMode;
        if (window.WasActivated && license.AllowsUseNow()) return true;
        Current.Shutdown();
        return false;
    }
}
