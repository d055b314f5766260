/*
 * Tests the local HTTP and WebSocket servers on loopback. HudDockServer serves a page, a JSON
 * state and an event stream of published cards. It also takes commands that must pass
 * session-token, origin, host, content-type, JSON and size checks before reaching the hub's
 * handler, and it moves to another port when the preferred one is busy. LiveEffectsServer gates
 * its page with a token and pushes LiveEffectEngine snapshots over a socket. Alongside it are
 * tests for the effects configuration store and the engine's expiry. LiveActionDispatcher is
 * checked sending to StreamerBotStandIn, and CompanionServer is checked for pairing, bearer
 * access, community checks, revocation and stop.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Stubs;

namespace Beacon.Tests;

public class HudDockServerTests
{
    /// <summary>
    /// Builds a minimal card with a fresh id and one block, so the tests only vary the name.
    /// </summary>
    private static CompanionCard Card(string name) => new(Guid.NewGuid(), name, "@" + name, "Following chat", [new CompanionBlock("Likes", "cats")]);

    [Fact]
    public async Task ServesPageStateAndPushesEachNewSnapshot()
    {
        var hub = new HudDockHub();
        await using var server = new HudDockServer(hub);
        // Port 0 lets the server pick any free port, and the returned URL must match
        // HudDockHub.UrlFor for the port it took.
        var url = await server.StartAsync(0);
        Assert.Equal(HudDockHub.UrlFor(server.Port), url);
        using var http = new HttpClient { BaseAddress = new Uri(url) };

        Assert.Contains("WelriTia Viewer HUD", await http.GetStringAsync("/hud"));
        Assert.Contains("EventSource", await http.GetStringAsync("/hud.js"));
        hub.Publish(Card("Sarah"));
        // The state endpoint reflects the last published card; after the first publish dockVersion
        // is 1.
        using (var state = JsonDocument.Parse(await http.GetStringAsync("/hud/state")))
        {
            Assert.Equal("Sarah", state.RootElement.GetProperty("name").GetString());
            Assert.Equal(1, state.RootElement.GetProperty("dockVersion").GetInt64());
        }

        // ResponseHeadersRead returns as soon as the headers arrive, so the test can read the open
        // event stream line by line instead of waiting for a body that never ends.
        using var events = await http.GetAsync("/hud/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        // The first frame already carries the card published before subscribing. The next publish
        // then yields a frame with the new name and dockVersion 2.
        Assert.Contains("\"Sarah\"", await NextFrameAsync(reader));
        hub.Publish(Card("Tom"));
        var frame = await NextFrameAsync(reader);
        Assert.Contains("\"name\":\"Tom\"", frame);
        Assert.Contains("\"dockVersion\":2", frame);
    }

    /// <summary>
    /// Returns the first line starting with "data: " and skips any other lines. It gives up after
    /// 10 seconds, and throws if the stream ends first.
    /// </summary>
    private static async Task<string> NextFrameAsync(StreamReader reader)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
            if (line.StartsWith("data: ", StringComparison.Ordinal)) return line;
        throw new EndOfStreamException();
    }

    [Fact]
    public async Task CommandsNeedTheSessionTokenJsonAndBoundedText()
    {
        var hub = new HudDockHub();
        var seen = new List<HudDockCommand>();
        // Every command that reaches the handler is recorded. Returning false for "deny" is what
        // turns that request into 409 below.
        hub.CommandHandler = command => { seen.Add(command); return Task.FromResult(command.Action != "deny"); };
        await using var server = new HudDockServer(hub);
        using var http = new HttpClient { BaseAddress = new Uri(await server.StartAsync(0)) };
        // The session token comes from /hud/session and is sent back in the X-Hud-Token header.
        var token = (await http.GetFromJsonAsync<JsonElement>("/hud/session")).GetProperty("token").GetString()!;

        Task<HttpResponseMessage> Post(string body, string? withToken, string type = "application/json", string? origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/hud/command") { Content = new StringContent(body, Encoding.UTF8, type) };
            if (withToken is not null) request.Headers.Add("X-Hud-Token", withToken);
            if (origin is not null) request.Headers.Add("Origin", origin);
            return http.SendAsync(request);
        }

        var itemId = Guid.NewGuid();
        var accepted = await Post($$"""{"action":"accept","itemId":"{{itemId}}"}""", token);
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        Assert.Contains("dockSession", await accepted.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await Post("""{"action":"snooze"}""", token)).StatusCode);
        // The numeric fields bind to enums: category 1 becomes LiveInformationCategory.Memories
        // and preference 2 becomes LivePreference.Priority, as asserted at index 2.
        Assert.Equal(HttpStatusCode.OK, (await Post("""{"action":"preference","category":1,"preference":2}""", token)).StatusCode);
        Assert.Equal(["accept", "snooze", "preference"], seen.Select(x => x.Action));
        Assert.Equal(itemId, seen[0].ItemId);
        Assert.Equal((LiveInformationCategory.Memories, LivePreference.Priority), (seen[2].Category, seen[2].Preference));

        // "deny" still reaches the handler as the fourth recorded command, but the false result
        // gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("""{"action":"deny"}""", token)).StatusCode);
        // A missing token, a same-length string that is not the issued token, and a foreign Origin
        // all give 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("""{"action":"accept"}""", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("""{"action":"accept"}""", new string('0', token.Length))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("""{"action":"accept"}""", token, origin: "http://evil.example")).StatusCode);
        // A request with a foreign Host header is refused even on the token-issuing endpoint.
        var rebound = new HttpRequestMessage(HttpMethod.Get, "/hud/session");
        rebound.Headers.Host = "evil.example";
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(rebound)).StatusCode);
        // A non-JSON content type gives 415, and malformed JSON, text of 2001 characters and a
        // missing action each give 400.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await Post("accept", token, "text/plain")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("{not json", token)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post($$"""{"action":"edit-accept","text":"{{new string('a', 2001)}}"}""", token)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("""{"text":"no action"}""", token)).StatusCode);
        // A body of more than 9000 characters gives 413, with no other error code.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Post($$"""{"action":"x","text":"{{new string('a', 9000)}}"}""", token)).StatusCode);
        // Only the three accepted commands and "deny" reached the handler; every other request was
        // stopped before it.
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public async Task BusyPreferredPortFallsBackToAnother()
    {
        // A listener held on a port makes that port busy for the server's StartAsync call.
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            var port = ((IPEndPoint)busy.LocalEndpoint).Port;
            await using var server = new HudDockServer(new HudDockHub());
            var url = await server.StartAsync(port);
            // The server takes a different port and still serves the URL it returned.
            Assert.NotEqual(port, server.Port);
            Assert.Equal(HttpStatusCode.OK, (await new HttpClient().GetAsync(url)).StatusCode);
        }
        finally { busy.Stop(); }
    }
}

public class LiveEffectsServerTests
{
    [Fact]
    public async Task PageNeedsTokenAndSocketGetsTriggeredEffectAndStop()
    {
        var engine = new LiveEffectEngine();
        await using var server = new LiveEffectsServer(engine);
        // The returned URL carries the access token in its query string.
        var url = await server.StartAsync();
        using var http = new HttpClient();
        var page = new Uri(url);
        // The bare path without a token, and the path with a wrong token, both give 403; only the
        // full URL serves the page.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(page.GetLeftPart(UriPartial.Path))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(page.GetLeftPart(UriPartial.Path) + "?token=wrong")).StatusCode);
        Assert.Contains("WelriTia Live Effects", await http.GetStringAsync(url));

        using var socket = new ClientWebSocket();
        // The socket URL is the page URL with a ws scheme and "/ws" inserted before the query, so
        // the token is kept.
        await socket.ConnectAsync(new Uri(url.Replace("http://", "ws://").Replace("/overlay/live-effects?", "/overlay/live-effects/ws?")), default);
        // On connect the server sends the current snapshot at once, here with an empty active
        // list.
        Assert.Equal(0, (await ReceiveAsync(socket)).GetProperty("active").GetArrayLength());

        // Starting an effect pushes a snapshot with it. effectId is serialised as a number, here 1
        // for HeartRain, and the instance id and payload display name match.
        var started = engine.Start(LiveEffectId.HeartRain, new LiveEffectPayload(null, "test", "Sarah", null, null));
        var effect = (await ReceiveAsync(socket)).GetProperty("active")[0];
        Assert.Equal(1, effect.GetProperty("effectId").GetInt32());
        Assert.Equal(started.InstanceId, effect.GetProperty("instanceId").GetGuid());
        Assert.Equal("Sarah", effect.GetProperty("payload").GetProperty("displayName").GetString());

        // StopAll pushes a snapshot with no active effects.
        engine.StopAll();
        Assert.Equal(0, (await ReceiveAsync(socket)).GetProperty("active").GetArrayLength());
    }

    /// <summary>
    /// Appends frames until EndOfMessage, so a message longer than the 16 KiB buffer is still
    /// parsed whole. There is a 10-second timeout.
    /// </summary>
    private static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do { result = await socket.ReceiveAsync(buffer, timeout.Token); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement;
    }

    [Fact]
    public async Task ConfigurationStoreKeepsMyEffectsNormalized()
    {
        // A unique temporary root is created for the test and deleted in finally.
        var root = Path.Combine(Path.GetTempPath(), "beacon-effects-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new LiveEffectsConfigurationStore(new WelriTiaPaths(root));
            // With no file yet, loading gives an empty MyEffects list.
            Assert.Empty((await store.LoadAsync()).MyEffects);
            await store.SaveAsync(new LiveEffectsConfiguration
            {
                MasterVolume = double.NaN,
                SoundsEnabled = false,
                MyEffects = [new(LiveEffectId.HeartRain, false, 2, .5, 450, true, "  " + new string('x', 130)), new(LiveEffectId.HeartRain, true, 1, 1, 3, true, null), new(LiveEffectId.CoinShower, true, 1, .8, 3, true, " ")],
            });
            // A new store instance reads back what the old one saved, after normalising it. A NaN
            // volume becomes 0.8 and SoundsEnabled stays false.
            var loaded = await new LiveEffectsConfigurationStore(new WelriTiaPaths(root)).LoadAsync();
            Assert.Equal((0.8, false), (loaded.MasterVolume, loaded.SoundsEnabled));
            // The duplicate HeartRain keeps only the first entry, whose 2 becomes 1 and 450
            // becomes 300. Its label is trimmed and cut from 130 x's to 120. CoinShower's
            // whitespace-only label becomes null.
            Assert.Equal([new(LiveEffectId.HeartRain, false, 1, .5, 300, true, new string('x', 120)), new LiveEffectChoiceSettings(LiveEffectId.CoinShower, true, 1, .8, 3, true, null)], loaded.MyEffects);

            // A corrupt file loads as an empty list rather than throwing.
            await File.WriteAllTextAsync(Path.Combine(root, "live-effects.json"), "{ not json");
            Assert.Empty((await store.LoadAsync()).MyEffects);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void EngineTickDropsOnlyExpiredEffects()
    {
        var now = DateTimeOffset.UnixEpoch;
        // The clock delegate reads the captured now, so the test moves time by reassigning it.
        var engine = new LiveEffectEngine(() => now);
        var snapshots = new List<LiveEffectsSnapshot>();
        engine.Changed += snapshots.Add;
        engine.Start(LiveEffectId.GlitchFlash, null);
        engine.Start(LiveEffectId.GoalMilestone, null);
        // Advancing by exactly GlitchFlash's duration is enough to expire it on the next Tick.
        now += LiveEffectCatalog.Get(LiveEffectId.GlitchFlash).Duration;
        engine.Tick();
        engine.Tick();
        // Three snapshots: one per Start and one for the first Tick. The second Tick removes
        // nothing and raises none.
        Assert.Equal(3, snapshots.Count);
        Assert.Equal([LiveEffectId.GoalMilestone], engine.Snapshot().Active.Select(x => x.EffectId));
    }
}

public sealed class LiveActionTests : RepositoryFixture
{
    /// <summary>
    /// Builds a gift event with the given gift name and platform. Everything else is fixed,
    /// including the count of 3 that shows up in the sent args.
    /// </summary>
    private static ChatEvent Gift(string name, Platform platform = Platform.TikTok) => new("42", "tom", "Tom", ChatEventType.Gift, null, DateTimeOffset.UtcNow,
        Metadata: new ChatEventMetadata(null, name, 1, 3, true, null, null, null, null, "{}", 3, null, 1), Platform: platform);

    [Fact]
    public async Task MatchingGiftSendsTheRulesDoActionAndOtherEventsSendNothing()
    {
        var bot = new StreamerBotStandIn();
        using var stop = new CancellationTokenSource();
        var running = bot.RunAsync(["--port", "0"], stop.Token);
        var port = await bot.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var executor = new StreamerBotActionExecutor(endpoint: new Uri($"http://127.0.0.1:{port}/DoAction"));
        // Three rules are saved: an enabled TikTok gift rule for "rose" with a padded action name,
        // a disabled rule, and an enabled rule with a blank action name.
        await new LiveActionRuleStore(_repo).SaveAsync([
            new LiveActionRule(Guid.NewGuid(), "Rose confetti", true, new LiveActionTrigger(ChatEventType.Gift, Platform.TikTok, "rose"), new LiveActionConfiguration(" Confetti ")),
            new LiveActionRule(Guid.NewGuid(), "Off", false, new LiveActionTrigger(ChatEventType.Gift), new LiveActionConfiguration("Disabled")),
            new LiveActionRule(Guid.NewGuid(), "Blank", true, new LiveActionTrigger(ChatEventType.Gift, GiftName: "Rose"), new LiveActionConfiguration(" "))]);
        // A second store instance reads the saved rules, and InitializeAsync loads them before any
        // dispatch.
        var dispatcher = new LiveActionDispatcher(new LiveActionRuleStore(_repo), executor);
        await dispatcher.InitializeAsync();

        // Only the first dispatch matches the enabled rule. The "rose" trigger matches the gift
        // name "Rose", the Lion gift and the Twitch gift do not, and a chat event that merely says
        // "rose" is the wrong type.
        await dispatcher.DispatchAsync(Gift("Rose"));
        await dispatcher.DispatchAsync(Gift("Lion"));
        await dispatcher.DispatchAsync(Gift("Rose", Platform.Twitch));
        await dispatcher.DispatchAsync(new ChatEvent("42", "tom", "Tom", ChatEventType.Chat, "rose", DateTimeOffset.UtcNow));

        // Exactly one request was sent: the blank-action rule and the disabled rule sent nothing.
        // The action name arrives trimmed, and the args carry gift and viewer fields but no
        // comment text.
        var sent = Assert.Single(bot.Received);
        Assert.Equal("Confetti", sent["action"]!["name"]!.GetValue<string>());
        Assert.Equal("Rose", sent["args"]!["welritia.gift.name"]!.GetValue<string>());
        Assert.Equal(3, sent["args"]!["welritia.gift.count"]!.GetValue<int>());
        Assert.Equal("tom", sent["args"]!["welritia.viewer.username"]!.GetValue<string>());
        Assert.Null(sent["args"]!["welritia.comment.text"]);
        stop.Cancel();
        await running;
    }

    [Fact]
    public void ExecutorRefusesEndpointsThatAreNotLocalHttp()
    {
        // A non-loopback host and an https scheme are each refused in the constructor.
        Assert.Throws<ArgumentException>(() => new StreamerBotActionExecutor(endpoint: new Uri("http://example.com/DoAction")));
        Assert.Throws<ArgumentException>(() => new StreamerBotActionExecutor(endpoint: new Uri("https://127.0.0.1:7474/DoAction")));
    }
}

public class CompanionServerTests
{
    /// <summary>
    /// Fake companion actions. Check throws when the creator id is not Creator, which the server
    /// turns into 403 with the message. PersonAsync throwing InvalidOperationException shows up as
    /// 404.
    /// </summary>
    private sealed class Actions : ICompanionActions
    {
        public static readonly Guid Creator = Guid.NewGuid();
        private static Task Check(Guid creator) => creator == Creator ? Task.CompletedTask : throw new UnauthorizedAccessException("The active community changed. Pair again.");
        public async Task<CompanionCard> CardAsync(Guid creatorId, CancellationToken ct) { await Check(creatorId); return new(Guid.NewGuid(), "Sarah", "@sarah", "Following chat", [new CompanionBlock("Pet", "Dog named Max", true)]); }
        public async Task<CompanionAskResult> AskAsync(Guid creatorId, string query, CancellationToken ct) { await Check(creatorId); return new($"1 match for {query}", "Actual saved memories", [new CommunityAnswerPerson(Guid.NewGuid(), "Sarah", "@sarah", "Dog named Max")], new Dictionary<string, string>()); }
        public Task<IReadOnlyList<CompanionPerson>> LookupAsync(Guid creatorId, string query, CancellationToken ct) => throw new NotSupportedException();
        public Task SaveMemoryAsync(Guid creatorId, Guid viewerId, string text, MemoryCategory category, CancellationToken ct) => throw new NotSupportedException();
        public Task<CompanionCard> PersonAsync(Guid creatorId, Guid viewerId, CancellationToken ct) => throw new InvalidOperationException("Person not found.");
        public Task DismissAsync(Guid creatorId, CancellationToken ct) => throw new NotSupportedException();
        public Task<CompanionLiveFeatures> LiveFeaturesAsync(Guid creatorId, CancellationToken ct) => throw new NotSupportedException();
        public Task DismissCueAsync(Guid creatorId, Guid cueId, CancellationToken ct) => throw new NotSupportedException();
        public Task<CompanionRescuePrompt?> RescueAsync(Guid creatorId, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<CompanionMemorySuggestion>> PendingMemoriesAsync(Guid creatorId, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> ResolveMemoryAsync(Guid creatorId, Guid suggestionId, bool approve, string? editedSummary, CancellationToken ct) => throw new NotSupportedException();
    }

    private static HttpRequestMessage Api(HttpMethod method, string path, string? token, object? body = null)
    {
        // Adds a JSON body only when one is given, and a bearer header only when a token is given.
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        return request;
    }

    [Fact]
    public async Task PairedPhoneReadsCardAndAsksUntilRevoked()
    {
        await using var server = new CompanionServer(new Actions());
        // StartAsync binds the chosen address and returns the current pairing code.
        var code = await server.StartAsync(Actions.Creator, IPAddress.Loopback);
        using var http = new HttpClient { BaseAddress = new Uri(server.Address) };
        Assert.Contains("WelriTia Companion", await http.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Api(HttpMethod.Get, "/api/card", null))).StatusCode);
        // Picks a code guaranteed to differ from the real one, so this pairing attempt must fail.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/pair", new { code = code == "000000" ? "111111" : "000000" })).StatusCode);

        var paired = await http.PostAsJsonAsync("/api/pair", new { code, name = "Pixel" });
        var token = (await paired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // The code is single use: pairing again with it gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/pair", new { code })).StatusCode);
        var device = Assert.Single(server.Access.Devices);
        Assert.Equal("Pixel", device.Name);

        var card = await (await http.SendAsync(Api(HttpMethod.Get, "/api/card", token))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Sarah", card.GetProperty("name").GetString());
        // The block's third constructor argument comes through as the "bold" JSON flag.
        Assert.True(card.GetProperty("blocks")[0].GetProperty("bold").GetBoolean());
        var answer = await (await http.SendAsync(Api(HttpMethod.Post, "/api/ask", token, new { query = "dogs" }))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("1 match for dogs", answer.GetProperty("summary").GetString());
        Assert.Equal("Sarah", answer.GetProperty("people")[0].GetProperty("displayName").GetString());
        // An unknown person id gives 404, because the fake throws InvalidOperationException.
        Assert.Equal(HttpStatusCode.NotFound, (await http.SendAsync(Api(HttpMethod.Get, $"/api/people/{Guid.NewGuid()}", token))).StatusCode);

        // Revoking removes the device, and its token stops working at once.
        server.Access.Revoke(device.Id);
        Assert.Empty(server.Access.Devices);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Api(HttpMethod.Get, "/api/card", token))).StatusCode);
    }

    [Fact]
    public void RenewedPairingCodeReplacesTheOldOne()
    {
        var access = new CompanionAccess();
        var old = access.RenewPairing();
        var renewed = access.RenewPairing();
        // RenewPairing can by chance return the same code, so the old code is only checked for
        // refusal when the two differ.
        if (renewed != old) Assert.Null(access.Pair(old, "Old phone"));
        Assert.NotNull(access.Pair(renewed, "Pixel"));
        Assert.Equal("Pixel", Assert.Single(access.Devices).Name);
    }

    [Fact]
    public async Task PhonePairedToAnotherCommunityIsRefusedAndStopForgetsDevices()
    {
        await using var server = new CompanionServer(new Actions());
        // The server is started for a fresh creator id that does not match Actions.Creator, so
        // pairing works but every card request fails the community check.
        var code = await server.StartAsync(Guid.NewGuid(), IPAddress.Loopback);
        using var http = new HttpClient { BaseAddress = new Uri(server.Address) };
        var token = (await (await http.PostAsJsonAsync("/api/pair", new { code })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        var refused = await http.SendAsync(Api(HttpMethod.Get, "/api/card", token));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("Pair again", await refused.Content.ReadAsStringAsync());

        // StopAsync clears all paired devices.
        await server.StopAsync();
        Assert.Empty(server.Access.Devices);
    }
}
