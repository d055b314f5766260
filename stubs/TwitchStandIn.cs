// Stands in for Twitch: token validation (GET /oauth2/validate), Helix EventSub subscription
// creation (POST /helix/eventsub/subscriptions) and the EventSub WebSocket (/ws), which sends a
// welcome, a keepalive every 5 s, and notifications built from typed lines. Twitch sign-in is not
// rebuilt: only the access token "standin-twitch-token" (user 1001, standin_creator) is accepted.
// Typed lines:
//   chat <user> <text> | follow <user> | online | offline | repeat (resend the last notification)
//   reconnect (session_reconnect to a new address) | revoke [type] | close <code>
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class TwitchStandIn : IStandIn
{
    public const string Token = "standin-twitch-token";
    public const string UserId = "1001";
    public const string Login = "standin_creator";
    private readonly ConcurrentDictionary<string, (WebSocket Socket, SemaphoreSlim Gate, string Host)> _sessions = new();
    private string? _lastNotification;

    /// <summary>Created subscriptions by session and type, with the broadcaster they name.</summary>
    public ConcurrentDictionary<(string SessionId, string Type), string> Subscriptions { get; } = new();

    /// <summary>How many EventSub sockets were opened, and how many of them on a reconnect address.</summary>
    public int Connections, ReconnectConnections;

    public string Name => "twitch";
    public string Usage => "[--port N]  Twitch validate, Helix and EventSub on 127.0.0.1 (default port 5391); accepts only the token " + Token;

    public WebApplication Build(int port)
    {
        var app = StandInHost.Create(port);
        app.UseWebSockets();
        app.MapGet("/oauth2/validate", (HttpRequest request) => request.Headers.Authorization == "OAuth " + Token
            ? Results.Json(new { client_id = "standin-client", login = Login, scopes = new[] { "user:read:chat", "moderator:read:followers", "channel:read:subscriptions" }, user_id = UserId, expires_in = 3600 })
            : Results.Json(new { status = 401, message = "invalid access token" }, statusCode: 401));
        app.MapPost("/helix/eventsub/subscriptions", async (HttpRequest request) =>
        {
            // Any non-empty Client-Id passes here, while Twitch also rejects a Client-Id that does
            // not belong to the token.
            if (request.Headers.Authorization != "Bearer " + Token || string.IsNullOrEmpty(request.Headers["Client-Id"]))
                return Results.Json(new { error = "Unauthorized", status = 401, message = "Invalid OAuth token" }, statusCode: 401);
            var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
            var sessionId = body["transport"]?["session_id"]?.GetValue<string>() ?? string.Empty;
            var type = body["type"]?.GetValue<string>() ?? string.Empty;
            if (!_sessions.ContainsKey(sessionId))
                return Results.Json(new { error = "Bad Request", status = 400, message = "websocket transport session does not exist or has already disconnected" }, statusCode: 400);
            // The broadcaster asked for is stored, but answers and notifications always name user
            // 1001, whereas Twitch returns the condition as it was sent.
            if (!Subscriptions.TryAdd((sessionId, type), body["condition"]?["broadcaster_user_id"]?.GetValue<string>() ?? string.Empty))
                return Results.Json(new { error = "Conflict", status = 409, message = "subscription already exists" }, statusCode: 409);
            return Results.Json(new { data = new[] { Subscription(sessionId, type, "enabled") }, total = Subscriptions.Count, total_cost = 0, max_total_cost = 10 }, statusCode: 202);
        });
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // A socket opened on a reconnect address keeps its session and subscriptions.
            var reconnect = context.Request.Query["reconnect"].ToString();
            var sessionId = reconnect.Length > 0 ? reconnect : Guid.NewGuid().ToString("N");
            var session = (socket, new SemaphoreSlim(1, 1), context.Request.Host.Value!);
            _sessions[sessionId] = session;
            Interlocked.Increment(ref Connections);
            if (reconnect.Length > 0) Interlocked.Increment(ref ReconnectConnections);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            try
            {
                // A session with no subscriptions stays open here for as long as the client keeps
                // it, whereas Twitch closes an unused session with code 4003.
                await SendAsync(session, Envelope("session_welcome", new { session = new { id = sessionId, status = "connected", keepalive_timeout_seconds = 10, connected_at = DateTimeOffset.UtcNow } }));
                _ = KeepAliveAsync(session, stop.Token);
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                    if ((await socket.ReceiveAsync(buffer, stop.Token)).MessageType == WebSocketMessageType.Close) break;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally
            {
                stop.Cancel();
                _sessions.TryRemove(new(sessionId, session));
            }
        });
        return app;
    }

    public async Task HandleLineAsync(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        var user = parts.ElementAtOrDefault(1) ?? "viewer";
        var viewerId = "2" + (uint)user.Aggregate(17, (h, c) => h * 31 + c);
        var broadcaster = new { broadcaster_user_id = UserId, broadcaster_user_login = Login, broadcaster_user_name = Login };
        switch (parts[0].ToLowerInvariant())
        {
            case "chat":
                var text = parts.ElementAtOrDefault(2) ?? "hello";
                await NotifyAsync("channel.chat.message", Merge(broadcaster, new
                {
                    chatter_user_id = viewerId, chatter_user_login = user.ToLowerInvariant(), chatter_user_name = user,
                    message_id = Guid.NewGuid().ToString(), message = new { text, fragments = new[] { new { type = "text", text } } },
                    message_type = "text", color = "", badges = Array.Empty<object>()
                }));
                break;
            case "follow":
                await NotifyAsync("channel.follow", Merge(broadcaster, new { user_id = viewerId, user_login = user.ToLowerInvariant(), user_name = user, followed_at = DateTimeOffset.UtcNow }));
                break;
            case "online":
                await NotifyAsync("stream.online", Merge(broadcaster, new { id = Guid.NewGuid().ToString("N"), type = "live", started_at = DateTimeOffset.UtcNow }));
                break;
            case "offline":
                await NotifyAsync("stream.offline", Merge(broadcaster, new { }));
                break;
            case "repeat":
                if (_lastNotification is { } last)
                    foreach (var session in _sessions.Values) await SendAsync(session, last);
                break;
            case "reconnect":
                foreach (var (id, session) in _sessions)
                    await SendAsync(session, Envelope("session_reconnect", new { session = new { id, status = "reconnecting", keepalive_timeout_seconds = (int?)null, reconnect_url = $"ws://{session.Host}/ws?reconnect={id}", connected_at = DateTimeOffset.UtcNow } }));
                break;
            case "revoke":
                var type = parts.ElementAtOrDefault(1) ?? "channel.chat.message";
                foreach (var key in Subscriptions.Keys.Where(k => k.Type == type).ToArray())
                {
                    Subscriptions.TryRemove(key, out _);
                    if (_sessions.TryGetValue(key.SessionId, out var session))
                        await SendAsync(session, Envelope("revocation", new { subscription = Subscription(key.SessionId, type, "authorization_revoked") }, type));
                }
                break;
            case "close":
                var code = int.TryParse(parts.ElementAtOrDefault(1), out var parsed) ? parsed : 4000;
                foreach (var session in _sessions.Values)
                {
                    await session.Gate.WaitAsync();
                    try { await session.Socket.CloseOutputAsync((WebSocketCloseStatus)code, "closed by the stand-in", CancellationToken.None); }
                    catch (WebSocketException) { }
                    finally { session.Gate.Release(); }
                }
                break;
            default:
                Console.WriteLine("Unknown line: chat <user> <text> | follow <user> | online | offline | repeat | reconnect | revoke [type] | close <code>");
                break;
        }
    }

    /// <summary>Sends a notification to every session subscribed to its type.</summary>
    private async Task NotifyAsync(string type, JsonObject @event)
    {
        foreach (var (id, session) in _sessions)
        {
            if (!Subscriptions.ContainsKey((id, type))) continue;
            var json = Envelope("notification", new { subscription = Subscription(id, type, "enabled"), @event }, type);
            _lastNotification = json;
            await SendAsync(session, json);
        }
    }

    /// <summary>
    /// Each call makes a new id, so notifications and revocations never carry the id the creation
    /// answer gave, whereas Twitch keeps one id per subscription.
    /// </summary>
    private static object Subscription(string sessionId, string type, string status) => new
    {
        id = Guid.NewGuid().ToString(), status, type, version = type == "channel.follow" ? "2" : "1",
        condition = new { broadcaster_user_id = UserId }, transport = new { method = "websocket", session_id = sessionId },
        created_at = DateTimeOffset.UtcNow, cost = 0
    };

    private static JsonObject Merge(object first, object second)
    {
        var merged = JsonSerializer.SerializeToNode(first)!.AsObject();
        foreach (var (key, value) in JsonSerializer.SerializeToNode(second)!.AsObject()) merged[key] = value?.DeepClone();
        return merged;
    }

    private static string Envelope(string messageType, object payload, string? subscriptionType = null) => JsonSerializer.Serialize(new
    {
        metadata = new { message_id = Guid.NewGuid().ToString(), message_type = messageType, message_timestamp = DateTimeOffset.UtcNow, subscription_type = subscriptionType },
        payload
    });

    private static async Task SendAsync((WebSocket Socket, SemaphoreSlim Gate, string Host) session, string json)
    {
        await session.Gate.WaitAsync();
        try { await session.Socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { session.Gate.Release(); }
    }

    private static async Task KeepAliveAsync((WebSocket Socket, SemaphoreSlim Gate, string Host) session, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                await SendAsync(session, Envelope("session_keepalive", new { }));
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        await using var app = Build(StandInHost.Port(args, 5391));
        await app.StartAsync(cancellationToken);
        var address = app.Urls.First();
        Console.WriteLine($"Twitch stand-in: validate {address}/oauth2/validate, Helix {address}/helix/, EventSub {address.Replace("http", "ws")}/ws");
        Console.WriteLine($"Store the access token {Token}; type: chat <user> <text> | follow <user> | online | offline | repeat | reconnect | revoke [type] | close <code>");
        await StandInHost.ServeAsync(app, cancellationToken, HandleLineAsync);
    }
}
