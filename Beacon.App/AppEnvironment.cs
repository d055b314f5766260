using System.Windows;
using System.Windows.Threading;
using Beacon.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace Beacon.App;

/// <summary>The first window, the theme it follows, and the licence check that repeats while the app runs.</summary>
public static class AppEnvironment
{
    /// <summary>How often the periodic licence check asks; the licence service decides whether a revalidation is due.</summary>
    private static readonly TimeSpan RevalidationCheck = TimeSpan.FromHours(1);

    private static DispatcherTimer? _revalidation;

    /// <summary>
    /// Builds the main window (start-up has passed the licence gate and the first-run onboarding
    /// before this), shows the licence's trial notice in its header, loads its pages, and lets the
    /// approval queue show the viewer of its current card on the HUD. The caller shows the window.
    /// </summary>
    public static (MainWindow Window, AppThemeService Theme) DisplayMainWindow(
        IServiceProvider services,
        ref AppThemeService? themeService,
        Action activate,
        Action<AppThemePreference> applyTheme,
        Func<Guid, Task> showViewer)
    {
        var window = services.GetRequiredService<MainWindow>();
        Prepare(services, window, showViewer);
        var theme = services.GetRequiredService<AppThemeService>();
        themeService = theme;
        Follow(theme, applyTheme, activate, window.Dispatcher);
        return (window, theme);
    }

    /// <summary>
    /// Makes the window the app's main window with the licence's trial notice in its header, lets
    /// the approval queue show the viewer of its current card on the HUD, and loads its pages.
    /// DisplayMainWindow and the sign-in window start-up builds both go through it.
    /// </summary>
    public static void Prepare(IServiceProvider services, MainWindow window, Func<Guid, Task> showViewer)
    {
        var viewModel = services.GetRequiredService<MainWindowViewModel>();
        Application.Current.MainWindow = window;
        viewModel.ApplyLicenseStatus(services.GetRequiredService<LicenseService>().Status, DateTimeOffset.UtcNow);
        services.GetRequiredService<MemoryApprovalQueueViewModel>().ViewerRequested += viewerId => _ = showViewer(viewerId);
        // The pages load once the window is up, so the window shows before the stores finish.
        window.Loaded += async (_, _) => await viewModel.InitializeAsync();
    }

    /// <summary>Gives the app its loaded theme service and keeps Follow Windows in step for a window built without DisplayMainWindow.</summary>
    public static void StartThemeWorker(ref AppThemeService? themeService, AppThemeService theme, Action activate, Dispatcher dispatcher)
    {
        themeService = theme;
        Follow(theme, theme.SetTheme, activate, dispatcher);
    }

    /// <summary>
    /// While the theme follows Windows, a change of the Windows app theme is applied again so the
    /// HUD and the windows pick it up; once start-up has drawn the window it is brought forward
    /// (the licence and onboarding dialogs may have left it behind other programs).
    /// </summary>
    private static void Follow(AppThemeService theme, Action<AppThemePreference> apply, Action activate, Dispatcher dispatcher)
    {
        SystemEvents.UserPreferenceChanged += (_, args) =>
        {
            if (args.Category != UserPreferenceCategory.General) return;
            dispatcher.BeginInvoke(() =>
            {
                if (theme.Settings.Theme == AppThemePreference.FollowWindows) apply(AppThemePreference.FollowWindows);
            });
        };
        dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, activate);
    }

    /// <summary>Runs the licence revalidation every hour on the UI thread; the callback handles its own failures.</summary>
    public static void StartPeriodicLicenseRevalidation(Func<Task> revalidate)
    {
        _revalidation?.Stop();
        _revalidation = new DispatcherTimer { Interval = RevalidationCheck };
        _revalidation.Tick += async (_, _) => await revalidate();
        _revalidation.Start();
    }
}
