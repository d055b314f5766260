/*
 * Puts ClientWebSocket behind ITwitchSocket, and callers obtain instances through
 * ITwitchSocketFactory. The wrapper forwards connect and receive, reducing each receive to a byte
 * count, an end-of-message flag and the message type. It exposes the close status as a nullable
 * int, the form TwitchEventSubProtocol.ShouldReconnect and Describe take.
 */
using System.Net.WebSockets;

namespace Beacon.Core;

public interface ITwitchSocket : IAsyncDisposable
{
    WebSocketState State { get; }
    int? CloseCode { get; }
    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
    Task<TwitchReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    Task CloseAsync(CancellationToken cancellationToken);
}

public readonly record struct TwitchReceiveResult(int Count, bool EndOfMessage, WebSocketMessageType MessageType);

public interface ITwitchSocketFactory
{
    ITwitchSocket Create();
}

public sealed class TwitchClientWebSocketFactory : ITwitchSocketFactory
{
    public ITwitchSocket Create() => new TwitchClientWebSocket();
}

internal sealed class TwitchClientWebSocket : ITwitchSocket
{
    private readonly ClientWebSocket _socket = new();
    public WebSocketState State => _socket.State;
    /// <summary>
    /// Stays null until a close status is known; Describe words null as a close without reason.
    /// </summary>
    public int? CloseCode => (int?)_socket.CloseStatus;
    public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => _socket.ConnectAsync(endpoint, cancellationToken);

    public async Task<TwitchReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var result = await _socket.ReceiveAsync(buffer, cancellationToken);
        return new TwitchReceiveResult(result.Count, result.EndOfMessage, result.MessageType);
    }

    /// <summary>
    /// CloseOutputAsync sends the close frame and returns without waiting for the peer's close
    /// reply.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken)
        => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "WelriTia disconnecting", cancellationToken);

    /// <summary>
    /// Disposal is synchronous, so an already completed ValueTask is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
