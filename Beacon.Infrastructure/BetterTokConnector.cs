/*
 * Creates one chat session on demand around a loopback BetterTok receiver and forwards that
 * receiver's status changes and chat events to this connector's subscribers. ConnectAsync only
 * makes sure a token exists and builds the receiver; the network listener opens later, when the
 * caller runs StartAsync on the returned session. DisconnectAsync disposes that session.
 * BetterTokChatSession attaches its relay handler to the receiver on start and removes it on stop,
 * so chat events flow from the receiver to the session and then to the connector.
 */
using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// Chat connector that listens for HTTP POSTs from BetterTok Desktop.
/// </summary>
public sealed class BetterTokConnector : ILiveConnector, IChatConnector, IAsyncDisposable
{
    private readonly BetterTokTokenStore tokens;
    private readonly ILoggerFactory loggerFactory;
    /// <summary>
    /// Guards _session and _receiver and is held only for short checks and assignments, never
    /// across an await.
    /// </summary>
    private readonly object _gate = new();
    private BetterTokChatSession? _session;
    private BetterTokReceiver? _receiver;

    public BetterTokConnector(BetterTokTokenStore tokens, ILoggerFactory loggerFactory)
    {
        this.tokens = tokens;
        this.loggerFactory = loggerFactory;
        Status = new ConnectorStatus(ConnectorState.Disconnected, "BetterTok is not connected.");
    }

    public string Name => "BetterTok Desktop";
    public bool IsAvailable => true;

    public ConnectorStatus Status { get; private set; }
    public event Action<ConnectorStatus>? StatusChanged;
    public event Action<ChatEvent>? EventReceived;

    /// <summary>
    /// The last speaker login BetterTok reported.
    /// </summary>
    public string? LastUsername => _receiver?.LastUsername;

    /// <summary>
    /// The receiver needs no network side effects, so we stay offline until
    /// <see cref="IChatSession.StartAsync"/> actually puts it on the wire.
    /// </summary>
    public async Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Repeated connects return the existing session and skip the token store.
            if (_session is not null) return _session;
        }

        // Ensure a token exists before the creator copies one out of the app.
        await tokens.GetOrCreateAsync(cancellationToken);
        // The token callback reads the stored token on every request through PeekAsync, so a
        // regenerated token applies without rebuilding the receiver.
        var receiver = new BetterTokReceiver(
            8787,
            ct => tokens.PeekAsync(ct),
            loggerFactory.CreateLogger<BetterTokReceiver>());

        lock (_gate)
        {
            // Checked again because another caller may have finished connecting during the await;
            // in that case the receiver built here is dropped without ever having been started.
            if (_session is not null) return _session;
            _receiver = receiver;
            _session = new BetterTokChatSession(receiver);
            // Receiver status goes through SetStatus so the Status property follows the listener's
            // real state.
            receiver.StatusChanged += OnStatusChanged;
            _session.EventReceived += OnEventReceived;
            return _session;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        BetterTokChatSession? session;
        lock (_gate)
        {
            // Taking and clearing the session under the lock means two concurrent disconnects
            // dispose it only once; the disposal itself happens outside the lock because it
            // awaits.
            session = _session;
            _session = null;
        }
        if (session is not null)
        {
            session.EventReceived -= OnEventReceived;
            await session.DisposeAsync();
        }
        // Published even when there was no session, so Status always ends as Disconnected.
        SetStatus(new ConnectorStatus(ConnectorState.Disconnected, "Disconnected from BetterTok."));
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private void OnStatusChanged(ConnectorStatus status) => SetStatus(status);
    private void OnEventReceived(ChatEvent chatEvent) => EventReceived?.Invoke(chatEvent);

    private void SetStatus(ConnectorStatus status)
    {
        // Status is assigned before the event fires so handlers that read Status see the new
        // value.
        Status = status;
        StatusChanged?.Invoke(status);
    }
}

/// <summary>
/// The per-session chat source that relays the receiver's events.
/// </summary>
public sealed class BetterTokChatSession : IChatSession, IAsyncDisposable
{
    private readonly BetterTokReceiver receiver;
    private readonly object _relayGate = new();

    public BetterTokChatSession(BetterTokReceiver receiver)
    {
        this.receiver = receiver;
        SessionId = Guid.NewGuid();
    }

    public Guid SessionId { get; }

    public event Action<ChatEvent>? EventReceived;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_relayGate)
        {
            // Removing before adding keeps exactly one Relay subscription when StartAsync is
            // called more than once, since removing a handler that is not attached does nothing.
            receiver.EventReceived -= Relay;
            receiver.EventReceived += Relay;
        }
        return receiver.StartAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        receiver.EventReceived -= Relay;
        await receiver.StopAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // The receiver's own DisposeAsync calls StopAsync again, which returns early because its
        // fields were already cleared.
        await StopAsync();
        await receiver.DisposeAsync();
    }

    private void Relay(ChatEvent chatEvent) => EventReceived?.Invoke(chatEvent);
}
