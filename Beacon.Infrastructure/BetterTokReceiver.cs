using System.Net;
using System.Text.Json;
using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// A loopback HTTP listener that turns BetterTok's webhook POSTs into
/// <see cref="ChatEvent"/>s.
///
/// The listener is bound to <c>127.0.0.1</c> only, so nothing off the machine
/// can reach it at all, and every request must carry the shared token.
/// </summary>
public sealed class BetterTokReceiver : IAsyncDisposable
{
    private readonly int port;
    /// <summary>
    /// Called once for each request that passes the method and path checks, so the expected token
    /// is always the currently stored one.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> currentToken;
    private readonly ILogger<BetterTokReceiver> logger;
    /// <summary>
    /// Guards _listener, _lifetime and _loop, which are set together in StartAsync and cleared
    /// together in StopAsync.
    /// </summary>
    private readonly object _gate = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _lifetime;
    private Task? _loop;

    public BetterTokReceiver(int port, Func<CancellationToken, Task<string?>> currentToken, ILogger<BetterTokReceiver> logger)
    {
        this.port = port;
        this.currentToken = currentToken;
        this.logger = logger;
    }

    public event Action<ChatEvent>? EventReceived;
    public event Action<ConnectorStatus>? StatusChanged;

    public int Port => port;
    public DateTimeOffset? LastEventAt { get; private set; }

    /// <summary>
    /// The last speaker login BetterTok reported.
    /// </summary>
    public string? LastUsername { get; private set; }

    public bool IsListening
    {
        get { lock (_gate) return _listener is not null; }
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A running loop makes a repeated start a no-op; a failed start leaves _loop null, so
            // the caller can try again.
            if (_loop is not null) return Task.CompletedTask;

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                // BetterTok sends nothing when the port is taken, and the
                // creator would wait forever for a message that can't arrive.
                logger.LogWarning("BetterTok receiver could not start on port {Port}: {Error}", port, ex.GetType().Name);
                Publish(new ConnectorStatus(
                    ConnectorState.Error,
                    $"Couldn't open the WelriTia link on port {port}. Close whatever else is using it and try again."));
                // The returned task completes normally even on failure; the caller sees the
                // problem only through the Error status.
                return Task.CompletedTask;
            }

            _listener = listener;
            // Linked so that either the caller's token or StopAsync's Cancel ends the accept loop.
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Not awaited here: the loop runs in the background, and StopAsync awaits the stored
            // task.
            _loop = AcceptLoopAsync(listener, _lifetime.Token);
            Publish(new ConnectorStatus(
                ConnectorState.Connected,
                "Waiting for a chat message from BetterTok.",
                LastEventAt));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Stops accepting requests.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? lifetime;
        HttpListener? listener;
        Task? loop;
        lock (_gate)
        {
            lifetime = _lifetime;
            listener = _listener;
            loop = _loop;
            _lifetime = null;
            _listener = null;
            _loop = null;
        }
        // Only the first of several concurrent stops finds a lifetime; the others return without
        // publishing.
        if (lifetime is null) return;

        // Cancelling first ends the loop's WaitAsync; closing the listener then fails any pending
        // GetContextAsync so the loop exits.
        lifetime.Cancel();
        try { listener?.Stop(); listener?.Close(); } catch (Exception) { /* already closed */ }

        if (loop is not null)
        {
            // The wait uses the caller's token, so a cancelled stop continues without waiting for
            // the loop; loop exceptions are ignored.
            try { await loop.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }
        // Disposed only after the loop has been waited on, because the loop still reads this
        // token.
        lifetime.Dispose();
        Publish(new ConnectorStatus(ConnectorState.Disconnected, "BetterTok link stopped.", LastEventAt));
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync takes no token, so WaitAsync is what lets cancellation break out
                // of a pending accept.
                context = await listener.GetContextAsync().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (HttpListenerException)
            {
                break; // listener closed
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                logger.LogWarning("BetterTok receiver accept failed: {Error}", ex.GetType().Name);
                // Other accept failures are logged by type name only, and the loop keeps
                // listening.
                continue;
            }

            try
            {
                // Requests are handled one at a time: the next accept waits until this one has
                // been answered.
                await HandleAsync(context, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning("BetterTok request handling failed: {Error}", ex.GetType().Name);
                // TryRespond, because HandleAsync may already have closed the response before it
                // threw.
                TryRespond(context, HttpStatusCode.InternalServerError);
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var request = context.Request;
        // The checks run in the order 405, 404, 401, 413, 400, so a request without a valid token
        // has its body left unread.
        if (request.HttpMethod is null ||
            !request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            Respond(context, HttpStatusCode.MethodNotAllowed);
            return;
        }

        // A trailing slash is trimmed and case is ignored, so both "/bettertok/" and "/BetterTok"
        // match; the query string is not part of AbsolutePath.
        if (!(request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty)
                .Equals("/bettertok", StringComparison.OrdinalIgnoreCase))
        {
            Respond(context, HttpStatusCode.NotFound);
            return;
        }

        // Null when the query has no token parameter; the comparison is left to
        // BetterTok.TokenMatches.
        var providedToken = request.QueryString["token"];
        var expectedToken = await currentToken(cancellationToken);
        if (!BetterTok.TokenMatches(expectedToken, providedToken))
        {
            Respond(context, HttpStatusCode.Unauthorized);
            return;
        }

        var (body, tooLarge) = await ReadBoundedAsync(request, cancellationToken);
        if (tooLarge)
        {
            Respond(context, HttpStatusCode.RequestEntityTooLarge);
            return;
        }

        ChatEvent? chatEvent;
        try
        {
            chatEvent = BetterTokEventParser.Parse(body);
        }
        catch (JsonException)
        {
            // Logged without the body.
            logger.LogWarning("BetterTok sent a body that is not valid JSON; it was not logged.");
            Respond(context, HttpStatusCode.BadRequest);
            return;
        }

        // A null result from the parser still gets 200 OK, but no event is raised and the status
        // stays the same.
        if (chatEvent is not null)
        {
            // The timestamp and username are updated before the status is published and the event
            // is raised, so handlers can read current values.
            LastEventAt = DateTimeOffset.UtcNow;
            LastUsername = chatEvent.Username;
            Publish(new ConnectorStatus(ConnectorState.Connected, "Receiving BetterTok LIVE events.", LastEventAt));
            EventReceived?.Invoke(chatEvent);
        }
        Respond(context, HttpStatusCode.OK);
    }

    private static async Task<(byte[] Body, bool TooLarge)> ReadBoundedAsync(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        long total = 0;
        var tooLarge = false;
        int read;
        while ((read = await request.InputStream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            total += read;
            // For example, a 70,000-byte body goes past 65536 in the chunk that crosses the limit.
            // That chunk and every later one are not stored, and reading goes on until the end or
            // past 524288 bytes. A body of exactly 65536 bytes is accepted.
            if (total > 65536)
            {
                tooLarge = true;
                if (total > 524288) break;
                continue;
            }
            buffer.Write(chunk, 0, read);
        }
        // An oversized body is returned as an empty array, discarding the chunks buffered before
        // the limit.
        return (tooLarge ? [] : buffer.ToArray(), tooLarge);
    }

    private static void Respond(HttpListenerContext context, HttpStatusCode status)
    {
        context.Response.StatusCode = (int)status;
        // Closing sends the status line with an empty body.
        context.Response.Close();
    }

    private static void TryRespond(HttpListenerContext context, HttpStatusCode status)
    {
        try { Respond(context, status); }
        catch (Exception) { /* response already sent or connection gone */ }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, which inside StartAsync means while _gate
    /// is held.
    /// </summary>
    private void Publish(ConnectorStatus status) => StatusChanged?.Invoke(status);
}
