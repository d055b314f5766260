using System.Threading;
using System.Threading.Tasks;

namespace Beacon.App;

/// <summary>
/// Services that get a chance to stop before the application exits.
/// </summary>
public interface IShutdownParticipant
{
    string Name { get; }

    /// <summary>
    /// Runs before exit; the token lets the caller bound the wait.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken);
}
