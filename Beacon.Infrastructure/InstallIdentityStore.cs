/*
 * Returns a random per-install fingerprint, read from a file under the app root or minted and
 * saved on first use, then cached on the instance.
 */
using System.Security.Cryptography;
using Beacon.Core;

namespace Beacon.Infrastructure;

// A per-install random id, deliberately not the Windows MachineGuid.
public sealed class InstallIdentityStore : IInstallIdentity
{
    private const string FileName = "install-id";
    private readonly WelriTiaPaths _paths;
    string? _cached;

    public InstallIdentityStore(WelriTiaPaths paths) => _paths = paths;

    public async Task<string> GetFingerprintAsync(CancellationToken cancellationToken = default)
    {
        if (_cached is not null) return _cached;
        var path = Path.Combine(_paths.Root, FileName);
        if (File.Exists(path))
        {
            var existing = (await File.ReadAllTextAsync(path, cancellationToken)).Trim();
            // Contents shorter than 32 characters after trimming are ignored and overwritten by a
            // new id.
            if (existing.Length >= 32) return _cached = existing;
        }

        // 32 random bytes become 64 lowercase hex characters, which passes the length check on
        // later reads.
        var minted = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Directory.CreateDirectory(_paths.Root);
        await File.WriteAllTextAsync(path, minted, cancellationToken);
        return _cached = minted;
    }
}
