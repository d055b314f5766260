/*
 * Holds two separate pieces. A view model loads, checks and saves a live-stream username, raises
 * ConnectRequested or DisconnectRequested for the host to act on, and turns the connector's status
 * into flags and text. A feedback sender posts category, message and version as JSON with the
 * stored entitlement token as a bearer credential. Each failure it reports is an
 * InvalidOperationException whose message is meant for display, and the feedback view model shows
 * that message unchanged.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Beacon.Core;
using Beacon.Infrastructure;
using System.Threading.Tasks;

namespace Beacon.App;

public sealed partial class EulerSetupViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly IEulerSettingsStore _settings;
    private readonly EulerConnector? _connector;

    public EulerSetupViewModel(IEulerSettingsStore settings, EulerConnector? connector = null)
    {
        _settings = settings;
        _connector = connector;
        // StatusChanged may fire on any thread. The status is applied directly when there is no
        // WPF dispatcher or the caller is already on its thread, and otherwise it is queued to the
        // UI thread.
        if (_connector is not null) _connector.StatusChanged += status =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                ApplyStatus(status);
                return;
            }
            dispatcher.BeginInvoke(new Action(() => ApplyStatus(status)));
        };
    }
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isConnected;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isWaiting;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isUnavailable;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isSetupOpen;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _username = string.Empty;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _statusText = "Connect your TikTok LIVE to WelriTia.";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _headline = "TikTok";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _detail = "Connect your TikTok LIVE to WelriTia.";

    /// <summary>
    /// Both computed properties depend on Username but are not generated, so every method that
    /// changes Username raises them by hand.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Username);
    public string DisplayUsername => string.IsNullOrWhiteSpace(Username) ? string.Empty : "@" + Username.TrimStart('@');

    public event Action? ConnectRequested;
    public event Action? DisconnectRequested;

    public async Task LoadAsync()
    {
        var settings = await _settings.LoadAsync();
        // A stored value that fails normalization becomes an empty username.
        Username = EulerUsername.Normalize(settings.Username) ?? string.Empty;
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(DisplayUsername));
        // Without a connector the view shows a Stopped status, which leaves all three state flags
        // false.
        ApplyStatus(_connector?.Status ?? new ConnectorStatus(ConnectorState.Stopped, "TikTok is not connected."));
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenSetup() => IsSetupOpen = true;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CancelSetup() => IsSetupOpen = false;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task SaveUsernameAsync()
    {
        // A null result means the input is invalid. Nothing is saved, the setup panel stays open,
        // and the error goes to both StatusText and Detail.
        var normalized = EulerUsername.Normalize(Username);
        if (normalized is null)
        {
            StatusText = "Enter a valid TikTok username, such as @yourname.";
            Headline = "TikTok needs a username";
            Detail = StatusText;
            return;
        }

        Username = normalized;
        // The save is awaited before ConnectRequested is raised, so handlers run only after it has
        // completed.
        await _settings.SaveAsync(new EulerSettings { Username = normalized });
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(DisplayUsername));
        IsSetupOpen = false;
        Headline = "TikTok";
        Detail = $"Connecting to @{normalized}…";
        StatusText = Detail;
        ConnectRequested?.Invoke();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task DisconnectAsync()
    {
        // Saves an empty EulerSettings, then resets the flags and text locally instead of waiting
        // for a status update from the connector.
        await _settings.SaveAsync(new EulerSettings());
        Username = string.Empty;
        IsSetupOpen = false;
        IsConnected = false;
        IsWaiting = false;
        IsUnavailable = false;
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(DisplayUsername));
        Headline = "TikTok";
        Detail = "Connect your TikTok LIVE to WelriTia.";
        StatusText = Detail;
        DisconnectRequested?.Invoke();
    }

    /// <summary>
    /// Connected without an event yet means waiting for the LIVE; NeedsAttention and the failure
    /// states mean TikTok Direct can't be used until the user acts. The connector's message is shown
    /// as it is.
    /// </summary>
    private void ApplyStatus(ConnectorStatus status)
    {
        IsConnected = status.State == ConnectorState.Connected;
        // Connected with no LastEventAt sets both IsConnected and IsWaiting.
        IsWaiting = status.State is ConnectorState.Connecting or ConnectorState.Reconnecting
            || (IsConnected && status.LastEventAt is null);
        // Any state not listed here, such as Stopped, leaves IsUnavailable false and keeps the
        // plain headline.
        IsUnavailable = status.State is ConnectorState.NeedsAttention or ConnectorState.NotConfigured or ConnectorState.Error or ConnectorState.Failed;
        Headline = IsUnavailable ? "TikTok needs attention" : "TikTok";
        Detail = status.Message;
        StatusText = status.Message;
    }
}

public sealed class FeedbackSender : IFeedbackSender
{
    private HttpClient http;
    private IEntitlementStore entitlements;

    public FeedbackSender(HttpClient client, IEntitlementStore entitlements)
    {
        http = client;
        this.entitlements = entitlements;
    }

    public const string EndpointSettingKey = "feedback.endpoint";
    /// <summary>
    /// Stays null when the two-argument constructor is used, and in that case every request goes to
    /// the built-in address.
    /// </summary>
    private IBeaconRepository? settings;

    /// <summary>
    /// Posts to the address in the <c>feedback.endpoint</c> setting when one is set, read on each
    /// send, else to the product's own address.
    /// </summary>
    public FeedbackSender(HttpClient client, IEntitlementStore entitlements, IBeaconRepository settings)
        : this(client, entitlements) => this.settings = settings;

    public async Task SendAsync(string category, string message, string version)
    {
        var entitlement = await entitlements.LoadAsync();
        // A missing entitlement or a blank token stops the send before any request is made. The
        // exception's message is what the feedback view shows.
        if (string.IsNullOrWhiteSpace(entitlement?.Token))
            throw new InvalidOperationException("Activate WelriTia before sending feedback, or email help@welritia.example.");

        // The setting is read on every send, and a null or empty value falls back to the built-in
        // address.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            settings is not null && await settings.GetSettingAsync(EndpointSettingKey) is { Length: > 0 } endpoint ? endpoint : "https://welritia.example/api/feedback");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", entitlement.Token);
        // The anonymous type gives the JSON body the properties category, message and version.
        request.Content = JsonContent.Create(new { category, message, version });
        using var response = await http.SendAsync(request);
        // 429 and 401 are checked first so they get their own messages. Any other non-success
        // status gets the general message, and a success status returns normally.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("You’ve sent a few messages recently. Please wait five minutes and try again.");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("We couldn’t verify your activation. Please try again later or email help@welritia.example.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Feedback couldn’t be sent. Your draft is still here. Try again or email help@welritia.example.");
    }
}
