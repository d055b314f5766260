using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// Twitch as a <see cref="ILiveConnector" /> and an <see cref="IChatConnector" />.
/// </summary>
/// <remarks>
/// One object serves both roles because Twitch has one transport that carries every event
/// kind. <see cref="ConnectAsync" /> opens its single EventSub connection, and the two roles
/// share that session rather than owning their own. See <see cref="Status" />.
/// </remarks>
public sealed class TwitchConnector : ILiveConnector, IChatConnector, IAsyncDisposable
{
    private readonly TwitchAuthenticationService _authentication;
    private readonly TwitchEventSubSession _session;
    private readonly TimeProvider _clock;
    private readonly ILogger? _logger;
    private readonly object _gate = new();
    private readonly HashSet<string> _reported = new();
    private ChatSession? _chatSession;
    private CancellationTokenSource? _validation;

    public TwitchConnector(
        TwitchAuthenticationService authentication,
        ITwitchSocketFactory sockets,
        ITwitchSubscriptionClient subscriptions,
        TwitchApplication application,
        ILogger<TwitchConnector> logger,
        TimeProvider? clock = null)
    {
        _authentication = authentication;
        _clock = clock ?? TimeProvider.System;
        _logger = logger;
        IsAvailable = !string.IsNullOrWhiteSpace(application.ClientId);
        Status = new ConnectorStatus(ConnectorState.Off, "Twitch is not connected.", Platform: Platform.Twitch);
        _session = new TwitchEventSubSession(sockets, subscriptions, SubscriptionsForCreator, logger, _clock, endpoint: application.EventSubUri);
        _session.NotificationReceived += OnNotification;
        _session.StatusChanged += OnSessionStatus;
    }

    /// <inheritdoc />
    public string Name => "Twitch";

    /// <summary>
    /// False when the build carries no Twitch application. <see cref="ConnectAsync" /> then
    /// reports the connector offline and refuses to connect.
    /// </summary>
    public bool IsAvailable { get; }

    /// <summary>
    /// The last state reported through <see cref="StatusChanged" />.
    /// </summary>
    public ConnectorStatus Status { get; private set; }

    /// <inheritdoc />
    public event Action<ConnectorStatus>? StatusChanged;

    /// <inheritdoc />
    public event Action<ChatEvent>? EventReceived;

    /// <inheritdoc />
    /// <remarks>
    /// While a session is held, a repeat call returns that same session rather than opening
    /// a second connection.
    /// </remarks>
    public async Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        // The first check is only a fast path; the same test is repeated under the lock after the
        // awaited validation below.
        lock (_gate)
        {
            if (_chatSession is not null)
            {
                // Holding the state lock while answering "already connected" is the point: a
                // concurrent connect must get this same answer rather than racing to a second.
                return _chatSession;
            }
        }

        if (!IsAvailable)
        {
            _logger?.LogWarning(
                TwitchDiagnostics.ConnectorUnavailable,
                "This build of WelriTia has no registered Twitch application, so nothing was connected.");
            // Status is published before the throw so listeners see the connector go offline even
            // when the caller swallows the exception.
            SetStatus(new ConnectorStatus(
                ConnectorState.Offline,
                "This build of WelriTia cannot connect to Twitch.",
                null,
                0,
                null,
                Platform.Twitch,
                null));
            throw new InvalidOperationException("WelriTia has no Twitch application configured.");
        }

        // Validating first tells the connector which broadcaster the event connection is for.
        var validated = await _authentication.ValidateAsync(cancellationToken: cancellationToken);
        // The broadcaster is read after validation, not from its return value, because a rejected
        // credential can still leave an identity or none.
        var broadcasterUserId = _authentication.BroadcasterUserId;
        var state = _authentication.Status.State;

        _logger?.LogInformation(
            TwitchDiagnostics.AuthValidated,
            "Twitch validated the stored credential: accepted {Accepted}, broadcaster {BroadcasterPresence}, account state {AuthState}.",
            validated, TwitchDiagnostics.Presence(broadcasterUserId), state);

        // Without a broadcaster id no subscription condition can be built, so connecting stops
        // here rather than opening an empty event connection.
        if (broadcasterUserId is null)
        {
            _logger?.LogWarning(
                TwitchDiagnostics.NoBroadcaster,
                "Twitch named no broadcaster for this credential, so no event connection was opened.");
            SetStatus(new ConnectorStatus(
                ConnectorState.Offline,
                "Connect your Twitch account first.",
                null,
                0,
                null,
                Platform.Twitch,
                null));
            throw new InvalidOperationException(
                "WelriTia is not connected to a Twitch account.");
        }

        ChatSession session;
        lock (_gate)
        {
            // Another caller may have claimed a session while this one awaited validation;
            // returning it keeps to one connection.
            if (_chatSession is not null)
            {
                return _chatSession;
            }

            // The session is claimed before the transport starts, so a concurrent connect
            // returns it rather than starting a second one.
            session = new ChatSession(this);
            _chatSession = session;
        }

        // If starting the transport fails, the claimed session stays set, so later connects return
        // it until DisconnectAsync clears it.
        await _session.StartAsync(cancellationToken);
        StartValidating();

        return session;
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? validation;
        lock (_gate)
        {
            // The session and check are detached under the lock, then awaited outside it, so no
            // await ever runs while holding the gate.
            _chatSession = null;
            validation = _validation;
            _validation = null;
        }

        // Stopping the periodic check here keeps it from running after nothing is connected.
        if (validation is not null)
        {
            // Cancelling before the transport stops keeps a validation from racing the teardown.
            await validation.CancelAsync();
            validation.Dispose();
        }

        await _session.StopAsync(cancellationToken);

        // A later connection is a fresh chance to learn what arrives first; keeping this set
        // would stop one worth knowing being reported at all.
        lock (_reported)
        {
            _reported.Clear();
        }
    }

    /// <summary>
    /// Starts the periodic credential check, once per connection.
    /// </summary>
    private void StartValidating()
    {
        CancellationTokenSource token;
        lock (_gate)
        {
            // A second start would otherwise orphan the previous check and let it keep
            // validating after everything was torn down.
            if (_validation is not null)
            {
                return;
            }

            token = new CancellationTokenSource();
            _validation = token;
        }

        // The loop is deliberately not awaited; it ends through the token held in _validation or
        // on its first unexpected failure.
        _ = ValidatePeriodicallyAsync(token.Token);
    }

    private async Task ValidatePeriodicallyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Delay comes before validating because ConnectAsync has just validated; the first
            // periodic check waits one full interval.
            while (!cancellationToken.IsCancellationRequested)
            {
                // Using the injected clock lets tests advance time instead of waiting the real
                // interval.
                await Task.Delay(TwitchAuth.ValidationInterval, _clock, cancellationToken);
                await _authentication.ValidateAsync(cancellationToken: cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failed check is reported once and stops; the connection itself stays open.
            _logger?.LogWarning(
                TwitchDiagnostics.PeriodicValidationFailed,
                exception,
                "The hourly Twitch token check stopped running. The connection was left open.");
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Disposal is a plain disconnect, so disposing twice or after a disconnect just repeats an
        // already-empty teardown.
        await DisconnectAsync();
    }

    /// <summary>
    /// What to open for the connected account, derived from Twitch's validation rather than from
    /// anything the browser reported.
    /// </summary>
    private IReadOnlyList<TwitchSubscription> SubscriptionsForCreator()
    {
        var broadcaster = _authentication.BroadcasterUserId;
        if (broadcaster is null)
        {
            return Array.Empty<TwitchSubscription>();
        }

        return TwitchSubscriptions.For(broadcaster)
            .Select(x => new TwitchSubscription(x.Type, x.Version, x.Condition))
            .ToArray();
    }

    private void OnNotification(TwitchEventSubMessage message)
    {
        // Every notification is recorded, including stream lifecycle ones that return before
        // becoming events.
        ReportFirst(message.SubscriptionType);

        // Stream lifecycle is connection state, not audience activity, so it updates what
        // "connected" means instead of becoming an event the feed renders.
        if (TwitchNormalization.IsStreamOnline(message))
        {
            _logger?.LogInformation(TwitchDiagnostics.StreamOnline, "Twitch reports the creator's stream is live.");
            var startedAt = TwitchNormalization.StartedAt(message);
            // Going live counts as an event time, and clearing the end time keeps an earlier
            // stream's end from showing against this one.
            SetStatus(Status with
            {
                State = ConnectorState.Connected,
                Message = "Your Twitch stream is live.",
                LastEventAt = startedAt,
                LiveStartedAt = startedAt,
                LiveEndedAt = null
            });
            return;
        }

        if (TwitchNormalization.IsStreamOffline(message))
        {
            _logger?.LogInformation(TwitchDiagnostics.StreamOffline, "Twitch reports the creator's stream ended.");
            // LastEventAt is left as it was, so the offline notification does not count as the
            // last event.
            SetStatus(Status with
            {
                State = ConnectorState.Connected,
                Message = "Your Twitch stream ended.",
                LiveStartedAt = null,
                LiveEndedAt = message.Timestamp
            });
            return;
        }

        // Notifications that map to no chat event are dropped silently.
        var activity = TwitchNormalization.ToChatEvent(message);
        if (activity is not null)
        {
            EventReceived?.Invoke(activity);
        }
    }

    /// <summary>
    /// Names the first time each notification kind arrives.
    /// </summary>
    /// <remarks>
    /// Set-once evidence rather than a per-message line, so a busy channel does not flood the
    /// log. Only the subscription kind is logged, never the payload.
    /// </remarks>
    private void ReportFirst(string subscriptionType)
    {
        // Without a logger the set is never filled, so nothing is tracked that could not be
        // reported.
        if (_logger is null || string.IsNullOrWhiteSpace(subscriptionType))
        {
            return;
        }

        lock (_reported)
        {
            // HashSet.Add returns false for a kind already seen, which keeps the log line to the
            // first arrival per connection.
            if (!_reported.Add(subscriptionType))
            {
                return;
            }
        }

        _logger.LogInformation(
            TwitchDiagnostics.FirstNotification,
            "The first {SubscriptionType} event has arrived from Twitch.",
            TwitchDiagnostics.Sanitize(subscriptionType, 200));
    }

    private void OnSessionStatus(ConnectorStatus status)
    {
        // A transport status carries no stream-end time, so any earlier end time is cleared rather
        // than carried over.
        SetStatus(status with { LiveEndedAt = null });
    }

    private void SetStatus(ConnectorStatus status)
    {
        // The platform is forced here so every published status names Twitch whatever the caller
        // built.
        Status = status with { Platform = Platform.Twitch };
        StatusChanged?.Invoke(Status);
    }

    /// <summary>
    /// The one chat conversation this connector holds.
    /// </summary>
    /// <remarks>
    /// Starting does nothing, because the conversation is the connection; stopping disconnects
    /// the connector through <see cref="TwitchConnector.DisconnectAsync" />.
    /// </remarks>
    private sealed class ChatSession : IChatSession, IAsyncDisposable
    {
        private TwitchConnector _connector;

        public ChatSession(TwitchConnector connector)
        {
            _connector = connector;
            SessionId = Guid.NewGuid();
        }

        public Guid SessionId { get; }

        // Chat events arrive through the connector's own EventReceived, so this event keeps
        // no subscribers.
        public event Action<ChatEvent>? EventReceived
        {
            // Handlers are discarded on purpose; subscribing here never delivers anything.
            add { }
            remove { }
        }

        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        /// <summary>
        /// Stopping one session tears down the whole connector, including the shared transport and
        /// the periodic check.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken = default) =>
            _connector.DisconnectAsync(cancellationToken);

        public async ValueTask DisposeAsync() => await StopAsync();
    }
}
