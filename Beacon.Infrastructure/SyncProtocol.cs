/*
 * Turns sync records into encrypted, authenticated envelopes and back, alongside the wire records
 * for requests, replies and devices. Seal derives a keyed record id, serializes the document to
 * JSON and encrypts it with AES-GCM under a fresh 12-byte nonce, binding group, record id and
 * version as associated data. Open reverses this and then checks that id against the decrypted
 * kind and id. Both sides need the same key and group string, or decryption throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Beacon.Infrastructure;

/// <summary>One versioned sync record.</summary>
public sealed record SyncDocument(string Kind, Guid Id,
                                  Dictionary<string, JsonElement>? Fields, Guid? RedirectTo = null);

/// <param name="Id">Keyed HMAC of the record kind and id. Group key and record names are never sent as routing metadata.</param>
public sealed record SyncEnvelope(string Id, string Version, string Ciphertext, long Cursor = 0);

public sealed record SyncDevice(string Id, string Name, string LastSeen);

public sealed record SyncReply(string Group, long Cursor, SyncEnvelope[] Records, SyncDevice[] Devices, bool More = false);

public sealed record SyncRequest(string Action, string Group, string Device, string Name, string Credential,
                                 long Cursor = 0, SyncEnvelope[]? Records = null, string? PairHash = null,
                                 string? RemoveDevice = null);

/// <summary>Versioned V1 primitives. The key is 32 random bytes.</summary>
public static class SyncCrypto
{
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Returns lowercase hex of the SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    public static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// The same key, kind and id always give the same id, while a different key gives an unrelated
    /// one.
    /// </summary>
    public static string RecordId(byte[] key, string kind, Guid id)
    {
        return Convert.ToHexString(HMACSHA256.HashData(key,
                   System.Text.Encoding.UTF8.GetBytes($"record/v1/{kind}/{id:D}"))).ToLowerInvariant();
    }

    public static SyncEnvelope Seal(byte[] key, string group, string version, SyncDocument document)
    {
        var recordId = RecordId(key, document.Kind, document.Id);
        var plain = JsonSerializer.SerializeToUtf8Bytes(document);
        // The limit of 49,152 bytes keeps the envelope under Open's cap: 12 + 16 + 49,152 = 49,180
        // bytes, which is 65,576 base64 characters.
        if (plain.Length > 49_152) throw new InvalidDataException("A sync record is too large.");
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        try
        {
            using var aes = new AesGcm(key, 16);
            // Changing the group, id or version on a stored envelope makes Decrypt throw.
            aes.Encrypt(nonce, plain, cipher, tag,
                        System.Text.Encoding.UTF8.GetBytes($"ss/v1/{group}/{recordId}/{version}"));
            // The ciphertext is nonce, tag and cipher joined, in base64.
            byte[] combined = [..nonce, ..tag, ..cipher];
            return new SyncEnvelope(recordId, version, Convert.ToBase64String(combined));
        }
        finally
        {
            // Clears the serialized plaintext whether encryption succeeds or throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static SyncDocument Open(byte[] key, string group, SyncEnvelope envelope)
    {
        if (envelope.Ciphertext.Length > 70_000) throw new InvalidDataException("Invalid sync record.");
        var data = Convert.FromBase64String(envelope.Ciphertext);
        // Anything shorter than 28 bytes cannot hold the nonce and tag.
        if (data.Length < 12 + 16) throw new CryptographicException();
        var plain = new byte[data.Length - 28];
        try
        {
            using var aes = new AesGcm(key, 16);
            // Uses the same layout that Seal writes: nonce at 0 to 12, tag at 12 to 28, cipher
            // from 28.
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain,
                        System.Text.Encoding.UTF8.GetBytes($"ss/v1/{group}/{envelope.Id}/{envelope.Version}"));
            var document = JsonSerializer.Deserialize<SyncDocument>(plain) ?? throw new InvalidDataException();
            // Rejects a document whose own kind and id do not hash to the id it was sent under.
            if (RecordId(key, document.Kind, document.Id) != envelope.Id) throw new CryptographicException();
            return document;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
