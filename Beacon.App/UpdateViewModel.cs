/*
 * Turns the update service's state into bindable properties for the updates view. It subscribes to
 * StateChanged and, on each event, re-reads State, Available and DownloadProgress through one
 * Refresh method, moving onto the UI dispatcher when needed. The three commands forward to the
 * service, and the view learns the outcome through the same event rather than from the command's
 * return.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _service;

    public UpdateViewModel(UpdateService service)
    {
        _service = service;
        // StateChanged can fire on a worker thread, for example after an awaited feed call.
        // Refresh runs inline when there is no application dispatcher or the caller is already on
        // its thread; otherwise it is queued with BeginInvoke.
        _service.StateChanged += () =>
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Refresh();
                return;
            }

            dispatcher.BeginInvoke(new System.Action(Refresh));
        };

        // Fills every property once at construction, so the view is correct before the first event
        // arrives.
        Refresh();
    }

    public string CurrentVersion => _service.CurrentVersion;

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _updateLine = string.Empty;
    [ObservableProperty] private bool _hasUpdateLine;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _canCheck;
    [ObservableProperty] private bool _canDownload;
    [ObservableProperty] private bool _canInstall;

    [RelayCommand]
    private Task CheckForUpdates() => _service.CheckAsync();

    [RelayCommand]
    private Task Download() => _service.DownloadAsync();

    [RelayCommand]
    private void InstallAndRestart()
    {
        if (_service.LaunchVerifiedInstaller())
        {
            // The window closes only when the launch returned true. On false, the service has
            // already moved to DownloadFailed and raised the event, so Refresh shows that message
            // instead.
            System.Windows.Application.Current?.MainWindow?.Close();
        }
    }

    private void Refresh()
    {
        var state = _service.State;
        var available = _service.Available;

        // The version line stays hidden after DownloadFailed even though Available is still set,
        // because only these three states show it.
        HasUpdateLine = available is not null && state is
            UpdaterState.UpdateAvailable or UpdaterState.Downloading or UpdaterState.ReadyToInstall;
        UpdateLine = HasUpdateLine
            ? $"{CurrentVersion} → {available!.LatestVersion}"
            : string.Empty;

        // Scales the service's progress by 100, so 0.42 becomes 42.
        ProgressPercent = _service.DownloadProgress * 100;
        IsDownloading = state == UpdaterState.Downloading;
        // Checking is excluded, and so are the states where an update is pending, so a re-check
        // cannot start mid-download.
        CanCheck = state is UpdaterState.Idle or UpdaterState.UpToDate or UpdaterState.CheckFailed or UpdaterState.DownloadFailed;
        CanDownload = state == UpdaterState.UpdateAvailable;
        CanInstall = state == UpdaterState.ReadyToInstall;

        StatusText = state switch
        {
            UpdaterState.Idle => "Updates are checked once each time WelriTia starts.",
            UpdaterState.Checking => "Checking for updates…",
            UpdaterState.UpToDate => "WelriTia is up to date.",
            UpdaterState.UpdateAvailable => "A new version of WelriTia is available.",
            UpdaterState.Downloading => "Downloading the update…",
            UpdaterState.ReadyToInstall =>
                "The update is downloaded and verified. Installing will close WelriTia; your data and license stay on this PC.",
            UpdaterState.CheckFailed => "Couldn't check for updates just now. WelriTia keeps working normally.",
            UpdaterState.DownloadFailed =>
                "The update couldn't be downloaded and verified, so it was not installed. Your current version keeps working.",
            _ => string.Empty
        };
    }
}
