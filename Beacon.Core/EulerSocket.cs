/*
 * Wraps ClientWebSocket behind IEulerSocket, with a factory that hands out a new socket on each
 * Create call. ReceiveAsync copies only the count, end-of-message flag and message type out of the
 * framework result. CloseAsync sends a normal-closure frame through CloseOutputAsync without
 * waiting for the relay's own close. CloseCode and CloseReason report what the socket recorded and
 * are null until a close arrives.
 */
using System.Net.WebSockets;

namespace Beacon.Core;

public interface IEulerSocket : IAsyncDisposable
{
    WebSocketState State { get; }
    /// <summary>The close code the relay sent; 4404 is NOT_LIVE.</summary>
    int? CloseCode { get; }
    string? CloseReason { get; }
    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
    Task<EulerReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    Task CloseAsync(CancellationToken cancellationToken);
}

public readonly record struct EulerReceiveResult(int Count, bool EndOfMessage, WebSocketMessageType MessageType);

public interface IEulerSocketFactory
{
    IEulerSocket Create();
}

public sealed class EulerClientWebSocketFactory : IEulerSocketFactory
{
    public IEulerSocket Create() => new EulerClientWebSocket();
}

internal sealed class EulerClientWebSocket : IEulerSocket
{
    /// <summary>
    /// A ClientWebSocket connects only once, so a reconnect needs a fresh instance from the
    /// factory.
    /// </summary>
    private readonly ClientWebSocket _socket = new();
    public WebSocketState State => _socket.State;
    public int? CloseCode => (int?)_socket.CloseStatus;
    public string? CloseReason => _socket.CloseStatusDescription;
    public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => _socket.ConnectAsync(endpoint, cancellationToken);

    public async Task<EulerReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var result = await _socket.ReceiveAsync(buffer, cancellationToken);
        return new EulerReceiveResult(result.Count, result.EndOfMessage, result.MessageType);
    }

    public Task CloseAsync(CancellationToken cancellationToken)
        => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "WelriTia disconnecting", cancellationToken);

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
