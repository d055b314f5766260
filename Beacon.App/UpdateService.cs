using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// Owns the silent update cycle: one check when the app starts, a background
/// download with verification, and a verified handoff to the installer.
/// </summary>
public sealed class UpdateService
{
    private readonly VeldetiaUpdateFeed _feed;
    private readonly InstallerDownloader _downloader;
    private readonly ILogger<UpdateService> _logger;

    private int _autoCheckStarted;
    private int _busy;

    public UpdateService(VeldetiaUpdateFeed feed, InstallerDownloader downloader, ILogger<UpdateService> logger)
    {
        _feed = feed;
        _downloader = downloader;
        _logger = logger;
    }

    /// <summary>Raised on the thread the transition happened on; the updates view marshals onto the UI thread.</summary>
    public event Action? StateChanged;

    public UpdaterState State { get; private set; }

    public UpdateManifest? Available { get; private set; }

    public string? StagedInstallerPath { get; private set; }

    public double DownloadProgress { get; private set; }

    public string CurrentVersion => WelriTiaProduct.Version;

    /// <summary>
    /// The silent once-per-startup check. Safe to call repeatedly: only the first
    /// call in a session does anything.
    /// </summary>
    public Task AutoCheckOnceAsync()
    {
        // Exchange returns the previous value, so exactly one caller in the session sees 0 and
        // runs the check; every later call gets an already completed task.
        if (Interlocked.Exchange(ref _autoCheckStarted, 1) != 0)
        {
            return Task.CompletedTask;
        }

        return CheckAsync();
    }

    /// <summary>
    /// Check the feed for a newer version. Never throws: an unreachable or
    /// malformed feed is folded into <see cref="UpdaterState.CheckFailed"/> and the
    /// app behaves exactly as if no update existed.
    /// </summary>
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        // Check and download share this one busy flag, so a check started while a download runs
        // (or the reverse) returns at once instead of racing on State and Available.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }

        try
        {
            SetState(UpdaterState.Checking);

            var documentJson = await _feed.FetchManifestJsonAsync(cancellationToken);
            // A null document is treated like an unreachable feed: CheckFailed, with Available
            // left as it was.
            if (documentJson is null)
            {
                SetState(UpdaterState.CheckFailed);
                return;
            }

            var parsed = UpdateManifestParser.Parse(documentJson);
            switch (UpdatePolicy.Decide(parsed, CurrentVersion))
            {
                case UpdateDecision.UpToDate:
                    SetState(UpdaterState.UpToDate);
                    break;
                case UpdateDecision.UpdateAvailable:
                    // Available is assigned before the state change so listeners reacting to
                    // UpdateAvailable already see the manifest.
                    Available = parsed.Manifest;
                    SetState(UpdaterState.UpdateAvailable);
                    break;
                // Any decision other than UpToDate or UpdateAvailable means the manifest was
                // refused; it is logged and never exposed through Available.
                default:
                    _logger.LogWarning(
                        "Update manifest rejected: {Reason}",
                        parsed.Rejection);
                    SetState(UpdaterState.CheckFailed);
                    break;
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Update check failed unexpectedly.");
            SetState(UpdaterState.CheckFailed);
        }
        finally
        {
            // Cleared in finally so a cancelled or throwing fetch never leaves the service stuck
            // busy and refusing every later check or download.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    public async Task DownloadAsync(CancellationToken cancellationToken = default)
    {
        // Downloading is only allowed straight after a successful check; any other state,
        // including a finished download, is ignored.
        if (State != UpdaterState.UpdateAvailable || Available is null)
        {
            return;
        }

        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }

        try
        {
            // Progress is reset before Downloading is raised so the view never shows a value left
            // over from an earlier attempt.
            DownloadProgress = 0;
            SetState(UpdaterState.Downloading);

            // Progress<T> posts each report to the context captured here, so the StateChanged
            // raised inside it may run on a different thread than SetState.
            var progress = new Progress<double>(value =>
            {
                DownloadProgress = value;
                StateChanged?.Invoke();
            });

            var result = await _downloader.DownloadAsync(Available, progress, cancellationToken);
            if (result.Succeeded)
            {
                // The path is stored before ReadyToInstall is raised, because the launch step
                // requires both.
                StagedInstallerPath = result.InstallerPath;
                SetState(UpdaterState.ReadyToInstall);
            }
            else
            {
                _logger.LogWarning("Update download failed: {Outcome}", result.Outcome);
                SetState(UpdaterState.DownloadFailed);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Update download failed unexpectedly.");
            SetState(UpdaterState.DownloadFailed);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Re-verify the staged file at the moment of install — it sat on disk between
    /// the download and this call, and anything that ran in between gets no free
    /// pass. Returns false (and discards the file) when it no longer verifies.
    /// </summary>
    public bool LaunchVerifiedInstaller()
    {
        if (State != UpdaterState.ReadyToInstall || Available is null || StagedInstallerPath is null)
        {
            return false;
        }

        // The same open stream is verified and kept open until the launch decision, so the bytes
        // checked are the bytes of the file still on disk.
        using var stream = _downloader.OpenForVerifiedLaunch(StagedInstallerPath);
        if (stream is null || !_downloader.VerifyOpenArtifact(Available, stream))
        {
            _logger.LogWarning("Staged installer failed re-verification and was discarded.");
            // Disposed early so the file handle is released before the delete; the using disposes
            // it again, which Stream allows.
            stream?.Dispose();
            try
            {
                // Delete failures are ignored: the path is cleared and the state moves to
                // DownloadFailed either way, so the file is never offered for install again.
                File.Delete(StagedInstallerPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            StagedInstallerPath = null;
            SetState(UpdaterState.DownloadFailed);
            return false;
        }

        try
        {
            // ShellExecute lets the OS run the installer through its usual launch path, including
            // any elevation prompt it asks for.
            Process.Start(new ProcessStartInfo
            {
                FileName = StagedInstallerPath,
                Arguments = "/SILENT",
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not launch the update installer.");
            SetState(UpdaterState.DownloadFailed);
            return false;
        }
    }

    private void SetState(UpdaterState state)
    {
        State = state;
        StateChanged?.Invoke();
    }
}
