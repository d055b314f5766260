/*
 * Backs the setup screen for a local event-provider connection: it keeps a list of stored
 * connection profiles, copies the selected one into editable observable fields, validates edits
 * and writes them back through the profile store, and drives one chat session from the connector.
 * LoadAsync must run first, since it loads the profile collection, resolves the creator id for the
 * active profile and subscribes to connector status. RefreshProfiles and LoadEditor carry a stored
 * profile into the editor fields, while SaveProfileAsync and SaveAndConnectAsync carry edits back.
 * Connector status and session events are marshalled onto the WPF dispatcher before they update
 * the display, and each status update also stores reconnect data on the selected profile.
 */
using System.Collections.ObjectModel;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class TikFinitySetupViewModel : ObservableObject
{
    readonly ITikFinityConnector _connector;
    readonly ITikFinityProfileStore _profileStore;
    readonly ITikFinitySettingsStore _legacySettingsStore;
    readonly ITikFinitySourceValidator _sourceValidator;
    readonly ITikFinityEndpointValidator _endpointValidator;
    readonly ITikFinityConnectionProbe _connectionProbe;
    readonly ITikFinityProfileSwitcher _profileSwitcher;
    readonly IBeaconRepository _repository;
    /// <summary>
    /// The in-memory profile collection that every save writes in full; commands that reload from
    /// the store replace this reference, so the Profiles list must be rebuilt afterwards.
    /// </summary>
    TikFinityProfileCollection _collection = new();
    /// <summary>
    /// The session opened by ConnectAsync; a non-null value means a session is open, so
    /// ConnectAsync refuses to open a second one.
    /// </summary>
    IChatSession? _testSession;
    /// <summary>
    /// The creator id that new sessions are opened for, resolved from the active profile's id in
    /// LoadAsync and replaced only after a successful profile switch.
    /// </summary>
    Guid _creatorId;
    /// <summary>
    /// True while RefreshProfiles rebuilds the list, so that changing SelectedProfile does not load
    /// the editor midway; RefreshProfiles loads it once afterwards.
    /// </summary>
    bool _loading;

    /// <summary>
    /// The toolkit source generator turns each of these fields into a public notifying property and
    /// a partial On…Changed hook; the hooks for SelectedProfile and DockUrl are implemented below.
    /// </summary>
    [ObservableProperty] TikFinityConnectionProfile? _selectedProfile;
    [ObservableProperty] string _profileName = "Main TikTok";
    [ObservableProperty] string _personalSourceUrl = string.Empty;
    [ObservableProperty] string _sourceCustomerId = "Not configured";
    [ObservableProperty] string _dockId = "Not configured";
    [ObservableProperty] string _widgetType = "Not configured";
    [ObservableProperty] string _eventEndpoint = "ws://localhost:21213/";
    [ObservableProperty] bool _advancedMode;
    [ObservableProperty] bool _autoConnect;
    [ObservableProperty] bool _processChat = true;
    [ObservableProperty] bool _processJoins = true;
    [ObservableProperty] bool _processFollows = true;
    [ObservableProperty] bool _processShares = true;
    [ObservableProperty] bool _processGifts = true;
    [ObservableProperty] bool _processSubscriptions = true;
    [ObservableProperty] bool _processTreasureChests = true;
    [ObservableProperty] string _connectionStatus = "Offline";
    [ObservableProperty] string _connectionMessage = "Searching for TikFinity";
    [ObservableProperty] string _lastEventTime = "No events received";
    [ObservableProperty] string _lastSuccessfulConnection = "Never";
    [ObservableProperty] int _reconnectCount;
    [ObservableProperty] string _currentSessionState = "No WelriTia session";
    [ObservableProperty] string _sourceValidationMessage =
        "Paste an optional personal activity-feed or dock URL.";
    [ObservableProperty] string _endpointValidationMessage =
        "Using the documented local Event API.";
    [ObservableProperty] string _connectionTestStatus = "Not tested";
    [ObservableProperty] string _eventTestResult = "Waiting for an event test.";
    [ObservableProperty] string _setupStatus = "Settings remain local to this PC.";
    [ObservableProperty] bool _hasValidatedSource;
    [ObservableProperty] bool _isActiveProfile;
    [ObservableProperty] bool _showAdvanced;
    [ObservableProperty] string _dockUrl = string.Empty;
    [ObservableProperty] string _dockUrlMessage = string.Empty;
    [ObservableProperty] bool _canConnect;
    [ObservableProperty] bool _isDockUrlHighlighted;
    [ObservableProperty] string _providerStatus = "Not connected";
    [ObservableProperty] string _providerStatusDetail = "Paste your OBS Dock URL and choose Connect.";

    public ObservableCollection<TikFinityConnectionProfile> Profiles { get; } = [];

    public string ConnectionMethod =>
        "TikFinity documented local Event API · " + EventEndpoint;

    /// <summary>
    /// Computed on demand; RefreshProfiles raises its change notification because nothing else
    /// tracks changes to ActiveProfileId.
    /// </summary>
    public string ActiveProfileName =>
        _collection.Profiles.FirstOrDefault(x => x.Id == _collection.ActiveProfileId)?.Name
        ?? "None";

    public TikFinitySetupViewModel(
        ITikFinityConnector connector,
        ITikFinityProfileStore profileStore,
        ITikFinitySettingsStore legacySettingsStore,
        ITikFinitySourceValidator sourceValidator,
        ITikFinityEndpointValidator endpointValidator,
        ITikFinityConnectionProbe connectionProbe,
        ITikFinityProfileSwitcher profileSwitcher,
        IBeaconRepository repository)
    {
        _connector = connector;
        _profileStore = profileStore;
        _legacySettingsStore = legacySettingsStore;
        _sourceValidator = sourceValidator;
        _endpointValidator = endpointValidator;
        _connectionProbe = connectionProbe;
        _profileSwitcher = profileSwitcher;
        _repository = repository;
    }

    public async Task LoadAsync()
    {
        // First throws unless the store returns a collection whose ActiveProfileId matches one of
        // its profiles.
        _collection = await _profileStore.LoadAsync();
        var active = _collection.Profiles.First(x => x.Id == _collection.ActiveProfileId);
        // The identity key combines a fixed prefix with the profile id in "N" format (32 hex
        // digits, no hyphens), so each profile maps to its own creator record.
        var creator = await _repository.GetOrCreateCreatorForIdentityAsync(
            Platform.Unknown, $"tikfinity-profile:{active.Id:N}", active.Name);
        _creatorId = creator.Id;
        RefreshProfiles(_collection.Profiles.FirstOrDefault(x => x.Id == _collection.ActiveProfileId));
        // Removing before adding keeps exactly one handler when LoadAsync runs more than once.
        _connector.StatusChanged -= OnConnectorStatus;
        _connector.StatusChanged += OnConnectorStatus;
        ApplyStatus(_connector.Status);
    }

    partial void OnSelectedProfileChanged(TikFinityConnectionProfile? value)
    {
        // Null is ignored, so clearing the list does not wipe the editor fields.
        if (!_loading && value != null) LoadEditor(value);
    }

    partial void OnDockUrlChanged(string value)
    {
        // Any non-blank text enables Connect; the URL is only checked when SaveAndConnectAsync
        // parses it.
        CanConnect = !string.IsNullOrWhiteSpace(value);
        // Editing the URL dismisses the previous parse error.
        if (DockUrlMessage.Length > 0) DockUrlMessage = string.Empty;
    }

    [RelayCommand]
    void ValidateSource()
    {
        // Only updates the displayed fields; nothing is stored until a save command runs.
        var result = _sourceValidator.Validate(PersonalSourceUrl);
        HasValidatedSource = result.IsValid;
        SourceValidationMessage = result.Message;
        SourceCustomerId = result.CustomerId ?? "Not configured";
        DockId = result.DockId ?? "Not configured";
        WidgetType = result.WidgetType ?? "Not configured";
    }

    [RelayCommand]
    void ValidateEndpoint()
    {
        // The endpoint result is shown here but not stored; SaveProfileAsync checks it again
        // before writing.
        var result = _endpointValidator.Validate(EventEndpoint, AdvancedMode);
        EndpointValidationMessage = result.Message;
    }

    [RelayCommand]
    void ResetEndpoint()
    {
        EventEndpoint = "ws://localhost:21213/";
        AdvancedMode = false;
        EndpointValidationMessage = "Restored the documented TikFinity local Event API.";
    }

    [RelayCommand]
    async Task SaveProfileAsync()
    {
        if (SelectedProfile == null) return;
        // The endpoint is checked before the source, so when both are invalid only the endpoint
        // message is shown and nothing is written.
        var endpoint = _endpointValidator.Validate(EventEndpoint, AdvancedMode);
        if (!endpoint.IsValid)
        {
            SetupStatus = endpoint.Message;
            return;
        }
        // An empty source URL is allowed. In that case source stays null and the source-field
        // assignments below clear all stored source fields on the profile.
        TikFinitySourceValidation? source = null;
        if (!string.IsNullOrWhiteSpace(PersonalSourceUrl))
        {
            source = _sourceValidator.Validate(PersonalSourceUrl);
            if (!source.IsValid)
            {
                SetupStatus = source.Message;
                return;
            }
        }

        // A blank name falls back to a default; any other name is stored trimmed, so "  Main  " is
        // saved as "Main".
        SelectedProfile.Name = string.IsNullOrWhiteSpace(ProfileName) ? "TikFinity Profile" : ProfileName.Trim();
        // Endpoint is assumed to be non-null whenever IsValid is true; the stored value is its
        // normalised AbsoluteUri rather than the raw text.
        SelectedProfile.EventEndpoint = endpoint.Endpoint!.AbsoluteUri;
        SelectedProfile.AdvancedEndpointEnabled = AdvancedMode;
        SelectedProfile.AutoConnect = AutoConnect;
        SelectedProfile.PersonalSourceUrl = source?.SanitizedUri?.AbsoluteUri;
        SelectedProfile.SourceCustomerId = source?.CustomerId;
        SelectedProfile.DockId = source?.DockId;
        SelectedProfile.WidgetType = source?.WidgetType;
        // All field changes are applied to the shared profile object before the save, so they stay
        // in memory even if the save then fails.
        ApplyFiltersToProfile(SelectedProfile);
        SelectedProfile.LastUsedAt = DateTimeOffset.UtcNow;
        try
        {
            await _profileStore.SaveAsync(_collection);
            // The older settings store only mirrors the filters of the active profile; editing an
            // inactive profile leaves it unchanged.
            if (SelectedProfile.Id == _collection.ActiveProfileId)
                await SaveLegacyFiltersAsync();
            SetupStatus = "TikFinity connection profile saved locally.";
            // The list is rebuilt because a new name can change the sorted order.
            RefreshProfiles(SelectedProfile);
        }
        catch (InvalidOperationException ex)
        {
            SetupStatus = ex.Message;
        }
    }

    [RelayCommand]
    async Task AddProfileAsync()
    {
        // The number counts the profile being added: with one existing profile count is 2 and the
        // special backup name is used; with two existing profiles the name ends in 3.
        var count = _collection.Profiles.Count + 1;
        var profile = new TikFinityConnectionProfile
        {
            Name = count == 2 ? "Backup Account" : $"TikFinity Profile {count}"
        };
        _collection.Profiles.Add(profile);
        // The new profile is saved at once with its defaults, before any fields are edited.
        await _profileStore.SaveAsync(_collection);
        RefreshProfiles(profile);
        SetupStatus = "New isolated connection profile created.";
    }

    [RelayCommand]
    async Task MakeActiveAsync()
    {
        if (SelectedProfile == null) return;
        // Reconnecting counts as an active session, so the switcher is told to disconnect even
        // while the connector is still retrying.
        var activeSession = _connector.Status.State is ConnectorState.Connected
            or ConnectorState.Reconnecting;
        // The creator is resolved before switching, using the same key scheme as LoadAsync, so the
        // switcher receives both ids.
        var targetCreator = await _repository.GetOrCreateCreatorForIdentityAsync(
            Platform.Unknown, $"tikfinity-profile:{SelectedProfile.Id:N}", SelectedProfile.Name);
        var result = await _profileSwitcher.SwitchAsync(
            targetCreator.Id,
            SelectedProfile.Id,
            activeSession,
            () => Task.FromResult(System.Windows.MessageBox.Show(
                "Switching profiles will disconnect and reconnect the current TikFinity session. Continue?",
                "Switch TikFinity profile",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes));
        if (result == TikFinityProfileSwitchResult.Switched)
        {
            _creatorId = targetCreator.Id;
            // Reloaded from the store so the new ActiveProfileId is visible, and the editor then
            // shows the profile that is now active.
            _collection = await _profileStore.LoadAsync();
            RefreshProfiles(_collection.Profiles.First(x => x.Id == _collection.ActiveProfileId));
            SetupStatus = "Active profile switched safely.";
        }
        else
        {
            SetupStatus = result == TikFinityProfileSwitchResult.Cancelled
                ? "Profile switch cancelled."
                : "Profile could not be switched.";
        }
    }

    [RelayCommand]
    async Task RemoveSourceAsync()
    {
        if (SelectedProfile == null) return;
        await _profileStore.RemoveSourceAsync(SelectedProfile.Id);
        _collection = await _profileStore.LoadAsync();
        // SelectedProfile.Id is read while First runs, before RefreshProfiles replaces the
        // selection with the reloaded instance; First throws if that id is no longer in the store.
        RefreshProfiles(_collection.Profiles.First(x => x.Id == SelectedProfile.Id));
        SourceValidationMessage = "Personal TikFinity source removed.";
    }

    [RelayCommand]
    void ReplaceSource()
    {
        // Only the editor is cleared; the stored source stays until the profile is saved or
        // RemoveSourceAsync runs.
        PersonalSourceUrl = string.Empty;
        HasValidatedSource = false;
        SourceValidationMessage = "Paste the replacement TikFinity activity-feed or dock URL.";
    }

    [RelayCommand]
    async Task TestSocketAsync()
    {
        var endpoint = _endpointValidator.Validate(EventEndpoint, AdvancedMode);
        if (!endpoint.IsValid)
        {
            ConnectionTestStatus = endpoint.Message;
            return;
        }
        ConnectionTestStatus = "Searching for TikFinity";
        // Probes the endpoint without opening a session, so it leaves _testSession and the
        // connector state unchanged.
        var result = await _connectionProbe.TestAsync(endpoint.Endpoint!);
        ConnectionTestStatus = result.Status + " — " + result.Message;
    }

    [RelayCommand]
    async Task SaveAndConnectAsync()
    {
        IsDockUrlHighlighted = false;
        // The dock URL yields both the event endpoint and the source fields, so this path does not
        // use the separate endpoint and source validators.
        var setup = TikFinityDockUrl.Parse(DockUrl);
        if (!setup.IsValid)
        {
            DockUrlMessage = setup.Message;
            ProviderStatus = "Not connected";
            ProviderStatusDetail = "Check the OBS Dock URL above.";
            return;
        }

        DockUrlMessage = string.Empty;

        // With no profile selected the parsed values are discarded and the connection goes ahead
        // without saving.
        if (SelectedProfile != null)
        {
            SelectedProfile.EventEndpoint = setup.Endpoint!.AbsoluteUri;
            SelectedProfile.SourceCustomerId = setup.CustomerId;
            SelectedProfile.DockId = setup.DockId;
            SelectedProfile.WidgetType = setup.WidgetType;
            SelectedProfile.PersonalSourceUrl = setup.SanitizedUri?.AbsoluteUri;
            SelectedProfile.LastUsedAt = DateTimeOffset.UtcNow;
            // The editor endpoint is synced so that ConnectAsync's failure diagnosis probes the
            // endpoint just saved.
            EventEndpoint = SelectedProfile.EventEndpoint;

            try
            {
                await _profileStore.SaveAsync(_collection);
            }
            catch (InvalidOperationException ex)
            {
                DockUrlMessage = ex.Message;
                return;
            }
        }

        ProviderStatus = "Connecting to TikFinity…";
        ProviderStatusDetail = "This usually takes a moment.";

        // ConnectAsync returns early while a session exists, so an open one is torn down first;
        // otherwise the new endpoint would never be used.
        if (_testSession != null)
            await DisconnectAsync();

        await ConnectAsync();
    }

    /// <summary>
    /// Called from outside the view model to draw attention to the dock URL field; the highlight is
    /// cleared at the start of SaveAndConnectAsync.
    /// </summary>
    public void HighlightDockSetup()
    {
        IsDockUrlHighlighted = true;
        ProviderStatus = "Not connected";
        ProviderStatusDetail = "Paste your OBS Dock URL below, then choose Connect.";
    }

    [RelayCommand]
    async Task ConnectAsync()
    {
        // Only one session at a time; a repeated Connect does nothing while one is open.
        if (_testSession != null) return;
        try
        {
            ConnectionStatus = "Searching for TikFinity";
            _testSession = await _connector.ConnectAsync(_creatorId);
            // The handler is attached before StartAsync so that events raised as soon as the
            // session starts are not missed.
            _testSession.EventReceived += OnTestEvent;
            await _testSession.StartAsync();
            CurrentSessionState = "Connected and waiting for events";
        }
        catch
        {
            await DisconnectAsync();
            var check = _endpointValidator.Validate(EventEndpoint, AdvancedMode);
            if (check.IsValid)
            {
                var result = await _connectionProbe.TestAsync(check.Endpoint!);
                ConnectionStatus = result.Status;
                ConnectionMessage = result.Message;
            }
            else
            {
                ConnectionStatus = "Connection failed";
                ConnectionMessage = check.Message;
            }
        }
    }

    [RelayCommand]
    async Task DisconnectAsync()
    {
        // The handler is detached before the reference is dropped so the old session can no longer
        // update this view model.
        if (_testSession != null) _testSession.EventReceived -= OnTestEvent;
        _testSession = null;
        // The connector is told to disconnect even when no session is held here.
        await _connector.DisconnectAsync();
        CurrentSessionState = "Disconnected";
    }

    [RelayCommand]
    async Task ReconnectAsync()
    {
        await DisconnectAsync();
        // This manual count sits alongside the connector's AttemptCount; ApplyStatus keeps the
        // larger of the two.
        ReconnectCount++;
        await ConnectAsync();
    }

    [RelayCommand]
    void OpenTikFinity()
    {
        try
        {
            // Searches the current user's and all users' Start Menu folders recursively and takes
            // the first shortcut whose name matches the pattern.
            var exe = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
            }.Where(System.IO.Directory.Exists).SelectMany(x =>
                System.IO.Directory.EnumerateFiles(x, "*TikFinity*.lnk", System.IO.SearchOption.AllDirectories))
                .FirstOrDefault();
            if (exe == null)
            {
                SetupStatus = "Open TikFinity on this PC, then choose your active LIVE.";
                return;
            }
            // Shell execution is needed because the match is a .lnk shortcut, not an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            { UseShellExecute = true });
            SetupStatus = "TikFinity opened.";
        }
        catch
        {
            SetupStatus = "Open TikFinity on this PC, then choose your active LIVE.";
        }
    }

    [RelayCommand]
    void ShowHelp()
    {
        SetupStatus =
            "Keep TikFinity open, connect it to your LIVE, then return here and choose Reconnect.";
    }

    public void SetDemonstrationState()
    {
        // Ensures at least two profiles, which also means index 0 below always exists; the added
        // profile is kept only in memory.
        if (_collection.Profiles.Count < 2)
            _collection.Profiles.Add(new TikFinityConnectionProfile { Name = "Backup Account" });
        // Index 0 is the first profile in stored order, which may differ from the first one in the
        // name-sorted list.
        RefreshProfiles(_collection.Profiles[0]);
        PersonalSourceUrl = "https://tikfinity.zerody.one/widget/activity-feed?cid=1234567&did=1";
        // Runs the real validator on the sample URL so the source fields are filled by the same
        // code as user input.
        ValidateSource();
        ConnectionStatus = "Receiving events";
        ConnectionMessage = "Local Event API connected successfully.";
        ConnectionTestStatus = "Connected to TikFinity — local socket test succeeded.";
        EventTestResult = "Event received successfully · sample_viewer · Comment · just now";
        LastEventTime = DateTimeOffset.Now.ToString("g");
        LastSuccessfulConnection = DateTimeOffset.Now.ToString("g");
        CurrentSessionState = "Event received · sample_viewer · Comment";
    }

    void RefreshProfiles(TikFinityConnectionProfile? selection)
    {
        _loading = true;
        Profiles.Clear();
        // The list is sorted by name, so it does not follow the order of the stored collection.
        foreach (var profile in _collection.Profiles.OrderBy(x => x.Name)) Profiles.Add(profile);
        // A null selection falls back to the first profile by name, or stays null when there are
        // none.
        SelectedProfile = selection ?? Profiles.FirstOrDefault();
        _loading = false;
        // Runs after _loading is reset, so the editor is loaded exactly once per refresh.
        if (SelectedProfile != null) LoadEditor(SelectedProfile);
        OnPropertyChanged(nameof(ActiveProfileName));
    }

    void LoadEditor(TikFinityConnectionProfile profile)
    {
        ProfileName = profile.Name;
        PersonalSourceUrl = profile.PersonalSourceUrl ?? string.Empty;
        SourceCustomerId = profile.SourceCustomerId ?? "Not configured";
        DockId = profile.DockId ?? "Not configured";
        WidgetType = profile.WidgetType ?? "Not configured";
        EventEndpoint = profile.EventEndpoint;
        AdvancedMode = profile.AdvancedEndpointEnabled;
        AutoConnect = profile.AutoConnect;
        ReconnectCount = profile.ReconnectCount;
        LastSuccessfulConnection = profile.LastSuccessfulConnectionAt?.ToLocalTime().ToString("g") ?? "Never";
        IsActiveProfile = profile.Id == _collection.ActiveProfileId;
        // DockUrl's change hook only fires when the value differs, so the message and CanConnect
        // are also set directly below for the case where it does not change.
        DockUrl = TikFinityDockUrl.Describe(profile) ?? string.Empty;
        DockUrlMessage = string.Empty;
        CanConnect = !string.IsNullOrWhiteSpace(DockUrl);
        ProcessChat = profile.ProcessChat;
        ProcessJoins = profile.ProcessJoins;
        ProcessFollows = profile.ProcessFollows;
        ProcessShares = profile.ProcessShares;
        ProcessGifts = profile.ProcessGifts;
        ProcessSubscriptions = profile.ProcessSubscriptions;
        ProcessTreasureChests = profile.ProcessTreasureChests;
    }

    /// <summary>
    /// Copies the editor's seven event filters onto the profile; the caller persists them.
    /// </summary>
    void ApplyFiltersToProfile(TikFinityConnectionProfile p)
    {
        p.ProcessChat = ProcessChat;
        p.ProcessJoins = ProcessJoins;
        p.ProcessFollows = ProcessFollows;
        p.ProcessShares = ProcessShares;
        p.ProcessGifts = ProcessGifts;
        p.ProcessSubscriptions = ProcessSubscriptions;
        p.ProcessTreasureChests = ProcessTreasureChests;
    }

    async Task SaveLegacyFiltersAsync()
    {
        // Load, change, save keeps any other fields in the older settings unchanged.
        var settings = await _legacySettingsStore.LoadAsync();
        settings.AutoConnect = AutoConnect;
        settings.ProcessChat = ProcessChat;
        settings.ProcessJoins = ProcessJoins;
        settings.ProcessFollows = ProcessFollows;
        settings.ProcessShares = ProcessShares;
        settings.ProcessGifts = ProcessGifts;
        settings.ProcessSubscriptions = ProcessSubscriptions;
        settings.ProcessTreasureChests = ProcessTreasureChests;
        await _legacySettingsStore.SaveAsync(settings);
    }

    void OnConnectorStatus(ConnectorStatus status) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(() => ApplyStatus(status));

    void ApplyProviderStatus(ConnectorStatus status)
    {
        (ProviderStatus, ProviderStatusDetail) = status.State switch
        {
            ConnectorState.Connected when status.LastEventAt == null => (
                "Connected to TikFinity",
                "Waiting for your first LIVE event."),
            ConnectorState.Connected => (
                "Connected to TikFinity",
                "Receiving LIVE events."),
            ConnectorState.Connecting => (
                "Connecting to TikFinity…",
                "This usually takes a moment."),
            ConnectorState.Reconnecting => (
                "TikFinity not detected",
                "Open TikFinity on this PC and connect it to your LIVE. WelriTia keeps trying."),
            ConnectorState.Failed => (
                "Connection failed",
                "Open TikFinity on this PC, then choose Connect again."),
            _ => (
                "Not connected",
                TikFinityDockUrl.IsConfigured(SelectedProfile)
                    ? "Choose Connect once TikFinity is open."
                    : "Paste your OBS Dock URL and choose Connect.")
        };
    }

    void ApplyStatus(ConnectorStatus status)
    {
        ApplyProviderStatus(status);
        ConnectionStatus = status.State switch
        {
            ConnectorState.Connected when status.LastEventAt == null => "Waiting",
            ConnectorState.Connected => "Receiving events",
            ConnectorState.Reconnecting => "Reconnecting",
            ConnectorState.Failed => "Connection failed",
            _ => "Offline"
        };
        ConnectionMessage = status.Message;
        LastEventTime = status.LastEventAt?.ToLocalTime().ToString("g") ?? "No events received";
        // Keeps the larger count, so after three manual reconnects an AttemptCount of 1 still
        // shows 3.
        ReconnectCount = Math.Max(ReconnectCount, status.AttemptCount);
        if (SelectedProfile != null)
        {
            SelectedProfile.ReconnectCount = ReconnectCount;
            if (status.State == ConnectorState.Connected)
            {
                // Set on every Connected status, including later ones, so it tracks the most
                // recent report rather than the first connection.
                LastSuccessfulConnection = DateTimeOffset.Now.ToString("g");
                SelectedProfile.LastSuccessfulConnectionAt = DateTimeOffset.UtcNow;
            }
            // Every status change saves the whole collection without waiting for the write to
            // finish.
            _ = _profileStore.SaveAsync(_collection);
        }
    }

    void OnTestEvent(ChatEvent value) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            LastEventTime = value.OccurredAt.ToLocalTime().ToString("g");
            // Falls back to Username when DisplayName is null; the time uses the long time format
            // "T", unlike the general "g" format used for LastEventTime.
            EventTestResult = $"Event received successfully · {value.DisplayName ?? value.Username} · {value.Type} · {value.OccurredAt.ToLocalTime():T}";
            ConnectionStatus = "Receiving events";
        });
}
