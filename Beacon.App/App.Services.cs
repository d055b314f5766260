using System.Windows;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Integrations.TikTok;
using Beacon.Overlay;
using Beacon.Performance.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// The composition root: the state OnStartup keeps and every class the windows, pages,
/// coordinators and shutdown steps take. All are singletons, made on first use on the UI thread.
/// </summary>
public partial class App
{
    private IServiceProvider? _services;
    private PersistentLogService? _logger;
    private PreviewDatabasePlan? _databasePlan;
    private string _databasePath = string.Empty;
    private AutomaticBackupService? _databaseBackups;
    private AppThemeService? _themeService;

    /// <summary>
    /// Registers the app on the database the plan names, or on its recovery copy when the database
    /// itself needs attention (that file is left as it is). Nothing here opens the database or reads
    /// a setting: classes built from settings read them when first resolved, after start-up has
    /// migrated the database.
    /// </summary>
    private IServiceProvider BuildServices(ServiceCollection services, WelriTiaPaths paths, PreviewDatabasePlan plan)
    {
        _databasePath = plan.RecoveryPath ?? plan.DatabasePath;
        // ServiceShutdown, registered by OnStartup before this runs, must stay the last shutdown step.
        var lastSteps = services.Where(x => x.ServiceType == typeof(IShutdownParticipant)).ToList();
        foreach (var step in lastSteps) services.Remove(step);

        services.AddLogging(logging => logging.AddProvider(_logger!.Provider));
        services.AddSingleton(paths);
        services.AddSingleton(new HttpClient());
        services.AddSingleton<IDbContextFactory<BeaconDbContext>>(new PooledDbContextFactory<BeaconDbContext>(
            new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={_databasePath}").Options));

        // The database and the stores over it; secrets and the entitlement are DPAPI files in the data folder.
        services.AddSingleton(provider => new BeaconRepository(provider.GetRequiredService<IDbContextFactory<BeaconDbContext>>()));
        services.AddSingleton<IBeaconRepository>(provider => provider.GetRequiredService<BeaconRepository>());
        services.AddSingleton<ILiveSessionStore>(provider => provider.GetRequiredService<BeaconRepository>());
        services.AddSingleton<ISecretStore>(new DpapiSecretStore(Path.Combine(paths.Root, "secrets")));
        services.AddSingleton<IEntitlementStore>(new DpapiEntitlementStore(paths));
        services.AddSingleton<IInstallIdentity>(new InstallIdentityStore(paths));
        services.AddSingleton<ICreatorIdentityStore, CreatorIdentityStore>();
        services.AddSingleton<TikFinityProfileStore>();
        services.AddSingleton<ITikFinityProfileStore>(provider => provider.GetRequiredService<TikFinityProfileStore>());
        services.AddSingleton<ITikFinitySettingsStore, TikFinitySettingsStore>();
        services.AddSingleton<IOverlaySettingsStore, OverlaySettingsStore>();
        services.AddSingleton<IViewerHudSettingsStore, ViewerHudSettingsStore>();
        services.AddSingleton<IMemoryIntelligenceSettingsStore, MemoryIntelligenceSettingsStore>();
        services.AddSingleton<IMemorySubjectColorStore, MemorySubjectColorStore>();
        services.AddSingleton<IAppAppearanceSettingsStore, AppAppearanceSettingsStore>();
        services.AddSingleton<IOnboardingStateStore, OnboardingStateStore>();
        services.AddSingleton<IEulerSettingsStore, EulerSettingsStore>();
        services.AddSingleton<ICreatorFeatureStore, CreatorFeatureStore>();
        services.AddSingleton<ILiveEffectsConfigurationStore, LiveEffectsConfigurationStore>();
        services.AddSingleton<ILiveActionRuleStore, LiveActionRuleStore>();
        services.AddSingleton<ITwitchTokenStore, TwitchTokenStore>();
        services.AddSingleton<BetterTokTokenStore>();

        // Start-up, log, backups and sync.
        services.AddSingleton(new PrivacySafeCrashReportService(PersistentLogService.Folder(paths)));
        services.AddSingleton(new PortableBackupService(_databasePath, WelriTiaProduct.Version));
        services.AddSingleton<AutomaticBackupService>();
        services.AddSingleton(new DatabaseMaintenanceService(_databasePath));
        services.AddSingleton<ISyncTransport, HttpSyncTransport>();
        services.AddSingleton(provider => new CommunitySyncService(_databasePath, provider.GetRequiredService<ISecretStore>(), provider.GetRequiredService<ISyncTransport>()));
        services.AddSingleton<IAnalyticsService, LoggedAnalyticsService>();
        services.AddSingleton<IMemoryExtractionService, MemoryFacetExtractionService>();
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<AppThemeService>();
        services.AddSingleton<StreamSessionManager>();

        // Licence, updates and outside services (the licence server and update feed from their settings).
        services.AddSingleton<ILicenseApi>(provider => Wait(() => VeldetiaLicenseApi.FromSettingsAsync(provider.GetRequiredService<HttpClient>(), provider.GetRequiredService<IBeaconRepository>())));
        services.AddSingleton(provider => new LicenseService(provider.GetRequiredService<ILicenseApi>(), provider.GetRequiredService<IEntitlementStore>(), provider.GetRequiredService<IInstallIdentity>(), LicenseKeys.PublicKeyPem));
        services.AddSingleton<VeldetiaUpdateFeed>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<UpdateViewModel>();
        services.AddSingleton<UpdatePromptCoordinator>();
        services.AddSingleton<ITextIntelligenceProvider, UnconfiguredTextIntelligenceProvider>();
        services.AddSingleton<IMemoryInterpretationProvider, UnconfiguredInterpretationProvider>();
        services.AddSingleton<IPlatformAuthenticationService, UnavailablePlatformAuthenticationService>();
        services.AddSingleton<IFeedbackSender, FeedbackSender>();

        // Live sources: TikFinity, BetterTok and TikTok Direct behind the active connector; Twitch beside it.
        services.AddSingleton<ITikFinityWebSocketFactory, ClientWebSocketFactory>();
        services.AddSingleton<ITikFinityConnectionProbe, TikFinityConnectionProbe>();
        services.AddSingleton<ITikFinitySourceValidator, TikFinitySourceValidator>();
        services.AddSingleton<ITikFinityEndpointValidator, TikFinityEndpointValidator>();
        services.AddSingleton<ITikFinityProfileSwitcher, TikFinityProfileSwitcher>();
        services.AddSingleton<TikFinityConnector>();
        services.AddSingleton<BetterTokConnector>();
        services.AddSingleton(provider => Wait(() => EulerEndpoints.FromSettingsAsync(provider.GetRequiredService<IBeaconRepository>())));
        // The grant request carries the stored licence entitlement, which the server checks.
        services.AddSingleton(provider => new EulerGrantClient(provider.GetRequiredService<HttpClient>(), provider.GetRequiredService<EulerEndpoints>(),
            async cancellationToken => (await provider.GetRequiredService<IEntitlementStore>().LoadAsync(cancellationToken))?.Token));
        services.AddSingleton<IEulerSocketFactory, EulerClientWebSocketFactory>();
        services.AddSingleton<EulerConnector>();
        services.AddSingleton(provider => Wait(() => TwitchApplication.FromSettingsAsync(provider.GetRequiredService<IBeaconRepository>())));
        services.AddSingleton<TwitchAuthenticationService>();
        services.AddSingleton<ITwitchSocketFactory, TwitchClientWebSocketFactory>();
        services.AddSingleton<ITwitchSubscriptionClient, HelixTwitchSubscriptionClient>();
        services.AddSingleton<TwitchConnector>();
        services.AddSingleton<TwitchRuntimeConnection>();
        services.AddSingleton(provider => new ActiveLiveConnector(provider.GetRequiredService<ITikFinitySettingsStore>(),
        [
            (LiveProviderCatalog.Default.Id, provider.GetRequiredService<TikFinityConnector>()),
            (LiveProviderCatalog.BetterTok.Id, provider.GetRequiredService<BetterTokConnector>()),
            (LiveProviderCatalog.Euler.Id, provider.GetRequiredService<EulerConnector>())
        ]));
        // The connector the pages use: the chosen TikTok source in the aggregate's single-connector
        // slot (connect, status), with Twitch's events forwarded beside it to the Live Room.
        services.AddSingleton<ITikFinityConnector>(provider => new AggregateLiveConnector(
        [
            (Platform.WelriTiaLive, provider.GetRequiredService<ActiveLiveConnector>()),
            (Platform.Twitch, provider.GetRequiredService<TwitchConnector>())
        ]));
        // The Live Room's per-platform view: each platform's status under its own name.
        services.AddSingleton(provider => new AggregateLiveConnector(
        [
            (Platform.TikTok, provider.GetRequiredService<ActiveLiveConnector>()),
            (Platform.Twitch, provider.GetRequiredService<TwitchConnector>())
        ]));
        services.AddSingleton<SimulatedChatConnector>();
        services.AddSingleton<WelriTiaResourceSampler>();

        // The live pipeline, memories and the surfaces beside the main window.
        services.AddSingleton<CreatorContextService>();
        services.AddSingleton<ViewerContextNotifier>();
        services.AddSingleton<MemoryWorkflowService>();
        services.AddSingleton<IMemoryWorkflowService>(provider => provider.GetRequiredService<MemoryWorkflowService>());
        services.AddSingleton<IMemoryRecallService, MemoryRecallService>();
        services.AddSingleton<MemoryApprovalPolicy>();
        services.AddSingleton<LiveSessionCoordinator>();
        services.AddSingleton<ILiveSessionGate, LiveRoomSessionGate>();
        services.AddSingleton<IChatEventProcessor, ChatEventProcessor>();
        // Its own client with the 2-second timeout, not the shared one: a live action that Streamer.bot does not answer must not hold the next.
        services.AddSingleton<ILiveActionExecutor>(new StreamerBotActionExecutor());
        services.AddSingleton<ILiveActionDispatcher, LiveActionDispatcher>();
        services.AddSingleton<ManualMemoryService>();
        services.AddSingleton<IViewerCardRelevanceRanker, ViewerCardRelevanceRanker>();
        services.AddSingleton<ViewerCardViewModel>();
        services.AddSingleton<OverlayPlacementService>();
        services.AddSingleton<ViewerCardWindow>();
        services.AddSingleton<IViewerHudController, ViewerHudController>();
        services.AddSingleton<HudDockHub>();
        services.AddSingleton<HudDockServer>();
        services.AddSingleton<HudDockCoordinator>();
        services.AddSingleton<ViewerHudPlacementService>();
        services.AddSingleton<ViewerHudInstanceGuard>();
        services.AddSingleton<ViewerHudViewModel>();
        services.AddSingleton<ViewerHudWindow>();
        services.AddSingleton<MemoryApprovalQueueViewModel>();
        services.AddSingleton<MemoryApprovalWindow>();
        services.AddSingleton<CreatorCueQueue>();
        services.AddSingleton<CreatorCueService>();
        services.AddSingleton<ConversationRescueService>();
        services.AddSingleton<CreatorCueWindow>();
        services.AddSingleton<CommunityGoalService>();
        services.AddSingleton<LiveCoachCoordinator>();
        services.AddSingleton<HandsFreeResultHub>();
        services.AddSingleton<MicrophoneFeatureRuntime>();
        services.AddSingleton<IMicrophoneFeatureRuntime>(provider => provider.GetRequiredService<MicrophoneFeatureRuntime>());
        services.AddSingleton<ILocalSpeechService, WindowsLocalSpeechService>();
        services.AddSingleton<IPushToTalkHook, GlobalPushToTalkHook>();
        services.AddSingleton<AskWelriTiaQueryService>();
        services.AddSingleton<HandsFreeCommandRouter>();
        services.AddSingleton<HandsFreeViewModel>();
        services.AddSingleton<LiveEffectEngine>();
        services.AddSingleton<LiveEffectsServer>();
        services.AddSingleton<ILiveEffectSoundEngine, GeneratedToneSoundEngine>();
        services.AddSingleton<CompanionActions>();
        services.AddSingleton<ICompanionActions>(provider => provider.GetRequiredService<CompanionActions>());
        services.AddSingleton<CompanionServer>();
        services.AddSingleton<ISystemInspectionService, WindowsSystemInspectionService>();
        services.AddSingleton<IClipboardService, WpfClipboardService>();

        // The pages, the first-run onboarding and the main window.
        services.AddSingleton<LiveConnectionViewModel>();
        services.AddSingleton<BetterTokSetupViewModel>();
        services.AddSingleton<ReleaseNotesWindow>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<LiveRoomViewModel>();
        services.AddSingleton<LiveEffectsPrototypeViewModel>();
        services.AddSingleton<LiveRecapViewModel>();
        services.AddSingleton<CommunityGoalsViewModel>();
        services.AddSingleton<CommunityTimelineViewModel>();
        services.AddSingleton<CommunityViewModel>();
        services.AddSingleton<RelationshipCenterViewModel>();
        services.AddSingleton<PerformanceViewModel>();
        services.AddSingleton<ViewerMemoryViewModel>();
        services.AddSingleton<AskWelriTiaPageViewModel>();
        services.AddSingleton<CompanionViewModel>();
        services.AddSingleton<LiveCoachViewModel>();
        services.AddSingleton<ConversationRescueViewModel>();
        services.AddSingleton<CalendarViewModel>();
        services.AddSingleton<FollowUpsViewModel>();
        services.AddSingleton<TikFinitySetupViewModel>();
        services.AddSingleton<EulerSetupViewModel>();
        services.AddSingleton<TwitchConnectionViewModel>();
        services.AddSingleton<BackupViewModel>();
        services.AddSingleton<SyncViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<HelpViewModel>();
        services.AddSingleton<FeedbackViewModel>();
        services.AddSingleton<RoadmapViewModel>();
        services.AddSingleton<OnboardingViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();

        // Teardown in this order: the session flushes before its connector closes, the surfaces
        // close before the local servers stop, and the services and database go last.
        services.AddSingleton<ShutdownCoordinator>();
        services.AddSingleton<IShutdownParticipant, LiveSessionShutdown>();
        services.AddSingleton<IShutdownParticipant, ConnectorShutdown>();
        services.AddSingleton<IShutdownParticipant, AuxiliaryWindowShutdown>();
        services.AddSingleton<IShutdownParticipant, HudDockShutdown>();
        services.AddSingleton<IShutdownParticipant, LiveEffectsShutdown>();
        services.AddSingleton<IShutdownParticipant, CompanionShutdown>();
        services.AddSingleton<IShutdownParticipant, AutomaticBackupShutdown>();
        foreach (var step in lastSteps) services.Insert(services.Count, step);

        var provider = services.BuildServiceProvider();
        _databaseBackups = provider.GetRequiredService<AutomaticBackupService>();
        return provider;
    }

    /// <summary>Brings the main window forward, restoring it when minimized.</summary>
    private void ActivateMainWindow()
    {
        if (MainWindow is not { } window) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// No creator yet, or one not signed in through Twitch, needs no authorized scope; a Twitch
    /// creator has one while the stored Twitch token belongs to its channel.
    /// </summary>
    private static bool HasAuthorizedCreatorScope(CreatorAccount? activeCreator, ITwitchTokenStore tokens) =>
        activeCreator is not { Platform: Platform.Twitch } creator
        || Wait(() => tokens.LoadAsync()) is { } stored && stored.UserId == creator.StablePlatformAccountId;

    /// <summary>Waits for a settings read off the UI thread, so its continuations never wait for the blocked dispatcher.</summary>
    private static T Wait<T>(Func<Task<T>> read) => Task.Run(read).GetAwaiter().GetResult();
}
