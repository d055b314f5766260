/*
 * Hosts a loopback-only Kestrel app that serves the live effects overlay page and pushes engine
 * snapshots to WebSocket clients as JSON. StartAsync binds to a port the OS picks, creates a
 * random token that every request must carry in its query string, subscribes to the engine's
 * Changed event and starts a loop that ticks the engine every 100 ms. Each change is broadcast to
 * every socket in the client map, and sockets whose send fails are dropped. StopAsync undoes these
 * steps, and each state change is reported through StatusChanged.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Beacon.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
namespace Beacon.Infrastructure;
public sealed class LiveEffectsServer : IAsyncDisposable, IDisposable
{
    private readonly LiveEffectEngine _engine;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keyed by a per-connection id; the socket handler adds and removes entries while broadcasts
    /// enumerate them on other threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new();
    // One send at a time per socket; WebSocket does not allow overlapping sends.
    private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> SendGates = new();
    private WebApplication? _app;
    private string? _token;
    private CancellationTokenSource? _tickCancellation;
    private Task? _tickTask;
    public event Action<LiveEffectsServerStatus>? StatusChanged;
    public LiveEffectEngine Engine => _engine;

    public LiveEffectsServer(LiveEffectEngine engine)
    {
        _engine = engine;
    }

    public string? Url { get; private set; }
    public bool IsRunning => _app is not null;

    public async Task<string> StartAsync(CancellationToken cancellationToken = default)
    {
        // A running server returns its existing URL; any other state is cleared by StopAsync
        // before a fresh app is built.
        if (_app is not null && Url is not null && _token is not null)
        {
            return OverlayUrl;
        }

        await StopAsync();
        _token = NewToken();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, which is read back from app.Urls after start.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            // This middleware runs before both endpoints, so the page and the socket both need the
            // token; the headers are set even on a 403.
            if (!IsAuthorized(context))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next();
        });
        app.MapGet("/overlay/live-effects", () => Results.Content(LiveEffectsOverlayPage.Html, "text/html; charset=utf-8"));
        app.Map("/overlay/live-effects/ws", HandleWebSocketAsync);
        try
        {
            await app.StartAsync(cancellationToken);
            // Only one listen endpoint is configured, so Single holds; the trailing slash is
            // trimmed so OverlayUrl joins with a single slash.
            Url = app.Urls.Single().TrimEnd('/');
            _app = app;
            // Subscribing only after a successful start means a failed start leaves no handler
            // attached.
            _engine.Changed += OnChanged;
            _tickCancellation = new CancellationTokenSource();
            _tickTask = TickLoopAsync(_tickCancellation.Token);
            PublishStatus("Running", "No clients");
            return OverlayUrl;
        }
        catch
        {
            await app.DisposeAsync();
            _token = null;
            throw;
        }
    }

    /// <summary>
    /// Throws while stopped, because the token is null then.
    /// </summary>
    public string OverlayUrl => Url + "/overlay/live-effects?token=" + Uri.EscapeDataString(_token ?? throw new InvalidOperationException("Live Effects server is not running."));

    public async Task StopAsync()
    {
        // Unsubscribing first stops new broadcasts from starting while clients are being closed;
        // removing an absent handler does nothing, so StopAsync can run before StartAsync or
        // twice.
        _engine.Changed -= OnChanged;
        _tickCancellation?.Cancel();
        if (_tickTask is not null)
        {
            try { await _tickTask; } catch (OperationCanceledException) { }
            _tickTask = null;
        }
        _tickCancellation?.Dispose();
        _tickCancellation = null;
        PublishStatus("Stopped", "No clients");
        foreach (var pair in _clients.ToArray())
        {
            _clients.TryRemove(pair.Key, out _);
            // Close errors are ignored so one broken client cannot halt shutdown.
            try { await pair.Value.CloseAsync(WebSocketCloseStatus.NormalClosure, "WelriTia stopping", CancellationToken.None); } catch { }
            pair.Value.Dispose();
        }

        var app = _app;
        _app = null;
        Url = null;
        _token = null;
        if (app is not null)
        {
            // Waits at most 3 seconds for a graceful stop, then disposes anyway.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await app.StopAsync(timeout.Token); } catch (OperationCanceledException) { }
            await app.DisposeAsync();
        }
    }

    /// <summary>
    /// A null remote address becomes IPAddress.None, which is not loopback, so such a request is
    /// refused; the token must match exactly and ordinally.
    /// </summary>
    private bool IsAuthorized(HttpContext context)
        => IPAddress.IsLoopback(context.Connection.RemoteIpAddress ?? IPAddress.None)
           && string.Equals(context.Request.Query["token"], _token, StringComparison.Ordinal);

    private async Task HandleWebSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var id = Guid.NewGuid();
        _clients[id] = socket;
        PublishStatus("Running", "Connected");
        try
        {
            // A new client receives the current snapshot at once instead of waiting for the next
            // change.
            await SendAsync(socket, _engine.Snapshot(), context.RequestAborted);
            // Received data is discarded; the loop only watches for a close frame, an abort or a
            // socket error.
            var buffer = new byte[256];
            while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Runs however the loop ends, so later broadcasts no longer target this socket, which
            // the using declaration then disposes.
            _clients.TryRemove(id, out _);
            PublishStatus("Running", "Disconnected");
        }
    }

    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        // PeriodicTimer does not queue missed ticks, so a slow Tick delays the next one instead of
        // stacking calls.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
                _engine.Tick();
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Fire-and-forget, so the engine's event raiser does not wait on network sends.
    /// </summary>
    private void OnChanged(LiveEffectsSnapshot snapshot) => _ = BroadcastAsync(snapshot);
    private async Task BroadcastAsync(LiveEffectsSnapshot snapshot)
    {
        // Sockets whose send throws are collected here and removed after the loop, then disposed.
        var dead = new List<Guid>();
        foreach (var pair in _clients)
        {
            try { await SendAsync(pair.Value, snapshot, CancellationToken.None); }
            catch { dead.Add(pair.Key); }
        }

        foreach (var id in dead)
            if (_clients.TryRemove(id, out var socket)) socket.Dispose();
        // The last active entry is reported as the latest effect; with no active effects the label
        // is null.
        var current = snapshot.Active.LastOrDefault();
        PublishStatus("Running", _clients.Count == 0 ? "No clients" : "Delivered", current is null ? null : LiveEffectCatalog.Get(current.EffectId).Label);
    }

    private static async Task SendAsync(WebSocket socket, LiveEffectsSnapshot snapshot, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot, JsonOptions));
        // The weak table ties each semaphore's lifetime to its socket, so no cleanup is needed
        // when a client leaves.
        var gate = SendGates.GetValue(socket, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken); }
        finally { gate.Release(); }
    }
    private void PublishStatus(string server, string delivery, string? lastEffect = null)
        => StatusChanged?.Invoke(new LiveEffectsServerStatus(server, _clients.Count, delivery == "Connected" ? "Connected" : _clients.Count == 0 ? "Disconnected" : "Connected", lastEffect, delivery));

    /// <summary>
    /// 32 random bytes give 44 base64 characters with one '=' pad; trimming and swapping '+' and
    /// '/' leaves 43 URL-safe characters.
    /// </summary>
    private static string NewToken() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Blocks the calling thread until the asynchronous stop completes.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
    public async ValueTask DisposeAsync() => await StopAsync();
}
