using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Integrations.TikTok;
using Beacon.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace Beacon.Tests;

public class TikFinityConnectorTests
{
    [Fact]
    public async Task ConnectsReceivesDropsReplaysEndsAndReconnects()
    {
        await using var standIn = new TikFinityStandIn();
        var endpoint = await standIn.StartAsync(0);
        var connector = new TikFinityConnector(new ProfileStore(endpoint.AbsoluteUri), new ClientWebSocketFactory());
        // ConcurrentQueue lets the event handlers enqueue while the test thread reads and counts
        // the same queues.
        var statuses = new ConcurrentQueue<ConnectorStatus>();
        var events = new ConcurrentQueue<ChatEvent>();
        connector.StatusChanged += statuses.Enqueue;
        connector.EventReceived += events.Enqueue;

        var session = await connector.ConnectAsync(Guid.NewGuid());
        await session.StartAsync();
        await Eventually.Until(() => standIn.ClientCount == 1 && connector.Status.State == ConnectorState.Connected);
        // The state sequence must be exactly Connecting then Connected, with no other status in
        // between.
        Assert.Equal([ConnectorState.Connecting, ConnectorState.Connected], statuses.Select(s => s.State));

        // Three lines are sent but only two events are expected. The lone word "again" is not a
        // recognised event line, and the stream must keep going past it so that the gift arrives
        // as the second event.
        await standIn.SendLineAsync("chat sarah_k hi again!");
        await standIn.SendLineAsync("again");
        await standIn.SendLineAsync("gift tom Rose 3");
        await Eventually.Until(() => events.Count == 2);
        Assert.Equal([ChatEventType.Chat, ChatEventType.Gift], events.Select(e => e.Type));
        // The chat message is the rest of the line after the type and username, inner spaces
        // included.
        Assert.Equal("hi again!", events.First().Message);

        // "end" stamps LiveEndedAt on a status while the socket stays up, so that status still
        // reports Connected.
        await standIn.SendLineAsync("end");
        await Eventually.Until(() => statuses.Any(s => s.LiveEndedAt is not null));
        Assert.Equal(ConnectorState.Connected, statuses.Last(s => s.LiveEndedAt is not null).State);

        // Clearing the queue leaves only statuses caused by the drop for the exact-sequence
        // assertion below.
        statuses.Clear();
        await standIn.SendLineAsync("drop");
        await Eventually.Until(() => statuses.Any(s => s.State == ConnectorState.Degraded));
        await Eventually.Until(() => standIn.ClientCount == 1 && connector.Status.State == ConnectorState.Connected);
        var states = statuses.Select(s => s.State).ToArray();
        Assert.Equal([ConnectorState.Degraded, ConnectorState.Reconnecting, ConnectorState.Connected], states);
        Assert.Equal(1, statuses.First().AttemptCount);
        Assert.NotNull(statuses.First().BackoffUntil);

        await connector.DisconnectAsync();
        // The state is checked straight after DisconnectAsync returns, with no waiting.
        Assert.Equal(ConnectorState.Disconnected, connector.Status.State);
        // Every status recorded since the clear, Disconnected included, carries the TikTok
        // platform.
        Assert.All(statuses, s => Assert.Equal(Platform.TikTok, s.Platform));
    }

    [Fact]
    public async Task QuietSocketGoesStaleAndUnreachableEndpointBacksOff()
    {
        await using var standIn = new TikFinityStandIn();
        var endpoint = await standIn.StartAsync(0);
        // The third argument is the quiet window, here 200 ms. With no traffic after connecting,
        // the status turns Stale; any line sent afterwards must bring back a Connected status with
        // LastEventAt set.
        var quiet = new TikFinityConnector(new ProfileStore(endpoint.AbsoluteUri), new ClientWebSocketFactory(), TimeSpan.FromMilliseconds(200));
        // Statuses are recorded: a short-lived one can be over before a poll looks.
        var statuses = new ConcurrentQueue<ConnectorStatus>();
        quiet.StatusChanged += statuses.Enqueue;
        await (await quiet.ConnectAsync(Guid.NewGuid())).StartAsync();
        await Eventually.Until(() => standIn.ClientCount == 1 && quiet.Status.State == ConnectorState.Stale);
        await standIn.SendLineAsync("hello");
        await Eventually.Until(() => statuses.Any(s => s is { State: ConnectorState.Connected, LastEventAt: not null }));
        await quiet.DisconnectAsync();

        // Binding port 0 and stopping the listener at once yields a port number with nothing
        // listening on it, so every connection attempt there fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var missing = new TikFinityConnector(new ProfileStore($"ws://127.0.0.1:{port}/"), new ClientWebSocketFactory());
        var failures = new ConcurrentQueue<ConnectorStatus>();
        missing.StatusChanged += failures.Enqueue;
        await (await missing.ConnectAsync(Guid.NewGuid())).StartAsync();
        await Eventually.Until(() => failures.Any(s => s.State == ConnectorState.Degraded));
        // The first failed attempt is reported as Degraded with AttemptCount 1.
        Assert.Equal(1, failures.First(s => s.State == ConnectorState.Degraded).AttemptCount);
        await missing.DisconnectAsync();
    }

    [Fact]
    public void DockUrlAndEndpointAreChecked()
    {
        // Parsing takes the widget type from the path and cid/did from the query. SanitizedUri
        // keeps only those two query values, dropping the secret and the fragment, and Endpoint is
        // derived rather than read from the URL.
        var dock = TikFinityDockUrl.Parse("https://tikfinity.zerody.one/widget/activity-feed?cid=1234567&did=1&secret=x#top");
        Assert.True(dock.IsValid);
        Assert.Equal(("1234567", "1", "activity-feed"), (dock.CustomerId, dock.DockId, dock.WidgetType));
        Assert.Equal("https://tikfinity.zerody.one/widget/activity-feed?cid=1234567&did=1", dock.SanitizedUri!.AbsoluteUri);
        Assert.Equal("ws://localhost:21213/", dock.Endpoint!.AbsoluteUri);
        // A dock URL without did is not valid.
        Assert.False(TikFinityDockUrl.Parse("https://tikfinity.zerody.one/widget/activity-feed?cid=1234567").IsValid);

        var endpoints = new TikFinityEndpointValidator();
        // With the second argument false only a loopback host passes. The LAN address passes once
        // it is true, but an http scheme is refused even then.
        Assert.True(endpoints.Validate("ws://127.0.0.1:21213/", false).IsValid);
        Assert.False(endpoints.Validate("ws://192.168.1.5:21213/", false).IsValid);
        Assert.True(endpoints.Validate("ws://192.168.1.5:21213/", true).IsValid);
        Assert.False(endpoints.Validate("http://localhost:21213/", true).IsValid);
    }

    [Fact]
    public async Task ProfileSwitchAsksFirstThenReconnects()
    {
        var profiles = new ProfileStore("ws://127.0.0.1:1/");
        var backup = new TikFinityConnectionProfile { Name = "Backup" };
        profiles.Collection.Profiles.Add(backup);
        var fake = new StubLiveConnector("TikFinity");
        // The stub is registered under the "tikfinity" key, and this first ConnectAsync counts as
        // one connect before any switch.
        await using var connector = new ActiveLiveConnector(new LiveSettingsStore(), [("tikfinity", fake)]);
        await connector.ConnectAsync(Guid.NewGuid());
        var switcher = new TikFinityProfileSwitcher(profiles, connector);

        // If the confirmation callback returns false, the result is Cancelled and the active
        // profile id is left unchanged.
        Assert.Equal(TikFinityProfileSwitchResult.Cancelled, await switcher.SwitchAsync(Guid.NewGuid(), backup.Id, true, () => Task.FromResult(false)));
        Assert.NotEqual(backup.Id, profiles.Collection.ActiveProfileId);
        // A confirmed switch saves the new active id and reconnects. The totals are one
        // disconnect, plus two connects counting the initial one.
        Assert.Equal(TikFinityProfileSwitchResult.Switched, await switcher.SwitchAsync(Guid.NewGuid(), backup.Id, true, () => Task.FromResult(true)));
        Assert.Equal(backup.Id, profiles.Collection.ActiveProfileId);
        Assert.Equal((1, 2), (fake.Disconnects, fake.Connects));
        // A profile id that is not in the collection gives Failed.
        Assert.Equal(TikFinityProfileSwitchResult.Failed, await switcher.SwitchAsync(Guid.NewGuid(), Guid.NewGuid(), false, () => Task.FromResult(true)));
    }

    /// <summary>
    /// In-memory profile store with one active profile named "Main". SaveAsync replaces the
    /// collection, GetActiveAsync returns null when no profile has the active id, and the
    /// synchronization token is always null.
    /// </summary>
    private sealed class ProfileStore : ITikFinityProfileStore
    {
        public TikFinityProfileCollection Collection { get; private set; }
        public ProfileStore(string endpoint)
        {
            var profile = new TikFinityConnectionProfile { Name = "Main", EventEndpoint = endpoint };
            Collection = new TikFinityProfileCollection { Profiles = [profile], ActiveProfileId = profile.Id };
        }
        public Task<TikFinityProfileCollection> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Collection);
        public Task SaveAsync(TikFinityProfileCollection profiles, CancellationToken cancellationToken = default) { Collection = profiles; return Task.CompletedTask; }
        public Task<TikFinityConnectionProfile?> GetActiveAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(Collection.Profiles.FirstOrDefault(x => x.Id == Collection.ActiveProfileId));
        public Task RemoveSourceAsync(Guid profileId, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string?> GetSynchronizationTokenAsync(string ownerUserId, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
    }
}

public class BetterTokTests
{
    [Fact]
    public async Task TokenedPostBecomesChatEventOthersAreRefused()
    {
        // The receiver is handed tokens.PeekAsync rather than a token value, so it checks each
        // request against whatever token the store currently holds.
        var tokens = new BetterTokTokenStore(new MemorySecretStore());
        var token = await tokens.GetOrCreateAsync();
        // Same free-port probe as above: the port is released before the receiver binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await using var receiver = new BetterTokReceiver(port, tokens.PeekAsync, NullLogger<BetterTokReceiver>.Instance);
        var events = new ConcurrentQueue<ChatEvent>();
        receiver.EventReceived += events.Enqueue;
        await receiver.StartAsync();
        using var http = new HttpClient();
        Task<HttpResponseMessage> Post(string token, string body)
            => http.PostAsync(BetterTok.Url(port, token), new StringContent(body, Encoding.UTF8, "application/json"));

        // Only the first post is both authorised and parseable. A wrong token gives 401 and
        // malformed JSON gives 400, and neither produces an event.
        Assert.Equal(HttpStatusCode.OK, (await Post(token, """{"username":"sarah_k","nickname":"Sarah","comment":"hello"}""")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("wrong", """{"username":"x","comment":"y"}""")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(token, "{not json")).StatusCode);

        var chat = Assert.Single(events);
        // username maps to Username, nickname to DisplayName and comment to Message, with the type
        // Chat.
        Assert.Equal(("sarah_k", "Sarah", ChatEventType.Chat, "hello"), (chat.Username, chat.DisplayName, chat.Type, chat.Message));
        Assert.Equal("sarah_k", receiver.LastUsername);

        // After regeneration, the token that worked above is refused.
        await tokens.RegenerateAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(token, """{"username":"x","comment":"y"}""")).StatusCode);
    }
}

public class ProviderRoutingTests
{
    [Fact]
    public async Task ActiveConnectorFollowsTheSettingFallsBackAndDisconnectsThePrevious()
    {
        var tikFinity = new StubLiveConnector("TikFinity");
        var betterTok = new StubLiveConnector("BetterTok Desktop");
        // The settings pick the "bettertok" key, so only that stub is connected and Name follows
        // it.
        var settings = new LiveSettingsStore { Value = { ProviderId = "bettertok" } };
        await using var active = new ActiveLiveConnector(settings, [("tikfinity", tikFinity), ("bettertok", betterTok)]);
        var events = new List<ChatEvent>();
        active.EventReceived += events.Add;

        await active.ConnectAsync(Guid.NewGuid());
        Assert.Equal((1, 0), (betterTok.Connects, tikFinity.Connects));
        Assert.Equal("BetterTok Desktop", active.Name);

        // An unknown provider id falls back to the "tikfinity" entry, and the previously active
        // connector is disconnected.
        settings.Value.ProviderId = "no-such-provider";
        await active.ConnectAsync(Guid.NewGuid());
        Assert.Equal((1, 1), (betterTok.Disconnects, tikFinity.Connects));
        // Both stubs raise an event, but only the current one is forwarded; each stub puts its own
        // name in Username, which shows which stub sent the event.
        betterTok.Raise();
        tikFinity.Raise();
        Assert.Equal("TikFinity", Assert.Single(events).Username);
    }

    [Fact]
    public void AggregateReportsTheBestSlot()
    {
        // Three slots in Stale, Connected and Reconnecting. OverallStatus reports the Connected
        // slot and its platform, while Status reports Reconnecting for the same set.
        var tikTok = new StubLiveConnector("t") { Status = new(ConnectorState.Stale, "quiet") };
        var twitch = new StubLiveConnector("w") { Status = new(ConnectorState.Connected, "on") };
        var live = new StubLiveConnector("l") { Status = new(ConnectorState.Reconnecting, "retry") };
        var aggregate = new AggregateLiveConnector([(Platform.TikTok, tikTok), (Platform.Twitch, twitch), (Platform.WelriTiaLive, live)]);

        Assert.Equal((ConnectorState.Connected, Platform.Twitch), (aggregate.OverallStatus.State, aggregate.OverallStatus.Platform));
        Assert.Equal(ConnectorState.Reconnecting, aggregate.Status.State);
        // A platform with no slot reports Offline, and so does an aggregate with no slots at all.
        Assert.Equal(ConnectorState.Offline, aggregate.StatusFor(Platform.YouTube).State);
        var events = new List<ChatEvent>();
        aggregate.EventReceived += events.Add;
        // Events from every slot are forwarded, in the order they are raised.
        tikTok.Raise();
        twitch.Raise();
        Assert.Equal(["t", "w"], events.Select(e => e.Username));
        Assert.Equal(ConnectorState.Offline, new AggregateLiveConnector([]).OverallStatus.State);
    }
}

public class SimulationTests
{
    [Fact]
    public async Task EachScenarioEmitsThroughTheConnector()
    {
        var connector = new SimulatedChatConnector();
        var events = new List<ChatEvent>();
        connector.EventReceived += events.Add;
        var session = (SimulatedChatSession)await connector.ConnectAsync(Guid.NewGuid());
        // Emit before StartAsync produces nothing.
        session.Emit(SimulationScenario.FirstTimeViewer);
        Assert.Empty(events);

        await session.StartAsync();
        // Emitting every scenario once yields six events with six distinct EventIds but only five
        // distinct StableViewerIds, so one viewer appears twice.
        foreach (var scenario in Enum.GetValues<SimulationScenario>()) session.Emit(scenario);
        Assert.Equal(6, events.Count);
        Assert.Equal(5, events.Select(e => e.StableViewerId).Distinct().Count());
        Assert.Equal(6, events.Select(e => e.EventId).Distinct().Count());
        Assert.Equal(ConnectorState.Connected, connector.Status.State);

        await session.StopAsync();
        // After StopAsync, Emit again produces nothing, so the count stays at six.
        session.Emit(SimulationScenario.SarahReturns);
        Assert.Equal(6, events.Count);
    }
}

/// <summary>
/// Settable fake connector. It counts ConnectAsync and DisconnectAsync calls, raises StatusChanged
/// with its current Status on each connect, and returns a SimulatedChatSession. Raise emits one
/// chat event whose username and display name are the stub's name.
/// </summary>
internal sealed class StubLiveConnector(string name) : ILiveConnector
{
    public int Connects, Disconnects;
    public string Name => name;
    public bool IsAvailable => true;
    public ConnectorStatus Status { get; set; } = new(ConnectorState.Disconnected, "off");
    public event Action<ConnectorStatus>? StatusChanged;
    public event Action<ChatEvent>? EventReceived;
    public void Raise() => EventReceived?.Invoke(new ChatEvent("1", name, name, ChatEventType.Chat, "hi", DateTimeOffset.UtcNow));
    public Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        Connects++;
        StatusChanged?.Invoke(Status);
        return Task.FromResult<IChatSession>(new SimulatedChatSession());
    }
    public Task DisconnectAsync(CancellationToken cancellationToken = default) { Disconnects++; return Task.CompletedTask; }
}

internal sealed class LiveSettingsStore : ITikFinitySettingsStore
{
    /// <summary>
    /// LoadAsync hands back this same instance, so a test that changes ProviderId here is seen on
    /// the next load. SaveAsync discards what it is given.
    /// </summary>
    public TikFinitySettings Value { get; } = new();
    public Task<TikFinitySettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Value);
    public Task SaveAsync(TikFinitySettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
