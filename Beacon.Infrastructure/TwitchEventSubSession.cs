/*
 * Runs a background loop that opens a Twitch event socket, reads its frames and reopens it with
 * backoff until it is stopped. StartAsync launches RunAsync under a lock, and StopAsync cancels
 * it, closes the current socket and waits for the loop to end. Each pass of RunAsync opens one
 * socket and hands it to ReadAsync, whose ReadOutcome decides whether to reconnect, to which
 * address and whether backoff restarts. ReadAsync joins fragments into whole JSON messages,
 * registers subscriptions after a welcome, follows reconnect requests and raises events for
 * deduplicated notifications and revocations. Status updates are published through SetStatus.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>Keeps one Twitch event socket alive, reconnecting when it drops, and hands each decoded event on once.</summary>
public sealed class TwitchEventSubSession : IAsyncDisposable
{
    /// <summary>
    /// Backoff table indexed by the attempt count and clamped to its last entry: attempt 0 waits
    /// 1s, attempt 3 waits 8s, and attempt 7 or higher waits 15s.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15)
    ];

    /// <summary>How long the socket may stay silent, as a multiple of the keepalive interval, before it is reopened.</summary>
    private const double KeepaliveGraceFactor = 1.5;

    /// <summary>
    /// Upper bound of one MiB on a single message, counted across all of its fragments before the
    /// next fragment is appended.
    /// </summary>
    private const int MaximumFrameBytes = 1_048_576;

    /// <summary>
    /// Used for receive deadlines, retry delays and duplicate-id expiry, so a fake provider can
    /// drive all timing.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly TwitchMessageDeduplicator _deduplicator;
    private ITwitchSocketFactory _sockets;
    private ITwitchSubscriptionClient _subscriptions;
    /// <summary>
    /// Guards _lifetime and _runTask together, so a start and a stop cannot interleave halfway.
    /// </summary>
    private readonly object _gate = new();
    private Func<IReadOnlyList<TwitchSubscription>> _subscriptionPlan;
    private ILogger _log;
    private readonly Uri _endpoint;
    private CancellationTokenSource? _lifetime;
    private Task? _runTask;
    /// <summary>
    /// The socket of the pass in progress, kept so StopAsync can close it; RunAsync clears it when
    /// that socket is disposed.
    /// </summary>
    private ITwitchSocket? _socket;

    /// <summary>The session id from Twitch's welcome message; cleared when the socket is stopped.</summary>
    public string? SessionId { get; private set; }

    /// <summary>
    /// Begins as Off until the first pass of RunAsync reports Connecting.
    /// </summary>
    public ConnectorStatus Status { get; private set; } = new(ConnectorState.Off, "Off");

    /// <param name="sockets">Injected so the reconnection, reply deadline and reconnect-address handling are covered without opening a real socket.</param>
    public TwitchEventSubSession(ITwitchSocketFactory sockets, ITwitchSubscriptionClient subscriptions,
        Func<IReadOnlyList<TwitchSubscription>> subscriptionPlan, ILogger log,
        TimeProvider? clock = null, TwitchMessageDeduplicator? deduplicator = null, Uri? endpoint = null)
    {
        // The four required collaborators are checked eagerly; clock, deduplicator and endpoint
        // fall back to the system clock, a deduplicator on that clock and the protocol's default
        // address.
        ArgumentNullException.ThrowIfNull(sockets);
        ArgumentNullException.ThrowIfNull(subscriptions);
        ArgumentNullException.ThrowIfNull(subscriptionPlan);
        ArgumentNullException.ThrowIfNull(log);
        _sockets = sockets;
        _log = log;
        _subscriptions = subscriptions;
        _subscriptionPlan = subscriptionPlan;
        _clock = clock ?? TimeProvider.System;
        _deduplicator = deduplicator ?? new TwitchMessageDeduplicator(_clock);
        _endpoint = endpoint ?? TwitchEventSubProtocol.EndpointUri;
    }

    /// <summary>Receives every event the channel's subscriptions deliver, after duplicate message ids are dropped.</summary>
    public event Action<TwitchEventSubMessage>? NotificationReceived;

    /// <summary>Receives a revocation Twitch sent after removing one subscription.</summary>
    public event Action<TwitchEventSubMessage>? SubscriptionRevoked;

    /// <summary>
    /// Raised synchronously from SetStatus, so handlers run on the read loop and delay the next
    /// receive until they return.
    /// </summary>
    public event Action<ConnectorStatus>? StatusChanged;

    /// <summary>
    /// Starting again while a run exists does nothing. The linked source lets either the caller's
    /// token or StopAsync end the loop. RunAsync is not awaited: the returned task completes as
    /// soon as the loop is launched.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_runTask is not null) return Task.CompletedTask;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _runTask = RunAsync(_lifetime.Token);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Taking and clearing both fields under the lock makes a second call return early and lets
    /// StartAsync begin a fresh run afterwards.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? lifetime;
        Task? run;
        lock (_gate) { lifetime = _lifetime; run = _runTask; _lifetime = null; _runTask = null; }
        if (lifetime is null) return;

        _log?.LogInformation(TwitchDiagnostics.SocketStopping, "Closing the Twitch event socket.");
        // Cancelling before closing means the read loop sees a cancelled token rather than a quiet
        // timeout, so it ends instead of reconnecting.
        await lifetime.CancelAsync();
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            // Close failures are ignored because the socket is disposed by RunAsync's finally
            // block regardless.
            try { await socket.CloseAsync(cancellationToken); } catch (Exception) { }
        }
        if (run is not null)
        {
            // Waiting for the loop ensures the Off status set below is not overwritten by a late
            // status from RunAsync.
            try { await run; } catch (OperationCanceledException) { }
        }
        lifetime.Dispose();
        SessionId = null;
        SetStatus(new ConnectorStatus(ConnectorState.Off, "Disconnected from Twitch.", Platform: Platform.Twitch));
        _log?.LogInformation(TwitchDiagnostics.SocketStopped, "The Twitch event socket is closed.");
    }

    /// <summary>
    /// Disposal is a stop with no cancellation token, so closing the socket is not time-limited.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// attempt counts consecutive passes that neither got a welcome nor were redirected; endpoint
    /// and carriesSubscriptions describe where the next socket opens and whether it inherits
    /// subscriptions.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var attempt = 0;
        var endpoint = _endpoint;
        var carriesSubscriptions = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            ITwitchSocket? socket = null;
            var outcome = default(ReadOutcome);
            try
            {
                SetStatus(new ConnectorStatus(attempt == 0 ? ConnectorState.Connecting : ConnectorState.Reconnecting,
                    attempt == 0 ? "Connecting to Twitch." : "Reconnecting to Twitch.", AttemptCount: attempt, Platform: Platform.Twitch));
                socket = _sockets.Create();
                _socket = socket;
                _log?.LogInformation(TwitchDiagnostics.SocketConnecting, "Opening the Twitch event socket to {TwitchHost} (attempt {Attempt}, reconnect address {IsReconnectAddress}).",
                    endpoint.Host, attempt + 1, carriesSubscriptions);
                await socket.ConnectAsync(endpoint, cancellationToken);
                _log?.LogInformation(TwitchDiagnostics.SocketOpened, "The Twitch event socket is open (attempt {Attempt}).", attempt + 1);

                outcome = await ReadAsync(socket, carriesSubscriptions, cancellationToken);
                // Only a welcome on the default address registers subscriptions. A socket opened on a reconnect
                // address inherits them, and subscribing there too would stack a second set for this channel.
                // Returning to the default address after one carried the old subscriptions over is a fresh session.
                (endpoint, carriesSubscriptions) = outcome.ReconnectTo is null
                    ? (_endpoint, false)
                    : (new Uri(outcome.ReconnectTo), true);
                // Backoff restarts after a welcome or a handoff, so one drop after a healthy
                // session waits 1s; three failed opens in a row leave attempt at 3 and wait 8s.
                attempt = outcome.ReconnectTo != null || outcome.Connected ? 0 : attempt + 1;

                // Only a close code that TwitchEventSubProtocol.ShouldReconnect rejects, or the
                // read loop ending on cancellation, stops the loop here; quiet sockets, oversized
                // frames and handoffs all reconnect.
                if (!outcome.ShouldReconnect)
                {
                    var faultReason = TwitchDiagnostics.Sanitize(outcome.Message);
                    _log?.LogWarning(TwitchDiagnostics.SocketFaulted, "WelriTia stopped reconnecting to Twitch: {Reason}", faultReason);
                    SetStatus(new ConnectorStatus(ConnectorState.Error, outcome.Message, Platform: Platform.Twitch));
                    return;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _log?.LogWarning(TwitchDiagnostics.SocketConnectFailed, ex, "The Twitch event socket could not be opened (attempt {Attempt}).", attempt + 1);
                SetStatus(new ConnectorStatus(ConnectorState.Reconnecting, "WelriTia lost its connection to Twitch and is trying again.", AttemptCount: ++attempt, Platform: Platform.Twitch));
                endpoint = _endpoint;
                carriesSubscriptions = false;
            }
            finally
            {
                if (socket is not null) await socket.DisposeAsync();
                // The reference check leaves _socket alone if it already points elsewhere.
                if (ReferenceEquals(_socket, socket)) _socket = null;
            }

            if (cancellationToken.IsCancellationRequested) return;
            // A delay applies even after a handoff, where attempt is 0 and the wait is 1s.
            var delay = RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
            _log?.LogInformation(TwitchDiagnostics.SocketRetryScheduled, "Reopening the Twitch event socket in {RetryDelaySeconds}s (attempt {Attempt}).", delay.TotalSeconds, attempt + 1);
            try { await Task.Delay(delay, _clock, cancellationToken); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Reads frames until the socket closes, goes quiet or is asked to move. Reconnection is left to the caller.</summary>
    private async Task<ReadOutcome> ReadAsync(ITwitchSocket socket, bool carriesSubscriptions, CancellationToken cancellationToken)
    {
        // A pooled 16 KiB buffer receives each fragment, and frame accumulates fragments until one
        // carries EndOfMessage.
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        ArrayBufferWriter<byte> frame = new();
        var welcomed = false;
        // Fixed silence limit of 10s times 1.5, which is 15s; the keepalive interval in the
        // welcome is logged but not used here.
        var silence = TimeSpan.FromSeconds(10 * KeepaliveGraceFactor);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A new deadline is built for each receive, so any frame, keepalives included,
                // resets the 15s silence window.
                using var deadline = new CancellationTokenSource(silence, _clock);
                using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
                TwitchReceiveResult result;
                try { result = await socket.ReceiveAsync(buffer, wake.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    _log?.LogWarning(TwitchDiagnostics.SocketQuiet, "Twitch sent nothing for {SilenceSeconds}s, so the socket is being reopened (welcomed {WasWelcomed}).", silence.TotalSeconds, welcomed);
                    return new ReadOutcome(ShouldReconnect: true, Message: "The Twitch connection went quiet and is being reopened.", Connected: welcomed);
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    var code = socket.CloseCode;
                    var reconnect = TwitchEventSubProtocol.ShouldReconnect(code);
                    _log?.LogInformation(TwitchDiagnostics.SocketClosed, "Twitch closed the event socket with code {CloseCode}: {CloseReason} Reconnecting: {WillReconnect}.", code, TwitchEventSubProtocol.Describe(code), reconnect);
                    return new ReadOutcome(ShouldReconnect: reconnect, Message: TwitchEventSubProtocol.Describe(code), Connected: welcomed);
                }
                // A frame that never ends is treated as a fault rather than buffered without limit.
                if (frame.WrittenCount + result.Count > MaximumFrameBytes)
                {
                    frame.Clear();
                    _log?.LogWarning(TwitchDiagnostics.FrameTooLarge, "A Twitch frame passed {MaximumFrameBytes} bytes without ending, so the socket is being reopened.", MaximumFrameBytes);
                    return new ReadOutcome(true, "A Twitch message arrived that WelriTia could not read.", Connected: welcomed);
                }
                frame.Write(buffer.AsSpan(0, result.Count));
                if (!result.EndOfMessage) continue;

                // Only a complete message is decoded; messages that Parse rejects are skipped
                // without ending the read loop.
                var json = Encoding.UTF8.GetString(frame.WrittenSpan);
                frame.Clear();
                var message = TwitchEventSubProtocol.Parse(json);
                if (message is null) continue;

                switch (message.Type)
                {
                    case TwitchEventSubMessageType.Welcome:
                        SessionId = message.SessionId;
                        welcomed = true;
                        _log?.LogInformation(TwitchDiagnostics.Welcome,
                            "Twitch welcomed the event socket. Session id {SessionIdPresence}, keepalive {KeepaliveSeconds}s, subscriptions carried over {CarriesSubscriptions}.",
                            TwitchDiagnostics.Presence(message.SessionId), message.KeepaliveTimeout?.TotalSeconds ?? 0, carriesSubscriptions);
                        SetStatus(new ConnectorStatus(ConnectorState.Connected, "Connected to Twitch.", Platform: Platform.Twitch));
                        // A reconnect socket inherits the previous session's subscriptions, so subscribing again
                        // would stack duplicates.
                        if (!carriesSubscriptions) await SubscribeAsync(message.SessionId, cancellationToken);
                        break;

                    case TwitchEventSubMessageType.Reconnect:
                        // A reconnect message without a usable address is ignored and the current
                        // socket keeps being read.
                        if (TwitchEventSubProtocol.IsUsableReconnectUrl(message.ReconnectUrl, out var address))
                        {
                            _log?.LogInformation(TwitchDiagnostics.ReconnectRequested, "Twitch handed over a replacement event socket address; its subscriptions carry over.");
                            return new ReadOutcome(ShouldReconnect: true, Message: "Twitch asked WelriTia to reconnect.", ReconnectTo: address);
                        }
                        break;

                    case TwitchEventSubMessageType.Notification:
                        // A message id already seen is dropped before the status update or event,
                        // so duplicates neither refresh LastEventAt nor reach handlers.
                        if (!_deduplicator.TryAccept(message.MessageId, _clock.GetUtcNow())) break;
                        // The with expression keeps the current status message and only marks the
                        // session Connected and records the event time.
                        SetStatus(Status with { State = ConnectorState.Connected, LastEventAt = message.Timestamp });
                        NotificationReceived?.Invoke(message);
                        break;

                    case TwitchEventSubMessageType.Revocation:
                        _log?.LogWarning(TwitchDiagnostics.SubscriptionRevoked, "Twitch revoked the {SubscriptionType} subscription with status {SubscriptionStatus}.",
                            TwitchDiagnostics.Sanitize(message.SubscriptionType), TwitchDiagnostics.Sanitize(message.SubscriptionStatus));
                        SubscriptionRevoked?.Invoke(message);
                        // Revocation leaves the socket open, so the connected state is kept with a
                        // message asking the user to reconnect.
                        SetStatus(new ConnectorStatus(ConnectorState.Connected, "Twitch withdrew part of WelriTia's access. Reconnect Twitch to restore it.", Platform: Platform.Twitch));
                        break;
                }
            }
            // Reached only when the run is cancelled between receives, so RunAsync does not reopen
            // the socket.
            return new ReadOutcome(ShouldReconnect: false, Message: "Disconnected from Twitch.", Connected: welcomed);
        }
        finally
        {
            // Returned on every exit path, including quiet, close, handoff and thrown subscription
            // failures.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Registers the welcomed socket for each subscription in the plan.</summary>
    private async Task SubscribeAsync(string? sessionId, CancellationToken cancellationToken)
    {
        // Without a session id nothing can be registered, so the welcome only sets the status.
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // The plan delegate is invoked on each welcome, so every fresh session uses the plan
        // current at that moment.
        var plan = _subscriptionPlan();
        _log?.LogInformation(TwitchDiagnostics.SubscriptionPlan, "Creating {SubscriptionCount} Twitch subscriptions for this connection.", plan.Count);
        foreach (var subscription in plan)
        {
            _log?.LogInformation(TwitchDiagnostics.SubscriptionRequested, "Asking Twitch for {SubscriptionType} version {SubscriptionVersion}.",
                subscription.Type, subscription.Version);
            var result = await _subscriptions.CreateAsync(sessionId, subscription, cancellationToken);
            // A refusal sets a status but does not stop the remaining subscriptions; only an
            // exception from CreateAsync ends the pass.
            if (!result.Accepted)
            {
                var refusal = TwitchDiagnostics.Sanitize(result.Message);
                _log?.LogWarning(TwitchDiagnostics.SubscriptionRefused, "Twitch refused {SubscriptionType} version {SubscriptionVersion}: {Refusal}",
                    subscription.Type, subscription.Version, refusal);
                // Trim drops the trailing space when the refusal message is empty or null.
                SetStatus(new ConnectorStatus(ConnectorState.Connected,
                    ("WelriTia could not listen for one kind of Twitch event. " + result.Message).Trim(),
                    Platform: Platform.Twitch));
            }
            else _log?.LogInformation(TwitchDiagnostics.SubscriptionAccepted, "Twitch accepted {SubscriptionType} version {SubscriptionVersion}.",
                subscription.Type, subscription.Version);
        }
    }

    private void SetStatus(ConnectorStatus status)
    {
        // Forces Platform to Twitch even when a caller built the status without it.
        Status = status with { Platform = Platform.Twitch };
        StatusChanged?.Invoke(Status);
    }

    /// <param name="ShouldReconnect">Whether the socket should be reopened after this attempt.</param>
    /// <param name="Message">User-visible status when it should not.</param>
    /// <param name="ReconnectTo">Twitch's replacement address, which already carries this socket's subscriptions.</param>
    /// <param name="Connected">Whether a welcome arrived, which restarts the backoff even when the socket then drops.</param>
    private sealed record ReadOutcome(bool ShouldReconnect, string Message, string? ReconnectTo = null, bool Connected = false);
}
