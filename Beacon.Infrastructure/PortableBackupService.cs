/*
 * Creates password-encrypted portable archives of the SQLite database and restores them, either
 * immediately or staged for a later apply. Creation copies the live database through the SQLite
 * backup API into a scratch folder. It then strips settings and performance tables from the copy,
 * checks integrity, zips a manifest with the copy, and seals the zip with AES-GCM under a PBKDF2
 * key. Restore decrypts into an isolated file, checks hash, integrity and migration history,
 * migrates it, archives the current database as a safety copy, then copies the validated file over
 * the live one. Operations that write files take one shared semaphore, and a post-restore step
 * removes connection secrets recorded in a marker setting.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Beacon.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

/// <summary>
/// Holds the live database path and the app version string written into every manifest this
/// instance creates.
/// </summary>
public sealed class PortableBackupService(string databasePath, string appVersion)
{
    public string DatabasePath { get; } = databasePath;
    /// <summary>
    /// FormatVersion must match exactly on restore; Iterations is the PBKDF2-SHA256 count for both
    /// sealing and opening, so changing it makes existing archives unreadable.
    /// </summary>
    public const int FormatVersion = 1, Iterations = 600_000;
    /// <summary>
    /// 512 MiB cap on the archive file and on the extracted database; creation limits the snapshot
    /// to half of this.
    /// </summary>
    public const long MaxBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Settings key holding a JSON array of connection profile ids whose stored secrets still need
    /// deleting after a restore.
    /// </summary>
    private const string PendingConnectionCleanupKey = "restore.connection-profile-ids-to-clear";
    /// <summary>
    /// Eight-byte header that starts every archive; it is also part of the authenticated data, so
    /// it cannot be altered undetected.
    /// </summary>
    private static readonly byte[] Magic = "SSBACK01"u8.ToArray();
    /// <summary>
    /// Allow-list for SanitizeAsync: every AppSettings row whose key is not listed here is deleted
    /// from a snapshot before archiving.
    /// </summary>
    private static readonly string[] SafeSettings = {
        "overlay.settings", "viewer.hud.settings", "memory.intelligence.settings", "memory.subject.colors",
        "onboarding.state", "creator.identity", "app.theme", "theme.settings", "memory.structure.backfilled",
        "memory.occurrence.repaired.v1", "tikfinity.connection.profiles", "tikfinity.settings", "ask.questions.v1",
        "live-room.event-feed.v1", "home.whatsnew.dismissed", "sync.platform-scope.preference"
    };
    /// <summary>
    /// Single-slot gate so creation, staging, cancellation and restore never overlap on the same
    /// scratch, staged or live files.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The staged archive copy and its protected password sit beside the database; a restore counts
    /// as pending only while both exist.
    /// </summary>
    private string PendingPath => DatabasePath + ".pending-restore.ssbackup";
    private string PendingKeyPath => DatabasePath + ".pending-restore.key";

    public Task CreateAsync(string destination, string password, CancellationToken ct = default) => RunLockedAsync(async () =>
    {
        ValidatePassword(password);
        // Full-path, case-insensitive comparison so writing the archive can never replace the live
        // database file.
        if (Path.GetFullPath(destination).Equals(Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase))
        { throw new InvalidOperationException("Choose an archive file, not the active database."); }
        var scratch = Scratch();
        try
        {
            var snapshot = Path.Combine(scratch, "community.db");
            // The work happens on a copy, so sanitising and VACUUM never touch the live database;
            // validation runs after sanitising so the checked bytes are the archived bytes.
            await SnapshotAsync(DatabasePath, snapshot, ct);
            await SanitizeAsync(snapshot, ct);
            await ValidateSqliteAsync(snapshot, ct);
            await WriteArchiveAsync(snapshot, destination, password, ct);
        }
        finally { Directory.Delete(scratch, recursive: true); }
    }, ct);

    public Task StageRestoreAsync(string archive, string password, CancellationToken ct = default) => RunLockedAsync(async () =>
    {
        var scratch = Scratch();
        try
        {
            // A full decrypt, hash, integrity and migration check into a throwaway file, so a
            // wrong password or corrupt archive fails now rather than at apply time.
            await ValidateToDatabaseAsync(archive, password, Path.Combine(scratch, "validated.db"), ct);
            var temporary = PendingPath + ".tmp";
            // Copied under a .tmp name and moved into place after the key, so HasPendingRestore
            // only turns true once both files are complete.
            File.Copy(archive, temporary, overwrite: true);
            // Password protected with Windows DPAPI for the current user; another user cannot
            // unprotect it, which CanReadPendingRestoreKey detects.
            var protectedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(PendingKeyPath + ".tmp", protectedKey, ct);
            File.Move(PendingKeyPath + ".tmp", PendingKeyPath, overwrite: true);
            File.Move(temporary, PendingPath, overwrite: true);
        }
        finally { Directory.Delete(scratch, recursive: true); }
    }, ct);

    public bool HasPendingRestore => File.Exists(PendingPath) && File.Exists(PendingKeyPath);

    /// <summary>False only when a restore is staged and this Windows user can no longer read its key.</summary>
    public bool CanReadPendingRestoreKey()
    {
        if (!HasPendingRestore) return true;
        try
        {
            // Only whether Unprotect throws matters; the recovered password bytes are zeroed at
            // once.
            CryptographicOperations.ZeroMemory(ProtectedData.Unprotect(File.ReadAllBytes(PendingKeyPath), null, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
    public Task CancelPendingRestoreAsync(CancellationToken ct = default) => RunLockedAsync(() =>
    {
        // Key deleted first, so a failure between the two deletes already leaves HasPendingRestore
        // false.
        File.Delete(PendingKeyPath);
        File.Delete(PendingPath);
        return Task.CompletedTask;
    }, ct);

    /// <summary>
    /// Returns null when nothing is staged, otherwise the safety-archive path from RestoreAsync. It
    /// takes no lock itself; RestoreAsync acquires the gate.
    /// </summary>
    public async Task<string?> ApplyPendingRestoreAsync(CancellationToken ct = default)
    {
        if (!HasPendingRestore) return null;
        // Unprotect throws if this user cannot read the key, leaving both staged files in place.
        var key = ProtectedData.Unprotect(await File.ReadAllBytesAsync(PendingKeyPath, ct), null, DataProtectionScope.CurrentUser);
        var applyingKey = PendingKeyPath + ".applying";
        try
        {
            // Renaming the key makes HasPendingRestore false while the restore runs; if
            // RestoreAsync throws, the key is moved back so the restore stays staged for a retry.
            File.Move(PendingKeyPath, applyingKey, overwrite: true);
            string? result;
            try { result = await RestoreAsync(PendingPath, Encoding.UTF8.GetString(key), ct); }
            catch { File.Move(applyingKey, PendingKeyPath, overwrite: true); throw; }
            try
            {
                File.Delete(applyingKey);
                File.Delete(PendingPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The restored database is already active; leftover staged
                // files are not reported as a restore failure.
            }
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Returns the path of the safety archive holding the previous database, or null when no live
    /// database existed.
    /// </summary>
    public async Task<string?> RestoreAsync(string archive, string password, CancellationToken ct = default)
    {
        string? safety = null;
        await RunLockedAsync(async () =>
        {
            var scratch = Scratch();
            try
            {
                var validated = Path.Combine(scratch, "validated.db");
                await ValidateToDatabaseAsync(archive, password, validated, ct);
                var currentIds = File.Exists(DatabasePath)
                    ? await ConnectionProfileIdsAsync(DatabasePath, ct)
                    : [];
                var restoredIds = await ConnectionProfileIdsAsync(validated, ct);
                // Ids from the current and incoming databases are merged and written into the
                // validated copy, so the marker travels with the restored database and secrets for
                // profiles from either side get removed later.
                var oldAndRestoredIds = currentIds.Concat(restoredIds).Distinct().ToArray();
                await WritePendingConnectionCleanupAsync(validated, oldAndRestoredIds, ct);
                if (File.Exists(DatabasePath))
                {
                    // Timestamp plus GUID keeps safety file names unique; the safety archive is
                    // sealed with the same password as the archive being restored.
                    safety = Path.Combine(Path.GetDirectoryName(DatabasePath)!, "Restore Safety", $"WelriTia-before-restore-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.ssbackup");
                    var previous = Path.Combine(scratch, "previous.db");
                    await SnapshotAsync(DatabasePath, previous, ct);
                    await SanitizeAsync(previous, ct);
                    await WriteArchiveAsync(previous, safety, password, ct);
                }
                // The live file is overwritten last, only after validation and the safety archive
                // have both succeeded.
                await SnapshotAsync(validated, DatabasePath, ct);
            }
            finally { Directory.Delete(scratch, recursive: true); }
        }, ct);
        return safety;
    }

    /// <summary>
    /// Deletes two fixed token secrets, then the secret of every profile id found, and only then
    /// removes the marker; a throw before that leaves the marker, which
    /// HasPendingConnectionSecretCleanupAsync reports.
    /// </summary>
    public async Task ClearConnectionSecretsAfterRestoreAsync(ISecretStore secrets, CancellationToken ct = default)
    {
        await secrets.DeleteAsync("twitch.tokens", ct);
        await secrets.DeleteAsync("bettertok.token", ct);
        var hasPendingMarker = false;
        Guid[] restoredIds, oldAndRestoredIds;
        // Read-only context, disposed before the secret deletes and before the write connection
        // opens.
        await using (var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(DatabasePath, true)).Options))
        {
            restoredIds = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Key == "tikfinity.connection.profiles", ct) is { } profiles
                ? ProfileIds(profiles.Value)
                : [];
            var pendingCleanup = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Key == PendingConnectionCleanupKey, ct);
            hasPendingMarker = pendingCleanup is not null;
            // Unlike ProfileIds, malformed marker JSON is not caught here and throws.
            oldAndRestoredIds = pendingCleanup is null
                ? []
                : JsonSerializer.Deserialize<Guid[]>(pendingCleanup.Value) ?? [];
        }
        // Example: restored profiles {A, B} and marker {C, A} delete the secrets for A, B and C
        // once each.
        foreach (var id in restoredIds.Concat(oldAndRestoredIds).Distinct())
        {
            await secrets.DeleteAsync(TikFinityProfileStore.SourceSecretKey(id), ct);
        }
        // With no marker there is no row to remove, so no writable connection is opened.
        if (!hasPendingMarker) return;
        await using var cleanupDb = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(DatabasePath)).Options);
        await cleanupDb.AppSettings.Where(x => x.Key == PendingConnectionCleanupKey).ExecuteDeleteAsync(ct);
    }

    public async Task<bool> HasPendingConnectionSecretCleanupAsync(CancellationToken ct = default)
    {
        if (!File.Exists(DatabasePath)) return false;
        await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(DatabasePath, true)).Options);
        return await db.AppSettings.AsNoTracking().AnyAsync(x => x.Key == PendingConnectionCleanupKey, ct);
    }

    public async Task<BackupManifest> ValidateToDatabaseAsync(string archive, string password, string destination, CancellationToken ct = default)
    {
        // The destination must be new and not the live database, because the failure path deletes
        // it.
        if (File.Exists(destination) || Path.GetFullPath(destination).Equals(Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("Backup validation requires a new isolated destination."); }
        // Only the upper length bound is applied when reading; the 12-character minimum is
        // enforced by ValidatePassword in CreateAsync.
        if (password.Length > 1024) throw new ArgumentException("Invalid backup password.");
        // Files under 80 bytes are rejected; the fixed header alone takes 52.
        if (new FileInfo(archive).Length is < 80 or > MaxBytes) throw new InvalidDataException("Invalid or oversized WelriTia backup.");
        var bytes = await File.ReadAllBytesAsync(archive, ct);
        // Layout: bytes 0–7 header, 8–23 salt, 24–35 nonce, 36–51 GCM tag, 52 onward ciphertext of
        // the same length as the zip.
        if (!bytes.AsSpan(0, 8).SequenceEqual(Magic)) throw new InvalidDataException("This backup format is not supported.");
        var key = Rfc2898DeriveBytes.Pbkdf2(password, bytes.AsSpan(8, 16), Iterations, HashAlgorithmName.SHA256, 32);
        // Plaintext length is file length minus 52; a 1,052-byte archive yields a 1,000-byte zip.
        var plain = new byte[bytes.Length - 52];
        try
        {
            // Authenticates the ciphertext plus the 24-byte header-and-salt prefix; a wrong
            // password or any changed byte makes Decrypt throw before anything is written.
            using (var aes = new AesGcm(key, 16)) aes.Decrypt(bytes.AsSpan(24, 12), bytes.AsSpan(52), bytes.AsSpan(36, 16), plain, bytes.AsSpan(0, 24));
            using var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
            // Exactly two entries with the expected names, and declared sizes within the manifest
            // and database caps.
            if (zip.Entries.Count != 2 || zip.GetEntry("manifest.json") is not { } manifestEntry || zip.GetEntry("community.db") is not { } dbEntry || manifestEntry.Length > 64 * 1024 || dbEntry.Length > MaxBytes)
                throw new InvalidDataException("Invalid backup archive contents.");
            BackupManifest manifest;
            await using (var entry = manifestEntry.Open()) manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(entry, cancellationToken: ct) ?? throw new InvalidDataException("Missing manifest.");
            // A null migration list is rejected because it is compared against the database's
            // history below.
            if (manifest.FormatVersion != FormatVersion || manifest.Migrations is null) throw new InvalidDataException("This backup version is not supported.");
            // Copy before checking expected length: ZIP metadata is not
            // trusted until the copy proves it does not expand beyond it.
            await using (var output = File.Create(destination))
            await using (var entry = dbEntry.Open())
            {
                var block = new byte[81920];
                long total = 0;
                int read;
                while ((read = await entry.ReadAsync(block, ct)) > 0)
                {
                    total += read;
                    // Stops as soon as real decompressed bytes exceed either the cap or the
                    // declared length, so a misreported entry cannot fill the disk.
                    if (total > MaxBytes || total > dbEntry.Length) throw new InvalidDataException("Oversized backup database.");
                    await output.WriteAsync(block.AsMemory(0, read), ct);
                }
            }
            // Compares against the uppercase hex that WriteArchiveAsync stores; the comparison is
            // ordinal, so case matters.
            await using (var output = File.OpenRead(destination))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(output, ct)).Equals(manifest.DatabaseSha256, StringComparison.Ordinal)) throw new InvalidDataException("Backup integrity check failed.");
            await ValidateSqliteAsync(destination, ct);
            await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(destination)).Options);
            var known = db.Database.GetMigrations().ToArray();
            var applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToArray();
            // Applied migrations must equal the manifest and be a prefix of this build's known
            // list; with known [M1, M2, M3], applied [M1, M2] passes and M3 is applied below,
            // while [M1, X] or a longer list fails.
            if (!applied.SequenceEqual(manifest.Migrations) || !known.Take(applied.Length).SequenceEqual(applied))
                throw new InvalidDataException("This backup needs a compatible WelriTia version.");
            // Validate the restored state under the destination app's
            // migration contract, not merely the backup's historical shape.
            await db.Database.MigrateAsync(ct);
            // Checked again because migrating rewrites the schema and data.
            await ValidateSqliteAsync(destination, ct);
            return manifest;
        }
        catch
        {
            // Any failure removes the partial or unvalidated destination so it cannot be mistaken
            // for a good database.
            if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }

    private async Task WriteArchiveAsync(string snapshot, string destination, string password, CancellationToken ct)
    {
        // The current shared GCM payload is intentionally bounded. Larger
        // archives require a chunk/sharded format, not a lossy/truncated one.
        if (new FileInfo(snapshot).Length > MaxBytes / 2)
            throw new InvalidDataException("This database is too large for the current portable backup format.");
        await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(snapshot)).Options);
        string hash;
        await using (var file = File.OpenRead(snapshot))
        {
            // Uppercase hex SHA-256 of the exact snapshot bytes that go into the zip.
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            // Release the handle before validating the same SQLite file on
            // Windows; every later read re-opens and disposes its own stream.
        }
        // The migration list is read from the snapshot itself, not from the live database.
        var manifest = new BackupManifest(FormatVersion, appVersion, (await db.Database.GetAppliedMigrationsAsync(ct)).ToArray(), DateTimeOffset.UtcNow,
            hash);
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after disposing the zip, which is what writes the
        // central directory.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            await using (var entry = zip.CreateEntry("manifest.json").Open()) await JsonSerializer.SerializeAsync(entry, manifest, cancellationToken: ct);
            await using (var output = zip.CreateEntry("community.db", CompressionLevel.Fastest).Open()) { await using var file = File.OpenRead(snapshot); await file.CopyToAsync(output, ct); }
        }
        var plain = buffer.ToArray();
        // A fresh random salt and nonce per archive, so one password never reuses a key-and-nonce
        // pair.
        var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        // Archive sized 52 plus the plaintext, since GCM output matches the input length.
        var archive = new byte[52 + plain.Length]; Magic.CopyTo(archive, 0); salt.CopyTo(archive, 8); nonce.CopyTo(archive, 24);
        try
        {
            // Header and salt are bound in as associated data, matching the check in
            // ValidateToDatabaseAsync.
            using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, plain, archive.AsSpan(52), archive.AsSpan(36, 16), archive.AsSpan(0, 24));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            // Written under a unique partial name, then moved over the destination, so an existing
            // file is replaced only by a complete archive; the finally removes any leftover
            // partial.
            var partial = destination + ".partial-" + Guid.NewGuid().ToString("N");
            try { await File.WriteAllBytesAsync(partial, archive, ct); File.Move(partial, destination, overwrite: true); }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }

    private static async Task SanitizeAsync(string path, CancellationToken ct)
    {
        await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(path)).Options);
        // Removes every setting not on the allow-list, including the pending cleanup marker.
        await db.AppSettings.Where(x => !SafeSettings.Contains(x.Key)).ExecuteDeleteAsync(ct);
        if (await db.AppSettings.FirstOrDefaultAsync(x => x.Key == "tikfinity.connection.profiles", ct) is { } storedProfiles)
        {
            var collection = JsonSerializer.Deserialize<TikFinityProfileCollection>(storedProfiles.Value) ?? new();
            // Profiles are rebuilt field by field, so only the listed fields survive into the
            // archive; any other profile data is dropped.
            storedProfiles.Value = JsonSerializer.Serialize(new TikFinityProfileCollection
            {
                ActiveProfileId = collection.ActiveProfileId,
                Profiles = collection.Profiles.Select(p => new TikFinityConnectionProfile
                {
                    Id = p.Id, Name = p.Name, CommunityId = p.CommunityId,
                    ProcessChat = p.ProcessChat, ProcessJoins = p.ProcessJoins,
                    ProcessFollows = p.ProcessFollows, ProcessShares = p.ProcessShares,
                    ProcessGifts = p.ProcessGifts, ProcessSubscriptions = p.ProcessSubscriptions,
                    ProcessTreasureChests = p.ProcessTreasureChests
                }).ToList()
            });
            await db.SaveChangesAsync(ct);
        }
        // Performance snapshot, backup and history tables are emptied entirely.
        await db.PerformanceSnapshots.ExecuteDeleteAsync(ct);
        await db.PerformanceChangeBackups.ExecuteDeleteAsync(ct);
        await db.PerformanceChangeHistory.ExecuteDeleteAsync(ct);
        // VACUUM rebuilds the file so pages of deleted rows do not remain in the archived bytes.
        await db.Database.ExecuteSqlRawAsync("VACUUM", ct);
    }

    private static async Task<Guid[]> ConnectionProfileIdsAsync(string path, CancellationToken ct)
    {
        await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(path, true)).Options);
        var value = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "tikfinity.connection.profiles")
            .Select(x => x.Value)
            .FirstOrDefaultAsync(ct);
        // No profiles setting gives an empty array.
        return value is null ? [] : ProfileIds(value);
    }

    private static Guid[] ProfileIds(string value)
    {
        try
        {
            // Malformed JSON or a missing profile list yields an empty array instead of failing
            // the restore.
            return (JsonSerializer.Deserialize<TikFinityProfileCollection>(value)?.Profiles ?? [])
                .Select(x => x.Id).ToArray();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Inserts or updates the marker row in the given database, normally the validated copy before
    /// it goes live.
    /// </summary>
    private static async Task WritePendingConnectionCleanupAsync(string path, Guid[] ids, CancellationToken ct)
    {
        await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(Connection(path)).Options);
        var value = JsonSerializer.Serialize(ids);
        var setting = await db.AppSettings.FirstOrDefaultAsync(x => x.Key == PendingConnectionCleanupKey, ct);
        if (setting is null)
            db.AppSettings.Add(new AppSetting { Key = PendingConnectionCleanupKey, Value = value, UpdatedAt = DateTimeOffset.UtcNow });
        else
        {
            setting.Value = value;
            setting.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// SQLite online backup: source opened read-only, destination created if absent and replaced by
    /// the source's contents.
    /// </summary>
    public static async Task SnapshotAsync(string source, string destination, CancellationToken ct = default)
    {
        await using var from = new SqliteConnection(Connection(source, true));
        await using var to = new SqliteConnection(Connection(destination));
        await from.OpenAsync(ct); await to.OpenAsync(ct);
        // The token is checked only before the copy; BackupDatabase itself takes none.
        ct.ThrowIfCancellationRequested();
        from.BackupDatabase(to);
    }

    private static async Task ValidateSqliteAsync(string path, CancellationToken ct)
    {
        await using var connection = new SqliteConnection(Connection(path, true)); await connection.OpenAsync(ct);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single value "ok" when healthy; anything else is the first
        // reported problem.
        if ((string?)await command.ExecuteScalarAsync(ct) != "ok") throw new InvalidDataException("SQLite integrity check failed.");
        command.CommandText = "PRAGMA foreign_key_check;";
        // foreign_key_check returns no rows when every reference resolves, so any first value
        // means a violation.
        if (await command.ExecuteScalarAsync(ct) is not null) throw new InvalidDataException("Backup contains broken record relationships.");
    }

    /// <summary>
    /// Pooling is off so no pooled handle keeps a file open after disposal, which the scratch
    /// deletes and file moves need; DefaultTimeout is ten seconds.
    /// </summary>
    public static string Connection(string path, bool readOnly = false) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 10 }.ToString();

    /// <summary>
    /// A new GUID-named folder under .backup-work beside the database; every caller deletes it in a
    /// finally.
    /// </summary>
    private string Scratch() { var d = Path.Combine(Path.GetDirectoryName(DatabasePath)!, ".backup-work", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Accepts 12 to 1,024 characters.
    /// </summary>
    private static void ValidatePassword(string password) { if (password.Length is < 12 or > 1024) throw new ArgumentException("Use a backup password of at least 12 characters."); }
    private async Task RunLockedAsync(Func<Task> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        // Task.Run moves the whole operation, including synchronous file and crypto work, off the
        // caller's thread; the gate is released even when it throws.
        try { await Task.Run(action, ct); }
        finally { _gate.Release(); }
    }
}
