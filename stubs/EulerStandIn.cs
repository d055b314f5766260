// Stands in for TikTok Direct's two outside servers: the WelriTia server's Euler grant endpoint
// (here POST /grant, body {"username"}, answering {"credential"}) and Euler Stream's WebSocket
// (wss://ws.eulerstream.com, here /ws?uniqueId=…&jwtKey=…). The grant checks the licence, so it
// answers 401 Unauthorized as the server does without one; no console line changes that, only a
// test's own in-process call to AnswerGrants. Lines typed on the console become Euler-format
// messages on every open socket:
//   chat <user> <text> | gift <user> <gift> [count] | follow <user> | end
//   notlive (close open sockets with 4404 NOT_LIVE and refuse new ones) | live | drop (close with 1011)
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class EulerStandIn : IStandIn
{
    public const string Credential = "standin-euler-jwt";
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();
    private volatile int _grantStatus = 401;
    private volatile bool _notLive;
    private long _messageId;

    public int OpenSockets => _sockets.Count;

    public string Name => "euler";
    public string Usage => "[--port N]  Euler grant (POST /grant, refused: no licence) and WebSocket (/ws) on 127.0.0.1 (default port 5390); type chat/gift/follow/end/notlive/live/drop lines";

    /// <summary>For a test in this process only: how the next grant requests are answered.</summary>
    public void AnswerGrants(string answer)
        => _grantStatus = answer switch { "ok" => 200, "invalid" => 400, "ratelimited" => 429, "unavailable" => 503, _ => 401 };

    public WebApplication Build(int port)
    {
        var app = StandInHost.Create(port);
        app.UseWebSockets();
        app.MapPost("/grant", () => _grantStatus == 200 ? Results.Json(new { credential = Credential }) : Results.StatusCode(_grantStatus));
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            if (context.Request.Query["jwtKey"] != Credential) { await CloseAsync(socket, 4401, "INVALID_AUTH"); return; }
            if (_notLive) { await CloseAsync(socket, 4404, "NOT_LIVE"); return; }
            _sockets[socket] = new SemaphoreSlim(1, 1);
            try { await DrainAsync(socket, context.RequestAborted); }
            finally { _sockets.TryRemove(socket, out _); }
        });
        return app;
    }

    public async Task HandleLineAsync(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        var user = parts.ElementAtOrDefault(1) ?? "viewer";
        object? message = parts[0].ToLowerInvariant() switch
        {
            "chat" => Message("WebcastChatMessage", user, new { comment = parts.ElementAtOrDefault(2) ?? "hello" }),
            "gift" => Message("WebcastGiftMessage", user, new
            {
                giftId = 5655,
                repeatCount = int.TryParse(parts.ElementAtOrDefault(2)?.Split(' ').ElementAtOrDefault(1), out var count) ? count : 1,
                repeatEnd = true,
                giftDetails = new { giftName = parts.ElementAtOrDefault(2)?.Split(' ')[0] ?? "Rose", diamondCount = 1, giftType = 1 }
            }),
            "follow" => Message("WebcastSocialMessage", user, new { displayType = "pm_main_follow_message_viewer_2" }),
            "end" => Message("WebcastControlMessage", null, new { action = 3 }),
            _ => null
        };
        switch (parts[0].ToLowerInvariant())
        {
            case "notlive":
                _notLive = true;
                await CloseAllAsync(4404, "NOT_LIVE");
                break;
            case "live":
                _notLive = false;
                break;
            case "drop":
                await CloseAllAsync(1011, "relay restart");
                break;
            default:
                if (message is null) { Console.WriteLine("Unknown line. " + Usage); break; }
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new { messages = new[] { message } });
                foreach (var (socket, gate) in _sockets)
                {
                    await gate.WaitAsync();
                    try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
                    catch (WebSocketException) { }
                    finally { gate.Release(); }
                }
                break;
        }
    }

    private object Message(string type, string? user, object fields)
    {
        var data = JsonSerializer.SerializeToNode(fields)!.AsObject();
        data["common"] = JsonSerializer.SerializeToNode(new { method = type, msgId = Interlocked.Increment(ref _messageId), createTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        if (user is not null)
            data["user"] = JsonSerializer.SerializeToNode(new { userId = "7" + (uint)user.Aggregate(17, (h, c) => h * 31 + c), uniqueId = user, nickname = user });
        return new { type, data };
    }

    private async Task CloseAllAsync(int code, string reason)
    {
        foreach (var (socket, gate) in _sockets)
        {
            await gate.WaitAsync();
            try { await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { gate.Release(); }
        }
    }

    private static async Task CloseAsync(WebSocket socket, int code, string reason)
    {
        await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await DrainAsync(socket, wait.Token);
    }

    /// <summary>Reads until the client closes or goes away; the client never sends anything else.</summary>
    private static async Task DrainAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[1024];
        try
        {
            while (socket.State is WebSocketState.Open or WebSocketState.CloseSent)
                if ((await socket.ReceiveAsync(buffer, cancellationToken)).MessageType == WebSocketMessageType.Close) return;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        await using var app = Build(StandInHost.Port(args, 5390));
        await app.StartAsync(cancellationToken);
        var address = app.Urls.First();
        Console.WriteLine($"Euler stand-in: grant {address}/grant, WebSocket {address.Replace("http", "ws")}/ws");
        Console.WriteLine("Type: chat <user> <text> | gift <user> <gift> [count] | follow <user> | end | notlive | live | drop");
        await StandInHost.ServeAsync(app, cancellationToken, HandleLineAsync);
    }
}
