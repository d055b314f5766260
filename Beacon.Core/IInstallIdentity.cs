/*
 * Gives this install's fingerprint, which the licence check sends with every activation or
 * revalidation.
 */
namespace Beacon.Core;

public interface IInstallIdentity
{
    Task<string> GetFingerprintAsync(CancellationToken cancellationToken = default);
}
