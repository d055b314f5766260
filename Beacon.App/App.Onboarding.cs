using System.Windows;
using Beacon.Core;

namespace Beacon.App;

public partial class App
{
    /// <summary>
    /// The first-run onboarding, called at start-up after the licence gate. It opens only while the
    /// stored onboarding state is not completed. Finishing records it completed; closing it with the
    /// window's X records the step reached (DismissAsync does nothing once the flow has finished).
    /// </summary>
    internal static async Task ShowOnboardingIfNeededAsync(IOnboardingStateStore store, OnboardingViewModel viewModel)
    {
        if ((await store.LoadAsync()).IsCompleted) return;
        var window = new OnboardingWindow(viewModel);
        // It may be the only window yet, so closing it must not end the app before the main window opens.
        var shutdownMode = Current.ShutdownMode;
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.ShowDialog();
        Current.ShutdownMode = shutdownMode;
        await viewModel.DismissAsync();
    }
}
