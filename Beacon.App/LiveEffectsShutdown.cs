/*
 * Lets the shutdown sequence stop the live effects server, returning the server's own stop task.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.App;

public sealed class LiveEffectsShutdown(LiveEffectsServer server) : IShutdownParticipant
{
    public string Name => "live effects prototype";

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return server.StopAsync();
    }
}
