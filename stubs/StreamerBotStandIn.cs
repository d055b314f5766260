// Stands in for Streamer.bot's HTTP server: POST /DoAction {action:{name}, args:{...}} runs nothing
// and logs the action it was asked to run. Serves on 127.0.0.1; the port comes from --port (7474 by
// default, Streamer.bot's own). The app's default endpoint is that port.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class StreamerBotStandIn : IStandIn
{
    public string Name => "streamerbot";
    public string Usage => "[--port 7474]  Streamer.bot HTTP server; logs each DoAction";
    /// <summary>Each DoAction body received, in order.</summary>
    public ConcurrentQueue<JsonObject> Received { get; } = new();
    /// <summary>Completes with the bound port once listening (useful with --port 0).</summary>
    public TaskCompletionSource<int> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        var port = StandInHost.Port(args, 7474);
        await using var app = StandInHost.Create(port);
        app.MapPost("/DoAction", async (HttpContext ctx) =>
        {
            if (await JsonNode.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted) is not JsonObject body
                || body["action"]?["name"]?.GetValue<string>() is not { } name) return Results.BadRequest();
            Received.Enqueue(body);
            Console.WriteLine($"DoAction \"{name}\" args {body["args"]?.ToJsonString() ?? "{}"}");
            return Results.NoContent();
        });
        await app.StartAsync(cancellationToken);
        var bound = new Uri(app.Urls.Single()).Port;
        Console.WriteLine($"Streamer.bot stand-in on http://127.0.0.1:{bound}/DoAction");
        Started.TrySetResult(bound);
        await StandInHost.ServeAsync(app, cancellationToken);
    }
}
