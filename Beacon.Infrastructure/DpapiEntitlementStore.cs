/*
 * Persists one entitlement record as a DPAPI-protected JSON file under the app root, readable only
 * by the same Windows user. LoadAsync undoes SaveAsync's steps: it unprotects with the same
 * entropy, then deserializes. ClearAsync deletes the file, so the next load sees no cache.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

// Entitlement file is encrypted per-user via DPAPI. A tampered/undecryptable
// file reads as "no cache", never a crash.
public sealed class DpapiEntitlementStore : IEntitlementStore
{
    private const string FileName = "entitlement.bin";
    /// <summary>
    /// Extra entropy mixed into both Protect and Unprotect. The bytes must match on both sides, so
    /// changing this value makes every existing file fail to decrypt and load as null.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WelriTia.Entitlement.v1");
    private readonly WelriTiaPaths _paths;
    private string Path => System.IO.Path.Combine(_paths.Root, FileName);

    public DpapiEntitlementStore(WelriTiaPaths paths) => _paths = paths;

    public Task<StoredEntitlement?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(Path))
        {
            return Task.FromResult<StoredEntitlement?>(null);
        }

        try
        {
            // A file written by another Windows user, or under different entropy, throws
            // CryptographicException here and is treated like a missing file.
            var json = ProtectedData.Unprotect(File.ReadAllBytes(Path), Entropy, DataProtectionScope.CurrentUser);
            return Task.FromResult(JsonSerializer.Deserialize<StoredEntitlement>(json));
        }
        catch (CryptographicException)
        {
            return Task.FromResult<StoredEntitlement?>(null);
        }
        catch (JsonException)
        {
            return Task.FromResult<StoredEntitlement?>(null);
        }
        catch (IOException)
        {
            return Task.FromResult<StoredEntitlement?>(null);
        }
    }

    public Task SaveAsync(StoredEntitlement entitlement, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_paths.Root);
        var json = JsonSerializer.SerializeToUtf8Bytes(entitlement);
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        // The bytes go to a side file that then replaces the target, so a failed write leaves the
        // previous entitlement file as it was.
        var temporary = Path + ".tmp";
        File.WriteAllBytes(temporary, protectedBytes);
        File.Move(temporary, Path, overwrite: true);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(Path))
            {
                File.Delete(Path);
            }
        }
        catch (IOException)
        {
        }

        return Task.CompletedTask;
    }
}
