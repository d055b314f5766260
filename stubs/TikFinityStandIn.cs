// Stands in for TikFinity's desktop Event API: a WebSocket server on 127.0.0.1 that sends event
// messages in TikFinity's format ({"event":"chat","data":{...}}) built from typed or file lines.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class TikFinityStandIn : IStandIn, IAsyncDisposable
{
    private readonly ConcurrentDictionary<WebSocket, byte> _clients = new();
    private WebApplication? _app;
    private string? _last;
    private int _sequence;

    public string Name => "tikfinity";
    public string Usage => "[--port 21213] [--file lines.txt]  lines: chat|gift|follow|join|share|subscribe <user> [text], again, end, drop";

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        var endpoint = await StartAsync(StandInHost.Port(args, 21213), cancellationToken);
        // The web host takes SIGTERM and Ctrl+C for itself, so its stopping ends the run too.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _app!.Lifetime.ApplicationStopping);
        cancellationToken = stop.Token;
        Console.WriteLine($"TikFinity stand-in on {endpoint}. Type lines (a plain line is a chat from 'viewer'); Ctrl+C stops.");
        var file = StandInHost.Option(args, "--file");
        using var reader = file is null ? Console.In : new StreamReader(file);
        try
        {
            while (await reader.ReadLineAsync(cancellationToken).AsTask().WaitAsync(cancellationToken) is { } line)
            {
                // File lines wait for a connected app and go out one a second.
                if (file is not null)
                {
                    while (_clients.IsEmpty) await Task.Delay(200, cancellationToken);
                    await Task.Delay(1000, cancellationToken);
                }
                Console.WriteLine($"{await SendLineAsync(line)} -> {_clients.Count} client(s)");
            }
            if (file is not null) await Task.Delay(Timeout.Infinite, cancellationToken);
        }
        catch (OperationCanceledException) { }
        await DisposeAsync();
    }

    /// <summary>Starts listening on 127.0.0.1 (port 0 picks a free one) and returns the ws:// address.</summary>
    public async Task<Uri> StartAsync(int port, CancellationToken cancellationToken = default)
    {
        _app = StandInHost.Create(port);
        _app.UseWebSockets();
        _app.Run(async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            _clients[socket] = 0;
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open &&
                       (await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally { _clients.TryRemove(socket, out _); }
        });
        await _app.StartAsync(cancellationToken);
        return new Uri(_app.Urls.First().Replace("http://", "ws://") + "/");
    }

    public int ClientCount => _clients.Count;

    /// <summary>Sends the message a line stands for to every client and returns what was done.</summary>
    public async Task<string> SendLineAsync(string line)
    {
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
        if (command == "drop")
        {
            foreach (var client in _clients.Keys) client.Abort();
            return "dropped";
        }
        var json = command switch
        {
            "again" => _last,
            "end" => """{"event":"streamEnd","data":{}}""",
            "chat" or "gift" or "follow" or "join" or "share" or "subscribe" when words.Length > 1 => Frame(command, words[1], words.Length > 2 ? words[2] : null),
            "" => null,
            _ => Frame("chat", "viewer", line.Trim())
        };
        if (json is null) return "nothing to send";
        _last = json;
        var bytes = Encoding.UTF8.GetBytes(json);
        foreach (var client in _clients.Keys)
        {
            try { await client.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { _clients.TryRemove(client, out _); }
        }
        return json;
    }

    private string Frame(string command, string user, string? text)
    {
        var data = new Dictionary<string, object?>
        {
            ["userId"] = user,
            ["uniqueId"] = user,
            ["nickname"] = user,
            ["msgId"] = $"standin-{Environment.ProcessId}-{++_sequence}",
            ["createTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
        };
        if (command == "chat") data["comment"] = text ?? "";
        if (command == "gift")
        {
            data["giftId"] = 5655;
            data["repeatCount"] = int.TryParse(text?.Split(' ').LastOrDefault(), out var count) ? count : 1;
            data["repeatEnd"] = true;
            data["giftDetails"] = new { giftName = text?.Split(' ')[0] ?? "Rose", diamondCount = 1, giftType = 1 };
        }
        var name = command switch { "join" => "member", _ => command };
        return JsonSerializer.Serialize(new { @event = name, data });
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        foreach (var client in _clients.Keys) client.Abort();
        await _app.DisposeAsync();
        _app = null;
    }
}
