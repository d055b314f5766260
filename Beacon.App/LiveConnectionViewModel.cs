/*
 * Connects the LIVE status card to a chosen live provider and to the connector's status reports.
 * ConnectAsync checks that the provider can connect and saves it as the chosen provider in
 * settings. For providers other than BetterTok and Euler, it also probes the event endpoint before
 * raising SwitchRequested or ConnectRequested for other code to act on. Connector status changes
 * come back through Apply, which turns them into headline, detail and retry state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class LiveConnectionViewModel : ObservableObject
{
    private readonly ITikFinityConnector _connector;
    private readonly ITikFinityConnectionProbe _probe;
    private readonly ITikFinitySettingsStore _settings;
    private readonly ITikFinityProfileStore _profiles;
    /// <summary>
    /// Sticky: once any status reports an event time, it stays true for the rest of this instance's
    /// life.
    /// </summary>
    private bool _hasReceivedEvents;

    [ObservableProperty] private bool isConnected;
    [ObservableProperty] private string headline = "Connect WelriTia to your LIVE";
    [ObservableProperty] private string detail = "Choose your live source to start.";
    [ObservableProperty] private bool canRetry;
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Stays true until the first connected presentation, and hides Retry until then.
    /// </summary>
    [ObservableProperty] private bool isFirstTimeSetup = true;
    [ObservableProperty] private bool isBetterTokActive;
    [ObservableProperty] private bool isEulerActive;

    /// <summary>Providers the user can pick from.</summary>
    public ObservableCollection<LiveProvider> Providers { get; } =
        new(LiveProviderCatalog.All);

    public LiveProvider ActiveProvider { get; private set; } = LiveProviderCatalog.Default;

    public event Action? ConnectRequested;
    public event Action? SwitchRequested;
    public event Action? ManageRequested;
    public event Action<string>? ProviderChosen;

    public LiveConnectionViewModel(
        ITikFinityConnector connector,
        ITikFinityConnectionProbe probe,
        ITikFinitySettingsStore settings,
        ITikFinityProfileStore profiles)
    {
        _connector = connector;
        _probe = probe;
        _settings = settings;
        _profiles = profiles;
        // Marshals onto the UI thread so bound properties change on the dispatcher; if there is no
        // current Application, the update is dropped.
        _connector.StatusChanged += status => Application.Current?.Dispatcher.Invoke(() =>
        {
            // The card shows each status the connector reports; an event time means events arrived.
            Apply(status.State, status.LastEventAt is not null);
            // Only rewrites the detail while a connect attempt is in flight.
            if (status.State == ConnectorState.Connecting && IsBusy) Detail = "Connecting to live chat…";
        });
    }

    public async Task LoadAsync()
    {
        var settings = await _settings.LoadAsync();
        // An unknown or missing saved id falls back to the catalog default.
        ActiveProvider = LiveProviderCatalog.Find(settings.ProviderId) ?? LiveProviderCatalog.Default;
    }

    [RelayCommand]
    private async Task ConnectAsync(string providerId)
    {
        // An unknown id keeps the current active provider instead of failing.
        var provider = LiveProviderCatalog.Find(providerId) ?? ActiveProvider;
        // Unavailable providers only update the card text: settings, active provider and busy
        // state stay untouched, and Retry is hidden.
        if (!provider.CanConnect)
        {
            Headline = $"{provider.Name} isn't available yet";
            Detail = provider.UnavailableNote;
            CanRetry = false;
            return;
        }

        ActiveProvider = provider;
        IsBetterTokActive = string.Equals(provider.Id, "bettertok", StringComparison.OrdinalIgnoreCase);
        IsEulerActive = string.Equals(provider.Id, "euler", StringComparison.OrdinalIgnoreCase);
        ProviderChosen?.Invoke(provider.Id);

        IsBusy = true;
        try
        {
            var settings = await _settings.LoadAsync();
            // Compares the saved id with the chosen one, ignoring case, to decide whether
            // SwitchRequested or ConnectRequested is raised.
            var switching = !string.Equals(settings.ProviderId, provider.Id, StringComparison.OrdinalIgnoreCase);
            settings.ProviderId = provider.Id;
            await _settings.SaveAsync(settings);

            // BetterTok and Euler skip the probe; any other provider tests the active profile's
            // endpoint, or the local default when there is no profile.
            if (!IsBetterTokActive && !IsEulerActive)
            {
                var profile = await _profiles.GetActiveAsync();
                var endpoint = profile?.EventEndpoint ?? "ws://localhost:21213/";
                var probeResult = await _probe.TestAsync(new Uri(endpoint));
                if (!probeResult.Success)
                {
                    Headline = probeResult.Status;
                    Detail = probeResult.Message;
                    CanRetry = true;
                    // A failed probe returns without raising either event and offers Retry; the
                    // new provider id stays saved.
                    return;
                }
            }

            // Reached only after settings were saved and any probe passed.
            if (switching) SwitchRequested?.Invoke();
            else ConnectRequested?.Invoke();
        }
        catch (Exception)
        {
            Headline = $"Couldn't connect to {provider.Name}";
            Detail = $"Make sure {provider.Name} is running and try again.";
            CanRetry = true;
        }
        finally
        {
            // Runs on every path, including the early return after a failed probe.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Manage() => ManageRequested?.Invoke();

    public void Apply(ConnectorState state, bool hasReceivedEvents)
    {
        _hasReceivedEvents |= hasReceivedEvents;
        var presentation = LiveConnectionPresentation.From(state, ActiveProvider, _hasReceivedEvents);
        IsConnected = presentation.IsConnected;
        Headline = presentation.Headline;
        Detail = presentation.Detail;
        // Retry is never offered during first-time setup, even if the presentation allows it.
        CanRetry = presentation.CanRetry && !IsFirstTimeSetup;
        if (presentation.IsConnected) IsFirstTimeSetup = false;
    }
}
