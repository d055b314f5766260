/*
 * Keeps each secret as its own file named after its key. The file is encrypted with the Windows
 * data protection API for the current user plus a fixed entropy value. Reads decrypt the file,
 * saves write through a temporary file that is then moved over the target, and deletes remove the
 * file.
 */
using System.Security.Cryptography;
using System.Text;
using Beacon.Core;

namespace Beacon.Infrastructure;

// One DPAPI-protected file per key, readable only by the same Windows user, as the entitlement
// store does.
public sealed class DpapiSecretStore(string directory) : ISecretStore
{
    /// <summary>
    /// Changing these entropy bytes makes every file saved earlier fail to decrypt.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WelriTia.Secret.v1");

    string PathFor(string key) => Path.Combine(directory, key + ".secret");

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return null;
        // A file that does not decrypt, such as one written by another Windows user, throws
        // CryptographicException here instead of returning null.
        var bytes = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, cancellationToken), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    public async Task SaveAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var path = PathFor(key);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(path + ".tmp", protectedBytes, cancellationToken);
        // Writing to .tmp and then moving it over the target means a reader never sees a
        // half-written secret file.
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        File.Delete(PathFor(key));
        return Task.CompletedTask;
    }
}
