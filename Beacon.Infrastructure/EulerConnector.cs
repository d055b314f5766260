/*
 * Runs one live chat connection for the configured username. The connector loads settings,
 * normalizes the username and hands out one shared session, then forwards that session's statuses
 * (stamped as TikTok) and chat events to its own subscribers. Once started, the session loops on a
 * background task: it requests a grant, opens the WebSocket with the credential in the query
 * string, reads and parses JSON messages, then waits and tries again. A close with code 4404 is
 * treated as not live and is polled every 25 seconds, while other closes and failures back off
 * along a 2–30 second ladder that resets after each successful connect. _gate guards only the
 * connector's active session.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// TikTok Direct connector. Requests an Euler grant and reads Euler's message types through
/// Euler's WebSocket.
/// </summary>
public sealed class EulerConnector : ILiveConnector, IChatConnector
{
    private ILogger<EulerConnector> _logger;
    private EulerGrantClient _grantClient;
    private IEulerSocketFactory _socketFactory;
    private IEulerSettingsStore _settings;
    private readonly Uri _socketEndpoint;
    private readonly object _gate = new();
    /// <summary>
    /// The one session handed out by ConnectAsync. It is null until the first connect and becomes
    /// null again after DisconnectAsync, and it is read and replaced only under _gate.
    /// </summary>
    private EulerChatSession? _activeSession;

    public EulerConnector(
        ILogger<EulerConnector> logger,
        EulerGrantClient grantClient,
        IEulerSocketFactory socketFactory,
        IEulerSettingsStore settingsStore,
        EulerEndpoints? endpoints = null)
    {
        _logger = logger;
        _grantClient = grantClient;
        _socketFactory = socketFactory;
        _settings = settingsStore;
        // When endpoints is null or its Socket is null, the built-in address is used.
        // BuildEndpoint later keeps only its scheme, host and path and replaces any query.
        _socketEndpoint = endpoints?.Socket ?? new Uri("wss://ws.eulerstream.com");
        Status = new ConnectorStatus(ConnectorState.Stopped, "TikTok Direct is not connected.");
    }

    public string Name => "TikTok Direct";
    public bool IsAvailable => true;
    public ConnectorStatus Status { get; private set; }

    public event Action<ConnectorStatus>? StatusChanged;
    public event Action<Beacon.Core.ChatEvent>? EventReceived;

    /// <summary>
    /// Returns the existing session when there is one; otherwise it loads settings and creates one.
    /// The session is returned unstarted, and its run loop begins only when the caller calls
    /// StartAsync on it.
    /// </summary>
    public async Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Idempotent: return the session that is already running.
            if (_activeSession is not null) { return _activeSession; }
        }

        // Settings are loaded outside the lock because an await cannot sit inside a lock
        // statement. The second check below covers a concurrent caller that created a session in
        // the meantime.
        var settings = await _settings.LoadAsync(cancellationToken);
        // A null result is passed through rather than rejected here, and it makes the session
        // report NeedsAttention once it runs.
        var username = EulerUsername.Normalize(settings.Username);
        _logger.LogInformation("TikTok Direct normalized username: @{Username}", username ?? "<invalid>");

        lock (_gate)
        {
            // Two concurrent callers can both pass the first check; the first to reach this lock
            // creates the session and the other receives the same instance.
            if (_activeSession is not null) { return _activeSession; }
            _activeSession = new EulerChatSession(username, _grantClient, _socketFactory, _logger, _socketEndpoint);
            _activeSession.StatusChanged += OnStatusChanged;
            _activeSession.EventReceived += OnEventReceived;
            return _activeSession;
        }
    }

    /// <summary>
    /// The session is detached under the lock so a concurrent ConnectAsync can create a fresh one.
    /// The handlers are then removed before stopping, so the session's own Stopped status is not
    /// forwarded and the connector publishes its own instead. With no session, Stopped is still
    /// published.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        EulerChatSession? session;
        lock (_gate)
        {
            session = _activeSession;
            _activeSession = null;
        }

        if (session is not null)
        {
            session.StatusChanged -= OnStatusChanged;
            session.EventReceived -= OnEventReceived;
            await session.StopAsync(cancellationToken);
            await session.DisposeAsync();
        }

        SetStatus(new ConnectorStatus(ConnectorState.Stopped, "Disconnected from TikTok Direct."));
    }

    /// <summary>
    /// Disposal is only a disconnect, so a second call just publishes Stopped again.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync();

    // TikTok Direct is a TikTok source: its statuses say so, as TikFinity's do, so a LIVE end routed
    // through the aggregate connector is not taken for another platform's.
    private void OnStatusChanged(ConnectorStatus status) => SetStatus(status with { Platform = Platform.TikTok });

    private void OnEventReceived(Beacon.Core.ChatEvent chatEvent) => EventReceived?.Invoke(chatEvent);

    /// <summary>
    /// Status is assigned before the handlers run, so a handler that reads Status sees the new
    /// value.
    /// </summary>
    private void SetStatus(ConnectorStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}

/// <summary>One TikTok Direct connect → run → reconnect cycle for a single username.</summary>
public sealed class EulerChatSession : IChatSession
{
    /// <summary>
    /// Serves both as the steady wait between not-live checks and as the backoff for
    /// InvalidUsername and Unavailable grant failures.
    /// </summary>
    private static readonly TimeSpan NotLivePollInterval = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Backoff ladder indexed by the attempt count and clamped to the last entry: attempt 0 waits 2
    /// s, attempt 3 waits 20 s and attempt 7 waits 30 s. RetryDelays[^1] is the 30 s cap.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30),
    };

    private readonly string _username;
    private readonly EulerGrantClient _grantClient;
    private readonly IEulerSocketFactory _socketFactory;
    private readonly ILogger _logger;
    private readonly Uri _socketEndpoint;

    /// <summary>
    /// Linked to the token given to StartAsync, and cancelling it ends RunAsync. It is null while
    /// the session is not running.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private Task? _runTask;
    /// <summary>
    /// The socket of the current loop pass. StopAsync reads it so it can close an open connection
    /// and make a pending receive return.
    /// </summary>
    private IEulerSocket? _socket;
    /// <summary>
    /// Time of the last forwarded chat event. It is carried in each status so subscribers keep it
    /// across reconnects.
    /// </summary>
    private DateTimeOffset? _lastEventAt;
    // True once a normalized LIVE event has landed on the current stream. Reset when
    // the stream ends, either by a stream_end message or by a NOT_LIVE close.
    private bool _observedLiveEvent;

    public Guid SessionId { get; } = Guid.NewGuid();

    public EulerChatSession(string username, EulerGrantClient grantClient, IEulerSocketFactory socketFactory, ILogger logger, Uri socketEndpoint)
    {
        _username = username;
        _grantClient = grantClient;
        _socketFactory = socketFactory;
        _logger = logger;
        _socketEndpoint = socketEndpoint;
    }

    public event Action<Beacon.Core.ChatEvent>? EventReceived;
    public event Action<ConnectorStatus>? StatusChanged;

    /// <summary>
    /// Starts RunAsync without awaiting it and returns at once; a call made while a run task exists
    /// does nothing. The loop's progress and failures surface only through StatusChanged and the
    /// log.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_runTask is not null) { return Task.CompletedTask; }
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runTask = RunAsync(_lifetime.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var lifetime = _lifetime;
        if (lifetime is null) { return; }

        // Cancelling first makes the loop exit at its next await, and the close below ends a
        // receive that is pending on an open socket.
        lifetime.Cancel();
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            // A WebSocketException while closing is ignored, because the loop is being stopped
            // regardless.
            try { await socket.CloseAsync(cancellationToken); }
            catch (WebSocketException) { }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        }

        if (_runTask is not null)
        {
            // Waits for the loop to finish, so its finally blocks have disposed the socket before
            // the state is cleared. Cancellation from either token is expected here and is
            // swallowed.
            try { await _runTask.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested || cancellationToken.IsCancellationRequested) { }
        }

        _runTask = null;
        lifetime.Dispose();
        _lifetime = null;
        // Published even when the run had already ended on its own, so Stopped is the last status
        // subscribers see from this stop.
        Publish(new ConnectorStatus(ConnectorState.Stopped, "Disconnected from TikTok Direct.", _lastEventAt));
    }

    /// <summary>
    /// Stops first, so the loop is no longer using the socket by the time it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        if (_socket is not null) { await _socket.DisposeAsync(); }
        _socket = null;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // A missing or invalid normalized username ends the run at once with NeedsAttention. The
        // run does not retry, and the username is fixed for the life of the session.
        if (string.IsNullOrWhiteSpace(_username))
        {
            Publish(new ConnectorStatus(ConnectorState.NeedsAttention,
                "Add your TikTok username in Settings to use TikTok Direct."));
            return;
        }

        // Counts consecutive failures. It chooses Connecting or Reconnecting, is reported in
        // statuses and indexes RetryDelays. It resets to 0 after a socket connects, and a not-live
        // close leaves it unchanged.
        var attempt = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            Publish(new ConnectorStatus(
                attempt is 0 ? ConnectorState.Connecting : ConnectorState.Reconnecting,
                attempt is 0 ? "Requesting a TikTok Direct connection…" : $"Reconnecting to TikTok Direct (attempt {attempt})…",
                _lastEventAt,
                attempt));

            EulerGrantResult grant;
            try { grant = await _grantClient.RequestGrantAsync(_username, cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }

            if (!grant.Succeeded)
            {
                // The grant outcome chooses the status and the wait. For example, RateLimited on
                // attempt 1 reports Reconnecting with attempt 2 and then waits 30 s.
                var (state, message, backoff) = DescribeGrantFailure(grant.Outcome, attempt);
                _logger.LogWarning("TikTok Direct grant request failed: {Outcome}; reconnect reason: grant failure", grant.Outcome);
                Publish(new ConnectorStatus(state, message, _lastEventAt, attempt + 1));
                attempt++;
                try { await Task.Delay(backoff, cancellationToken); }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
                continue;
            }

            _logger.LogInformation("TikTok Direct grant request succeeded for @{Username}; credential contents omitted", _username);
            // A fresh socket is created on each pass, and the outer finally disposes it whether
            // the pass ends by a close, an error or a break.
            var socket = _socketFactory.Create();
            try
            {
                _socket = socket;
                var wasNotLive = false;
                try
                {
                    // Grant is non-null here because Succeeded already checked it.
                    var endpoint = BuildEndpoint(_socketEndpoint, _username, grant.Grant!.Credential);
                    await socket.ConnectAsync(endpoint, cancellationToken);
                    // Reset only after the socket opens, so a grant that succeeds followed by a
                    // connect that fails still climbs the backoff.
                    attempt = 0;
                    Publish(new ConnectorStatus(ConnectorState.Connected,
                        "Connected. Waiting for @" + _username + " to go LIVE.",
                        _lastEventAt));
                    _logger.LogInformation("TikTok Direct WebSocket open for @{Username}", _username);
                    await ReceiveLoopAsync(socket, cancellationToken);

                    _logger.LogInformation("TikTok Direct WebSocket closed for @{Username}; code {CloseCode}; reason {CloseReason}",
                        _username, socket.CloseCode?.ToString() ?? "none", SanitizeDiagnostic(socket.CloseReason));
                    // The relay's NOT_LIVE close. A LIVE end is announced only if an event was
                    // seen since the last end, so repeated not-live polls just report waiting.
                    if (socket.CloseCode == 4404)
                    {
                        wasNotLive = true;

                        if (_observedLiveEvent)
                        {
                            _observedLiveEvent = false;
                            _logger.LogInformation("TikTok Direct reported the LIVE ended by NOT_LIVE close");
                            Publish(new ConnectorStatus(ConnectorState.Connected,
                                "@" + _username + "'s TikTok LIVE ended. Waiting for the next one.",
                                _lastEventAt) { LiveEndedAt = DateTimeOffset.UtcNow });
                        }
                        else
                        {
                            _logger.LogInformation("TikTok Direct: @{Username} is not live", _username);
                            Publish(new ConnectorStatus(ConnectorState.Connected,
                                "Waiting for @" + _username + " to go live on TikTok.", _lastEventAt));
                        }
                    }
                    // Any other close is the remote relay dropping us -- reconnect.
                    else if (!cancellationToken.IsCancellationRequested)
                    {
                        // Only logged here; the shared delay below applies RetryDelays and
                        // increments attempt.
                        _logger.LogWarning("TikTok Direct's relay closed the socket; reconnecting; reason: WebSocket close code {CloseCode} ({CloseReason})",
                            socket.CloseCode?.ToString() ?? "none", SanitizeDiagnostic(socket.CloseReason));
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
                catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException or InvalidDataException)
                {
                    // Only these transport and data errors are retried. This includes the
                    // InvalidDataException that ReceiveLoopAsync throws for an oversized message.
                    _logger.LogWarning("TikTok Direct connection failed on attempt {Attempt}: {ErrorType}: {ErrorMessage}; reconnect reason: exception",
                        attempt + 1, ex.GetType().Name, SanitizeDiagnostic(ex.Message));
                    Publish(new ConnectorStatus(ConnectorState.Reconnecting,
                        "Couldn't reach TikTok Direct. WelriTia will keep retrying.",
                        _lastEventAt, attempt + 1));
                }
                finally
                {
                    // A finished socket is no longer the session's current one.
                    if (ReferenceEquals(_socket, socket))
                    {
                        _socket = null;
                    }
                }

                if (!cancellationToken.IsCancellationRequested)
                {
                    // NOT_LIVE is "wait until they go live", not a relay failure -- so
                    // hold a slow, steady cadence instead of the climbing backoff.
                    var delay = wasNotLive
                        ? NotLivePollInterval
                        : RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
                    _logger.LogInformation("TikTok Direct reconnect scheduled in {DelaySeconds}s; reason: {ReconnectReason}",
                        delay.TotalSeconds, wasNotLive ? "not live" : "socket closed or failed");
                    // A not-live close comes after a successful connect, so attempt stays 0 and
                    // the next status reads Connecting. After a relay drop, the wait is
                    // RetryDelays[0] = 2 s and attempt becomes 1. After a failed connect on
                    // attempt 2, the wait is 10 s and attempt becomes 3.
                    if (!wasNotLive) { attempt++; }
                    try { await Task.Delay(delay, cancellationToken); }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
                }
            }
            finally
            {
                // The socket must not outlive this pass of the loop.
                if (socket is not null)
                {
                    await socket.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Unknown outcomes fall to the default arm, whose wait climbs with the attempt count just as
    /// socket failures do. InvalidUsername and Unavailable wait 25 s, and Unauthorized and
    /// RateLimited wait 30 s.
    /// </summary>
    private static (ConnectorState State, string Message, TimeSpan Backoff) DescribeGrantFailure(
        EulerGrantOutcome outcome, int attempt) => outcome switch
    {
        EulerGrantOutcome.InvalidUsername =>
            (ConnectorState.NeedsAttention, "That doesn't look like a TikTok username. Check it in Settings.", NotLivePollInterval),
        EulerGrantOutcome.Unauthorized =>
            (ConnectorState.NeedsAttention, "WelriTia couldn't verify your license for TikTok Direct.", RetryDelays[^1]),
        EulerGrantOutcome.RateLimited =>
            (ConnectorState.Reconnecting, "TikTok Direct asked WelriTia to slow down. Trying again shortly.", RetryDelays[^1]),
        EulerGrantOutcome.Unavailable =>
            (ConnectorState.NeedsAttention, "TikTok Direct isn't available yet.", NotLivePollInterval),
        _ =>
            (ConnectorState.Reconnecting, "Couldn't reach veldetia.gg for TikTok Direct. Retrying.",
                RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)]),
    };

    /// <summary>
    /// GetLeftPart(UriPartial.Path) drops any query or fragment on the configured endpoint before
    /// the username and credential are appended. Each value is escaped so reserved characters
    /// cannot split the query, and because the credential sits in the URL, SanitizeDiagnostic
    /// redacts jwtKey.
    /// </summary>
    private static Uri BuildEndpoint(Uri socketEndpoint, string username, string jwt) =>
        new Uri(socketEndpoint.GetLeftPart(UriPartial.Path) + "?uniqueId=" + Uri.EscapeDataString(username)
            + "&jwtKey=" + Uri.EscapeDataString(jwt));

    private async Task ReceiveLoopAsync(IEulerSocket socket, CancellationToken cancellationToken)
    {
        // Messages are read in 16 KB chunks, and a text message spread over several frames is
        // assembled in message until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            var received = await socket.ReceiveAsync(buffer, cancellationToken);
            // A Close frame returns normally, so RunAsync can inspect CloseCode and CloseReason.
            if (received.MessageType == WebSocketMessageType.Close) { return; }
            // Euler's relay sends JSON text. A frame of any other kind is logged by its
            // transport and size only; the payload itself is never logged.
            if (received.MessageType != WebSocketMessageType.Text)
            {
                _logger.LogWarning("TikTok Direct received a non-text Euler frame: transport {Transport}; bytes {ByteCount}; parser invoked {ParserInvoked}", received.MessageType, received.Count, false);
                continue;
            }
            message.Write(buffer, 0, received.Count);
            // Checked after each chunk, so a message fails as soon as its running total passes
            // 1,048,576 bytes. The exception ends this socket, and RunAsync retries with backoff.
            if (message.Length > 1024 * 1024) { throw new InvalidDataException("TikTok Direct sent a frame larger than the 1 MB safety limit."); }
            if (!received.EndOfMessage) { continue; }

            IReadOnlyList<EulerParsedMessage> parsedMessages;
            try
            {
                // GetBuffer avoids a copy, and the slice is limited to Length because the
                // underlying array can be larger than the written data.
                var payload = message.GetBuffer().AsMemory(0, checked((int)message.Length));
                parsedMessages = EulerEventParser.ParseBatch(payload);

                // Only the error frame's category is logged, never the frame's text.
                var errorCategory = EulerEventParser.ErrorCategory(payload);
                if (!string.IsNullOrWhiteSpace(errorCategory))
                {
                    _logger.LogWarning("TikTok Direct Euler error frame/category: {ErrorCategory}", errorCategory);
                }
            }
            catch (JsonException)
            {
                // A malformed message is dropped and the buffer cleared, so the next message
                // starts fresh and the socket stays open.
                _logger.LogWarning("TikTok Direct sent malformed JSON; the payload was not logged");
                message.SetLength(0);
                continue;
            }
            message.SetLength(0);

            foreach (var parsedMessage in parsedMessages)
            {
                // A stream end clears _observedLiveEvent, so a later 4404 close is reported as
                // plain not-live rather than as a second LIVE end.
                if (EulerEventParser.IsStreamEnd(parsedMessage.EventName))
                {
                    // The stream ended while this socket is still open.
                    _observedLiveEvent = false;
                    _logger.LogInformation("TikTok Direct reported the LIVE ended");
                    Publish(new ConnectorStatus(ConnectorState.Connected,
                        "@" + _username + "'s TikTok LIVE ended. Waiting for the next one.",
                        _lastEventAt) { LiveEndedAt = DateTimeOffset.UtcNow });
                    continue;
                }

                var normalized = parsedMessage.Event;
                if (normalized is null)
                {
                    // Bounded, no-PII diagnostic: the private event type or Euler
                    // method only — never payload contents or the URL/credential.
                    var messageType = parsedMessage.MessageType ?? "<none>";
                    var commonMethod = parsedMessage.CommonMethod ?? "<none>";
                    _logger.LogInformation("TikTok Direct ignored Euler message: type {MessageType}; method {CommonMethod}", messageType, commonMethod);
                    continue;
                }

                // Each forwarded event republishes Connected with the new timestamp, so
                // subscribers receive one status for every event.
                _observedLiveEvent = true;
                _lastEventAt = DateTimeOffset.UtcNow;
                Publish(new ConnectorStatus(ConnectorState.Connected,
                    "Receiving TikTok Direct LIVE events.", _lastEventAt));

                // Sanitized, no-PII summary -- names/usernames are NEVER logged here.
                _logger.LogInformation(
                    "TikTok Direct event diagnostic: transport {Transport}; provider type {ProviderType}; normalized type {NormalizedType}; parser invoked {ParserInvoked}; forwarded {Forwarded}",
                    WebSocketMessageType.Text, normalized.RawEventType, normalized.Type, true, true);

                // Handlers run synchronously inside the receive loop, so a slow handler delays
                // reading the next message.
                EventReceived?.Invoke(normalized);
            }
        }
    }

    /// <summary>Removes call-specific credentials and bounds exception text before it reaches disk.</summary>
    private static string? SanitizeDiagnostic(string? value)
    {
        // Null, empty or blank text is returned unchanged.
        if (string.IsNullOrWhiteSpace(value)) { return value; }
        // Case-insensitive. A jwtKey, authorization or bearer key followed by = or : keeps its
        // name, and its value is replaced up to the next &, whitespace, comma or semicolon; for
        // example, "jwtKey=abc&x=1" becomes "jwtKey=[redacted]&x=1".
        var redacted = Regex.Replace(value, "(?i)(jwtKey|authorization|bearer)[=:][^&\\s,;]+", "$1=[redacted]");
        // Redaction happens before truncation, so a credential cut off at the 240-character limit
        // has already been replaced.
        return redacted.Length <= 240 ? redacted : redacted[..240];
    }

    private void Publish(ConnectorStatus status) => StatusChanged?.Invoke(status);
}
