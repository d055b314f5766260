/*
 * Main-window view model: it holds one view model per page, swaps CurrentPage between them, and
 * keeps the window's bindable state in observable properties. That state covers the navigation
 * selection flags, page heading, trial notice, workspace identity and connection label.
 * InitializeAsync must run once after construction: it applies the interface style, subscribes to
 * theme, connector and cross-page request events, then loads identity and several pages in turn.
 * Each navigation method sets the selection flags with Select, switches CurrentPage, sets the
 * heading and then awaits the page's load. Cross-page requests (open a viewer, a memory, a
 * calendar date) navigate first and only then ask the target page to show the item, so it is shown
 * on a loaded page.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly HomeViewModel _home;
    private readonly LiveRoomViewModel _liveRoom;
    private readonly CommunityViewModel _community;
    private readonly RelationshipCenterViewModel _relationships;
    private readonly PerformanceViewModel _performance;
    private readonly ViewerMemoryViewModel _viewers;
    private readonly AskWelriTiaPageViewModel _askWelriTia;
    private readonly CalendarViewModel _calendar;
    private readonly FollowUpsViewModel _followUps;
    private readonly SettingsViewModel _settings;
    private readonly HelpViewModel _help;
    private readonly FeedbackViewModel _feedback;
    private readonly RoadmapViewModel _roadmap;
    private readonly LiveCoachViewModel _liveCoach;
    private readonly ConversationRescueViewModel _conversationRescue;
    private readonly AppThemeService _themeService;
    private readonly Beacon.Core.ITikFinityConnector _connector;
    private readonly Beacon.Core.ICreatorIdentityStore _creatorIdentity;
    /// <summary>
    /// Opened on top of the People page by the review route, or on its own by the approval-queue
    /// command.
    /// </summary>
    private readonly MemoryApprovalWindow _approvalWindow;
    private readonly UpdateViewModel _updates;
    private readonly LiveEffectsPrototypeViewModel _liveEffects;
    /// <summary>
    /// Optional; when null the Companion page cannot be reached and its navigation command does
    /// nothing.
    /// </summary>
    private readonly CompanionViewModel? _companion;
    /// <summary>
    /// Set to the Home view model in the constructor, matching the initial IsHomeSelected of true.
    /// </summary>
    [ObservableProperty] private object _currentPage;
    /// <summary>
    /// These two defaults are what an unconfirmed identity also produces in
    /// RefreshWorkspaceIdentityAsync, so the display does not change if the identity turns out
    /// unconfirmed.
    /// </summary>
    [ObservableProperty] private string _workspaceName = "Private workspace";
    [ObservableProperty] private string _workspaceDetail = "Stored on this PC";
    [ObservableProperty] private bool _isWorkspaceIdentityConfirmed;
    [ObservableProperty] private string _pageTitle = "Home";
    [ObservableProperty] private string _trialNotice = string.Empty;
    [ObservableProperty] private bool _hasTrialNotice;
    [ObservableProperty] private bool _isTrialEndingSoon;
    /// <summary>
    /// Placeholder until InitializeAsync applies the connector's real state.
    /// </summary>
    [ObservableProperty] private string _connectionLabel = "TikFinity disconnected";
    [ObservableProperty] private bool _isConnectorConnected;
    /// <summary>
    /// Only one of these flags is true after Select runs, or none if Select gets a name it does not
    /// list.
    /// </summary>
    [ObservableProperty] private bool _isHomeSelected = true;
    [ObservableProperty] private bool _isLiveRoomSelected;
    [ObservableProperty] private bool _isLiveEffectsSelected;
    [ObservableProperty] private bool _isCommunitySelected;
    [ObservableProperty] private bool _isRelationshipsSelected;
    [ObservableProperty] private bool _isViewersSelected;
    [ObservableProperty] private bool _isAskWelriTiaSelected;
    [ObservableProperty] private bool _isCompanionSelected;
    [ObservableProperty] private bool _isLiveCoachSelected;
    [ObservableProperty] private bool _isConversationRescueSelected;
    [ObservableProperty] private bool _isCalendarSelected;
    [ObservableProperty] private bool _isFollowUpsSelected;
    [ObservableProperty] private bool _isPerformanceSelected;
    [ObservableProperty] private bool _isSettingsSelected;
    [ObservableProperty] private bool _isHelpSelected;
    [ObservableProperty] private bool _isFeedbackSelected;
    [ObservableProperty] private bool _isRoadmapSelected;
    /// <summary>
    /// IsNewUi and IsClassicUi are always opposite once ApplyInterfaceStyle has run.
    /// </summary>
    [ObservableProperty] private bool _isNewUi = true;
    [ObservableProperty] private bool _isClassicUi;
    [ObservableProperty] private string _pageSubtitle = "Your stream. Your people. We’ve got you.";

    /// <summary>
    /// Only stores dependencies and picks the start page; no events are wired and nothing is loaded
    /// until InitializeAsync is called.
    /// </summary>
    public MainWindowViewModel(
        HomeViewModel home,
        LiveRoomViewModel liveRoom,
        CommunityViewModel community,
        RelationshipCenterViewModel relationships,
        PerformanceViewModel performance,
        ViewerMemoryViewModel viewers,
        AskWelriTiaPageViewModel askWelriTia,
        CalendarViewModel calendar,
        FollowUpsViewModel followUps,
        SettingsViewModel settings,
        HelpViewModel help,
        FeedbackViewModel feedback,
        RoadmapViewModel roadmap,
        LiveCoachViewModel liveCoach,
        ConversationRescueViewModel conversationRescue,
        AppThemeService themeService,
        Beacon.Core.ITikFinityConnector connector,
        Beacon.Core.ICreatorIdentityStore creatorIdentity,
        MemoryApprovalWindow approvalWindow,
        UpdateViewModel updates,
        LiveEffectsPrototypeViewModel liveEffects,
        CompanionViewModel? companion = null)
    {
        _home = home;
        _liveRoom = liveRoom;
        _community = community;
        _relationships = relationships;
        _performance = performance;
        _viewers = viewers;
        _askWelriTia = askWelriTia;
        _calendar = calendar;
        _followUps = followUps;
        _settings = settings;
        _help = help;
        _feedback = feedback;
        _roadmap = roadmap;
        _liveCoach = liveCoach;
        _conversationRescue = conversationRescue;
        _themeService = themeService;
        _connector = connector;
        _creatorIdentity = creatorIdentity;
        _approvalWindow = approvalWindow;
        _updates = updates;
        _liveEffects = liveEffects;
        _companion = companion;
        // Assigned through the backing field, so no change notification is raised during
        // construction.
        _currentPage = _home;
    }

    /// <summary>
    /// Exposed directly so the window can bind to these view models regardless of which page is
    /// current.
    /// </summary>
    public UpdateViewModel Updates => _updates;
    public LiveEffectsPrototypeViewModel LiveEffects => _liveEffects;
    public LiveRoomViewModel Live => _liveRoom;

    /// <summary>The appearance the New interface's background host shows; announced again on each theme change.</summary>
    public Beacon.Core.AppAppearanceSettings Appearance => _themeService.Settings;

    /// <summary>How opaque the New interface's panels are: Settings' panel transparency lets the background through.</summary>
    public double PanelOpacity => 1 - _themeService.Settings.PanelTransparency;

    public string VersionText => "v" + WelriTiaProduct.Version;

    /// <summary>
    /// Clears the trial notice when no trial is running; otherwise shows the days left, based on
    /// the expiry and the caller-supplied current time.
    /// </summary>
    public void ApplyLicenseStatus(Beacon.Core.LicenseStatus status, System.DateTimeOffset now)
    {
        if (!status.IsTrialRunning)
        {
            HasTrialNotice = false;
            IsTrialEndingSoon = false;
            TrialNotice = string.Empty;
            return;
        }

        // Relies on ExpiresAt having a value whenever a trial is running; a null here would throw.
        var days = Beacon.Core.LicensePolicy.DaysRemaining(status.ExpiresAt!.Value, now);
        // For example, 1 gives "Trial: 1 day left" and 5 gives "Trial: 5 days left".
        TrialNotice = days == 1 ? "Trial: 1 day left" : $"Trial: {days} days left";
        // Any count of 2 or fewer, including 0 or less if DaysRemaining returns such values, marks
        // the trial as ending soon.
        IsTrialEndingSoon = days <= 2;
        HasTrialNotice = true;
    }

    /// <summary>
    /// Wires handlers with lambdas that are never removed, so calling this more than once would
    /// register each handler again.
    /// </summary>
    public async Task InitializeAsync()
    {
        ApplyInterfaceStyle();
        // Applied once first so the initial state is correct; the handler then reapplies the style
        // on every theme change.
        _themeService.ThemeChanged += ApplyInterfaceStyle;
        _connector.StatusChanged += status => ApplyConnectorStatus(status.State, status.Message);
        // This runs before _settings.LoadAsync further down, so the provider name comes from
        // whatever SelectedProviderId holds at this point; the fallback text is only used for a
        // state with no case in the switch.
        ApplyConnectorStatus(_connector.Status.State, "TikFinity disconnected");
        // Home raises plain destination strings; any string not matched below is ignored. Targets
        // are started without awaiting, so their exceptions are not observed here.
        _home.NavigationRequested += destination =>
        {
            if (destination == "Performance") _ = NavigatePerformanceAsync();
            else if (destination == "Connect") _ = _liveRoom.ConnectCommand.ExecuteAsync(null);
            else if (destination == "SwitchProvider") _ = _liveRoom.SwitchProviderAsync();
            else if (destination == "ConnectionSettings") _ = NavigateConnectionSettingsAsync();
            else if (destination == "Viewers") _ = NavigateViewersAsync();
            else if (destination == "ReviewMemories") _ = NavigateToReviewAsync();
            else if (destination == "LiveRoom") _ = NavigateLiveRoomAsync();
            else if (destination == "StartStreaming") _ = StartStreamingAsync();
            else if (destination == "Calendar") _ = NavigateCalendarAsync();
            else if (destination == "Settings") _ = NavigateSettingsAsync();
            else if (destination == "About") _ = NavigateAboutSettingsAsync();
            else if (destination == "Feedback")
            {
                // Set before navigating, so the Feedback page is already on tab 1 when it becomes
                // current.
                _feedback.SelectedTabIndex = 1;
                NavigateFeedback();
            }
        };
        _settings.ProviderSwitchRequested += providerId => _ = _liveRoom.SwitchProviderAsync();
        // Reloading settings and switching provider are both started without awaiting, so they may
        // run concurrently and finish in either order.
        _settings.Euler.ConnectRequested += () =>
        {
            _ = _settings.LoadAsync();
            _ = _liveRoom.SwitchProviderAsync();
        };
        _settings.Euler.DisconnectRequested += () => _ = _liveRoom.SwitchProviderAsync();
        _settings.Twitch.IdentityChanged += () => _ = _settings.LoadAsync();
        // The live room's setup request goes to the Settings connection category with that
        // provider preselected.
        _liveRoom.ConnectionSetupRequested += providerId => _ = OpenConnectionSetupAsync(providerId);
        // Goes through the generated command rather than calling NavigateFeedback directly.
        _roadmap.SuggestIdeaRequested += () => NavigateFeedbackCommand.Execute(null);
        _calendar.MemoryRequested += (memoryId, viewerId) => _ = OpenMemoryFromCalendarAsync(memoryId, viewerId);
        _viewers.CalendarRequested += (memoryId, viewerId, on) => _ = OpenCalendarForMemoryAsync(memoryId, viewerId, on);
        _askWelriTia.ViewerRequested += (viewerId, memoryId) => _ = OpenViewerFromAskAsync(viewerId, memoryId);
        // The hands-free part is optional; its navigation is wired and its load awaited only when
        // it exists.
        if (_askWelriTia.HandsFree is not null)
        {
            _askWelriTia.HandsFree.NavigationRequested += (destination, viewerId) =>
                _ = NavigateFromHandsFreeAsync(destination, viewerId);
            await _askWelriTia.HandsFree.LoadAsync();
        }
        _community.ViewerRequested += (viewerId, memoryId) => _ = OpenViewerFromCommunityAsync(viewerId, memoryId);
        _followUps.ViewerRequested += viewerId => _ = OpenViewerFromFollowUpsAsync(viewerId);
        _settings.CreatorIdentityChanged += () => _ = RefreshWorkspaceIdentityAsync();
        // The loads are awaited one after another, so an exception stops the later ones and
        // escapes to the caller.
        await RefreshWorkspaceIdentityAsync();
        await _home.LoadAsync();
        await _viewers.LoadAsync();
        await _settings.LoadAsync();
        await _liveRoom.LoadAsync();
    }

    /// <summary>
    /// A workspace counts as confirmed only when the stored flag is set and the username is not
    /// blank. For example, a confirmed identity with username " abc " shows "abc" over "Private
    /// workspace", while a confirmed identity with a whitespace-only name falls back to the
    /// unconfirmed labels.
    /// </summary>
    public async Task RefreshWorkspaceIdentityAsync()
    {
        var identity = await _creatorIdentity.LoadAsync();
        var confirmed = identity.IsConfirmed && !string.IsNullOrWhiteSpace(identity.Username);
        IsWorkspaceIdentityConfirmed = confirmed;
        WorkspaceName = confirmed ? identity.Username.Trim() : "Private workspace";
        WorkspaceDetail = confirmed ? "Private workspace" : "Stored on this PC";
    }

    /// <summary>
    /// The Settings page is navigated and loaded first, so the provider is chosen on a loaded page;
    /// the dock-setup highlight applies to one provider id, compared ignoring case.
    /// </summary>
    private async Task OpenConnectionSetupAsync(string providerId)
    {
        await NavigateConnectionSettingsAsync();
        await _settings.UseProviderCommand.ExecuteAsync(providerId);
        if (string.Equals(providerId, "tikfinity", System.StringComparison.OrdinalIgnoreCase))
        {
            _settings.Connection.HighlightDockSetup();
        }
    }

    /// <summary>
    /// Uses the catalog entry for the provider selected in Settings, or the catalog default when
    /// Find returns null. For example, Connecting with a provider named "X" gives "Connecting to
    /// X", and Disconnected gives "Connect X".
    /// </summary>
    private void ApplyConnectorStatus(Beacon.Core.ConnectorState state, string fallback)
    {
        IsConnectorConnected = state == Beacon.Core.ConnectorState.Connected;
        var providerName = (Beacon.Core.LiveProviderCatalog.Find(_settings.SelectedProviderId) ?? Beacon.Core.LiveProviderCatalog.Default).Name;
        ConnectionLabel = state switch
        {
            Beacon.Core.ConnectorState.Connected => providerName + " connected",
            Beacon.Core.ConnectorState.Connecting => "Connecting to " + providerName,
            Beacon.Core.ConnectorState.Reconnecting => "Reconnecting to " + providerName,
            Beacon.Core.ConnectorState.NotConfigured => "Fix " + providerName + " connection",
            Beacon.Core.ConnectorState.Disconnected => "Connect " + providerName,
            _ => fallback
        };
    }

    /// <summary>
    /// The toolkit generates a command for each of these methods, named after the method without
    /// its Async suffix (here NavigateHomeCommand).
    /// </summary>
    [RelayCommand]
    private async Task NavigateHomeAsync()
    {
        Select("Home");
        CurrentPage = _home;
        SetHeading("Home", "Your stream. Your people. We’ve got you.");
        await _home.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateLiveRoomAsync()
    {
        Select("LiveRoom");
        CurrentPage = _liveRoom;
        SetHeading("Live Room", "Your live stream, with more context.");
        await _liveRoom.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateLiveEffectsAsync()
    {
        // Live Effects is initialized rather than loaded each time it is opened.
        Select("LiveEffects");
        CurrentPage = _liveEffects;
        SetHeading("Live Effects", "Make your LIVE react to your community.");
        await _liveEffects.InitializeAsync();
    }

    [RelayCommand]
    private async Task NavigateCommunityAsync()
    {
        Select("Community");
        CurrentPage = _community;
        SetHeading("Community", "Understand how your audience grows and comes back.");
        await _community.LoadAsync();
    }

    /// <summary>
    /// Sets only the title, so the subtitle keeps whatever the previous page set.
    /// </summary>
    [RelayCommand]
    private async Task NavigateRelationshipsAsync()
    {
        Select("Relationships");
        CurrentPage = _relationships;
        PageTitle = "Relationship Center";
        await _relationships.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigatePerformanceAsync()
    {
        Select("Performance");
        CurrentPage = _performance;
        // Titled "Diagnostics"; like Relationships, it leaves the previous subtitle in place.
        PageTitle = "Diagnostics";
        await _performance.LoadAsync();
    }

    /// <summary>
    /// Used for the Home "ReviewMemories" destination: the People page is shown and loaded before
    /// the approval window opens.
    /// </summary>
    private async Task NavigateToReviewAsync()
    {
        await NavigateViewersAsync();
        await _approvalWindow.OpenAsync();
    }

    [RelayCommand]
    private async Task NavigateViewersAsync()
    {
        Select("Viewers");
        CurrentPage = _viewers;
        SetHeading("People", "The people behind the usernames.");
        await _viewers.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateAskWelriTiaAsync()
    {
        Select("AskWelriTia");
        CurrentPage = _askWelriTia;
        SetHeading("Ask WelriTia", "Ask natural questions about your community.");
        await _askWelriTia.LoadAsync();
    }

    /// <summary>
    /// Returns before Select when no companion was supplied, so the current page and selection
    /// flags stay as they were.
    /// </summary>
    [RelayCommand]
    private void NavigateCompanion()
    {
        if (_companion is null) return;
        Select("Companion");
        CurrentPage = _companion;
        SetHeading("Companion", "Your mobile bridge to WelriTia.");
        _companion.Load();
    }

    [RelayCommand]
    private async Task NavigateLiveCoachAsync()
    {
        Select("LiveCoach");
        CurrentPage = _liveCoach;
        SetHeading("Live Coach", "Smarter prompts for better live moments.");
        await _liveCoach.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateConversationRescueAsync()
    {
        Select("ConversationRescue");
        CurrentPage = _conversationRescue;
        SetHeading("Conversation Rescue", "Never get stuck when chat goes quiet.");
        await _conversationRescue.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateCalendarAsync()
    {
        Select("Calendar");
        CurrentPage = _calendar;
        SetHeading("Calendar", "Stay on top of key dates and community moments.");
        await _calendar.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateFollowUpsAsync()
    {
        Select("FollowUps");
        CurrentPage = _followUps;
        SetHeading("Follow-ups", "Turn memories into better next moments.");
        await _followUps.LoadAsync();
    }

    /// <summary>
    /// Each of these viewer routes navigates to People first, so the page is loaded before the
    /// viewer or memory is shown.
    /// </summary>
    private async Task OpenViewerFromFollowUpsAsync(System.Guid viewerId)
    {
        await NavigateViewersAsync();
        await _viewers.ShowViewerAsync(viewerId);
    }

    /// <summary>
    /// Open the Viewers page optionally highlighting a specific memory.
    /// </summary>
    private async Task OpenViewerFromAskAsync(System.Guid viewerId, System.Guid? memoryId)
    {
        await NavigateViewersAsync();
        // With a memory id, that memory is shown for the viewer; without one, only the viewer is
        // shown.
        if (memoryId is { } id)
        {
            await _viewers.ShowMemoryAsync(id, viewerId);
        }
        else
        {
            await _viewers.ShowViewerAsync(viewerId);
        }
    }

    private async Task OpenViewerFromCommunityAsync(System.Guid viewerId, System.Guid? memoryId)
    {
        await NavigateViewersAsync();
        if (memoryId is { } id)
        {
            await _viewers.ShowMemoryAsync(id, viewerId);
        }
        else
        {
            await _viewers.ShowViewerAsync(viewerId);
        }
    }

    /// <summary>
    /// Hands-free voice navigation routing.
    /// </summary>
    private async Task NavigateFromHandsFreeAsync(string destination, System.Guid? viewerId)
    {
        // Destinations not listed, and "Person" without a viewer id, fall through and do nothing.
        switch (destination)
        {
            case "Community":       await NavigateCommunityAsync(); break;
            case "ConversationRescue": await NavigateConversationRescueAsync(); break;
            case "LiveCoach":       await NavigateLiveCoachAsync(); break;
            // The Goals tab is selected only after Community has finished loading.
            case "Goals":           await NavigateCommunityAsync(); _community.SelectTabCommand.Execute("Goals"); break;
            case "Person" when viewerId is { } id:
                await NavigateViewersAsync();
                await _viewers.ShowViewerAsync(id);
                break;
        }
    }

    private async Task OpenMemoryFromCalendarAsync(System.Guid memoryId, System.Guid viewerId)
    {
        await NavigateViewersAsync();
        await _viewers.ShowMemoryAsync(memoryId, viewerId);
    }

    /// <summary>
    /// The calendar is loaded before it is asked to show the memory, with the optional date passed
    /// through.
    /// </summary>
    private async Task OpenCalendarForMemoryAsync(System.Guid memoryId, System.Guid viewerId, System.DateOnly? on)
    {
        await NavigateCalendarAsync();
        await _calendar.ShowMemoryAsync(memoryId, viewerId, on);
    }

    [RelayCommand]
    private async Task NavigateSettingsAsync()
    {
        Select("Settings");
        CurrentPage = _settings;
        SetHeading("Settings", "Customize how WelriTia fits your flow.");
        await _settings.LoadAsync();
    }

    [RelayCommand]
    private async Task NavigateHelpAsync()
    {
        Select("Help");
        CurrentPage = _help;
        PageTitle = "Help";
        PageSubtitle = "Guidance when you need it, without leaving your flow.";
        await _help.LoadAsync();
    }

    [RelayCommand]
    private void NavigateFeedback()
    {
        Select("Feedback");
        CurrentPage = _feedback;
        SetHeading("Feedback", "Help shape what WelriTia becomes next.");
    }

    [RelayCommand]
    private void NavigateRoadmap()
    {
        Select("Roadmap");
        CurrentPage = _roadmap;
        SetHeading("Roadmap", "See what we're building next for WelriTia.");
    }

    /// <summary>
    /// Category index 2 is set only after Settings has finished loading.
    /// </summary>
    [RelayCommand]
    private async Task NavigateConnectionSettingsAsync()
    {
        await NavigateSettingsAsync();
        _settings.SelectedCategoryIndex = 2;
    }

    /// <summary>
    /// Diagnostics are toggled only when hidden, so repeated calls leave them shown instead of
    /// flipping them off.
    /// </summary>
    [RelayCommand]
    private async Task NavigateLiveDiagnosticsAsync()
    {
        await NavigateLiveRoomAsync();
        if (!_liveRoom.ShowDiagnostics) _liveRoom.ToggleDiagnosticsCommand.Execute(null);
    }

    [RelayCommand]
    private async Task NavigateAboutSettingsAsync()
    {
        await NavigateSettingsAsync();
        // Category index 7 is set only after Settings has finished loading.
        _settings.SelectedCategoryIndex = 7;
    }

    [RelayCommand]
    private async Task OpenApprovalQueueAsync()
    {
        await _approvalWindow.OpenAsync();
    }

    /// <summary>
    /// The live room is shown and loaded before the session is started.
    /// </summary>
    private async Task StartStreamingAsync()
    {
        await NavigateLiveRoomAsync();
        await _liveRoom.StartSessionCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Each flag is true only when the name matches exactly; an unknown name clears all of them.
    /// </summary>
    private void Select(string destination)
    {
        IsHomeSelected = destination == "Home";
        IsLiveRoomSelected = destination == "LiveRoom";
        IsLiveEffectsSelected = destination == "LiveEffects";
        IsCommunitySelected = destination == "Community";
        IsRelationshipsSelected = destination == "Relationships";
        IsViewersSelected = destination == "Viewers";
        IsAskWelriTiaSelected = destination == "AskWelriTia";
        IsCompanionSelected = destination == "Companion";
        IsLiveCoachSelected = destination == "LiveCoach";
        IsConversationRescueSelected = destination == "ConversationRescue";
        IsCalendarSelected = destination == "Calendar";
        IsFollowUpsSelected = destination == "FollowUps";
        // The calendar's on-screen flag tracks its selection flag, so the calendar is told
        // whenever it is shown or hidden.
        _calendar.IsOnScreen = IsCalendarSelected;
        IsPerformanceSelected = destination == "Performance";
        IsSettingsSelected = destination == "Settings";
        IsHelpSelected = destination == "Help";
        IsFeedbackSelected = destination == "Feedback";
        IsRoadmapSelected = destination == "Roadmap";
    }

    /// <summary>
    /// Updates the style flags, then raises change notices for Appearance and PanelOpacity. Both
    /// read the theme settings directly and raise no notices of their own.
    /// </summary>
    private void ApplyInterfaceStyle()
    {
        var newUi = _themeService.Settings.InterfaceStyle == InterfaceStylePreference.NewUi;
        IsNewUi = newUi;
        IsClassicUi = !newUi;
        OnPropertyChanged(nameof(Appearance));
        OnPropertyChanged(nameof(PanelOpacity));
        // The effective theme's dictionary (Themes/Theme.Dark.xaml or Theme.Light.xaml) is the app's
        // only merged one; the window takes its background and text from it.
        var themes = System.Windows.Application.Current.Resources.MergedDictionaries;
        // Clearing before adding leaves exactly one theme dictionary in place, whichever theme was
        // loaded before.
        themes.Clear();
        // The file name is built from the effective theme's text and resolved as a relative
        // resource path.
        themes.Add(new System.Windows.ResourceDictionary { Source = new System.Uri($"Themes/Theme.{_themeService.EffectiveTheme}.xaml", System.UriKind.Relative) });
    }

    /// <summary>
    /// Sets both parts of the heading, so the previous page's subtitle does not carry over.
    /// </summary>
    private void SetHeading(string title, string subtitle)
    {
        PageTitle = title;
        PageSubtitle = subtitle;
    }
}
