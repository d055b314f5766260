using System.Net.WebSockets;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Integrations.TikTok;

/// <summary>
/// The "tikfinity" provider: reads TikFinity's local Event API at the active profile's endpoint.
/// </summary>
public sealed class TikFinityConnector : ILiveConnector, IChatConnector, IAsyncDisposable
{
    private readonly ITikFinityProfileStore _profiles;
    private readonly ITikFinityWebSocketFactory _sockets;
    private readonly TimeSpan _staleAfter;
    /// <summary>
    /// Guards _session only. Status and events are raised outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private TikFinityChatSession? _session;

    public TikFinityConnector(ITikFinityProfileStore profiles, ITikFinityWebSocketFactory sockets, TimeSpan? staleAfter = null)
    {
        _profiles = profiles;
        _sockets = sockets;
        // How long one receive may stay silent before Stale is published. Two minutes unless a
        // value is given.
        _staleAfter = staleAfter ?? TimeSpan.FromMinutes(2);
        Status = new ConnectorStatus(ConnectorState.Disconnected, "TikFinity is not connected.", Platform: Platform.TikTok);
    }

    public string Name => "TikFinity";
    public bool IsAvailable => true;
    public ConnectorStatus Status { get; private set; }
    public event Action<ConnectorStatus>? StatusChanged;
    public event Action<ChatEvent>? EventReceived;

    /// <summary>Returns the running session if there is one; the caller starts a new one.</summary>
    public async Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Fast path: a running session is returned without reading the profile store.
        lock (_gate)
            if (_session is not null) return _session;

        var profile = await _profiles.GetActiveAsync(cancellationToken);
        // A blank or unusable stored endpoint falls back to TikFinity's documented local API.
        if (!Uri.TryCreate(profile?.EventEndpoint, UriKind.Absolute, out var endpoint))
            endpoint = new Uri(TikFinityDockUrl.DefaultEndpoint);

        lock (_gate)
        {
            // Checked again because another caller may have created a session while the profile
            // was awaited. The later caller then gets that session, and its own endpoint is
            // discarded.
            if (_session is not null) return _session;
            _session = new TikFinityChatSession(endpoint, _sockets, _staleAfter);
            // Hooked before the session is returned, so nothing published after the caller's
            // StartAsync is missed.
            _session.StatusChanged += SetStatus;
            _session.EventReceived += OnEventReceived;
            return _session;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        TikFinityChatSession? session;
        // Taken out under the lock, so a concurrent ConnectAsync builds a fresh session instead of
        // returning the one being disposed.
        lock (_gate)
        {
            session = _session;
            _session = null;
        }
        if (session is not null)
        {
            // Unhooked before disposal, so the session's own Disconnected status is dropped and
            // the connector publishes its own, keeping LastEventAt.
            session.StatusChanged -= SetStatus;
            session.EventReceived -= OnEventReceived;
            await session.DisposeAsync();
        }
        SetStatus(new ConnectorStatus(ConnectorState.Disconnected, "Disconnected from TikFinity.", Status.LastEventAt, Platform: Platform.TikTok));
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private void OnEventReceived(ChatEvent chatEvent) => EventReceived?.Invoke(chatEvent);

    private void SetStatus(ConnectorStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}

/// <summary>One connect → receive → reconnect cycle against one TikFinity endpoint.</summary>
public sealed class TikFinityChatSession : IChatSession, IAsyncDisposable
{
    /// <summary>
    /// Indexed by failed attempts since the last open socket. From the fifth failure on, the wait
    /// stays at 30 seconds.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    ];

    private readonly Uri _endpoint;
    private readonly ITikFinityWebSocketFactory _sockets;
    private readonly TimeSpan _staleAfter;
    private readonly TikFinityEventDeduplicator _deduplicator = new();
    private CancellationTokenSource? _lifetime;
    private Task? _runTask;
    private ITikFinityWebSocket? _socket;
    private DateTimeOffset? _lastEventAt;

    public TikFinityChatSession(Uri endpoint, ITikFinityWebSocketFactory sockets, TimeSpan staleAfter)
    {
        _endpoint = endpoint;
        _sockets = sockets;
        _staleAfter = staleAfter;
    }

    public Guid SessionId { get; } = Guid.NewGuid();
    public event Action<ChatEvent>? EventReceived;
    public event Action<ConnectorStatus>? StatusChanged;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second StartAsync while running does nothing. After StopAsync, _runTask is null and
        // the session can start again.
        if (_runTask is not null) return Task.CompletedTask;
        // Linked, so either the caller's token or StopAsync ends the run loop.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runTask = RunAsync(_lifetime.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var lifetime = _lifetime;
        // Never started or already stopped: nothing happens and no Disconnected status is
        // published.
        if (lifetime is null) return;
        // Cancelled before the socket is closed, so the run loop sees cancellation and does not
        // reconnect.
        lifetime.Cancel();
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try { await socket.CloseAsync(cancellationToken); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        }
        if (_runTask is not null)
        {
            // The stop token only limits how long this call waits. The run loop has already been
            // cancelled.
            try { await _runTask.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { }
        }
        _runTask = null;
        lifetime.Dispose();
        _lifetime = null;
        Publish(Describe(ConnectorState.Disconnected, "Disconnected from TikFinity."));
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            Publish(attempt == 0
                ? Describe(ConnectorState.Connecting, "Connecting to TikFinity…")
                : Describe(ConnectorState.Reconnecting, $"Reconnecting to TikFinity (attempt {attempt})…", attempt));
            var socket = _sockets.Create();
            _socket = socket;
            string lost;
            try
            {
                await socket.ConnectAsync(_endpoint, cancellationToken);
                // Reset once a socket opens, so after a drop the first wait is 1 second again.
                attempt = 0;
                Publish(Describe(ConnectorState.Connected, "Connected to TikFinity. Waiting for LIVE events."));
                await ReceiveLoopAsync(socket, cancellationToken);
                lost = "TikFinity closed the connection. WelriTia is reconnecting.";
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException)
            {
                lost = "Couldn't reach TikFinity. Check that TikFinity is open on this PC; WelriTia will keep retrying.";
            }
            finally
            {
                // Cleared before disposal so StopAsync cannot pick up a socket that is being
                // disposed.
                _socket = null;
                await socket.DisposeAsync();
            }
            if (cancellationToken.IsCancellationRequested) break;

            // The back-off climbs with each failed try and resets once a socket opens.
            var delay = RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
            attempt++;
            Publish(Describe(ConnectorState.Degraded, lost, attempt, DateTimeOffset.UtcNow + delay));
            try { await Task.Delay(delay, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveLoopAsync(ITikFinityWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var receive = socket.ReceiveAsync(buffer, cancellationToken);
            TikFinityReceiveResult received;
            // The timeout ends only this wait, not the receive. The same pending receive is
            // awaited again below, so no data is lost.
            try { received = await receive.WaitAsync(_staleAfter, cancellationToken); }
            catch (TimeoutException)
            {
                // A quiet room is not a failure: the socket stays open and the wait goes on.
                Publish(Describe(ConnectorState.Stale, "No events from TikFinity for a while. Still listening."));
                // This second wait has no timeout, so Stale is published at most once per silent
                // stretch.
                received = await receive;
            }
            // A close frame returns normally. RunAsync then reports the connection as closed and
            // reconnects.
            if (received.MessageType == WebSocketMessageType.Close) return;
            if (received.MessageType != WebSocketMessageType.Text) continue;
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;

            var payload = message.ToArray();
            // Emptied for the next message. ToArray has already copied the bytes.
            message.SetLength(0);
            ChatEvent? chatEvent;
            try
            {
                if (TikFinityEventParser.IsStreamEnd(payload))
                {
                    // The socket to TikFinity is still open, so the state stays Connected, with
                    // LiveEndedAt stamped.
                    Publish(Describe(ConnectorState.Connected, "Your TikTok LIVE ended. Waiting for the next one.") with { LiveEndedAt = DateTimeOffset.UtcNow });
                    continue;
                }
                chatEvent = TikFinityEventParser.Parse(payload);
            }
            catch (JsonException) { continue; }
            // Null or duplicate events are dropped before the timestamp and status change.
            if (chatEvent is null || !_deduplicator.TryAccept(chatEvent)) continue;

            // Only accepted events move _lastEventAt, which every later status carries.
            _lastEventAt = DateTimeOffset.UtcNow;
            Publish(Describe(ConnectorState.Connected, "Receiving TikFinity LIVE events."));
            // Raised on the receive loop, so a slow handler delays the next receive.
            EventReceived?.Invoke(chatEvent);
        }
    }

    private ConnectorStatus Describe(ConnectorState state, string message, int attempt = 0, DateTimeOffset? backoffUntil = null)
        => new(state, message, _lastEventAt, attempt, backoffUntil, Platform.TikTok);

    private void Publish(ConnectorStatus status) => StatusChanged?.Invoke(status);
}
