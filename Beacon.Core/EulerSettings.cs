/*
 * Loads and saves Euler settings, which hold only a nullable username, through an async store
 * interface.
 */
namespace Beacon.Core;

public interface IEulerSettingsStore
{
    Task<EulerSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(EulerSettings settings, CancellationToken cancellationToken = default);
}

public sealed class EulerSettings
{
    public string? Username { get; set; }
}
