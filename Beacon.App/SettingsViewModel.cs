/*
 * Backs the settings screen: it loads stored overlay, connection, memory, HUD, appearance and
 * creator-identity settings into bindable properties, and writes them back through the matching
 * stores when a command runs. LoadAsync is the entry point that fills every property, and the
 * screen shows defaults until it has run. The overlay, event-filter and HUD saves start from the
 * stored record and overwrite only the edited fields, so values the screen does not show keep
 * their stored contents. Appearance values are different: their change handlers save at once,
 * except while the loadingAppearance flag is set during bulk assignment. Creator-identity commands
 * each load, change and save the identity, then refresh the status text and raise
 * CreatorIdentityChanged, so listeners see the saved state.
 */
using System.Collections.ObjectModel;
using System.IO;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Overlay;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Beacon.App;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Stores, windows and services come from the constructor and are readonly, so every command
    /// works against the same instances for the life of the view model.
    /// </summary>
    private readonly IOverlaySettingsStore store;
    /// <summary>
    /// This store holds one record with the live-provider id, the auto-connect flag and the event
    /// filters together. UseProvider, OpenTikTokSetupAsync and SaveEventFiltersAsync each load the
    /// whole record and change only their own fields, so saving one group leaves the others as
    /// stored.
    /// </summary>
    private readonly ITikFinitySettingsStore tikFinityStore;
    private readonly IMemoryIntelligenceSettingsStore memorySettingsStore;
    /// <summary>
    /// Read only in LoadAsync, where its IsConfigured flag decides whether AiConfigurationStatus
    /// shows the provider's own status text or the fallback text.
    /// </summary>
    private readonly ITextIntelligenceProvider textProvider;
    /// <summary>
    /// Its IsConfigured flag gates both SmartMemoryUnderstandingAvailable and the wording of
    /// SmartMemoryUnderstandingHint.
    /// </summary>
    private readonly IMemoryInterpretationProvider interpretation;
    private readonly IViewerHudSettingsStore hudSettingsStore;
    private readonly ViewerHudWindow viewerHud;
    private readonly ViewerCardWindow overlay;
    private readonly DatabaseMaintenanceService database;
    private readonly IBeaconRepository repository;
    private readonly CreatorContextService creatorContext;
    private readonly AppThemeService themeService;
    private readonly ICreatorIdentityStore creatorIdentity;
    /// <summary>
    /// Optional. When it is null, HUD saves and resets skip the dock sync, and LoadAsync builds the
    /// dock URL from the stored port instead of asking the coordinator.
    /// </summary>
    private readonly HudDockCoordinator? dockCoordinator;
    /// <summary>
    /// Starts with the same fallback port that LoadAsync uses when the stored port is not positive.
    /// LoadAsync and SaveViewerHudAsync replace the value.
    /// </summary>
    [ObservableProperty] private string hudDockUrl = HudDockHub.UrlFor(28765);

    /// <summary>
    /// Filled once in the constructor with three fixed choices in the order floating window, dock,
    /// both.
    /// </summary>
    public IReadOnlyList<HudDisplayModeOption> HudDisplayModeOptions { get; }

    [ObservableProperty] private HudDisplayMode hudDisplayMode;
    /// <summary>
    /// Optional clipboard service used by CopyHudDiagnostics. CopyHudDockUrl writes to the WPF
    /// clipboard directly instead.
    /// </summary>
    private readonly IClipboardService? _clipboard;

    [RelayCommand]
    private void CopyHudDockUrl()
    {
        // Clipboard.SetText can throw when another process holds the clipboard. The catch turns
        // any failure into a status message instead of letting the command fault.
        try { System.Windows.Clipboard.SetText(HudDockUrl); Status = "URL copied. Paste it into OBS Custom Browser Docks."; }
        catch { Status = "The URL could not be copied. Select it and copy it manually."; }
    }
    /// <summary>
    /// Defaults to "tikfinity" until LoadAsync reads the stored provider. Every assignment runs
    /// OnSelectedProviderIdChanged, which refreshes the three Is*Provider flags below.
    /// </summary>
    [ObservableProperty] private string selectedProviderId = "tikfinity";
    public BackupViewModel? Backup { get; }
    public LiveEffectsPrototypeViewModel? LiveEffects { get; }
    public SyncViewModel? Sync { get; }

    public UpdateViewModel Updates { get; }
    public TikFinitySetupViewModel Connection { get; }
    public BetterTokSetupViewModel BetterTok { get; }
    public EulerSetupViewModel Euler { get; }
    public TwitchConnectionViewModel Twitch { get; }
    public IReadOnlyList<LiveProvider> LiveProviders { get; }
    /// <summary>
    /// Case-insensitive, so an id stored as "BetterTok" or "bettertok" selects the same provider.
    /// </summary>
    public bool IsBetterTokProvider => string.Equals(SelectedProviderId, "bettertok", StringComparison.OrdinalIgnoreCase);
    public bool IsEulerProvider => string.Equals(SelectedProviderId, "euler", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The fallback case. Any id other than the two named ones, including an empty or unknown id,
    /// counts as this provider.
    /// </summary>
    public bool IsTikFinityProvider => !IsBetterTokProvider && !IsEulerProvider;
    /// <summary>
    /// Raised only by UseProvider, and only when the chosen id differs from the one already
    /// selected, so listeners do not reconnect when the current provider is picked again.
    /// </summary>
    public event Action<string>? ProviderSwitchRequested;

    [RelayCommand]
    private async Task UseProvider(string? providerId)
    {
        // An unknown id gives null. That case, and a provider whose CanConnect is false, is
        // ignored: no setting, selection or event changes.
        var provider = LiveProviderCatalog.Find(providerId);
        if (provider is null || !provider.CanConnect) return;
        // Must be computed before SelectedProviderId is assigned on the next line. After that the
        // comparison would always be equal. Example: selected "tikfinity" and chosen "euler" gives
        // changed true, while choosing "euler" again still saves and reloads but raises no switch
        // event.
        var changed = !string.Equals(SelectedProviderId, provider.Id, StringComparison.OrdinalIgnoreCase);
        SelectedProviderId = provider.Id;
        var settings = await tikFinityStore.LoadAsync();
        settings.ProviderId = provider.Id;
        await tikFinityStore.SaveAsync(settings);
        // Runs after SelectedProviderId is set, so the Is*Provider flags already reflect the new
        // choice and only the matching setup view model reloads.
        if (IsBetterTokProvider) await BetterTok.LoadAsync();
        if (IsEulerProvider) await Euler.LoadAsync();
        if (changed) ProviderSwitchRequested?.Invoke(provider.Id);
    }

    public event Action? CreatorIdentityChanged;
    /// <summary>
    /// False while every commenter is shown, because that option already covers first comments.
    /// OnHudEveryCommenterChanged raises it so the view refreshes.
    /// </summary>
    public bool IsFirstCommentChoiceAvailable => !HudEveryCommenter;

    [RelayCommand]
    private async Task OpenTikTokSetupAsync()
    {
        // Forces the provider to "euler" in the stored record and on screen, then opens its setup.
        // Unlike UseProvider it does not look the id up in the catalog and raises no
        // ProviderSwitchRequested.
        var settings = await tikFinityStore.LoadAsync();
        settings.ProviderId = "euler";
        await tikFinityStore.SaveAsync(settings);
        SelectedProviderId = "euler";
        await Euler.LoadAsync();
        Euler.IsSetupOpen = true;
    }

    /// <summary>
    /// Copies what the connected setups already know into the creator identity. It runs last in
    /// LoadAsync because it reads Euler.IsConfigured and Twitch.Channel, which must be loaded
    /// first. It saves and raises CreatorIdentityChanged even when neither condition below holds.
    /// </summary>
    private async Task SyncAuthenticatedCreatorIdentitiesAsync()
    {
        if (creatorIdentity is null) return;
        var identity = await creatorIdentity.LoadAsync();
        // Both accounts are stored with an empty stable id, so they are identified by username
        // only.
        if (Euler is not null && Euler.IsConfigured)
            identity.SetAccount(Platform.TikTok, string.Empty, Euler.Username, DateTimeOffset.UtcNow);
        if (Twitch is not null && !string.IsNullOrWhiteSpace(Twitch.Channel))
            identity.SetAccount(Platform.Twitch, string.Empty, Twitch.Channel, DateTimeOffset.UtcNow);
        await creatorIdentity.SaveAsync(identity);
        ApplyIdentityStatus(identity);
        CreatorIdentityChanged?.Invoke();
    }

    [RelayCommand]
    private async Task ConfirmCreatorSelfAsync()
    {
        // Both inputs are trimmed first, so surrounding spaces never reach the stored account.
        var username = CreatorSelfUsername.Trim();
        var id = CreatorSelfId.Trim();
        // Saving goes ahead when there is a non-blank username or an id that passes
        // CreatorOwnershipRules.IsRealStableId. With neither, only the hint text changes and
        // nothing is stored.
        if (string.IsNullOrWhiteSpace(username) && !CreatorOwnershipRules.IsRealStableId(id))
        {
            CreatorSelfStatus = "Enter your @username so WelriTia knows which account is yours.";
            return;
        }
        var identity = await creatorIdentity.LoadAsync();
        // An id that fails IsRealStableId is stored as empty, so a username-only confirmation
        // never carries a rejected id.
        identity.SetAccount(Platform.TikTok, CreatorOwnershipRules.IsRealStableId(id) ? id : string.Empty, username, DateTimeOffset.UtcNow);
        await creatorIdentity.SaveAsync(identity);
        ApplyIdentityStatus(identity);
        CreatorIdentityChanged?.Invoke();
        Status = "Your own account will no longer be listed as a viewer.";
    }

    [RelayCommand]
    private async Task ClearCreatorSelfAsync()
    {
        var identity = await creatorIdentity.LoadAsync();
        // Clears only the TikTok account. A confirmed Twitch account stays, and
        // ApplyIdentityStatus then reports it on its own.
        identity.ClearAccount(Platform.TikTok);
        await creatorIdentity.SaveAsync(identity);
        // The input fields are emptied so they match the cleared account. Otherwise the old values
        // would stay on screen and could be confirmed again.
        CreatorSelfId = string.Empty;
        CreatorSelfUsername = string.Empty;
        ApplyIdentityStatus(identity);
        CreatorIdentityChanged?.Invoke();
        Status = "Creator account cleared. Your own record will appear in community lists again.";
    }

    [RelayCommand]
    private async Task ConfirmTwitchCreatorSelfAsync()
    {
        // The Twitch path has no id input. A non-blank username is required, and it is stored with
        // an empty stable id.
        var username = TwitchCreatorSelfUsername.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            TwitchCreatorSelfStatus = "Enter your Twitch username first.";
            return;
        }
        var identity = await creatorIdentity.LoadAsync();
        identity.SetAccount(Platform.Twitch, string.Empty, username, DateTimeOffset.UtcNow);
        await creatorIdentity.SaveAsync(identity);
        ApplyIdentityStatus(identity);
        CreatorIdentityChanged?.Invoke();
        Status = "Your Twitch account will no longer be listed as a viewer.";
    }

    [RelayCommand]
    private async Task ClearTwitchCreatorSelfAsync()
    {
        var identity = await creatorIdentity.LoadAsync();
        identity.ClearAccount(Platform.Twitch);
        await creatorIdentity.SaveAsync(identity);
        TwitchCreatorSelfUsername = string.Empty;
        ApplyIdentityStatus(identity);
        CreatorIdentityChanged?.Invoke();
        Status = "Twitch creator account cleared.";
    }

    /// <summary>
    /// Turns a loaded identity into the confirmation flags and the three status strings. A null
    /// identity gives both flags false and "Not set" for both accounts. The `== true` checks are
    /// needed because the null-conditional reads give nullable bools.
    /// </summary>
    private void ApplyIdentityStatus(CreatorIdentity? identity)
    {
        var tikTok = identity?.AccountFor(Platform.TikTok);
        var twitch = identity?.AccountFor(Platform.Twitch);
        IsCreatorSelfConfirmed = tikTok?.IsConfirmed == true;
        IsTwitchCreatorSelfConfirmed = twitch?.IsConfirmed == true;
        // A leading @ is stripped and then added back, so "@example" and "example" both display as
        // "Confirmed as @example.". A confirmed account with a blank username falls back to the
        // account-ID wording.
        TikTokCreatorSelfStatus = IsCreatorSelfConfirmed
            ? (string.IsNullOrWhiteSpace(tikTok!.Username) ? "Confirmed by TikTok account ID." : "Confirmed as @" + tikTok.Username.TrimStart('@') + ".")
            : "Not set";
        TwitchCreatorSelfStatus = IsTwitchCreatorSelfConfirmed
            ? (string.IsNullOrWhiteSpace(twitch!.Username) ? "Confirmed by Twitch account ID." : "Confirmed as @" + twitch.Username.TrimStart('@') + ".")
            : "Not set";
        // The summary follows the identity's own IsConfirmed, not the two per-platform flags
        // computed above.
        CreatorSelfStatus = identity?.IsConfirmed == true
            ? "Your confirmed TikTok and Twitch accounts stay visible in chat, but are excluded from viewer memories, People, Community totals, and Before You Go Live."
            : "Neither account is set. Your own accounts may currently be counted as viewers.";
    }

    /// <summary>
    /// Overlay values edited on the form. The defaults hold until LoadAsync copies the stored
    /// OverlaySettings in, and Current() copies them back when saving.
    /// </summary>
    [ObservableProperty] private double overallOpacity = 0.96;
    [ObservableProperty] private double cardOpacity = 0.92;
    [ObservableProperty] private int durationSeconds = 8;
    [ObservableProperty] private int viewerCardCooldownSeconds = 30;
    /// <summary>
    /// Can hold any value while editing. Current() clamps it to 280–620 only when building the
    /// settings to save.
    /// </summary>
    [ObservableProperty] private double overlayWidth = 380;
    [ObservableProperty] private double overlayScale = 1;
    [ObservableProperty] private bool isClickThrough;
    [ObservableProperty] private bool isLocked;
    [ObservableProperty] private bool isOverlayEnabled = true;
    [ObservableProperty] private int maximumQueueLength = 6;
    [ObservableProperty] private int staleCardSeconds = 45;
    [ObservableProperty] private int maximumCardsPerMinute = 6;
    [ObservableProperty] private int minimumGapSeconds = 4;
    [ObservableProperty] private ViewerCardPriority priorityThreshold = ViewerCardPriority.Medium;
    [ObservableProperty] private bool newViewerCardsEnabled = true;
    [ObservableProperty] private bool returningViewerCardsEnabled = true;
    [ObservableProperty] private bool reminderCardsEnabled = true;
    [ObservableProperty] private bool joinCardsEnabled = true;
    [ObservableProperty] private bool memorySuggestionsInOverlayEnabled;
    [ObservableProperty] private MemoryApprovalMode approvalMode = MemoryApprovalMode.Standard;
    /// <summary>
    /// Copied to and from BetweenActionChatThresholdPerMinute on OverlaySettings.
    /// </summary>
    [ObservableProperty] private int betweenActionChatThreshold = 8;
    [ObservableProperty] private OverlayAnchor overlayAnchor = OverlayAnchor.TopLeft;
    [ObservableProperty] private double horizontalMargin = 24;
    [ObservableProperty] private double verticalMargin = 24;
    [ObservableProperty] private bool safePlacementMode = true;
    [ObservableProperty] private string overlayMonitorId = "Primary";
    [ObservableProperty] private OverlayCardMode cardMode = OverlayCardMode.Compact;
    /// <summary>
    /// These flags belong to the provider settings record, not to OverlaySettings. They are loaded
    /// from tikFinityStore and written back only by SaveEventFiltersAsync.
    /// </summary>
    [ObservableProperty] private bool trackJoins;
    [ObservableProperty] private bool showJoinCardsWithMemories = true;
    [ObservableProperty] private bool showAllReturningJoins;
    [ObservableProperty] private bool developerMode;
    [ObservableProperty] private bool autoConnect;
    [ObservableProperty] private bool processChat = true;
    [ObservableProperty] private bool processJoins = true;
    [ObservableProperty] private bool processFollows = true;
    [ObservableProperty] private bool processShares = true;
    [ObservableProperty] private bool processGifts = true;
    [ObservableProperty] private bool processSubscriptions = true;
    [ObservableProperty] private bool processTreasureChests = true;

    /// <summary>
    /// Memory settings mirrored from MemoryIntelligenceSettings in LoadAsync and
    /// SaveMemoryIntelligenceAsync.
    /// </summary>
    [ObservableProperty] private bool aiMemoryDetectionEnabled;
    /// <summary>
    /// The two dependent properties are computed getters, so without these attributes the view
    /// would not refresh them when this value changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SmartMemoryUnderstandingAvailable)), NotifyPropertyChangedFor(nameof(SmartMemoryUnderstandingHint))] private bool localOnlyMode = true;

    /// <summary>
    ///     Understanding is only offered while memory processing is not kept on this PC and the interpretation
    ///     provider is configured on this installation.
    /// </summary>
    public bool SmartMemoryUnderstandingAvailable => !LocalOnlyMode && interpretation.IsConfigured;

    /// <summary>
    ///     Explains the Understanding setting in copy plain language: what it changes, and the exact condition
    ///     for it actually taking effect. Reads <see cref="LocalOnlyMode" />/<see cref="SmartMemoryUnderstandingEnabled" />
    ///     (so it tracks unsaved edits) rather than the saved settings.
    /// </summary>
    public string SmartMemoryUnderstandingHint =>
        LocalOnlyMode
            ? "Off, because you've chosen to keep memory processing on this PC. Turn that off above to make this available."
            : !interpretation.IsConfigured
                ? "Unavailable on this installation. WelriTia reads memories with its own rules on this PC."
                : SmartMemoryUnderstandingEnabled
                    ? "On. Harder-to-read memories may be sent to WelriTia for a second reading while you review them."
                    : "Off. WelriTia reads memories with its own rules on this PC.";

    /// <summary>
    /// Refreshes the hint when toggled, because the hint's last two branches read this value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SmartMemoryUnderstandingHint))] private bool smartMemoryUnderstandingEnabled;
    [ObservableProperty] private bool flagSensitiveForReview;
    [ObservableProperty] private bool retainSourceMessages = true;
    [ObservableProperty] private bool autoCreateFollowUps = true;
    /// <summary>
    /// Replaced in LoadAsync by the text provider's status when it is configured.
    /// </summary>
    [ObservableProperty] private string aiConfigurationStatus = "AI not configured; local rules are active.";

    /// <summary>
    /// HUD settings. SaveViewerHudAsync writes all of them into the stored HUD record and checks
    /// the hotkeys before saving.
    /// </summary>
    [ObservableProperty] private bool hudEnabled = true;
    [ObservableProperty] private bool hudLaunchOnSessionStart = true;
    [ObservableProperty] private bool hudStartMinimized;
    [ObservableProperty] private ViewerHudMode defaultHudMode;
    [ObservableProperty] private bool hudFirstComment = true;
    [ObservableProperty] private bool hudReturningComment = true;
    [ObservableProperty] private bool hudNewViewerComment = true;
    [ObservableProperty] private bool hudEveryCommenter;
    [ObservableProperty] private bool hudViewerJoin;
    [ObservableProperty] private bool hudJoinWithContext = true;
    [ObservableProperty] private bool hudJoinWithReminder = true;
    [ObservableProperty] private bool hudManualOnly;
    [ObservableProperty] private bool hudCaptureExclusion;
    [ObservableProperty] private double hudBottomBarOpacity = 1;
    [ObservableProperty] private double hudTopBarOpacity = 1;
    /// <summary>
    /// These defaults match the GetValueOrDefault fallbacks in LoadAsync, so a record without a
    /// hotkey entry shows the same chord as a fresh view model.
    /// </summary>
    [ObservableProperty] private string hudShowHideHotkey = "Ctrl+Shift+H";
    [ObservableProperty] private string hudLockHotkey = "Ctrl+Shift+L";
    [ObservableProperty] private string hudPinHotkey = "Ctrl+Shift+P";

    /// <summary>
    /// One message line shared by all commands. Each command overwrites it, so only the latest
    /// result is visible.
    /// </summary>
    [ObservableProperty] private string status = "Settings are stored only on this PC.";
    /// <summary>
    /// Label changes while DeleteAllDataAsync is armed for its second click and returns to this
    /// text after the deletion.
    /// </summary>
    [ObservableProperty] private string deleteAllLabel = "Delete all viewer data";
    [ObservableProperty] private string restoreLabel = "Restore latest backup";
    /// <summary>
    /// Text inputs for the creator's own TikTok account, filled from the stored identity in
    /// LoadAsync.
    /// </summary>
    [ObservableProperty] private string creatorSelfId = string.Empty;
    [ObservableProperty] private string creatorSelfUsername = string.Empty;
    [ObservableProperty] private bool isCreatorSelfConfirmed;
    [ObservableProperty] private string twitchCreatorSelfUsername = string.Empty;
    [ObservableProperty] private bool isTwitchCreatorSelfConfirmed;
    [ObservableProperty] private string tikTokCreatorSelfStatus = "Not set";
    [ObservableProperty] private string twitchCreatorSelfStatus = "Not set";
    [ObservableProperty] private string creatorSelfStatus = "Not set. Your own account is currently counted as one of your viewers.";
    /// <summary>
    /// Appearance values. Each has a change handler that saves through AppThemeService at once,
    /// unless loadingAppearance is set.
    /// </summary>
    [ObservableProperty] private AppThemePreference selectedTheme;
    [ObservableProperty] private InterfaceStylePreference selectedInterfaceStyle;
    [ObservableProperty] private double interfaceScale = 1.0;
    [ObservableProperty] private bool followThemeInViewerHud = true;
    [ObservableProperty] private BackgroundMode backgroundMode;
    [ObservableProperty] private BackgroundFit backgroundFit;
    [ObservableProperty] private double backgroundOpacity = 1.0;
    [ObservableProperty] private double backgroundBlur;
    [ObservableProperty] private double backgroundTintStrength = 0.55;
    [ObservableProperty] private double panelTransparency;
    [ObservableProperty] private string backgroundStatus = "Using the default WelriTia background.";
    [ObservableProperty] private bool isAppearanceBackgroundExpanded = true;
    [ObservableProperty] private bool isAppearanceThemeExpanded = true;

    public const int ConnectionCategoryIndex = 2;
    public const int AboutCategoryIndex = 7;

    [ObservableProperty] private int selectedCategoryIndex;
    /// <summary>
    /// The creator whose viewer data is exported or deleted. It is assigned in LoadAsync from
    /// CreatorContextService.
    /// </summary>
    private Guid creatorId;
    /// <summary>
    /// Set by the first click on delete and cleared only after a completed deletion, so the next
    /// click after arming always deletes.
    /// </summary>
    private bool deleteArmed;
    /// <summary>
    /// Works like deleteArmed for restore. It is checked only after a backup file has been found.
    /// </summary>
    private bool restoreArmed;
    /// <summary>
    /// Set while several appearance properties are assigned in bulk, so their change handlers do
    /// not each start a save.
    /// </summary>
    private bool loadingAppearance;
    /// <summary>
    /// Counter for debouncing interface-scale saves. Each change increments it, and only the wait
    /// task holding the latest value saves.
    /// </summary>
    private int appearanceSaveVersion;
    /// <summary>
    /// The record read from the store. Current() writes the form values into this same instance, so
    /// fields the form does not cover keep their stored values.
    /// </summary>
    private OverlaySettings loadedSettings = new();
    /// <summary>
    /// Holds the last memory settings read from the store. It is refreshed by LoadAsync and
    /// SaveMemoryIntelligenceAsync.
    /// </summary>
    private MemoryIntelligenceSettings loadedMemory = new();

    /// <summary>
    /// Only stores dependencies and builds fixed option lists. Stored values are not read here, so
    /// LoadAsync must run before the properties show saved data. The trailing parameters are
    /// optional and may stay null.
    /// </summary>
    public SettingsViewModel(
        IOverlaySettingsStore store,
        ITikFinitySettingsStore tikFinityStore,
        IMemoryIntelligenceSettingsStore memorySettingsStore,
        ITextIntelligenceProvider textProvider,
        IMemoryInterpretationProvider interpretation,
        IViewerHudSettingsStore hudSettingsStore,
        ViewerHudWindow viewerHud,
        ViewerCardWindow overlay,
        DatabaseMaintenanceService database,
        IBeaconRepository repository,
        CreatorContextService creatorContext,
        AppThemeService themeService,
        TikFinitySetupViewModel connection,
        ICreatorIdentityStore creatorIdentity,
        UpdateViewModel updates,
        BetterTokSetupViewModel betterTok,
        EulerSetupViewModel euler,
        TwitchConnectionViewModel twitch,
        BackupViewModel? backup = null,
        SyncViewModel? sync = null,
        IClipboardService? clipboard = null,
        LiveEffectsPrototypeViewModel? liveEffects = null,
        HudDockCoordinator? dockCoordinator = null)
    {
        this.store = store;
        this.tikFinityStore = tikFinityStore;
        this.memorySettingsStore = memorySettingsStore;
        this.textProvider = textProvider;
        this.interpretation = interpretation;
        this.hudSettingsStore = hudSettingsStore;
        this.viewerHud = viewerHud;
        this.overlay = overlay;
        this.database = database;
        this.repository = repository;
        this.creatorContext = creatorContext;
        this.themeService = themeService;
        this.creatorIdentity = creatorIdentity;
        this.dockCoordinator = dockCoordinator;
        HudDisplayModeOptions =
        [
            new HudDisplayModeOption(HudDisplayMode.FloatingWindow, "Floating Window"),
            new HudDisplayModeOption(HudDisplayMode.ObsDock, "OBS Dock"),
            new HudDisplayModeOption(HudDisplayMode.Both, "Both")
        ];
        Backup = backup;
        LiveEffects = liveEffects;
        Sync = sync;
        _clipboard = clipboard;
        Updates = updates;
        Connection = connection;
        BetterTok = betterTok;
        Euler = euler;
        Twitch = twitch;
        // The only provider offered here is the catalog's Euler entry, even though other ids are
        // still recognised by the Is*Provider flags.
        LiveProviders = [LiveProviderCatalog.Euler];
        BackgroundModes =
        [
            new AppearanceChoice<BackgroundMode>(Beacon.App.BackgroundMode.Default, "Default"),
            new AppearanceChoice<BackgroundMode>(Beacon.App.BackgroundMode.CustomImage, "Custom image"),
            new AppearanceChoice<BackgroundMode>(Beacon.App.BackgroundMode.AnimatedGif, "Animated GIF")
        ];
        BackgroundFits =
        [
            new AppearanceChoice<BackgroundFit>(Beacon.App.BackgroundFit.Fill, "Fill"),
            new AppearanceChoice<BackgroundFit>(Beacon.App.BackgroundFit.Fit, "Fit"),
            new AppearanceChoice<BackgroundFit>(Beacon.App.BackgroundFit.Center, "Center")
        ];
        // The monitor id list is read once at construction. Monitors attached later do not appear
        // until a new view model is built.
        AvailableMonitors = ViewerCardWindow.AvailableMonitorIds;
        // Starts empty. LoadAsync fills it with one toggle per memory subject.
        MemoryCategories = [];
    }

    public IReadOnlyList<AppearanceChoice<BackgroundMode>> BackgroundModes { get; }
    public IReadOnlyList<AppearanceChoice<BackgroundFit>> BackgroundFits { get; }
    /// <summary>
    /// Any mode other than Default counts as custom, including a GIF.
    /// </summary>
    public bool HasCustomBackground => BackgroundMode != BackgroundMode.Default;

    /// <summary>
    /// P0 formats the opacity as a whole percentage in the current culture, so 0.85 becomes 85
    /// percent. OnBackgroundModeChanged, OnBackgroundFitChanged and OnBackgroundOpacityChanged
    /// raise this because it is computed.
    /// </summary>
    public string BackgroundSummary => BackgroundMode switch
    {
        BackgroundMode.CustomImage => $"Custom image · {BackgroundFitLabel} · {BackgroundOpacity:P0} visibility",
        BackgroundMode.AnimatedGif => $"Animated GIF · {BackgroundFitLabel} · {BackgroundOpacity:P0} visibility",
        _ => "Default"
    };

    /// <summary>
    /// Any value other than Fill or Fit falls to "Center".
    /// </summary>
    public string BackgroundFitLabel => BackgroundFit switch
    {
        BackgroundFit.Fill => "Fill",
        BackgroundFit.Fit => "Fit",
        _ => "Center"
    };

    public string ThemeSummary => $"{SelectedThemeLabel} · {InterfaceScale:P0}";
    /// <summary>
    /// Unlisted theme values fall to "Dark", so that is the label shown by default.
    /// </summary>
    public string SelectedThemeLabel => SelectedTheme switch
    {
        AppThemePreference.Light => "Light",
        AppThemePreference.FollowWindows => "Follow Windows",
        _ => "Dark"
    };

    public string BackgroundChooseLabel => BackgroundMode == BackgroundMode.AnimatedGif ? "Choose GIF" : "Choose image";
    public string BackgroundVisibilityLabel => $"{BackgroundOpacity:P0}";
    public string PanelTransparencyLabel => $"{PanelTransparency:P0}";
    public string BackgroundTintLabel => $"{BackgroundTintStrength:P0}";
    /// <summary>
    /// The "0" format rounds blur to a whole number for display.
    /// </summary>
    public string BackgroundBlurLabel => $"{BackgroundBlur:0}";

    /// <summary>
    /// Each getter calls Enum.GetValues again and returns a new array holding every value of the
    /// enum.
    /// </summary>
    public Array CardModes => Enum.GetValues(typeof(OverlayCardMode));
    public Array OverlayAnchors => Enum.GetValues(typeof(OverlayAnchor));
    public Array ApprovalModes => Enum.GetValues(typeof(MemoryApprovalMode));
    public Array HudModes => Enum.GetValues(typeof(ViewerHudMode));
    public Array PriorityThresholds => Enum.GetValues(typeof(ViewerCardPriority));
    public Array ThemeOptions => Enum.GetValues(typeof(AppThemePreference));
    public Array InterfaceStyleOptions => Enum.GetValues(typeof(InterfaceStylePreference));
    public IReadOnlyList<string> AvailableMonitors { get; }
    public ObservableCollection<MemoryCategoryToggle> MemoryCategories { get; }

    public async Task LoadAsync()
    {
        // The flag stays set for all appearance assignments and is cleared before the first await,
        // so the change handlers start no saves while AppThemeService's current settings are
        // copied in.
        loadingAppearance = true;
        SelectedInterfaceStyle = themeService.Settings.InterfaceStyle;
        SelectedTheme = themeService.Settings.Theme;
        InterfaceScale = themeService.Settings.InterfaceScale;
        this.FollowThemeInViewerHud = themeService.Settings.FollowThemeInViewerHud;
        this.BackgroundMode = themeService.Settings.BackgroundMode;
        this.BackgroundFit = themeService.Settings.BackgroundFit;
        this.BackgroundOpacity = themeService.Settings.BackgroundOpacity;
        this.BackgroundBlur = themeService.Settings.BackgroundBlur;
        this.BackgroundTintStrength = themeService.Settings.BackgroundTintStrength;
        this.PanelTransparency = themeService.Settings.PanelTransparency;
        // Same mapping from mode to status text as in SaveAppearanceAsync.
        BackgroundStatus = this.BackgroundMode switch
        {
            BackgroundMode.CustomImage => "Custom image imported locally.",
            BackgroundMode.AnimatedGif => "Animated GIF imported locally.",
            _ => "Using the default WelriTia background."
        };
        loadingAppearance = false;

        // The creator id must be known before ExportAllDataAsync or DeleteAllDataAsync use it.
        var creator = await creatorContext.GetViewerDataCreatorAsync();
        creatorId = creator.Id;
        var settings = await store.LoadAsync();
        // Kept so that Current() can build on the stored record later.
        loadedSettings = settings;
        OverallOpacity = settings.OverallOpacity;
        CardOpacity = settings.CardOpacity;
        DurationSeconds = settings.DurationSeconds;
        ViewerCardCooldownSeconds = settings.ViewerCardCooldownSeconds;
        OverlayWidth = settings.Width;
        OverlayScale = settings.Scale;
        IsClickThrough = settings.IsClickThrough;
        IsLocked = settings.IsLocked;
        CardMode = settings.CardMode;
        IsOverlayEnabled = settings.IsEnabled;
        MaximumQueueLength = settings.MaximumQueueLength;
        StaleCardSeconds = settings.StaleCardSeconds;
        MaximumCardsPerMinute = settings.MaximumCardsPerMinute;
        MinimumGapSeconds = settings.MinimumGapSeconds;
        PriorityThreshold = settings.PriorityThreshold;
        NewViewerCardsEnabled = settings.NewViewerCardsEnabled;
        ReturningViewerCardsEnabled = settings.ReturningViewerCardsEnabled;
        ReminderCardsEnabled = settings.ReminderCardsEnabled;
        JoinCardsEnabled = settings.JoinCardsEnabled;
        MemorySuggestionsInOverlayEnabled = settings.MemorySuggestionsInOverlayEnabled;
        ApprovalMode = settings.ApprovalMode;
        BetweenActionChatThreshold = settings.BetweenActionChatThresholdPerMinute;
        OverlayAnchor = settings.Anchor;
        HorizontalMargin = settings.HorizontalMargin;
        VerticalMargin = settings.VerticalMargin;
        SafePlacementMode = settings.SafePlacementMode;
        OverlayMonitorId = settings.MonitorId;
        // Loaded before the identity sync at the end of this method, which reads Twitch.Channel.
        await Twitch.LoadAsync();
        // The same record supplies the provider id chosen later in this method.
        var tikFinity = await tikFinityStore.LoadAsync();
        AutoConnect = tikFinity.AutoConnect;
        TrackJoins = tikFinity.TrackJoins;
        ShowJoinCardsWithMemories = tikFinity.ShowJoinCardsWithMemories;
        ShowAllReturningJoins = tikFinity.ShowAllReturningJoins;
        DeveloperMode = tikFinity.DeveloperMode;
        ProcessChat = tikFinity.ProcessChat;
        ProcessJoins = tikFinity.ProcessJoins;
        ProcessFollows = tikFinity.ProcessFollows;
        ProcessShares = tikFinity.ProcessShares;
        ProcessGifts = tikFinity.ProcessGifts;
        ProcessSubscriptions = tikFinity.ProcessSubscriptions;
        ProcessTreasureChests = tikFinity.ProcessTreasureChests;

        var memory = await memorySettingsStore.LoadAsync();
        loadedMemory = memory;
        AiMemoryDetectionEnabled = memory.AiMemoryDetectionEnabled;
        // LocalOnlyMode is assigned before SmartMemoryUnderstandingEnabled, so the stored
        // interpretation flag is the value left in place, whatever OnLocalOnlyModeChanged set on
        // the way.
        LocalOnlyMode = memory.LocalOnlyMode;
        SmartMemoryUnderstandingEnabled = memory.AiInterpretationEnabled;
        // The checkbox is true only for RequireReview. Every other handling value shows as
        // unchecked.
        FlagSensitiveForReview = memory.SensitiveSuggestionHandling == SensitiveSuggestionHandling.RequireReview;
        RetainSourceMessages = memory.RetainSourceMessages;
        AutoCreateFollowUps = memory.AutoCreateFollowUpSuggestions;
        AiConfigurationStatus = textProvider.IsConfigured ? textProvider.ConfigurationStatus : "AI not configured; local rules are active.";
        // Clearing first means a repeated LoadAsync, for example from ResetHudAsync, rebuilds the
        // toggles instead of appending duplicates.
        MemoryCategories.Clear();
        foreach (var choice in MemorySubjects.Choices)
            MemoryCategories.Add(new MemoryCategoryToggle(choice.Subject, memory.IsAllowed(choice.Subject)));

        var hud = await hudSettingsStore.LoadAsync();
        HudDisplayMode = hud.DisplayMode;
        // The coordinator's live URL wins when a coordinator exists. Otherwise the stored port is
        // used, and a zero or negative port falls back to 28765.
        HudDockUrl = dockCoordinator?.Url ?? HudDockHub.UrlFor(hud.HudDockPort > 0 ? hud.HudDockPort : 28765);
        HudEnabled = hud.IsEnabled;
        HudLaunchOnSessionStart = hud.LaunchOnSessionStart;
        HudStartMinimized = hud.StartMinimized;
        DefaultHudMode = hud.Mode;
        HudFirstComment = hud.FirstCommentOfSession;
        HudReturningComment = hud.ReturningViewerComment;
        HudNewViewerComment = hud.NewViewerComment;
        HudEveryCommenter = hud.EveryNewCommenter;
        HudViewerJoin = hud.ViewerJoin;
        HudJoinWithContext = hud.JoinWithSavedContext;
        HudJoinWithReminder = hud.JoinWithUnresolvedReminder;
        HudManualOnly = hud.ManualOnly;
        HudCaptureExclusion = hud.CaptureExclusionEnabled;
        // A missing key gives the default chord, so older records without a given hotkey still
        // show a value.
        HudShowHideHotkey = hud.Hotkeys.GetValueOrDefault("ShowHide", "Ctrl+Shift+H");
        HudLockHotkey = hud.Hotkeys.GetValueOrDefault("Lock", "Ctrl+Shift+L");
        HudPinHotkey = hud.Hotkeys.GetValueOrDefault("Pin", "Ctrl+Shift+P");

        var identity = await creatorIdentity.LoadAsync();
        var tikTok = identity?.AccountFor(Platform.TikTok);
        var twitch = identity?.AccountFor(Platform.Twitch);
        // Null identity or account gives empty inputs instead of null strings.
        CreatorSelfId = tikTok?.StablePlatformUserId ?? string.Empty;
        CreatorSelfUsername = tikTok?.Username ?? string.Empty;
        TwitchCreatorSelfUsername = twitch?.Username ?? string.Empty;
        ApplyIdentityStatus(identity);

        await Connection.LoadAsync();
        // An id the catalog does not know, including one never stored, becomes "tikfinity".
        // Assigning here also refreshes the Is*Provider flags.
        SelectedProviderId = LiveProviderCatalog.Find(tikFinity.ProviderId)?.Id ?? "tikfinity";
        if (IsBetterTokProvider) await BetterTok.LoadAsync();
        if (IsEulerProvider) await Euler.LoadAsync();
        // Runs after Euler and Twitch have loaded, because the sync reads their state.
        await SyncAuthenticatedCreatorIdentitiesAsync();
    }

    /// <summary>
    /// The three provider flags are computed getters, so they must be raised by hand whenever the
    /// id changes.
    /// </summary>
    partial void OnSelectedProviderIdChanged(string value)
    {
        OnPropertyChanged(nameof(IsBetterTokProvider));
        OnPropertyChanged(nameof(IsEulerProvider));
        OnPropertyChanged(nameof(IsTikFinityProvider));
    }

    /// <summary>
    ///     Turning on "keep memory processing on this PC" only ever turns Understanding off — it never turns
    ///     it on, so nobody is left with something switched on that directly contradicts "only on this PC."
    /// </summary>
    partial void OnLocalOnlyModeChanged(bool value)
    {
        if (value) SmartMemoryUnderstandingEnabled = false;
    }

    /// <summary>
    /// Keeps the first-comment option's enabled state in step with the every-commenter toggle.
    /// </summary>
    partial void OnHudEveryCommenterChanged(bool value) => OnPropertyChanged(nameof(IsFirstCommentChoiceAvailable));

    partial void OnSelectedThemeChanged(AppThemePreference value)
    {
        OnPropertyChanged(nameof(ThemeSummary)); OnPropertyChanged(nameof(SelectedThemeLabel));
        // The discard starts the save without waiting for it. Any exception from that save is not
        // observed here.
        if (!loadingAppearance) _ = SaveAppearanceAsync();
    }

    partial void OnSelectedInterfaceStyleChanged(InterfaceStylePreference value)
    {
        if (!loadingAppearance) _ = SaveAppearanceAsync();
    }

    partial void OnInterfaceScaleChanged(double value)
    {
        // Scale is the only appearance value that is debounced, because a slider drag sends many
        // values in a row.
        if (loadingAppearance) return;
        // Example: the value goes 1.0 to 1.05 to 1.10 within 250 ms, giving versions 1 and 2. Task
        // 1 wakes, sees the counter at 2 and skips, and task 2 saves 1.10 once.
        var version = ++appearanceSaveVersion; _ = SaveScaleAfterDragAsync(version);
    }

    partial void OnFollowThemeInViewerHudChanged(bool value)
    {
        if (!loadingAppearance) _ = SaveAppearanceAsync();
    }

    partial void OnBackgroundModeChanged(BackgroundMode value)
    {
        OnPropertyChanged(nameof(HasCustomBackground)); OnPropertyChanged(nameof(BackgroundSummary)); OnPropertyChanged(nameof(BackgroundChooseLabel));
        if (!loadingAppearance) _ = SaveAppearanceAsync();
    }

    /// <summary>
    /// The fit, opacity, blur, tint and transparency handlers follow the same pattern: raise the
    /// computed labels that depend on the value, then save unless a bulk load is in progress.
    /// </summary>
    partial void OnBackgroundFitChanged(BackgroundFit value) { OnPropertyChanged(nameof(BackgroundSummary)); OnPropertyChanged(nameof(BackgroundFitLabel)); if (!loadingAppearance) _ = SaveAppearanceAsync(); }
    partial void OnBackgroundOpacityChanged(double value) { OnPropertyChanged(nameof(BackgroundSummary)); OnPropertyChanged(nameof(BackgroundVisibilityLabel)); if (!loadingAppearance) _ = SaveAppearanceAsync(); }
    partial void OnBackgroundBlurChanged(double value) { OnPropertyChanged(nameof(BackgroundBlurLabel)); if (!loadingAppearance) _ = SaveAppearanceAsync(); }
    partial void OnBackgroundTintStrengthChanged(double value) { OnPropertyChanged(nameof(BackgroundTintLabel)); if (!loadingAppearance) _ = SaveAppearanceAsync(); }
    partial void OnPanelTransparencyChanged(double value) { OnPropertyChanged(nameof(PanelTransparencyLabel)); if (!loadingAppearance) _ = SaveAppearanceAsync(); }

    private async Task SaveScaleAfterDragAsync(int version)
    {
        // The 250 ms wait is the quiet period a drag needs before the scale is saved.
        await Task.Delay(250);
        if (version == appearanceSaveVersion) await SaveAppearanceAsync();
    }

    [RelayCommand]
    private async Task SaveAppearanceAsync()
    {
        // Builds the whole appearance record from the current properties, but copies
        // BackgroundPath from the service's current settings, so this save never changes which
        // file is used as background.
        await themeService.SaveAsync(new AppAppearanceSettings
        {
            InterfaceStyle = SelectedInterfaceStyle,
            Theme = SelectedTheme,
            InterfaceScale = InterfaceScale,
            FollowThemeInViewerHud = FollowThemeInViewerHud,
            BackgroundMode = BackgroundMode,
            BackgroundFit = BackgroundFit,
            BackgroundOpacity = BackgroundOpacity,
            BackgroundBlur = BackgroundBlur,
            BackgroundTintStrength = BackgroundTintStrength,
            PanelTransparency = PanelTransparency,
            BackgroundPath = themeService.Settings.BackgroundPath
        });
        BackgroundStatus = BackgroundMode switch
        {
            BackgroundMode.CustomImage => "Custom image imported locally.",
            BackgroundMode.AnimatedGif => "Animated GIF imported locally.",
            _ => "Using the default WelriTia background."
        };
        // Any style other than NewUi is reported as "Classic". The scale is shown as a whole
        // percentage.
        Status = $"{(SelectedInterfaceStyle == InterfaceStylePreference.NewUi ? "New UI" : "Classic")} and {InterfaceScale:P0} scale saved.";
    }

    [RelayCommand]
    private async Task ChooseBackgroundAsync()
    {
        // The file filter follows the current mode, so in GIF mode only .gif files can be picked,
        // and otherwise only PNG and JPEG.
        var gif = BackgroundMode == Beacon.App.BackgroundMode.AnimatedGif;
        var dialog = new OpenFileDialog { Title = gif ? "Choose an animated GIF background" : "Choose a background image", Filter = gif ? "Animated GIF|*.gif" : "Images|*.png;*.jpg;*.jpeg", CheckFileExists = true, Multiselect = false };
        // A cancelled dialog returns false or null, and the method leaves everything unchanged.
        if (dialog.ShowDialog() != true) return;
        if (await themeService.ImportBackgroundAsync(dialog.FileName))
        {
            // The mode is taken from the imported file when AppThemeService.TryGetMode recognises
            // it, else kept. A real change also triggers OnBackgroundModeChanged, which saves the
            // appearance.
            BackgroundMode = AppThemeService.TryGetMode(dialog.FileName, out var mode) ? mode : BackgroundMode;
            BackgroundStatus = BackgroundMode == Beacon.App.BackgroundMode.AnimatedGif ? "Animated GIF imported locally." : "Custom image imported locally.";
            // Raised here as well because the mode may be unchanged, and then its change handler
            // never runs.
            OnPropertyChanged(nameof(HasCustomBackground)); OnPropertyChanged(nameof(BackgroundSummary)); OnPropertyChanged(nameof(BackgroundChooseLabel));
        }
        else BackgroundStatus = gif ? "That GIF could not be used. Try a smaller animated GIF." : "That image could not be read. Choose a PNG or JPEG image.";
    }

    [RelayCommand]
    private async Task ResetBackgroundAsync()
    {
        // The service resets its stored background first. The local properties below are then
        // brought to the same defaults.
        await themeService.ResetBackgroundAsync();
        // The flag suppresses the six save calls the change handlers would otherwise start for
        // these assignments. Those handlers still refresh their labels.
        loadingAppearance = true; BackgroundMode = Beacon.App.BackgroundMode.Default; BackgroundFit = Beacon.App.BackgroundFit.Fill; BackgroundOpacity = 1; BackgroundBlur = 0; BackgroundTintStrength = 0.55; PanelTransparency = 0; loadingAppearance = false;
        BackgroundStatus = "Using the default WelriTia background.";
        OnPropertyChanged(nameof(HasCustomBackground)); OnPropertyChanged(nameof(BackgroundSummary)); OnPropertyChanged(nameof(BackgroundChooseLabel));
    }

    /// <summary>
    /// These three commands share AdjustPercentage, which steps a 0–1 value by 5 percent.
    /// </summary>
    [RelayCommand]
    private void AdjustBackgroundOpacity(string? direction) => AdjustPercentage(() => BackgroundOpacity, value => BackgroundOpacity = value, direction);

    [RelayCommand]
    private void AdjustPanelTransparency(string? direction) => AdjustPercentage(() => PanelTransparency, value => PanelTransparency = value, direction);

    [RelayCommand]
    private void AdjustBackgroundTint(string? direction) => AdjustPercentage(() => BackgroundTintStrength, value => BackgroundTintStrength = value, direction);

    [RelayCommand]
    private void AdjustBackgroundBlur(string? direction)
    {
        // Only "up" (in any case) increases the value. Any other text, including null, decreases
        // it.
        var step = string.Equals(direction, "up", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
        // Blur moves in whole steps and stays within 0 to 18.
        BackgroundBlur = Math.Clamp(BackgroundBlur + step, 0, 18);
    }

    private static void AdjustPercentage(Func<double> read, Action<double> write, string? direction)
    {
        // Same rule as blur: "up" adds 0.05, anything else subtracts it.
        var step = string.Equals(direction, "up", StringComparison.OrdinalIgnoreCase) ? .05 : -.05;
        // Rounding to two places removes floating-point drift, so 0.55 plus 0.05 is stored as 0.6.
        // The clamp keeps the result in 0 to 1, so 1.0 stepped up stays 1.0. Writing through the
        // setter also starts the property's auto-save.
        write(Math.Clamp(Math.Round(read() + step, 2), 0, 1));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Current() validates and clamps the form values before anything is saved.
        var settings = Current();
        await store.SaveAsync(settings);
        // Applying to the window after saving lets the overlay change without a restart.
        overlay.ApplySettings(settings);
        Status = "Overlay settings saved.";
    }

    [RelayCommand]
    private async Task TestOverlayAsync()
    {
        // Saves first, so the test card uses exactly what was just stored.
        await SaveAsync();
        var viewer = new ViewerProfile { DisplayName = "Sarah Live", LastSeenAt = DateTimeOffset.Now };
        viewer.Memories.Add(new ViewerMemory { Summary = "Dog named Cooper recently came home after surgery" });
        viewer.Reminders.Add(new ViewerReminder { Text = "Ask how Cooper is recovering" });
        // Shows a fixed sample viewer with one memory and one reminder. The call is not awaited,
        // so the command finishes as soon as the card is started.
        overlay.ShowViewerAsync(viewer, Current());
    }

    [RelayCommand]
    private async Task SaveEventFiltersAsync()
    {
        // The stored record is loaded again here, so the provider id and any fields this method
        // does not touch are kept.
        var settings = await tikFinityStore.LoadAsync();
        settings.AutoConnect = AutoConnect;
        settings.TrackJoins = TrackJoins;
        settings.ShowJoinCardsWithMemories = ShowJoinCardsWithMemories;
        settings.ShowAllReturningJoins = ShowAllReturningJoins;
        settings.DeveloperMode = DeveloperMode;
        settings.ProcessChat = ProcessChat; settings.ProcessJoins = ProcessJoins; settings.ProcessFollows = ProcessFollows;
        settings.ProcessShares = ProcessShares; settings.ProcessGifts = ProcessGifts; settings.ProcessSubscriptions = ProcessSubscriptions;
        settings.ProcessTreasureChests = ProcessTreasureChests;
        await tikFinityStore.SaveAsync(settings);
        Status = "TikFinity processing filters saved locally.";
    }

    [RelayCommand]
    private async Task SaveMemoryIntelligenceAsync()
    {
        // Saves a new default settings object rather than the values on the form, then reads the
        // record back and pushes it into every memory property. After this command the screen
        // shows what the store returns, not the edits made before it.
        await memorySettingsStore.SaveAsync(new MemoryIntelligenceSettings());
        var settings = await memorySettingsStore.LoadAsync();
        loadedMemory = settings;
        AiMemoryDetectionEnabled = settings.AiMemoryDetectionEnabled;
        LocalOnlyMode = settings.LocalOnlyMode;
        SmartMemoryUnderstandingEnabled = settings.AiInterpretationEnabled;
        FlagSensitiveForReview = settings.SensitiveSuggestionHandling == SensitiveSuggestionHandling.RequireReview;
        RetainSourceMessages = settings.RetainSourceMessages;
        AutoCreateFollowUps = settings.AutoCreateFollowUpSuggestions;
        Status = "Memory privacy is protected by WelriTia's built-in policy.";
    }

    [RelayCommand]
    private async Task SaveViewerHudAsync()
    {
        // Starting from the stored record keeps HUD fields this form does not edit, such as the
        // dock port.
        var hud = await hudSettingsStore.LoadAsync();
        hud.DisplayMode = HudDisplayMode;
        hud.IsEnabled = HudEnabled;
        hud.LaunchOnSessionStart = HudLaunchOnSessionStart;
        hud.StartMinimized = HudStartMinimized;
        hud.Mode = DefaultHudMode;
        hud.FirstCommentOfSession = HudFirstComment;
        hud.ReturningViewerComment = HudReturningComment;
        hud.NewViewerComment = HudNewViewerComment;
        hud.EveryNewCommenter = HudEveryCommenter;
        hud.ViewerJoin = HudViewerJoin;
        hud.JoinWithSavedContext = HudJoinWithContext;
        hud.JoinWithUnresolvedReminder = HudJoinWithReminder;
        hud.ManualOnly = HudManualOnly;
        hud.CaptureExclusionEnabled = HudCaptureExclusion;
        hud.Hotkeys["ShowHide"] = HudShowHideHotkey;
        hud.Hotkeys["Lock"] = HudLockHotkey;
        hud.Hotkeys["Pin"] = HudPinHotkey;
        // Conflicting chords stop the save before anything is written, and the status lists the
        // conflicts.
        var conflicts = ViewerHudHotkeyValidator.FindConflicts(hud.Hotkeys);
        if (conflicts.Count > 0) { Status = "HUD hotkey conflict: " + string.Join(", ", conflicts); return; }
        // Checks only actions listed in ViewerHudHotkeyPolicy.CustomerConfigurable that have a
        // non-blank chord, so an empty chord is allowed and is not reported as unusable.
        var unusable = ViewerHudHotkeyPolicy.CustomerConfigurable
            .Where(action => hud.Hotkeys.TryGetValue(action, out var chord) && !string.IsNullOrWhiteSpace(chord) && !HotkeyText.IsUsable(chord))
            .Select(action => action + " (" + hud.Hotkeys[action] + ")")
            .ToList();
        // Also returns before saving, so the stored record is written only when both the conflict
        // and the usability checks pass.
        if (unusable.Count > 0) { Status = "These shortcuts cannot be used: " + string.Join(", ", unusable) + ". Combine a key with Ctrl, Alt, Shift or Win, or use a function key."; return; }
        await hudSettingsStore.SaveAsync(hud);
        // The window re-reads the saved record, so it must run after SaveAsync.
        await viewerHud.ApplyStoredSettingsAsync();
        if (dockCoordinator is not null)
        {
            // A dock failure is reported after the settings are already saved. The return skips
            // the normal success message.
            try { await dockCoordinator.SyncAsync(); HudDockUrl = dockCoordinator.Url; }
            catch { Status = "HUD settings saved, but the OBS dock couldn't start. Check the local port and try again."; return; }
        }
        // The window's hotkey warning, for example a chord it could not register, is appended to
        // the success text.
        Status = string.IsNullOrWhiteSpace(viewerHud.HotkeyWarning)
            ? "Viewer HUD settings saved."
            : "Viewer HUD settings saved. " + viewerHud.HotkeyWarning;
    }

    [RelayCommand]
    private async Task PreviewHudAsync()
    {
        // The HUD opens in the mode chosen on the form, even if that mode has not been saved. Any
        // exception is reported as a status message.
        try { await viewerHud.PreviewAsync(DefaultHudMode); Status = "Viewer HUD opened."; }
        catch (Exception) { Status = "Viewer HUD couldn’t open. Try Reset HUD."; }
    }

    [RelayCommand]
    private async Task ResetHudAsync()
    {
        // Resets the HUD window's presentation, then syncs the dock and calls LoadAsync, so every
        // property on screen, not only the HUD ones, is reloaded from storage.
        await viewerHud.ResetPresentationAsync();
        if (dockCoordinator is not null) await dockCoordinator.SyncAsync();
        await LoadAsync();
        Status = "Viewer HUD reset to safe defaults. Viewer data and connections were not changed.";
    }

    [RelayCommand]
    private void CopyHudDiagnostics()
    {
        // The text is fetched before the clipboard check, so it is built even when it cannot be
        // copied.
        var text = viewerHud.GetSafeDiagnostics();
        // Without a clipboard service the command only reports where the diagnostics can be found.
        if (_clipboard is null)
        {
            Status = "HUD diagnostics are available in the local log.";
            return;
        }
        try
        {
            _clipboard.SetText(text);
            Status = "Safe HUD diagnostics copied. They contain no viewer or license information.";
        }
        catch (Exception)
        {
            Status = "HUD diagnostics couldn’t be copied. Try again.";
        }
    }

    [RelayCommand]
    private async Task BackupDatabaseAsync()
    {
        var folder = WelriTiaPaths.DocumentsBackups;
        // CreateDirectory does nothing when the folder already exists, so it is called on every
        // backup.
        Directory.CreateDirectory(folder);
        // The name uses local time to the second, for example welritia-yyyyMMdd-HHmmss.db, so
        // backups sort by time.
        var destination = Path.Combine(folder, $"welritia-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        await database.BackupAsync(destination);
        Status = "Backup created: " + destination;
    }

    [RelayCommand]
    private async Task ExportAllDataAsync()
    {
        var folder = WelriTiaPaths.DocumentsExports;
        Directory.CreateDirectory(folder);
        // The export uses the same timestamp pattern as backups, and the file holds the JSON
        // returned by the repository for the current creator.
        var path = Path.Combine(folder, $"all-viewer-data-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, await repository.ExportAllViewerDataAsync(creatorId));
        Status = "Viewer data exported: " + path;
    }

    [RelayCommand]
    private async Task DeleteAllDataAsync()
    {
        // The first click only arms the command and changes the label. Deletion happens on the
        // next click.
        if (!deleteArmed)
        {
            deleteArmed = true;
            DeleteAllLabel = "Confirm permanent deletion";
            Status = "Click again to permanently delete all viewer profiles, memories, suggestions, reminders, and activity.";
            return;
        }
        // Deletes data for creatorId only, then disarms and restores the label.
        await repository.DeleteAllViewerDataAsync(creatorId);
        deleteArmed = false;
        DeleteAllLabel = "Delete all viewer data";
        Status = "All viewer data for this creator was deleted.";
    }

    [RelayCommand]
    private async Task RestoreLatestAsync()
    {
        // Looks in both backup folders and takes the most recent file found in either.
        var latest = BackupFinder.MostRecent(new[]
        {
            WelriTiaPaths.DocumentsBackups,
            WelriTiaPaths.LegacyDocumentsBackups
        });
        // With no backup found, the command neither arms nor restores.
        if (latest is null)
        {
            Status = "No backup was found in Documents\\WelriTia Backups.";
            return;
        }
        // Arms on the first click and names the file. The next click looks up the latest backup
        // again before restoring.
        if (!restoreArmed)
        {
            restoreArmed = true;
            RestoreLabel = "Confirm restore and restart";
            Status = "Click again to restore " + Path.GetFileName(latest) + ". Current local data will be replaced.";
            return;
        }
        // After restoring, the status asks for a restart.
        await database.RestoreAsync(latest);
        restoreArmed = false;
        RestoreLabel = "Restore latest backup";
        Status = "Backup restored. Restart WelriTia before making more changes.";
    }

    /// <summary>
    /// Builds the OverlaySettings to save from the form. It returns the same loadedSettings
    /// instance each time, with the form values written into it.
    /// </summary>
    private OverlaySettings Current()
    {
        var settings = loadedSettings;
        settings.OverallOpacity = OverallOpacity;
        settings.CardOpacity = CardOpacity;
        settings.DurationSeconds = DurationSeconds;
        settings.ViewerCardCooldownSeconds = ViewerCardCooldownSeconds;
        // Clamps width to 280–620 and scale to 0.75–1.5. Example: a width of 700 is saved as 620,
        // and a scale of 0.5 as 0.75.
        settings.Width = Math.Clamp(OverlayWidth, 280, 620);
        settings.Scale = Math.Clamp(OverlayScale, .75, 1.5);
        settings.IsClickThrough = IsClickThrough;
        settings.IsLocked = IsLocked;
        settings.CardMode = CardMode;
        settings.IsEnabled = IsOverlayEnabled;
        settings.MaximumQueueLength = MaximumQueueLength;
        settings.StaleCardSeconds = StaleCardSeconds;
        settings.MaximumCardsPerMinute = MaximumCardsPerMinute;
        settings.MinimumGapSeconds = MinimumGapSeconds;
        settings.PriorityThreshold = PriorityThreshold;
        settings.NewViewerCardsEnabled = NewViewerCardsEnabled;
        settings.ReturningViewerCardsEnabled = ReturningViewerCardsEnabled;
        settings.ReminderCardsEnabled = ReminderCardsEnabled;
        settings.JoinCardsEnabled = JoinCardsEnabled;
        settings.MemorySuggestionsInOverlayEnabled = MemorySuggestionsInOverlayEnabled;
        settings.ApprovalMode = ApprovalMode;
        settings.BetweenActionChatThresholdPerMinute = BetweenActionChatThreshold;
        settings.Anchor = OverlayAnchor;
        // Negative margins are saved as 0. No upper limit is applied.
        settings.HorizontalMargin = Math.Max(0, HorizontalMargin);
        settings.VerticalMargin = Math.Max(0, VerticalMargin);
        settings.SafePlacementMode = SafePlacementMode;
        settings.MonitorId = OverlayMonitorId;
        // While the overlay is visible, CapturePosition can record its current placement in the
        // same settings object, so a moved window keeps its place when saved.
        if (overlay.IsVisible) overlay.CapturePosition(settings);
        return settings;
    }
}
