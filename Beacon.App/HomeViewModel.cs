/*
 * Builds the home dashboard's state. LoadAsync reads the workspace creator, the viewer-data
 * creator, viewers, reminders, settings and session history. From these it fills observable
 * counters, flags and briefing collections for the view to bind to. Each collection is cleared and
 * refilled on every load, and its Has flag is recomputed from its count right after. Commands
 * either raise NavigationRequested with a destination key, store the current version as a
 * dismissal setting, or resolve a follow-up and prune the matching lines locally. The follow-up
 * commands depend on the viewer-data creator id that LoadAsync stores.
 */
using System.Windows;
using System.Threading;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class HomeViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly IPlatformAuthenticationService _authentication;
    private readonly CreatorContextService _creatorContext;
    private readonly ITikFinityConnector _connector;
    private readonly ICreatorIdentityStore _creatorIdentity;
    private readonly IClock _clock;
    private readonly ViewerContextNotifier _viewerContext;
    private readonly ReleaseNotesWindow _releaseNotes;
    private Guid _creatorId;
    /// <summary>
    /// Scopes every repository query and follow-up resolution. It keeps its default value until
    /// LoadAsync has run.
    /// </summary>
    private Guid _viewerCreatorId;
    /// <summary>
    /// Guards the event subscriptions so repeated loads don't add duplicate handlers, which would
    /// raise NavigationRequested several times per click.
    /// </summary>
    private bool _connectionWired;

    [ObservableProperty] private string _greeting = "Welcome back";
    [ObservableProperty] private string _greetingLead = "Welcome back,";
    [ObservableProperty] private string _creatorDisplayName = string.Empty;
    [ObservableProperty] private int _pendingSuggestions;
    [ObservableProperty] private int _activeReminders;
    [ObservableProperty] private int _regulars;
    [ObservableProperty] private string _connectionStatus = "Ready to connect";
    [ObservableProperty] private string _actionStatus = string.Empty;
    /// <summary>
    /// Formatted once from local time at construction as weekday, month name and day, with no year;
    /// LoadAsync never refreshes it.
    /// </summary>
    [ObservableProperty] private string _currentDate = DateTime.Now.ToString("dddd, MMMM d");

    public event Action<string>? NavigationRequested;
    public LiveConnectionViewModel Connection { get; }
    public BetterTokSetupViewModel BetterTok { get; }
    public UpdateViewModel Updates { get; }
    public ObservableCollection<BriefingItem> Attention { get; } = [];
    public ObservableCollection<BriefingLine> ComingUp { get; } = [];
    public ObservableCollection<BriefingLine> WorthAsking { get; } = [];
    public ObservableCollection<BriefingLine> CheckIns { get; } = [];
    public ObservableCollection<string> WhatsNew { get; } = [];

    [ObservableProperty] private bool _hasWhatsNew;
    [ObservableProperty]
    private string _whatsNewHeading = string.Empty;

    // "Memory is now on" callout, shown once per version and dismissed
    // independently of the "What's new" panel.
    public const string MemoryNoticeDismissedSettingKey = "home.memorynotice.dismissed";

    [ObservableProperty] private bool _hasMemoryNotice;
    [ObservableProperty] private bool _hasAttention;
    [ObservableProperty] private bool _hasComingUp;
    [ObservableProperty] private bool _hasWorthAsking;
    [ObservableProperty] private bool _hasBeforeYouGoLive;
    [ObservableProperty] private bool _hasCheckIns;
    [ObservableProperty] private bool _hasRecentlyRemembered;
    [ObservableProperty] private int _peopleRemembered;
    [ObservableProperty]
    private string _peopleRememberedDetail = "Nobody is remembered yet. They appear as you stream.";

    public ObservableCollection<BriefingLine> RecentlyRemembered { get; } = [];

    /// <summary>How far back the home "recently remembered" list looks.</summary>
    public static readonly TimeSpan RecentlyRememberedWindow = TimeSpan.FromDays(14);

    /// <summary>How many lines the home "recently remembered" list shows.</summary>
    public const int RecentlyRememberedLimit = 3;

    /// <summary>
    /// Only stores its dependencies; nothing is loaded until LoadAsync is called.
    /// </summary>
    public HomeViewModel(
        IBeaconRepository repository,
        IPlatformAuthenticationService authentication,
        CreatorContextService creatorContext,
        ITikFinityConnector connector,
        ICreatorIdentityStore creatorIdentity,
        LiveConnectionViewModel connection,
        BetterTokSetupViewModel betterTok,
        UpdateViewModel updates,
        IClock clock,
        ViewerContextNotifier viewerContext,
        ReleaseNotesWindow releaseNotes)
    {
        _repository = repository;
        _authentication = authentication;
        _creatorContext = creatorContext;
        _connector = connector;
        _creatorIdentity = creatorIdentity;
        _clock = clock;
        _viewerContext = viewerContext;
        _releaseNotes = releaseNotes;
        Connection = connection;
        BetterTok = betterTok;
        Updates = updates;
    }

    public async Task LoadAsync()
    {
        if (!_connectionWired)
        {
            _connectionWired = true;
            Connection.ConnectRequested += () => NavigationRequested?.Invoke("Connect");
            Connection.SwitchRequested += () => NavigationRequested?.Invoke("SwitchProvider");
            Connection.ManageRequested += () => NavigationRequested?.Invoke("ConnectionSettings");
            // Only a provider id equal to "bettertok", ignoring case, starts a BetterTok setup
            // load. That task is discarded, so its failures are not observed here.
            Connection.ProviderChosen += id =>
            {
                if (string.Equals(id, "bettertok", StringComparison.OrdinalIgnoreCase))
                {
                    _ = BetterTok.LoadAsync();
                }
            };
        }
        await Connection.LoadAsync();

        var creator = await _creatorContext.GetWorkspaceCreatorAsync();
        _creatorId = creator.Id;
        // Two creator lookups run here. The workspace creator supplies the greeting name, while
        // the viewer-data creator's id scopes all counts and viewer queries below.
        _viewerCreatorId = (await _creatorContext.GetViewerDataCreatorAsync()).Id;
        // Connected with no event received yet shows "Connected", and with events shows "Receiving
        // events". Any state other than Connected or Reconnecting falls back to "Ready to
        // connect".
        ConnectionStatus = _connector.Status.State switch
        {
            ConnectorState.Connected => _connector.Status.LastEventAt is null ? "Connected" : "Receiving events",
            ConnectorState.Reconnecting => "Reconnecting",
            _ => "Ready to connect"
        };
        GreetingLead = "Good " + PartOfDay() + ",";
        CreatorDisplayName = creator.DisplayName;
        // Built after GreetingLead is set, so it reads as, for example, "Good evening, " followed
        // by the display name.
        Greeting = $"{GreetingLead} {CreatorDisplayName}";
        PendingSuggestions = await _repository.CountPendingSuggestionsAsync(_viewerCreatorId);
        ActiveReminders = await _repository.CountActiveRemindersAsync(_viewerCreatorId);
        var allViewers = await _repository.GetViewersAsync(_viewerCreatorId);
        var identity = await _creatorIdentity.LoadAsync();
        // Every later count and briefing uses this list, filtered through ExcludeCreatorSelf with
        // the stored identity. PendingSuggestions and ActiveReminders instead come straight from
        // repository counts.
        var viewers = allViewers.ExcludeCreatorSelf(identity).ToList();

        var now = _clock.UtcNow;
        Attention.Clear();
        if (PendingSuggestions > 0)
        {
            // Plural wording follows the count: 1 gives "1 memory needs review", while 3 gives "3
            // memories need review".
            Attention.Add(new($"{PendingSuggestions} {(PendingSuggestions == 1 ? "memory needs" : "memories need")} review", "Open People to approve or dismiss them", false));
        }
        // Counts unresolved reminders whose due time is at or before now. A reminder due an hour
        // ago counts, but one due tomorrow, one already resolved, or one with no DueAt does not.
        var dueReminders = viewers.SelectMany(v => v.Reminders)
            .Count(r => r is { IsResolved: false, DueAt: not null } && r.DueAt <= now);
        if (dueReminders > 0)
        {
            Attention.Add(new($"{dueReminders} follow-{(dueReminders == 1 ? "up is" : "ups are")} due", "Open People to see who", false));
        }
        HasAttention = Attention.Count > 0;

        var (comingUpLines, worthAskingLines) = PreLiveBriefing.BeforeYouGoLive(viewers, now, 5, TimeZoneInfo.Local);
        ComingUp.Clear();
        foreach (var line in comingUpLines) { ComingUp.Add(line); }
        HasComingUp = ComingUp.Count > 0;
        WorthAsking.Clear();
        foreach (var line in worthAskingLines) { WorthAsking.Add(line); }
        HasWorthAsking = WorthAsking.Count > 0;
        // The "before you go live" section shows when either of its two lists has lines.
        HasBeforeYouGoLive = HasComingUp || HasWorthAsking;

        // Viewer ids that already have creator context, passed with the filtered viewers so
        // CheckInWith can pick at most the requested lines.
        var notedViewerIds = await _repository.GetViewerIdsWithCreatorContextAsync(_viewerCreatorId);
        CheckIns.Clear();
        foreach (var line in PreLiveBriefing.CheckInWith(viewers, notedViewerIds, now, 3, TimeZoneInfo.Local))
        {
            CheckIns.Add(line);
        }
        HasCheckIns = CheckIns.Count > 0;

        var dismissedVersion = await _repository.GetSettingAsync("home.whatsnew.dismissed");
        WhatsNew.Clear();
        // The panel's lines load only when ReleaseNotes.ShouldShow accepts the current version
        // against the stored dismissed version.
        if (ReleaseNotes.ShouldShow(WelriTiaProduct.Version, dismissedVersion))
        {
            foreach (var line in ReleaseNotes.For(WelriTiaProduct.Version))
            {
                WhatsNew.Add(line);
            }
        }
        HasWhatsNew = WhatsNew.Count > 0;
        // Set even when the panel is hidden, so the heading always names the running version.
        WhatsNewHeading = $"WHAT'S NEW IN WELRITIA {WelriTiaProduct.Version}";

        var dismissedNoticeVersion = await _repository.GetSettingAsync(MemoryNoticeDismissedSettingKey);
        HasMemoryNotice = MemoryNoticeShouldShow(WelriTiaProduct.Version, dismissedNoticeVersion);

        RecentlyRemembered.Clear();
        // Asks RecentMemories for one line more than the limit, then Take keeps at most
        // RecentlyRememberedLimit lines (three).
        foreach (var line in RecentMemories.Recent(viewers, now, RecentlyRememberedWindow, limit: RecentlyRememberedLimit + 1).Take(RecentlyRememberedLimit))
        {
            RecentlyRemembered.Add(line);
        }
        HasRecentlyRemembered = RecentlyRemembered.Count > 0;

        // Counts the filtered viewers. The detail text uses the current culture's N0 format for
        // two or more, so 1234 shows as "1,234 viewers…" under en-US.
        PeopleRemembered = viewers.Count;
        PeopleRememberedDetail = PeopleRemembered switch
        {
            0 => "No viewers have been observed yet.",
            1 => "1 viewer observed across your streams",
            _ => $"{PeopleRemembered:N0} viewers observed across your streams"
        };

        // Sessions come from ICommunityHistorySource when the repository also implements it, and
        // from completed live recaps otherwise.
        var sessions = _repository is ICommunityHistorySource history ? (await history.LoadAsync(_viewerCreatorId)).Sessions : await _repository.GetCompletedLiveRecapsAsync(_viewerCreatorId);
        // Counts only regulars whose ViewerId matches a viewer in the filtered list, so a regular
        // absent from that list is not counted.
        Regulars = CommunityBuilder.BuildRegulars(sessions).Count(person => viewers.Any(v => v.Id == person.ViewerId));
    }

    /// <summary>True when the one-time "Memory is now on" panel should be visible.</summary>
    public static bool MemoryNoticeShouldShow(string version, string? dismissedVersion)
    {
        // Any mismatch shows the notice, including a null dismissedVersion. The comparison ignores
        // case, so "2.1" against "2.1" hides it, while "2.1" against null shows it.
        return !string.Equals(version, dismissedVersion, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These three commands differ only in the FollowUpDecision they pass to ResolveFollowUpAsync.
    /// </summary>
    [RelayCommand]
    private Task FollowUpDoneAsync(BriefingLine? line)
        => ResolveFollowUpAsync(line, FollowUpDecision.Done);

    [RelayCommand]
    private Task FollowUpSnoozeAsync(BriefingLine? line)
        => ResolveFollowUpAsync(line, FollowUpDecision.Snooze);

    [RelayCommand]
    private Task FollowUpDismissAsync(BriefingLine? line)
        => ResolveFollowUpAsync(line, FollowUpDecision.Dismissed);

    private async Task ResolveFollowUpAsync(BriefingLine? line, FollowUpDecision decision)
    {
        // A null line, or a line without a MemoryId, returns at once, with no repository call and
        // no status change.
        if (line?.MemoryId is not { } memoryId) { return; }
        await _repository.ResolveFollowUpAsync(_viewerCreatorId, memoryId, decision, _clock.UtcNow, TimeZoneInfo.Local);
        // Only WorthAsking and ComingUp are pruned here; CheckIns and RecentlyRemembered keep
        // their lines until the next LoadAsync. ToList snapshots the matches first, because
        // removing items while enumerating the ObservableCollection would throw.
        foreach (var collection in new[] { WorthAsking, ComingUp })
        {
            foreach (var item in collection.Where(x => x.MemoryId == memoryId).ToList())
            {
                collection.Remove(item);
            }
        }
        HasWorthAsking = WorthAsking.Count > 0;
        HasComingUp = ComingUp.Count > 0;
        // Viewer listeners are notified only when the line carries a ViewerId, and this happens
        // after the repository has recorded the decision.
        if (line.ViewerId is { } viewerId)
        {
            _viewerContext.NotifyMemoryChanged(viewerId);
        }
        ActionStatus = FollowUpLifecycle.Confirmation(decision);
    }

    [RelayCommand]
    private void OpenAbout() => NavigationRequested?.Invoke("About");

    [RelayCommand]
    private void ShowReleaseNotes()
    {
        // The window is given the main window when an application is running; Application.Current
        // or its MainWindow may be null.
        _releaseNotes.Open(WelriTiaProduct.Version, Application.Current?.MainWindow);
    }

    [RelayCommand]
    private async Task DismissWhatsNewAsync()
    {
        // The version is stored before the panel is cleared, so later loads keep the panel hidden
        // for this version and show it again only once the version changes.
        await _repository.SetSettingAsync("home.whatsnew.dismissed", WelriTiaProduct.Version);
        WhatsNew.Clear();
        HasWhatsNew = false;
    }

    [RelayCommand]
    private async Task DismissMemoryNoticeAsync()
    {
        // Stores the dismissal under its own key, so this notice and "What's new" are dismissed
        // independently.
        await _repository.SetSettingAsync(MemoryNoticeDismissedSettingKey, WelriTiaProduct.Version);
        HasMemoryNotice = false;
    }

    [RelayCommand]
    private void OpenFeedback() => NavigationRequested?.Invoke("Feedback");

    [RelayCommand]
    private void OpenViewerMemory() => NavigationRequested?.Invoke("Viewers");

    [RelayCommand]
    private void OpenMemoryReview() => NavigationRequested?.Invoke("ReviewMemories");

    [RelayCommand]
    private void OpenCalendar() => NavigationRequested?.Invoke("Calendar");

    [RelayCommand]
    private async Task ConnectTikTokAsync()
    {
        // Runs with no cancellation. Only InvalidOperationException is caught and shown in
        // ActionStatus; any other exception leaves the command.
        try { await _authentication.OpenAuthorizationAsync(CancellationToken.None); }
        catch (InvalidOperationException ex) { ActionStatus = ex.Message; }
    }

    [RelayCommand]
    private void OpenLiveRoom() => NavigationRequested?.Invoke("LiveRoom");

    [RelayCommand]
    private void StartStreaming() => NavigationRequested?.Invoke("StartStreaming");

    /// <summary>
    /// Reads the local clock directly rather than _clock. Hours 0 to 11 give "morning" and 12 to 17
    /// give "afternoon", so 17:59 is afternoon and 18:00 is evening.
    /// </summary>
    private static string PartOfDay() => DateTime.Now.Hour switch { < 12 => "morning", < 18 => "afternoon", _ => "evening" };
}
