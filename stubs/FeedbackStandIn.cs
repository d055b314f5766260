// Stands in for the product's feedback API (POST /api/feedback, {category, message, version} with
// the activation's Bearer token). It takes each post and logs what it got: its type, its text and
// whether a token came.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class FeedbackStandIn : IStandIn
{
    public string Name => "feedback";
    public string Usage => "[--port N]  feedback API on 127.0.0.1; logs each post (default port 5393)";

    public WebApplication Build(int port)
    {
        var app = StandInHost.Create(port);
        app.MapPost("/api/feedback", async (HttpContext context) =>
        {
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted) as JsonObject; }
            catch (System.Text.Json.JsonException) { body = null; }
            if (body is null) return Results.BadRequest();
            var auth = context.Request.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth.Length > 7;
            Console.WriteLine($"Feedback ({body["category"]?.ToString() ?? "no type"}, version {body["version"]?.ToString() ?? "?"}, token: {(token ? "yes" : "no")}):");
            Console.WriteLine(body["message"]?.ToString() ?? "");
            return Results.Ok();
        });
        return app;
    }

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        await using var app = Build(StandInHost.Port(args, 5393));
        await app.StartAsync(cancellationToken);
        Console.WriteLine($"Feedback stand-in: {app.Urls.First()}/api/feedback (logs each post)");
        await StandInHost.ServeAsync(app, cancellationToken);
    }
}
