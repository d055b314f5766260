/*
 * Wraps ClientWebSocket behind a small interface and factory so callers connect, receive and close
 * through a substitutable socket. The adapter copies each receive result into
 * TikFinityReceiveResult and closes by sending a normal-closure frame.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;

namespace Beacon.Integrations.TikTok;

/// <summary>Small transport abstraction so parsing can use System.Text.Json without interleaving transport concerns.</summary>
public interface ITikFinityWebSocket : IAsyncDisposable
{
    WebSocketState State { get; }
    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
    /// <summary>
    /// Each call fills the buffer with part of one message; Count gives the valid bytes and
    /// EndOfMessage marks the last fragment, so callers loop until it is true.
    /// </summary>
    Task<TikFinityReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    Task CloseAsync(CancellationToken cancellationToken);
}

public readonly record struct TikFinityReceiveResult(int Count, bool EndOfMessage, WebSocketMessageType MessageType);

public interface ITikFinityWebSocketFactory
{
    ITikFinityWebSocket Create();
}

public sealed class ClientWebSocketFactory : ITikFinityWebSocketFactory
{
    /// <summary>
    /// Every call builds a fresh adapter around a new ClientWebSocket, which can connect only once.
    /// </summary>
    public ITikFinityWebSocket Create() => new ClientWebSocketAdapter();
}

internal sealed class ClientWebSocketAdapter : ITikFinityWebSocket
{
    private readonly ClientWebSocket _socket = new();
    public WebSocketState State => _socket.State;
    public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => _socket.ConnectAsync(endpoint, cancellationToken);

    public async Task<TikFinityReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var result = await _socket.ReceiveAsync(buffer, cancellationToken);
        return new TikFinityReceiveResult(result.Count, result.EndOfMessage, result.MessageType);
    }

    /// <summary>
    /// CloseOutputAsync sends the close frame without waiting for the peer's closing reply.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken)
        => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "WelriTia disconnecting", cancellationToken);

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
