/*
 * Drives the TikTok (Euler) and Twitch connectors end to end against in-process web apps built by
 * EulerStandIn and TwitchStandIn with Build(0), each addressed through the first URL the started
 * app reports. Each test starts an app, wires the real connector, grant or authentication client
 * and socket factory to that address, scripts server behaviour with HandleLineAsync, and then
 * waits with Eventually.Until for the connector's asynchronous status and events. Status changes
 * and events are gathered in concurrent queues because the connector raises them from its own
 * background loops. The last test in each class calls the protocol parsers directly and starts no
 * app.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Beacon.Tests;

internal static class Eventually
{
    /// <summary>
    /// Polls condition every 20 ms until it returns true, so tests can wait on work done by
    /// connector background loops without fixed sleeps. The condition is evaluated before the
    /// deadline is checked, so a condition that is already true returns at once. After the default
    /// 10 seconds, a false condition throws TimeoutException instead of hanging the test run.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }
}

public class EulerConnectorTests
{
    /// <summary>
    /// Settings store that hands the connector a fixed username and discards saves, so each test
    /// chooses the username the connector checks and normalizes.
    /// </summary>
    private sealed class Settings(string? username) : IEulerSettingsStore
    {
        public Task<EulerSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(new EulerSettings { Username = username });
        public Task SaveAsync(EulerSettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Builds one Euler app and a connector pointed at it. grant is passed to AnswerGrants to
    /// choose the grant endpoint's reply; null skips that call and leaves the app's default reply,
    /// which the theory below expects to appear as the licence message. Both endpoints come from
    /// the app's first URL: /grant over HTTP, and /ws with the leading http rewritten to ws, so an
    /// https address becomes wss in the same way.
    /// </summary>
    private static async Task<(EulerStandIn StandIn, WebApplication App, EulerConnector Connector, ConcurrentQueue<ConnectorStatus> Statuses, ConcurrentQueue<ChatEvent> Events)> StartAsync(string? username, string? grant = "ok")
    {
        var standIn = new EulerStandIn();
        if (grant is not null) standIn.AnswerGrants(grant);
        var app = standIn.Build(0);
        await app.StartAsync();
        var address = app.Urls.First();
        var endpoints = new EulerEndpoints(new Uri(address + "/grant"), new Uri(address.Replace("http", "ws") + "/ws"));
        var connector = new EulerConnector(NullLogger<EulerConnector>.Instance, new EulerGrantClient(new HttpClient(), endpoints),
            new EulerClientWebSocketFactory(), new Settings(username), endpoints);
        var statuses = new ConcurrentQueue<ConnectorStatus>();
        var events = new ConcurrentQueue<ChatEvent>();
        // Subscribed before ConnectAsync so that no early status change or event is missed; the
        // queues are concurrent because the handlers run on the connector's tasks while the test
        // thread reads them.
        connector.StatusChanged += statuses.Enqueue;
        connector.EventReceived += events.Enqueue;
        return (standIn, app, connector, statuses, events);
    }

    [Fact]
    public async Task DirectConnectionTurnsEulerMessagesIntoEventsAndReportsTheLiveEnding()
    {
        // The configured "@Sarah_K" is normalized to lowercase with a single @, as the status text
        // "@sarah_k" below shows.
        var (standIn, app, connector, statuses, events) = await StartAsync("@Sarah_K");
        await using var _ = app;
        // ConnectAsync returns an object that must itself be started, and the connection only runs
        // after its StartAsync.
        await (await connector.ConnectAsync(Guid.NewGuid())).StartAsync();
        // Waits until the app has a socket open before scripting lines, so that those lines have a
        // client to reach.
        await Eventually.Until(() => standIn.OpenSockets == 1);
        Assert.Equal("Connected. Waiting for @sarah_k to go LIVE.", connector.Status.Message);

        await standIn.HandleLineAsync("chat tom hi there");
        await standIn.HandleLineAsync("gift tom Rose 3");
        await standIn.HandleLineAsync("follow ann");
        // Events arrive asynchronously, so the test waits for all three before reading; ElementAt
        // then follows arrival order: chat, gift, follow.
        await Eventually.Until(() => events.Count == 3);
        var (chat, gift, follow) = (events.ElementAt(0), events.ElementAt(1), events.ElementAt(2));
        Assert.Equal((ChatEventType.Chat, "tom", "hi there"), (chat.Type, chat.Username, chat.Message));
        Assert.Equal((ChatEventType.Gift, "Rose", 3), (gift.Type, gift.Metadata!.GiftName, gift.Metadata.RepeatCount));
        // The chat and the gift come from the same sender, tom, so they must carry the same
        // StableViewerId.
        Assert.Equal(chat.StableViewerId, gift.StableViewerId);
        Assert.Equal((ChatEventType.Follow, "ann"), (follow.Type, follow.Username));

        // stream_end while the socket stays open, then a NOT_LIVE close: "ended" once, then "waiting".
        await standIn.HandleLineAsync("end");
        await Eventually.Until(() => connector.Status.Message == "@sarah_k's TikTok LIVE ended. Waiting for the next one.");
        Assert.Equal(Platform.TikTok, connector.Status.Platform);
        Assert.NotNull(connector.Status.LiveEndedAt);
        await standIn.HandleLineAsync("notlive");
        // The NOT_LIVE close neither stops the connector nor puts it in an error state: it stays
        // Connected and reports that it is waiting.
        await Eventually.Until(() => connector.Status.Message == "Waiting for @sarah_k to go live on TikTok.");
        Assert.Equal(ConnectorState.Connected, connector.Status.State);
        // The state is checked right after DisconnectAsync returns, so disconnecting must have
        // reached Stopped by the time the call completes.
        await connector.DisconnectAsync();
        Assert.Equal(ConnectorState.Stopped, connector.Status.State);
    }

    [Fact]
    public async Task DroppedSocketIsReopenedAfterTheFirstBackoff()
    {
        // A username without a leading @ is accepted as well.
        var (standIn, app, connector, statuses, _) = await StartAsync("sarah_k");
        await using var __ = app;
        await (await connector.ConnectAsync(Guid.NewGuid())).StartAsync();
        await Eventually.Until(() => standIn.OpenSockets == 1);
        // drop makes the app cut the socket. The connector must publish a Reconnecting status with
        // AttemptCount 1, then open a fresh socket and end with exactly one open socket and the
        // Connected state.
        await standIn.HandleLineAsync("drop");
        // The queue is searched instead of the current status because Connected may already have
        // replaced Reconnecting by the time the test looks.
        await Eventually.Until(() => statuses.Any(s => s is { State: ConnectorState.Reconnecting, AttemptCount: 1 }));
        await Eventually.Until(() => standIn.OpenSockets == 1 && connector.Status.State == ConnectorState.Connected);
        await connector.DisconnectAsync();
    }

    /// <summary>
    /// Each row pairs a configured username and a grant answer with the expected state and message.
    /// Only the rate-limit answer ends in Reconnecting; the other failures end in NeedsAttention. A
    /// username with spaces and punctuation is refused even when the grant answer is ok. Every row
    /// must leave OpenSockets at 0, so both checks happen before any socket opens.
    /// </summary>
    [Theory]
    [InlineData("sarah_k", "invalid", ConnectorState.NeedsAttention, "That doesn't look like a TikTok username. Check it in Settings.")]
    [InlineData("sarah_k", null, ConnectorState.NeedsAttention, "WelriTia couldn't verify your license for TikTok Direct.")]  // the stand-in's own answer: no licence
    [InlineData("sarah_k", "ratelimited", ConnectorState.Reconnecting, "TikTok Direct asked WelriTia to slow down. Trying again shortly.")]
    [InlineData("sarah_k", "unavailable", ConnectorState.NeedsAttention, "TikTok Direct isn't available yet.")]
    [InlineData("not a name!", "ok", ConnectorState.NeedsAttention, "Add your TikTok username in Settings to use TikTok Direct.")]
    public async Task GrantFailuresAndAMissingUsernameAreReportedWithoutOpeningASocket(string username, string? grant, ConnectorState state, string message)
    {
        var (standIn, app, connector, _, _) = await StartAsync(username, grant);
        await using var __ = app;
        await (await connector.ConnectAsync(Guid.NewGuid())).StartAsync();
        // The test waits on the message because the state alone does not tell most of these rows
        // apart.
        await Eventually.Until(() => connector.Status.Message == message);
        Assert.Equal(state, connector.Status.State);
        Assert.Equal(0, standIn.OpenSockets);
        await connector.DisconnectAsync();
    }

    [Fact]
    public void EulerFramesThatAreNotEventsGiveNoEvent()
    {
        // ParseBatch reads one frame holding a messages array and returns one entry per message,
        // in order.
        var batch = EulerEventParser.ParseBatch(Encoding.UTF8.GetBytes(
            """{"messages":[{"type":"WebcastRoomUserSeqMessage","data":{"common":{"method":"WebcastRoomUserSeqMessage"}}},{"type":"WebcastControlMessage","data":{"action":3}}]}"""));
        // The first message yields no Event, but its data.common.method value is still exposed as
        // CommonMethod.
        Assert.Null(batch[0].Event);
        Assert.Equal("WebcastRoomUserSeqMessage", batch[0].CommonMethod);
        // The control message is recognized as a stream end through its EventName and IsStreamEnd,
        // not through a parsed Event.
        Assert.True(EulerEventParser.IsStreamEnd(batch[1].EventName));
        // ErrorCategory returns only the error code and leaves out the message text.
        Assert.Equal("rate_limit", EulerEventParser.ErrorCategory(Encoding.UTF8.GetBytes("""{"error":{"code":"rate_limit","message":"secret text"}}""")));
        // Malformed JSON throws from ParseBatch, so its callers have to handle JsonException; the
        // Twitch parser tested below returns null instead.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => EulerEventParser.ParseBatch(Encoding.UTF8.GetBytes("{not json")));
    }
}

public class TwitchConnectorTests
{
    /// <summary>
    /// Holds everything one test needs. Disposing it shuts down the connector first and the web app
    /// second.
    /// </summary>
    private sealed record Setup(TwitchStandIn StandIn, WebApplication App, TwitchConnector Connector, TwitchAuthenticationService Authentication,
        TwitchRuntimeConnection Runtime, ConcurrentQueue<ChatEvent> Events) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Connector.DisposeAsync();
            await App.DisposeAsync();
        }
    }

    /// <summary>The first socket's connect times out, as on a slow network; later sockets are real.</summary>
    private sealed class FirstConnectTimesOut : ITwitchSocketFactory, ITwitchSocket
    {
        private int _created;
        /// <summary>
        /// _created++ compares the value from before the increment, so only the first call returns
        /// this.
        /// </summary>
        public ITwitchSocket Create() => _created++ == 0 ? this : new TwitchClientWebSocketFactory().Create();
        public WebSocketState State => WebSocketState.None;
        public int? CloseCode => null;
        public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => Task.FromException(new TaskCanceledException("The connect timed out."));
        public Task<TwitchReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken) => throw new InvalidOperationException();
        public Task CloseAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Builds a Twitch app and wires authentication, the Helix subscription client and the
    /// connector to its validate, helix and /ws addresses. A null token stores nothing, so the
    /// connector finds no stored token. A null clientId builds a TwitchApplication that the
    /// connector refuses to use. The saved token expires four hours ahead and has only the
    /// user:read:chat scope, and a single HttpClient serves both authentication and the
    /// subscription client.
    /// </summary>
    private static async Task<Setup> StartAsync(string? token, string? clientId = "standin-client", ITwitchSocketFactory? sockets = null)
    {
        var standIn = new TwitchStandIn();
        var app = standIn.Build(0);
        await app.StartAsync();
        var address = app.Urls.First();
        var application = new TwitchApplication(clientId, new Uri(address + "/oauth2/validate"), new Uri(address + "/helix/"), new Uri(address.Replace("http", "ws") + "/ws"));
        var tokens = new TwitchTokenStore(new MemorySecretStore());
        if (token is not null) await tokens.SaveAsync(new TwitchTokens(token, null, DateTimeOffset.UtcNow.AddHours(4), ["user:read:chat"], null, null));
        var http = new HttpClient();
        var authentication = new TwitchAuthenticationService(tokens, http, application);
        var connector = new TwitchConnector(authentication, sockets ?? new TwitchClientWebSocketFactory(),
            new HelixTwitchSubscriptionClient(http, tokens, application), application, NullLogger<TwitchConnector>.Instance);
        var events = new ConcurrentQueue<ChatEvent>();
        connector.EventReceived += events.Enqueue;
        // TwitchRuntimeConnection wraps the connector and the token store; some tests start
        // through it, others call ConnectAsync directly.
        return new Setup(standIn, app, connector, authentication, new TwitchRuntimeConnection(connector, tokens), events);
    }

    [Fact]
    public async Task StoredTokenOpensEventSubSubscribesAndTurnsNotificationsIntoEvents()
    {
        await using var setup = await StartAsync(TwitchStandIn.Token);
        var (standIn, connector) = (setup.StandIn, setup.Connector);
        await setup.Runtime.StartAsync();
        // After the runtime starts, authentication reports connected with the app's user id and
        // login.
        Assert.True(setup.Authentication.IsConnected);
        Assert.Equal((TwitchStandIn.UserId, TwitchStandIn.Login), (setup.Authentication.BroadcasterUserId, setup.Authentication.Status.Login));
        // Five subscriptions are created on the app, and each one is tied to the validated
        // broadcaster user id.
        await Eventually.Until(() => standIn.Subscriptions.Count == 5);
        Assert.All(standIn.Subscriptions.Values, broadcaster => Assert.Equal(TwitchStandIn.UserId, broadcaster));

        // online sets LiveStartedAt; offline later clears it and sets LiveEndedAt.
        await standIn.HandleLineAsync("online");
        await Eventually.Until(() => connector.Status.Message == "Your Twitch stream is live.");
        Assert.NotNull(connector.Status.LiveStartedAt);

        await standIn.HandleLineAsync("chat Tom hello twitch");
        // Assert.Single further down requires that the repeat line produce no second chat event.
        await standIn.HandleLineAsync("repeat");
        await standIn.HandleLineAsync("follow ann");
        await Eventually.Until(() => setup.Events.Any(e => e.Type == ChatEventType.Follow));
        var chat = Assert.Single(setup.Events, e => e.Type == ChatEventType.Chat);
        // Username takes the lowercase login form, while DisplayName keeps the original "Tom".
        Assert.Equal(("tom", "Tom", "hello twitch", Platform.Twitch), (chat.Username, chat.DisplayName, chat.Message, chat.Platform));

        await standIn.HandleLineAsync("offline");
        await Eventually.Until(() => connector.Status.Message == "Your Twitch stream ended.");
        Assert.Null(connector.Status.LiveStartedAt);
        Assert.NotNull(connector.Status.LiveEndedAt);
    }

    [Fact]
    public async Task ReconnectMessageMovesToTheNewAddressAndRevocationIsReported()
    {
        // A connect that times out is retried like any failed open.
        await using var setup = await StartAsync(TwitchStandIn.Token, sockets: new FirstConnectTimesOut());
        var standIn = setup.StandIn;
        // ConnectAsync is called directly here. The first socket's connect fails, and the retry,
        // with a real socket, still reaches five subscriptions.
        await setup.Connector.ConnectAsync(Guid.NewGuid());
        await Eventually.Until(() => standIn.Subscriptions.Count == 5);

        // The app sends a reconnect message; the connector must follow it, which the app counts in
        // ReconnectConnections, and then report Connected again.
        await standIn.HandleLineAsync("reconnect");
        await Eventually.Until(() => standIn.ReconnectConnections == 1 && setup.Connector.Status.Message == "Connected to Twitch.");
        await standIn.HandleLineAsync("chat tom still here");
        await Eventually.Until(() => setup.Events.Count == 1);
        // The new socket carries the old subscriptions; creating them again would be refused as a conflict.
        Assert.Equal("Connected to Twitch.", setup.Connector.Status.Message);

        // Revoking one subscription type is reported as a partial loss of access that asks the
        // user to reconnect.
        await standIn.HandleLineAsync("revoke channel.chat.message");
        await Eventually.Until(() => setup.Connector.Status.Message == "Twitch withdrew part of WelriTia's access. Reconnect Twitch to restore it.");
    }

    [Fact]
    public async Task CloseCodeThatWouldRepeatStopsReconnecting()
    {
        await using var setup = await StartAsync(TwitchStandIn.Token);
        await setup.Connector.ConnectAsync(Guid.NewGuid());
        await Eventually.Until(() => setup.StandIn.Subscriptions.Count == 5);
        // After this close code the connector moves to Error with the text from Describe and opens
        // no second connection, so Connections stays 1.
        await setup.StandIn.HandleLineAsync("close 4003");
        await Eventually.Until(() => setup.Connector.Status.State == ConnectorState.Error);
        Assert.Equal(TwitchEventSubProtocol.Describe(4003), setup.Connector.Status.Message);
        Assert.Equal(1, setup.StandIn.Connections);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("a-token-twitch-refuses")]
    public async Task WithoutAUsableTokenTheConnectorAsksToConnectTwitchFirst(string? token)
    {
        // A missing token and a token the app rejects end the same way: ConnectAsync throws
        // InvalidOperationException, the state is Offline, authentication is not connected, and no
        // socket reaches the app.
        await using var setup = await StartAsync(token);
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.Connector.ConnectAsync(Guid.NewGuid()));
        Assert.Equal((ConnectorState.Offline, "Connect your Twitch account first."), (setup.Connector.Status.State, setup.Connector.Status.Message));
        Assert.False(setup.Authentication.IsConnected);
        Assert.Equal(0, setup.StandIn.Connections);
    }

    [Fact]
    public async Task WithoutATwitchApplicationNothingConnects()
    {
        await using var setup = await StartAsync(TwitchStandIn.Token, clientId: null);
        // Even after the runtime has started with a valid token, a null client id makes
        // ConnectAsync throw, and nothing connects.
        await setup.Runtime.StartAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.Connector.ConnectAsync(Guid.NewGuid()));
        Assert.Equal("This build of WelriTia cannot connect to Twitch.", setup.Connector.Status.Message);
        Assert.Equal(0, setup.StandIn.Connections);
    }

    [Fact]
    public void OnlySafeReconnectAddressesAreFollowedAndOtherFramesAreSkipped()
    {
        // A reconnect address is followed only when it is wss on the Twitch EventSub host or ws on
        // loopback; a refused address also leaves the out value null.
        Assert.True(TwitchEventSubProtocol.IsUsableReconnectUrl("wss://eventsub.wss.twitch.tv/ws?id=1", out _));
        Assert.True(TwitchEventSubProtocol.IsUsableReconnectUrl("ws://127.0.0.1:5391/ws", out _));
        Assert.False(TwitchEventSubProtocol.IsUsableReconnectUrl("ws://example.com/ws", out _));
        Assert.False(TwitchEventSubProtocol.IsUsableReconnectUrl("https://eventsub.wss.twitch.tv/ws", out var address));
        Assert.Null(address);
        // Parse returns null both for malformed JSON and for an unknown message type, so callers
        // skip such frames without catching exceptions.
        Assert.Null(TwitchEventSubProtocol.Parse("{not json"));
        Assert.Null(TwitchEventSubProtocol.Parse("""{"metadata":{"message_type":"something_new"},"payload":{}}"""));
        // The welcome message gives the session id, the keepalive seconds as a TimeSpan, and a
        // timestamp parsed from text with nine fractional digits.
        var welcome = TwitchEventSubProtocol.Parse("""{"metadata":{"message_id":"m","message_type":"session_welcome","message_timestamp":"2023-07-19T14:56:51.634234626Z"},"payload":{"session":{"id":"s1","keepalive_timeout_seconds":10}}}""")!;
        Assert.Equal(("s1", TimeSpan.FromSeconds(10)), (welcome.SessionId, welcome.KeepaliveTimeout));
        Assert.NotNull(welcome.Timestamp);
    }
}
