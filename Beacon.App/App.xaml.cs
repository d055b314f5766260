/*
 * Runs WPF start-up as a fixed sequence: seed preview protection data, migrate legacy files and
 * resolve the data paths, then plan the database and stop early on an unreadable protection key or
 * an unrecoverable state. It then installs global exception handlers, builds the service
 * container, and restores, initialises and backfills the database before loading the licence and
 * theme. Any failure in these stages shows a message box and exits with code 1. After the licence
 * gate and onboarding, it shows either an authentication window or the main window, then starts
 * Twitch, the session manager, licence revalidation and the update check. The fields
 * _databasePlan, _services, _logger and _themeService are shared by OnStartup, OnExit and the
 * backfill.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Integrations.TikTok;
using Beacon.Overlay;
using Beacon.App.Fixtures;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;

namespace Beacon.App;

public partial class App : Application
{
    /// <summary>
    /// Being async void, WPF regains control at the first await, so windows appear only after the
    /// database and licence steps below have completed.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var stopwatch = Stopwatch.StartNew();
        // Start from the default locations; the migration step below may swap in a different set,
        // and every later step uses whichever set it resolves.
        var paths = WelriTiaPaths.DefaultWindows();
        try
        {
            // Seeding runs before migration and planning, so a failure here exits before any local
            // data is touched.
            PreviewDataProtectionFixtureSeeder.Seed(paths);
        }
        catch (Exception exception)
        {
            MessageBox.Show($"The preview protection data could not be prepared. {exception.Message}", "WelriTia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        LegacyDataMigrationResult migration;
        try
        {
            migration = LegacyDataMigration.Run(WelriTiaPaths.LegacyWindowsRoot, paths);
            // Resolve picks the paths to use from the migration outcome, which may differ from the
            // defaults chosen above.
            paths = LegacyDataMigration.Resolve(migration, WelriTiaPaths.LegacyWindowsRoot, paths);
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Your existing local settings could not be migrated safely. {exception.Message}", "WelriTia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // --fixture runs on a throw-away database in the temp fixture folder; ServiceShutdown discards
        // it, and OnExit when start-up ends before the main window does.
        var preview = PreviewFixture.Plan(e.Args, null, paths.DatabasePath, PreviewFixture.CreateDisposableDatabasePath);
        // The with expression copies the plan and stamps IsDisposableFixture from the preview
        // plan, so OnExit and ServiceShutdown can tell a throw-away fixture database from the real
        // one.
        _databasePlan = DatabasePlanner.Plan(
            preview.DatabasePath,
            BeaconDbContext.LatestMigrationId,
            DatabaseWritability.Check(paths)) with { IsDisposableFixture = preview.IsDisposableFixture };
        // Exiting here happens before the container exists, so nothing has opened or replaced the
        // existing database.
        if (_databasePlan.State == DatabaseStartupState.UnreadableProtection)
        {
            MessageBox.Show("Beacon could not restore its local data-protection key for the existing database. Your saved connections and history were not replaced or displaced; try again after signing back into Windows or restoring your local application data from backup.", "WelriTia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // A plan that needs attention may continue only when it carries a recovery path; without
        // one the app exits.
        if (_databasePlan.NeedsAttention && _databasePlan.RecoveryPath is null)
        {
            MessageBox.Show("Beacon cannot safely update its local data. The app is shutting down; please contact support with a sanitized log if the problem continues.", "WelriTia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        _logger = PersistentLogService.Create(paths);
        // Each handler resolves its logger and crash-report service from _services when it fires,
        // not when it is registered.
        DispatcherUnhandledException += async (_, args) =>
        {
            // Marking the error handled keeps the dispatcher and the app running after a UI
            // exception.
            args.Handled = true;
            _services.GetRequiredService<ILogger<App>>().LogError(args.Exception, "Unhandled UI error");
            await _services.GetRequiredService<PrivacySafeCrashReportService>().WriteAsync(args.Exception);
            MessageBox.Show("WelriTia hit an unexpected problem. Details were written to the local log.", "WelriTia", MessageBoxButton.OK, MessageBoxImage.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, so other objects are wrapped using their
            // text, or "unknown" when null.
            var exception = args.ExceptionObject as Exception ?? new InvalidOperationException(args.ExceptionObject?.ToString() ?? "unknown");
            try
            {
                _services.GetRequiredService<ILogger<App>>().LogCritical(exception, "Unhandled background error; the process is terminating ({Terminating}).", args.IsTerminating);
                // The handler is synchronous, so the crash report is waited on here; any failure
                // is swallowed because the process may already be terminating.
                _services.GetRequiredService<PrivacySafeCrashReportService>().WriteAsync(exception).GetAwaiter().GetResult();
            }
            catch { }
        };
        // TaskScheduler.UnobservedTaskException for fire-and-forget work (the update check).
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try
            {
                _services.GetRequiredService<ILogger<App>>().LogError(args.Exception, "Unobserved background task error");
                // The task is marked observed only after logging succeeds, since both run inside
                // the same try.
                args.SetObserved();
            }
            catch { }
        };

        // Declared outside the try so the values assigned inside it, and those resolved just after
        // it, stay usable for the rest of start-up.
        LicenseService license;
        ViewerHudViewModel viewerHudViewModel;
        UpdateService updates;
        TwitchRuntimeConnection twitch;
        ICreatorIdentityStore creatorIdentity;
        TwitchAuthenticationService twitchAuthentication;
        ILogger<App> twitchLogger;
        try
        {
            await _logger.WriteAsync("info", "application startup");
            await _logger.WriteAsync("info", migration.Outcome == LegacyDataMigrationOutcome.Migrated
                ? $"migrated {migration.FilesCopied} local setup files forward"
                : "setup did not require migration");
            var services = new ServiceCollection();
            services.AddSingleton(_ =>
            {
                // The singleton downloader owns this one client: redirects are not followed, and
                // the 10-minute timeout allows for large installer downloads.
                var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                client.Timeout = TimeSpan.FromMinutes(10);
                return new InstallerDownloader(client, paths);
            });
            // The lambda reads _databasePlan when shutdown runs, not when the service is
            // registered.
            services.AddSingleton<IShutdownParticipant>(provider => new ServiceShutdown(provider, () => _databasePlan));
            _services = BuildServices(services, paths, _databasePlan);
            // Analytics is fire-and-forget; start-up does not wait on it or see its failures.
            _ = _services.GetRequiredService<IAnalyticsService>().TrackAsync(BeaconAnalyticsEvents.AppStarted);
            // A restore staged in Settings › Backup replaces the database before anything opens it.
            await _services.GetRequiredService<PortableBackupService>().ApplyPendingRestoreAsync();
            // Initialisation follows the pending restore and precedes the ownership backfill,
            // which reads through the repository.
            await _services.GetRequiredService<IBeaconRepository>().InitializeAsync();
            await ApplyOwnershipBackfillAsync();
            license = _services.GetRequiredService<LicenseService>();
            await license.TryLoadAsync();
            await _services.GetRequiredService<AppThemeService>().LoadAsync();
            await _databaseBackups.RunStartupMaintenanceAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // _services is still null when building the container failed; the log and crash report
            // are then skipped but the message is still shown.
            if (_services is not null)
            {
                _services.GetRequiredService<ILogger<App>>()
                    .LogCritical(exception, "WelriTia could not open its local database.");
                await _services.GetRequiredService<PrivacySafeCrashReportService>().WriteAsync(exception);
            }

            MessageBox.Show(
                "WelriTia could not open its local database. Your existing local file was not deleted or overwritten.",
                "WelriTia",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Resolved into locals so the background Twitch task below captures plain references.
        viewerHudViewModel = _services.GetRequiredService<ViewerHudViewModel>();
        updates = _services.GetRequiredService<UpdateService>();
        twitch = _services.GetRequiredService<TwitchRuntimeConnection>();
        creatorIdentity = _services.GetRequiredService<ICreatorIdentityStore>();
        twitchAuthentication = _services.GetRequiredService<TwitchAuthenticationService>();
        twitchLogger = _services.GetRequiredService<ILogger<App>>();

        // The licence gate, then the first-run onboarding, come before any other window.
        if (!PassLicenseGate(license)) return;
        // Onboarding is awaited, so the active creator is loaded only after it has finished.
        await ShowOnboardingIfNeededAsync(_services.GetRequiredService<IOnboardingStateStore>(), _services.GetRequiredService<OnboardingViewModel>());
        await _services.GetRequiredService<StreamSessionManager>().LoadActiveCreatorAsync();
        var activeCreator = _services.GetRequiredService<StreamSessionManager>().ActiveCreator;
        MainWindow? authenticationWindow = null;
        // Authentication is required when the active creator lacks an authorised scope in the
        // token store.
        var authenticationRequired = !HasAuthorizedCreatorScope(activeCreator, _services.GetRequiredService<ITwitchTokenStore>());
        if (authenticationRequired)
        {
            // The authentication window is built directly, so the environment and theme worker are
            // set up by hand here; DisplayMainWindow does both in the other branch.
            authenticationWindow = new MainWindow(
                _services.GetRequiredService<MainWindowViewModel>(),
                _services.GetRequiredService<ShutdownCoordinator>());
            AppEnvironment.Prepare(_services, authenticationWindow, viewerId => viewerHudViewModel.ShowViewerAsync(viewerId));

            AppEnvironment.StartThemeWorker(
                ref _themeService,
                _services.GetRequiredService<AppThemeService>(),
                ActivateMainWindow,
                authenticationWindow.Dispatcher);
            authenticationWindow.Show();
        }
        else
        {
            // The theme callback applies a theme only if _themeService is set when the callback
            // fires.
            var (window, themeService) = AppEnvironment.DisplayMainWindow(
                _services,
                ref _themeService,
                ActivateMainWindow,
                appliedTheme =>
                {
                    if (_themeService is { } activeTheme)
                    {
                        activeTheme.SetTheme(appliedTheme);
                    }
                },
                viewerId => viewerHudViewModel.ShowViewerAsync(viewerId));
            window.Show();
        }

        // Runs on the thread pool; the Twitch account is saved to the creator identity only when
        // connected and both the broadcaster id and the login are non-blank.
        var twitchAuthenticationCompletion = Task.Run(async () =>
        {
            try
            {
                await twitch.StartAsync();
                var identity = await creatorIdentity.LoadAsync();
                if (twitchAuthentication.IsConnected
                    && !string.IsNullOrWhiteSpace(twitchAuthentication.BroadcasterUserId)
                    && !string.IsNullOrWhiteSpace(twitchAuthentication.Status.Login))
                {
                    identity.SetAccount(
                        Platform.Twitch,
                        twitchAuthentication.BroadcasterUserId,
                        twitchAuthentication.Status.Login,
                        DateTimeOffset.UtcNow);
                    await creatorIdentity.SaveAsync(identity);
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so awaiting this task later never throws.
                twitchLogger.LogWarning(exception, "The Twitch event connection could not be started; the stored connection was left as it was.");
            }
        });

        // The session manager start is fire-and-forget.
        _ = _services.GetRequiredService<StreamSessionManager>().StartAsync();
        // Refreshing before ApplyLicenseStatus means the first status shown already reflects any
        // refresh that was due.
        await license.RefreshIfDueAsync();
        // The main window shows what a revalidation answered (a refusal, a renewal) as it shows the start-up status.
        var mainWindowViewModel = _services.GetRequiredService<MainWindowViewModel>();
        mainWindowViewModel.ApplyLicenseStatus(license.Status, DateTimeOffset.UtcNow);
        var revalidationLogger = _services.GetRequiredService<ILogger<App>>();
        // Each tick catches its own errors; after a failure the status shown stays as it was.
        AppEnvironment.StartPeriodicLicenseRevalidation(async () =>
        {
            try
            {
                await license.RevalidateIfDueAsync(null);
                mainWindowViewModel.ApplyLicenseStatus(license.Status, DateTimeOffset.UtcNow);
            }
            catch (Exception exception)
            {
                revalidationLogger.LogWarning(exception, "Licence revalidation failed; the stored entitlement was left as it was.");
            }
        });

        var offer = _services.GetRequiredService<UpdatePromptCoordinator>();
        // The continuation runs whether the check succeeded or faulted and posts OfferIfDue back
        // to the UI dispatcher.
        _ = Task.Run(() => updates.AutoCheckOnceAsync())
            .ContinueWith(_ => Dispatcher.BeginInvoke(new Action(offer.OfferIfDue)));
        // OnStartup finishes only once the Twitch start-up task has completed.
        await twitchAuthenticationCompletion;
    }

    /// <summary>
    /// A --fixture run's throw-away database goes on every exit, also when start-up ends before the
    /// main window (the licence gate refuses, a start-up error); once the main window has closed,
    /// ServiceShutdown has discarded it already.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // The plan is null when start-up ended during seeding or migration, before planning; then
        // there is nothing to discard.
        if (_databasePlan is not null) PreviewFixture.Discard(_databasePlan);
        base.OnExit(e);
    }

    /// <summary>
    /// Chooses the legacy session owner from the unredacted creator account or the active TikFinity
    /// profile, then applies the ownership and memory backfills and repairs fallback occurrences.
    /// If the optional creator identity schema exists, it may repair the creator account to the
    /// Local platform, and it logs a warning when any rows were ignored.
    /// </summary>
    private async Task ApplyOwnershipBackfillAsync()
    {
        // Guards calls made before the container is built.
        if (_services is null)
        {
            return;
        }

        var repository = _services.GetRequiredService<BeaconRepository>();
        var creatorStore = _services.GetRequiredService<ICreatorIdentityStore>();
        var profileStore = _services.GetRequiredService<ITikFinityProfileStore>();
        var connectionProfile = await profileStore.LoadAsync();
        // Null when no profile has the active id; the owner selection then gets no TikFinity
        // candidate.
        var activeConnectionProfile = connectionProfile.Profiles.FirstOrDefault(profile => profile.Id == connectionProfile.ActiveProfileId);
        var creatorPayload = await creatorStore.LoadPayloadAsync();
        var owner = await SessionOwnershipPolicy.SelectLegacySessionOwnerAsync(
            creatorPayload.State is { IsRedacted: false, Value: { } creator }
                ? SessionOwnershipPolicy.VerifiedCreatorFromAccount(creator.ActiveAccount)
                : null,
            ownerUserId => profileStore.GetSynchronizationTokenAsync(ownerUserId),
            activeConnectionProfile is null
                ? null
                : SessionOwnershipPolicy.VerifiedTikFinityFromProfile(
                    activeConnectionProfile,
                    activeProfileId: connectionProfile.ActiveProfileId,
                    validateSelection: true));
        var backfill = await repository.ApplyOwnershipBackfillAsync(owner);
        await repository.ApplyStructuredMemoryBackfillAsync(
            _services.GetRequiredService<IMemoryExtractionService>());
        var repairs = await repository.RepairFallbackOccurrencesAsync();
        var creatorIdentitySchemaAvailable = await BeaconDbContext.HasOptionalCreatorIdentitySchemaAsync(
            _databasePath);
        // Without the optional schema the method returns here, skipping both the account repair
        // and the ignored-row warning.
        if (!creatorIdentitySchemaAvailable)
        {
            return;
        }

        var creatorIdentity = _services.GetRequiredService<ICreatorIdentityStore>();
        var creatorPayloadAfterBackfill = await creatorIdentity.LoadPayloadAsync();
        // When the persisted, unredacted sync user matches the backfill's verified id, the
        // repaired account gets the username "streamer".
        if (creatorPayloadAfterBackfill.IsPersisted
            && creatorPayloadAfterBackfill.State is { IsRedacted: false, Value.SyncUserId: string syncUser }
            && backfill.VerifiedUserId == syncUser)
        {
            var updated = await creatorIdentity.RepairAccountAsync(
            CreatorRepairCondition.HasLegacyFallback,
            creator => creator.SetAccount(
                Platform.Local,
                backfill.VerifiedUserId!,
                "streamer",
                DateTimeOffset.UtcNow));
            if (!updated)
            {
                await recordIgnoredReason();
            }
        }
        else if (backfill.HasPreviouslyKnownVerifiedIdentity)
        {
            var updated = await creatorIdentity.RepairAccountAsync(
            CreatorRepairCondition.HasLegacyFallback,
            creator => creator.SetAccount(
                Platform.Local,
                backfill.VerifiedUserId!,
                creator.ActiveAccount.Username,
                DateTimeOffset.UtcNow));
            if (!updated)
            {
                await recordIgnoredReason();
            }
        }

        // Counts from both sources are summed; for example 2 ownership and 1 repair reasons give
        // 3, and the message lists the repair reasons first.
        var ignoredRows = repository.OwnershipIgnoredReasons.Count
            + repairs.IgnoredReasons.Count;
        if (ignoredRows > 0)
        {
            await _logger.WriteAsync(
                "warning",
                $"Ownership cleanup repaired {repairs.RepairedRows} legacy transcript text row(s) and ignored {ignoredRows} row(s): {string.Join(", ", repairs.IgnoredReasons)}, {string.Join(", ", repository.OwnershipIgnoredReasons)}");
        }

        // Writes a warning only when the backfill carries an ignored reason; a failed repair
        // without one logs nothing.
        async System.Threading.Tasks.Task recordIgnoredReason()
        {
            if (backfill.IgnoredReason is { } reason)
            {
                await _logger.WriteAsync("warning", $"Ownership backfill ignored identity {backfill.VerifiedUserId}: {reason}");
            }
        }
    }
}
