using System;
using System.Windows;
using Beacon.Core;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>
/// ViewModel for the BetterTok setup page.
///
/// Pattern: copy the link, paste it into BetterTok, send one chat message.
/// Connector status changes are applied on the UI thread.
/// </summary>
public sealed partial class BetterTokSetupViewModel : ObservableObject
{
    private readonly BetterTokTokenStore _tokens;
    private readonly IClipboardService _clipboard;
    private readonly BetterTokConnector? _connector;

    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _statusText = "Copy the link below and paste it into BetterTok.";
    [ObservableProperty] private string _copyConfirmation = string.Empty;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isWaiting;

    public BetterTokSetupViewModel(BetterTokTokenStore tokens, IClipboardService clipboard, BetterTokConnector? connector = null)
    {
        _tokens = tokens;
        _clipboard = clipboard;
        _connector = connector;
        if (_connector is not null)
        {
            _connector.StatusChanged += status =>
            {
                // Application.Current is null outside a running WPF app, so status is then applied
                // directly.
                var dispatcher = Application.Current?.Dispatcher;
                // Already on the UI thread (or no dispatcher): apply synchronously so ordering is
                // preserved.
                if (dispatcher is null || dispatcher.CheckAccess())
                {
                    ApplyStatus(status, _connector.LastUsername);
                    return;
                }
                // Queued rather than invoked so the connector's thread never blocks on the UI;
                // LastUsername is read when the queued call runs.
                dispatcher.BeginInvoke(new Action(() => ApplyStatus(status, _connector.LastUsername)));
            };
        }
    }

    /// <summary>Build the pasteable link from the stored token.</summary>
    public async System.Threading.Tasks.Task LoadAsync()
    {
        var token = await _tokens.GetOrCreateAsync();
        Url = BetterTok.Url(8787, token);
    }

    [RelayCommand]
    private void CopyLink()
    {
        // Nothing to copy before LoadAsync has produced a link.
        if (string.IsNullOrEmpty(Url)) return;
        _clipboard.SetText(Url);
        CopyConfirmation = "Copied. Paste it into BetterTok's Send Webhook, then send a chat message.";
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RegenerateLink()
    {
        // The old token stops matching, so the previously pasted link must be replaced.
        var token = await _tokens.RegenerateAsync();
        Url = BetterTok.Url(8787, token);
        // Cleared because a connection seen under the old token says nothing about the new link.
        IsConnected = false;
        CopyConfirmation = "New link created. Copy it and paste it into BetterTok again to replace the old one.";
        StatusText = "Copy the new link and paste it into BetterTok.";
    }

    /// <summary>
    /// The receiver reports Connected as soon as it listens; it counts as connected only once a
    /// comment has arrived (LastEventAt set). Any other state shows the connector's own message.
    /// </summary>
    private void ApplyStatus(ConnectorStatus status, string? lastUsername)
    {
        var listening = status.State == ConnectorState.Connected;
        IsConnected = listening && status.LastEventAt is not null;
        IsWaiting = listening && status.LastEventAt is null;
        StatusText = IsConnected
            ? string.IsNullOrWhiteSpace(lastUsername)
                ? "Receiving comments from BetterTok."
                : $"Receiving comments from BetterTok. Last comment from @{lastUsername.TrimStart('@')}."
            : IsWaiting ? "Waiting for BetterTok comments." : status.Message;
    }
}
