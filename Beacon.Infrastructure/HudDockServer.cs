/*
 * Serves a browser HUD on the loopback interface: page assets, a theme stylesheet, a JSON state
 * endpoint, a token-checked command endpoint and a server-sent event stream. Each start builds a
 * new Kestrel app, replacing any running one, and records the bound port and URL. Card state comes
 * from the hub, and every snapshot sent out carries the hub's version plus a per-instance session
 * id. Commands are passed to the hub, and the event stream wakes on the hub's Changed event,
 * sending a frame only when the version has moved.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beacon.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>A loopback-only HUD origin.</summary>
public sealed class HudDockServer : IAsyncDisposable, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HudDockHub _hub;
    /// <summary>
    /// Fixed for this instance's lifetime and stamped on every snapshot as dockSession, so a new
    /// server instance reports a different value.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// 32 random bytes rendered as 64 hex characters; handed out by /hud/session and required in
    /// the X-Hud-Token header of /hud/command.
    /// </summary>
    private readonly string _commandToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private WebApplication? _app;
    public bool IsRunning => _app != null;
    public int Port { get; private set; }
    public string? Url { get; private set; }

    public HudDockServer(HudDockHub hub) => _hub = hub;

    /// <summary>Tries the saved port first and falls back to an ephemeral one if that port is busy.</summary>
    public async Task<string> StartAsync(int preferredPort = 28765, CancellationToken ct = default)
    {
        await StopAsync(); // Never leave the old listener running.
        // Any failure on the preferred port retries on port 0, where the OS picks a free port; if
        // the preferred port was already 0 the filter is false and the exception propagates.
        try { return await StartOnAsync(preferredPort, ct); }
        catch when (preferredPort != 0) { return await StartOnAsync(0, ct); }
    }

    private async Task<string> StartOnAsync(int port, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            // Small caps fit a single local HUD client; an oversized body surfaces as
            // BadHttpRequestException in the command handler.
            k.Limits.MaxConcurrentConnections = 8; k.Limits.MaxRequestBodySize = 8192;
            k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
        });
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self'; script-src 'self'; style-src 'self'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
            // A request with no remote address is not rejected here; one from a non-loopback
            // address gets 403 before any endpoint runs.
            if (ctx.Connection.RemoteIpAddress is { } ip && !IPAddress.IsLoopback(ip)) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
            var host = ctx.Request.Host.Host;
            // Host.Host excludes the port, so "localhost:28765" passes while any other host name,
            // including an IPv6 literal, gets 403.
            if (host is not ("127.0.0.1" or "localhost")) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
            await next();
        });

        app.MapGet("/hud", () => Results.Content(HudDockWeb.Html, "text/html"));

        app.MapGet("/hud.css", () => Results.Content(HudDockWeb.Css, "text/css"));

        app.MapGet("/hud.js", () => Results.Content(HudDockWeb.Script, "text/javascript"));

        app.MapGet("/hud/theme.css", () => Results.Content(HudDockTheme.Css(_hub.Current.Hud), "text/css"));
        app.MapGet("/hud/session", () => Results.Json(new { token = _commandToken }));
        app.MapPost("/hud/command", async (HttpContext ctx) =>
        {
            var suppliedToken = ctx.Request.Headers["X-Hud-Token"].ToString();
            var origin = ctx.Request.Headers.Origin.ToString();
            // A missing header yields an empty string and fails the length test; an absent Origin
            // is allowed, but a present one must equal the exact scheme, host and port.
            if (suppliedToken.Length != _commandToken.Length || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(suppliedToken), Encoding.UTF8.GetBytes(_commandToken)) || (origin.Length > 0 && origin != $"http://{ctx.Request.Host}")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!ctx.Request.HasJsonContentType()) return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
            try
            {
                var cmd = await ctx.Request.ReadFromJsonAsync<HudDockCommand>(Json, ctx.RequestAborted);
                if (cmd is null || cmd.Action is null || cmd.Action.Length > 40 || cmd.Text?.Length > 2000) return Results.BadRequest();
                // The hub's false result becomes 409; true returns the post-command snapshot so
                // the caller needn't poll /hud/state.
                return await _hub.ExecuteAsync(cmd) ? Results.Text(WireSnapshot(), "application/json") : Results.Conflict();
            }
            catch (JsonException) { return Results.BadRequest(); } catch (BadHttpRequestException) { return Results.StatusCode(StatusCodes.Status413PayloadTooLarge); }
        });
        app.MapGet("/hud/state", () => Results.Text(WireSnapshot(), "application/json"));
        app.MapGet("/hud/icons/{name}.svg", (string name) =>
        {
            var svg = HudDockWeb.Icon(name);
            return svg is null ? Results.NotFound() : Results.Text(svg, "image/svg+xml");
        });

        app.MapGet("/hud/events", async ctx => await StreamAsync(ctx));
        // Disposing on failure frees the port before StartAsync falls back to port 0.
        try { await app.StartAsync(ct); } catch { await app.DisposeAsync(); throw; }
        _app = app;
        // Single holds because exactly one Listen is configured; with port 0 this reads the port
        // the OS actually assigned.
        Port = new Uri(app.Urls.Single()).Port;
        Url = HudDockHub.UrlFor(Port);
        return Url;
    }

    private async Task StreamAsync(HttpContext ctx)
    {
        ctx.Response.Headers.ContentType = "text/event-stream; charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-store";
        // Each Changed event adds one count, so bursts can cause extra loop passes that find an
        // unchanged version and wait again.
        var wake = new SemaphoreSlim(0);
        void OnChanged() { try { wake.Release(); } catch (ObjectDisposedException) { } }
        // Unsubscribed in finally so a closed client stops receiving wake-ups.
        _hub.Changed += OnChanged;
        try
        {
            // Starts at -1 so the first pass sends the current card unless the hub reports version
            // -1.
            long last = -1;
            while (!ctx.RequestAborted.IsCancellationRequested)
            {
                var (card, version) = _hub.Snapshot();
                if (version != last)
                {
                    last = version;
                    await ctx.Response.WriteAsync("data: " + WireSnapshot(card, version) + "\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
                else if (!await wake.WaitAsync(TimeSpan.FromSeconds(15), ctx.RequestAborted))
                {
                    // After 15 quiet seconds an SSE comment line is sent, which clients ignore but
                    // which keeps the connection active.
                    await ctx.Response.WriteAsync(": keep-alive\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
            }
        }
        catch (OperationCanceledException) { } catch (IOException) { }
        finally { _hub.Changed -= OnChanged; }
    }

    private string WireSnapshot()
    {
        var (card, version) = _hub.Snapshot();
        return WireSnapshot(card, version);
    }

    private string WireSnapshot(CompanionCard card, long version)
    {
        var json = JsonSerializer.SerializeToNode(card, Json)!;
        // Extra fields are added onto the serialized card object, so a client reads card data and
        // dock metadata from one JSON object.
        json["dockVersion"] = version;
        json["dockSession"] = _sessionId;
        return json.ToJsonString(Json);
    }

    public async Task StopAsync()
    {
        // Fields are cleared before awaiting, so IsRunning is false at once and a second call
        // returns early.
        var app = _app; _app = null; Url = null;
        if (app is null) return;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // Graceful stop gets 3 seconds; disposal runs even if stopping throws.
        try { await app.StopAsync(stop.Token); } finally { await app.DisposeAsync(); }
    }
    /// <summary>
    /// Only signals the app to stop; it neither waits nor clears _app, Port or Url.
    /// </summary>
    public void Dispose() => _app?.Lifetime.StopApplication();
    public async ValueTask DisposeAsync() => await StopAsync();
}
