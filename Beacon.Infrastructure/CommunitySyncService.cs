/*
 * Keeps a local SQLite community database in step with other paired devices by way of a second
 * SQLite "journal" file beside it and an ISyncTransport that exchanges sealed envelopes with a
 * server. The sync configuration is stored in ISecretStore, and a device marker in AppSettings
 * detects a database that no longer belongs to this device. A sync pass brings the journal in line
 * with the platform scope, captures local changes as Dirty envelopes, and exchanges them with the
 * server in pages. Incoming records are stored with Apply set and then written into the community
 * store. Every operation that touches the configuration or the journal is serialized through
 * _gate. InitializeAsync loads the configuration and must run before Start or SyncNowAsync can do
 * any work.
 */
using System.Text.Json;
using Beacon.Core;
using Microsoft.Data.Sqlite;

namespace Beacon.Infrastructure;

/// <summary>
/// Journal rows carry these flags: Dirty means a local version the server has not yet acknowledged,
/// Apply means a remote version waiting to be written to the community store, and Tracked means the
/// record is in the current platform scope. Hash is the community-store hash of the document as
/// last reconciled.
/// </summary>
public sealed class CommunitySyncService : IDisposable
{
    private string _databasePath;
    private ISecretStore _secrets;
    private ISyncTransport _transport;
    /// <summary>
    /// Secret-store key under which the serialized SyncConfiguration is saved, loaded and deleted.
    /// </summary>
    private const string ConfigurationKey = "welritia.sync.v1";
    /// <summary>
    /// Single-permit gate. Public operations wait on it, while SyncCoreAsync only tries it with a
    /// zero timeout and skips the pass if it is held, so a sync never queues behind a setup or
    /// unlink.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose, which ends the background loop started by Start.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private SyncConfiguration? _config;
    /// <summary>
    /// Device list taken from the most recent server reply and cleared on unlink.
    /// </summary>
    private SyncDevice[] _devices = [];
    /// <summary>
    /// Human-readable status surfaced through Status.
    /// </summary>
    private string _state = "Disabled";
    /// <summary>
    /// Count of consecutive failed sync passes. It is reset to 0 after a successful pass and drives
    /// the retry backoff in Start.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Meta key holding the scope the journal was last reclassified for, stored as scope+1. A
    /// missing row reads as 0 through MetaAsync, so it never equals any scope and forces a
    /// reclassification.
    /// </summary>
    private const string JournalScopeKey = "platform-scope";
    /// <summary>
    /// Meta key that is nonzero while records brought into scope still wait to be applied. While it
    /// is set, capture of local changes is held back.
    /// </summary>
    private const string ScopeTransitionKey = "scope-transition";
    /// <summary>
    /// Row cap for whole-journal reads. It matches the 50000 limit enforced by PutLocalAsync and by
    /// the sync_capacity trigger.
    /// </summary>
    private const int Limit = 50_000;

    public CommunitySyncService(string databasePath, ISecretStore secrets, ISyncTransport transport)
        => (_databasePath, _secrets, _transport) = (databasePath, secrets, transport);

    /// <summary>
    /// Snapshot for display. With no configuration it reports disabled, the machine name,
    /// Guid.Empty and Both, and the last field is always 0.
    /// </summary>
    public SyncStatus Status => new(_config?.Enabled == true, _state, _config?.Name ?? Environment.MachineName,
        _config?.Group, _config?.Community ?? Guid.Empty,
        _config?.PlatformScope ?? SyncPlatformScope.Both, _devices, 0);
    private string JournalPath => _databasePath + ".sync.db";
    /// <summary>
    /// Builds a server request from the current configuration. It throws when the device is not set
    /// up, which also guards every caller that sends a request.
    /// </summary>
    private SyncRequest Request(string action, long cursor = 0, SyncEnvelope[]? records = null, string? pair = null, string? remove = null)
    {
        var c = _config ?? throw new InvalidOperationException("Set up sync first.");
        return new(action, c.Group, c.Device, c.Name, c.Credential, cursor, records, pair, remove);
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var saved = await _secrets.GetAsync(ConfigurationKey, ct);
            _config = saved is null ? null : JsonSerializer.Deserialize<SyncConfiguration>(saved);
            // An out-of-range PlatformScope in the saved JSON is reset to Both and persisted, so
            // later casts and ScopeFilter only ever see defined values.
            if (_config is not null && !Enum.IsDefined(_config.PlatformScope))
            {
                _config = _config with { PlatformScope = SyncPlatformScope.Both };
                await SaveConfigurationAsync(ct);
            }
            if (_config is not null)
            {
                // Opening the journal creates or migrates its schema before any sync pass needs
                // it.
                await using var journal = await OpenJournalAsync(ct);
                await using var db = new SqliteConnection($"Data Source={_databasePath};Pooling=False;Mode=ReadOnly");
                await db.OpenAsync(ct);
                await using var marker = db.CreateCommand();
                marker.CommandText = "SELECT Value FROM AppSettings WHERE Key='sync.database.marker'";
                // SetupAsync writes this device's id as the marker. A missing or different marker
                // is treated as a restored database, so sync is turned off and pairing is required
                // again instead of pushing the older data over newer cloud records.
                if (Convert.ToString(await marker.ExecuteScalarAsync(ct)) != _config.Device)
                {
                    _config = _config with { Enabled = false, RequiresPairing = true };
                    await SaveConfigurationAsync(ct);
                    _state = "Disabled after database restore. Unlink and pair again to merge this restored data.";
                }
                else _state = _config.Enabled ? "Ready" : "Disabled";
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Idempotent: a second call leaves the existing loop running.
    /// </summary>
    public void Start()
    {
        if (_loop is not null) return;
        _loop = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    if (_config?.Enabled == true) await SyncNowAsync(_stop.Token);
                    // Backoff delay in seconds. With no failures it is 120. Otherwise it is
                    // 30·2^min(failures,6), capped at 1800: one failure gives 60, three give 240,
                    // five give 960, and six or more give 1920, which is capped to 1800. A 1–14
                    // second jitter is then added.
                    var delay = _failures == 0 ? 120 : Math.Min(1800, 30 * Math.Pow(2, Math.Min(_failures, 6)));
                    await Task.Delay(TimeSpan.FromSeconds(delay + Random.Shared.Next(1, 15)), _stop.Token);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            }
        });
    }

    public async Task SetupAsync(Guid community, string name, SyncPairingFile? pairing = null, SyncPlatformScope platformScope = SyncPlatformScope.Both, CancellationToken ct = default)
    {
        // Scope is checked here as well as in InitializeAsync, because a cast value outside the
        // enum would otherwise reach the saved configuration.
        if (community == Guid.Empty) throw new ArgumentException("Choose a community first.");
        if (!Enum.IsDefined(platformScope)) throw new ArgumentException("Choose TikTok, Twitch, or Both.");
        await _gate.WaitAsync(ct);
        try
        {
            // A device belongs to one group at a time, so UnlinkAsync has to run first.
            if (_config is not null) throw new InvalidOperationException("Unlink this device before setting up another sync group.");
            // A pairing file must be version 1 and carry a GUID group, a base64 key that decodes
            // to 32 bytes and a 64-character code. Invalid base64 throws from the decode and also
            // lands in the catch below.
            if (pairing is not null && (pairing.Version != 1 || !Guid.TryParse(pairing.Group, out _) || Convert.FromBase64String(pairing.Key).Length != 32 || pairing.Code.Length != 64)) throw new ArgumentException("Invalid pairing file.");
            var device = Guid.NewGuid().ToString("N");
            // The configuration starts disabled and unregistered. With no pairing file a new group
            // id and group key are generated, and the credential is always a fresh random key
            // written as lowercase hex.
            _config = new(pairing?.Group ?? Guid.NewGuid().ToString("D"), device, CleanName(name),
                Convert.ToHexString(SyncCrypto.NewKey()).ToLowerInvariant(),
                pairing?.Key ?? Convert.ToBase64String(SyncCrypto.NewKey()), community, false, false, pairing?.Code) { PlatformScope = platformScope };
            // Saved before contacting the server, so a failed create or join leaves a
            // configuration that SetEnabledAsync can finish registering, using the stored
            // PairCode.
            await SaveConfigurationAsync(ct);
            await SetMarkerAsync(device, ct);
            // Clears any rows left from an earlier group before this device starts capturing.
            await using (var journal = await OpenJournalAsync(ct))
                await ExecuteAsync(journal, "DELETE FROM Records; DELETE FROM Meta;", ct);
            // A pairing file joins an existing group with its code, and otherwise a new group is
            // created.
            var reply = await _transport.SendAsync(Request(pairing is null ? "create" : "join", 0, pair: pairing?.Code), ct);
            _devices = reply.Devices;
            _config = _config with { Enabled = true, Registered = true, PairCode = null };
            await SaveConfigurationAsync(ct);
            _state = "Ready";
        }
        catch
        {
            // The saved unregistered configuration stays in place, so the next step is either
            // SetEnabledAsync or an unlink.
            _state = "Setup incomplete. Retry enabling, or unlink locally and set up again.";
            throw;
        }
        finally { _gate.Release(); }
        // Runs after the gate is released, because SyncCoreAsync only tries the gate with a zero
        // timeout and would otherwise skip.
        await SyncNowAsync(ct);
    }

    public async Task SetEnabledAsync(bool enabled, string name, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_config is null) throw new InvalidOperationException("Set up or pair this device first.");
            // Blocks re-enabling after InitializeAsync flagged a marker mismatch. Only an unlink
            // followed by a fresh setup clears RequiresPairing.
            if (enabled && _config.RequiresPairing) throw new InvalidOperationException("Unlink and pair again after restoring a database. This protects newer cloud records.");
            // Finishes a registration that failed during SetupAsync, joining when a pair code is
            // still stored and creating the group otherwise.
            if (enabled && !_config.Registered)
            {
                var reply = await _transport.SendAsync(Request(_config.PairCode is null ? "create" : "join", 0, pair: _config.PairCode), ct);
                _devices = reply.Devices;
                _config = _config with { Registered = true, PairCode = null };
            }
            _config = _config with { Enabled = enabled, Name = CleanName(name) };
            await SaveConfigurationAsync(ct);
            _state = enabled ? "Ready" : "Disabled";
        }
        finally { _gate.Release(); }
        if (enabled) await SyncNowAsync(ct);
    }

    /// <summary>
    /// Changing scope runs in a fixed order: bring the journal up to date for the old scope, seal
    /// pending local edits under the old scope, persist the new scope, then reclassify the journal
    /// for it. This leaves ScopeTransitionKey set, so the next pass applies before it captures.
    /// </summary>
    public async Task SetPlatformScopeAsync(SyncPlatformScope platformScope, CancellationToken ct = default)
    {
        if (!Enum.IsDefined(platformScope)) throw new ArgumentException("Choose TikTok, Twitch, or Both.");
        var enabled = false;
        await _gate.WaitAsync(ct);
        try
        {
            if (_config is null) throw new InvalidOperationException("Set up or pair this device first.");
            // Returning here still releases the gate, and enabled stays false, so no sync follows.
            if (_config.PlatformScope == platformScope) return;
            await using var journal = await OpenJournalAsync(ct);
            var key = Convert.FromBase64String(_config.Key);
            try
            {
                var oldCommunity = new SyncCommunityStore(_databasePath, _config.Community, _config.PlatformScope);
                if (await MetaAsync(journal, JournalScopeKey, ct) != (long)_config.PlatformScope + 1)
                    await ReclassifyScopeAsync(journal, oldCommunity, key, _config.PlatformScope, ct);
                await ActivateReenteredScopeAsync(journal, oldCommunity, key, _config.PlatformScope, ct);
                // Captures under the old scope so that local edits to documents about to leave
                // scope are still sealed and sent.
                await CaptureAsync(journal, oldCommunity, key, ct);
                var updated = _config with { PlatformScope = platformScope };
                // The new configuration is saved before it is assigned, so a failed save leaves
                // _config on the old scope that the journal still matches.
                await _secrets.SaveAsync(ConfigurationKey, JsonSerializer.Serialize(updated), ct);
                _config = updated;
                var newCommunity = new SyncCommunityStore(_databasePath, _config.Community, platformScope);
                await ReclassifyScopeAsync(journal, newCommunity, key, platformScope, ct);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
            _state = _config.Enabled ? "Ready — platform scope changed" : "Disabled";
            enabled = _config.Enabled;
        }
        finally { _gate.Release(); }
        if (enabled) await SyncNowAsync(ct);
    }

    /// <summary>
    /// Generates a one-time pairing code and registers only its hash with the server. The returned
    /// file carries the group, the group key and the plain code, which SetupAsync on the other
    /// device checks and sends as "join".
    /// </summary>
    public async Task<SyncPairingFile> CreatePairingAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var code = Convert.ToHexString(SyncCrypto.NewKey()).ToLowerInvariant();
            await _transport.SendAsync(Request("pair", 0, null, SyncCrypto.Hash(code)), ct);
            return new SyncPairingFile(1, _config!.Group, _config.Key, code);
        }
        finally { _gate.Release(); }
    }

    public async Task RemoveDeviceAsync(string device, CancellationToken ct = default)
    {
        // Removing this device is a full unlink. The check runs before taking the gate because
        // UnlinkAsync takes the gate itself and SemaphoreSlim is not reentrant.
        if (_config?.Device == device) { await UnlinkAsync(ct); return; }
        await _gate.WaitAsync(ct);
        try { _devices = (await _transport.SendAsync(Request("remove", 0, null, null, device), ct)).Devices; }
        finally { _gate.Release(); }
    }

    public async Task UnlinkAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_config is null) return;
            var revoked = false;
            // Server revocation is best effort: a network failure still unlinks locally, and the
            // status asks for removal from another device. Other exceptions propagate before
            // anything local is deleted.
            try { await _transport.SendAsync(Request("remove", 0, null, null, _config.Device), ct); revoked = true; }
            catch (HttpRequestException) { }
            await _secrets.DeleteAsync(ConfigurationKey, ct);
            _config = null;
            _state = revoked ? "Unlinked" : "Unlinked locally. Remove this PC from the other PC to revoke server access.";
            _devices = [];
            await using var journal = await OpenJournalAsync(ct);
            // Clears the journal so that a later setup starts from an empty journal.
            await ExecuteAsync(journal, "DELETE FROM Records; DELETE FROM Meta;", ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs the pass on the thread pool, so callers such as SetupAsync return once the pass
    /// finishes without blocking their own thread on it.
    /// </summary>
    public Task SyncNowAsync(CancellationToken ct = default) => Task.Run(() => SyncCoreAsync(ct), ct);

    private async Task SyncCoreAsync(CancellationToken ct)
    {
        // Zero-timeout attempt: if another operation holds the gate, this pass is silently skipped
        // and the loop or a later call retries.
        if (!await _gate.WaitAsync(0, ct)) return;
        byte[]? key = null;
        try
        {
            if (_config?.Enabled != true) return;
            _state = "Syncing";
            key = Convert.FromBase64String(_config.Key);
            var community = new SyncCommunityStore(_databasePath, _config.Community, _config.PlatformScope);
            await using (var journal = await OpenJournalAsync(ct))
            {
                // Reclassifies when the journal was last classified for a different scope, for
                // example after a crash between saving the configuration and reclassifying in
                // SetPlatformScopeAsync.
                if (await MetaAsync(journal, JournalScopeKey, ct) != (long)_config.PlatformScope + 1)
                    await ReclassifyScopeAsync(journal, community, key, _config.PlatformScope, ct);
                await ActivateReenteredScopeAsync(journal, community, key, _config.PlatformScope, ct);
                // While a scope transition is pending, waiting records are applied before local
                // state is captured, so the community store is brought to the reclassified records
                // before any of its rows are sealed as local edits.
                if (await MetaAsync(journal, ScopeTransitionKey, ct) != 0)
                {
                    await ApplyAsync(journal, community, key, false, ct);
                    await using var waiting = journal.CreateCommand();
                    waiting.CommandText = "SELECT count(*) FROM Records WHERE Tracked=1 AND Apply=1";
                    // Only when no tracked record still waits to be applied is the transition
                    // cleared and capture resumed. Otherwise capture waits for a later pass.
                    if (Convert.ToInt64(await waiting.ExecuteScalarAsync(ct)) is 0)
                    {
                        await ExecuteAsync(journal, "INSERT INTO Meta(Key,Value) VALUES($key,0) ON CONFLICT(Key) DO UPDATE SET Value=0", ct,
                            parameters: ("$key", ScopeTransitionKey));
                        await CaptureAsync(journal, community, key, ct);
                    }
                }
                else await CaptureAsync(journal, community, key, ct);
                // At most 5 pages of up to 40 outgoing and 40 incoming records per pass. Anything
                // left over waits for the next pass.
                for (var page = 0; page < 5; page++)
                {
                    var pending = await ReadEnvelopesAsync(journal, "Dirty=1", 40, ct);
                    var cursor = await MetaAsync(journal, "cursor", ct);
                    var reply = await _transport.SendAsync(Request("exchange", cursor, pending), ct);
                    // Rejects a reply for another group, a cursor that moves backwards or more
                    // than 40 records. Nothing from that page is stored.
                    if (reply.Group != _config.Group || reply.Cursor < cursor || reply.Records.Length > 40) throw new InvalidDataException();
                    foreach (var record in reply.Records)
                    {
                        // Every incoming record is version-checked and opened with the group key
                        // before the transaction starts, so a failure aborts the page before the
                        // journal changes.
                        ValidateVersion(record.Version);
                        SyncCrypto.Open(key, _config.Group, record);
                    }
                    await using var tx = journal.BeginTransaction();
                    // Dirty is cleared only if the row still holds the version that was sent.
                    foreach (var item in pending)
                        await ExecuteAsync(journal, "UPDATE Records SET Dirty=0 WHERE Id=$id AND Version=$version", ct, tx, ("$id", item.Id), ("$version", item.Version));
                    foreach (var record in reply.Records)
                    {
                        // New rows arrive untracked with Apply set, leaving scope decisions to
                        // ApplyAsync. An existing row is replaced only by a strictly greater
                        // version. Versions are zero-padded millisecond clocks followed by a
                        // device id, so text order is clock order, with the device id breaking
                        // ties.
                        await ExecuteAsync(journal, "INSERT INTO Records(Id,Version,Ciphertext,Hash,Dirty,Apply,Tracked) VALUES($id,$version,$cipher,NULL,0,1,0) ON CONFLICT(Id) DO UPDATE SET Version=excluded.Version,Ciphertext=excluded.Ciphertext,Dirty=0,Apply=1 WHERE excluded.Version>Records.Version", ct, tx,
                            ("$id", record.Id), ("$version", record.Version), ("$cipher", record.Ciphertext));
                        // Raises the local clock to the highest remote clock seen. For example,
                        // with a local clock of 500 and an incoming version whose first 13 digits
                        // read 900, the stored clock becomes 900 and the next local version is at
                        // least 901.
                        await ExecuteAsync(journal, "INSERT INTO Meta(Key,Value) VALUES('clock',$clock) ON CONFLICT(Key) DO UPDATE SET Value=max(Value,excluded.Value)", ct, tx,
                            ("$clock", long.Parse(record.Version[..13])));
                    }
                    // Cursor and acknowledgements are committed together, so a failure before
                    // Commit repeats the whole page.
                    await ExecuteAsync(journal, "INSERT INTO Meta(Key,Value) VALUES('cursor',$cursor) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value", ct, tx, ("$cursor", reply.Cursor));
                    tx.Commit();
                    _devices = reply.Devices;
                    // Out-of-scope records are only marked ignored once the server reports no more
                    // pages, because a later page may bring the profile that puts them in scope.
                    await ApplyAsync(journal, community, key, !reply.More, ct);
                    // Stops when the server has nothing more and this page did not fill all 40
                    // outgoing slots.
                    if (!reply.More && pending.Length < 40) break;
                }
                await using var count = journal.CreateCommand();
                count.CommandText = "SELECT count(*) FROM Records WHERE Dirty=1 OR Apply=1";
                // Synced only when nothing is dirty, nothing waits to be applied and no scope
                // transition is pending.
                var fullyApplied = Convert.ToInt64(await count.ExecuteScalarAsync(ct)) is 0;
                if (fullyApplied) fullyApplied = await MetaAsync(journal, ScopeTransitionKey, ct) is 0;
                _state = fullyApplied ? "Synced" : "Syncing — more records or a related record is waiting";
                _failures = 0;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HttpRequestException) { _failures++; _state = "Offline or service unavailable — local changes are safe"; }
        catch (OperationCanceledException) { _failures++; _state = "Offline — retrying later"; }
        catch (SqliteException exception) { _failures++; _state = $"Error — local merge is waiting (SQLite {exception.SqliteErrorCode}/{exception.SqliteExtendedErrorCode}). Local data is safe."; }
        catch (Exception) { _failures++; _state = "Error — local data is safe. Check activation, pairing, or sync limits."; }
        finally
        {
            // The key copy is wiped on every exit path, including the early return when sync is
            // disabled.
            if (key is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            _gate.Release();
        }
    }

    /// <summary>
    /// Turns the community store's in-scope documents into journal rows. New or changed documents
    /// are sealed as Dirty, and tracked rows whose document has gone are sealed as tombstones
    /// (Fields set to null).
    /// </summary>
    private async Task CaptureAsync(SqliteConnection journal, SyncCommunityStore community, byte[] key, CancellationToken ct)
    {
        var documents = await community.ReadAsync(ct);
        var present = new HashSet<string>();
        foreach (var document in documents)
        {
            // The journal id is derived by SyncCrypto from the key, the kind and the document id,
            // so the same document maps to the same row on every device in the group.
            var id = SyncCrypto.RecordId(key, document.Kind, document.Id);
            present.Add(id);
            string? hash;
            await using (var query = journal.CreateCommand())
            {
                query.CommandText = "SELECT Hash,Tracked FROM Records WHERE Id=$id";
                query.Parameters.AddWithValue("$id", id);
                hash = null;
                var tracked = false;
                bool exists;
                await using (var reader = await query.ExecuteReaderAsync(ct))
                {
                    exists = await reader.ReadAsync(ct);
                    if (exists)
                    {
                        if (!reader.IsDBNull(0)) hash = reader.GetString(0);
                        tracked = reader.GetBoolean(1);
                    }
                }
                // Rows that exist but are out of scope are left alone.
                if (exists && !tracked) continue;
                var current = SyncCommunityStore.Hash(document);
                if (hash != current)
                {
                    // A first-seen document is versioned from its own newest timestamp, while a
                    // changed one gets the next clock value. Either way the row is stored Dirty
                    // with the current hash.
                    var next = await NextVersionAsync(journal, exists ? null : SeedTime(document), ct);
                    var envelope = SyncCrypto.Seal(key, _config!.Group, next, document);
                    await PutLocalAsync(journal, envelope, current, ct);
                }
            }
        }
        // A document missing from the scoped read may still exist outside the scope. The full read
        // with Both tells that case apart from a real deletion.
        var allPresent = present;
        if (_config!.PlatformScope != SyncPlatformScope.Both)
            allPresent = (await new SyncCommunityStore(_databasePath, _config.Community, SyncPlatformScope.Both).ReadAsync(ct))
                .Select(x => SyncCrypto.RecordId(key, x.Kind, x.Id)).ToHashSet(StringComparer.Ordinal);
        // Only tracked rows that have been reconciled (Hash set) and are not waiting to be applied
        // are candidates for deletion.
        var trackedEnvelopes = await ReadEnvelopesAsync(journal, "Tracked=1 AND Hash IS NOT NULL AND Apply=0", Limit, ct);
        foreach (var local in trackedEnvelopes.Where(e => !present.Contains(e.Id)))
        {
            if (allPresent.Contains(local.Id))
            {
                // The document still exists but left the scope, so the row is untracked rather
                // than deleted.
                await ExecuteAsync(journal, "UPDATE Records SET Tracked=0 WHERE Id=$id AND Version=$version", ct, null,
                    ("$id", local.Id), ("$version", local.Version));
                continue;
            }
            var old = SyncCrypto.Open(key, _config!.Group, local);
            // Already a tombstone, so nothing more is sent.
            if (old.Fields is null) continue;
            var replacement = old with { Fields = null };
            // If a deleted profile's platform and stable viewer id now belong to an identity in
            // the current documents, the tombstone points to that identity's profile through
            // RedirectTo.
            if (old.Kind == "ViewerProfiles")
            {
                var pointer = documents.FirstOrDefault(d => d.Kind == "ViewerPlatformIdentities"
                    && d.Fields!["Platform"].ToString() == old.Fields["Platform"].ToString()
                    && d.Fields["StablePlatformViewerId"].ToString() == old.Fields["StablePlatformViewerId"].ToString());
                if (pointer is not null)
                    replacement = replacement with
                    {
                        RedirectTo = Guid.Parse(pointer.Fields!["ViewerProfileId"].GetString()!)
                    };
            }
            // Tombstones always take the next clock value and carry no hash, so Capture will not
            // compare them again.
            var version = await NextVersionAsync(journal, ct: ct);
            await PutLocalAsync(journal, SyncCrypto.Seal(key, _config.Group, version, replacement), null, ct);
        }
    }

    /// <summary>
    /// Writes pending remote records into the community store. Out-of-scope records are skipped,
    /// and each row is settled by comparing three hashes: the last reconciled one, the incoming
    /// document and the store's current state.
    /// </summary>
    private async Task ApplyAsync(SqliteConnection journal, SyncCommunityStore community, byte[] key, bool remotePageComplete, CancellationToken ct)
    {
        var pending = await ReadEnvelopesAsync(journal, "Apply=1", Limit, ct);
        var documents = pending.Select(e => (Envelope: e, Document: SyncCrypto.Open(key, _config!.Group, e))).ToArray();
        var current = await community.ReadAsync(ct);
        // With a narrowed scope, an incoming identity may name a profile that is neither pending
        // nor in the store. Ignored rows are then added so that ScopeFilter can see that profile.
        if (NeedsIgnoredDependencies(_config!.PlatformScope, current, documents.Select(x => x.Document)))
        {
            var ignored = await ReadEnvelopesAsync(journal, "Tracked=0 AND Apply=0 AND Dirty=0", Limit, ct);
            documents = pending.Concat(ignored).DistinctBy(x => x.Id)
                .Select(e => (Envelope: e, Document: SyncCrypto.Open(key, _config!.Group, e))).ToArray();
        }
        var inScope = ScopeFilter(_config.PlatformScope, current, documents.Select(x => x.Document));
        if (remotePageComplete)
            foreach (var item in documents.Where(x => !inScope.Contains((x.Document.Kind, x.Document.Id))))
                await ExecuteAsync(journal, "UPDATE Records SET Tracked=0,Apply=0 WHERE Id=$id AND Version=$version", ct, null,
                    ("$id", item.Envelope.Id), ("$version", item.Envelope.Version));
        // Live documents are applied in SyncCommunityStore.Kinds order and tombstones after them
        // in reverse order. For example, a live document at index 0 sorts as 0, a tombstone at
        // index 2 as 98 and one at index 0 as 100. At most 1000 are applied per call, and the rest
        // keep Apply set.
        foreach (var item in documents.Where(x => inScope.Contains((x.Document.Kind, x.Document.Id)))
            .OrderBy(x => x.Document.Fields is null ? 100 - Array.IndexOf(SyncCommunityStore.Kinds, x.Document.Kind) : Array.IndexOf(SyncCommunityStore.Kinds, x.Document.Kind)).Take(1000))
        {
            await using var query = journal.CreateCommand();
            query.CommandText = "SELECT Hash FROM Records WHERE Id=$id";
            query.Parameters.AddWithValue("$id", item.Envelope.Id);
            // previousHash is the last reconciled state of this row and is handed to
            // community.ApplyAsync with the document.
            object? oldHashValue = await query.ExecuteScalarAsync(ct);
            string? previousHash = oldHashValue is null or DBNull ? null : Convert.ToString(oldHashValue);
            string? newHash = item.Document.Fields is null ? null : SyncCommunityStore.Hash(item.Document);
            var existing = (await community.ReadAsync(ct)).FirstOrDefault(d => d.Kind == item.Document.Kind && d.Id == item.Document.Id);
            string? currentHash = existing is null ? null : SyncCommunityStore.Hash(existing);
            // The store is written only when it differs from the target.
            if (currentHash != newHash && !await community.ApplyAsync(item.Document, previousHash, ct))
            {
                var latest = (await community.ReadAsync(ct)).FirstOrDefault(d => d.Kind == item.Document.Kind && d.Id == item.Document.Id);
                var latestHash = latest is null ? null : SyncCommunityStore.Hash(latest);
                // When the write was refused and the store now matches neither the old nor the new
                // state, a local edit wins. The row stops waiting and keeps its old Hash, so the
                // next capture sees the difference and seals the local version with a newer clock.
                if (latestHash != previousHash && latestHash != newHash)
                {
                    await ExecuteAsync(journal, "UPDATE Records SET Apply=0,Tracked=1 WHERE Id=$id AND Version=$version", ct, null,
                        ("$id", item.Envelope.Id), ("$version", item.Envelope.Version));
                    continue;
                }
                // The store is still at its previous state, so Apply stays set and the write is
                // retried on a later pass.
                if (latestHash != newHash) continue;
            }
            // Records the applied hash, or NULL for a tombstone, as the new reconciled state.
            await ExecuteAsync(journal, "UPDATE Records SET Hash=$hash,Apply=0,Tracked=1 WHERE Id=$id AND Version=$version", ct, null,
                ("$hash", (object?)newHash ?? DBNull.Value), ("$id", item.Envelope.Id), ("$version", item.Envelope.Version));
        }
    }

    /// <summary>
    /// Rebuilds Tracked, Apply and Hash for every journal row against the given scope, in one
    /// transaction. It then records the scope and sets ScopeTransitionKey so that the next pass
    /// applies before it captures.
    /// </summary>
    private async Task ReclassifyScopeAsync(SqliteConnection journal, SyncCommunityStore community,
        byte[] key, SyncPlatformScope scope, CancellationToken ct)
    {
        var records = new List<(SyncEnvelope Envelope, SyncDocument Document, string? Hash, bool Dirty)>();
        await using (var query = journal.CreateCommand())
        {
            query.CommandText = "SELECT Id,Version,Ciphertext,Hash,Dirty FROM Records ORDER BY Id LIMIT $limit";
            query.Parameters.AddWithValue("$limit", Limit);
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var envelope = new SyncEnvelope(reader.GetString(0), reader.GetString(1), reader.GetString(2));
                records.Add((envelope, SyncCrypto.Open(key, _config!.Group, envelope), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetBoolean(4)));
            }
        }
        var current = await community.ReadAsync(ct);
        var currentById = current.GroupBy(x => (x.Kind, x.Id)).ToDictionary(x => x.Key, x => x.First());
        var inScope = ScopeFilter(scope, current, records.Select(x => x.Document));
        await using var tx = journal.BeginTransaction();
        // Everything is untracked first, and non-dirty rows stop waiting. Only rows passing
        // ScopeFilter are re-tracked below.
        await ExecuteAsync(journal,
            "UPDATE Records SET Tracked=0,Apply=CASE WHEN Dirty=0 THEN 0 ELSE Apply END", ct, tx);
        foreach (var record in records.Where(x => inScope.Contains((x.Document.Kind, x.Document.Id))))
        {
            currentById.TryGetValue((record.Document.Kind, record.Document.Id), out var currentDocument);
            var currentHash = currentDocument is null ? null : SyncCommunityStore.Hash(currentDocument);
            var newHash = record.Document.Fields is null ? null : SyncCommunityStore.Hash(record.Document);
            // If the store already equals the record, the row is acknowledged by storing its hash.
            // If the store still equals the last reconciled hash, the record is applied. Otherwise
            // the row stays tracked with its old hash, so capture will seal the local state. For
            // example, with reconciled H1, store H1 and record H2, it is applied. Dirty rows keep
            // their Apply and Hash.
            var acknowledgeCurrent = !record.Dirty && currentHash == newHash;
            var applyCurrent = !record.Dirty && !acknowledgeCurrent && currentHash == record.Hash;
            await ExecuteAsync(journal,
                "UPDATE Records SET Tracked=1,Apply=CASE WHEN Dirty=0 THEN $apply ELSE Apply END,Hash=CASE WHEN Dirty=0 AND $ack=1 THEN $hash ELSE Hash END WHERE Id=$id AND Version=$version",
                ct, tx,
                ("$apply", applyCurrent ? 1 : 0), ("$ack", acknowledgeCurrent ? 1 : 0), ("$hash", (object?)newHash ?? DBNull.Value),
                ("$id", record.Envelope.Id), ("$version", record.Envelope.Version));
        }
        // Stored as scope+1 so that 0 can mean never classified.
        await ExecuteAsync(journal, "INSERT INTO Meta(Key,Value) VALUES($key,$value) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value",
            ct, tx, ("$key", JournalScopeKey), ("$value", (long)scope + 1));
        await ExecuteAsync(journal, "INSERT INTO Meta(Key,Value) VALUES($key,1) ON CONFLICT(Key) DO UPDATE SET Value=1",
            ct, tx, ("$key", ScopeTransitionKey));
        tx.Commit();
    }

    /// <summary>
    /// Re-tracks rows that were ignored but now pass ScopeFilter, for example once the owning
    /// profile has arrived. Classification matches ReclassifyScopeAsync, but the transition is
    /// flagged only when some row actually needs applying.
    /// </summary>
    private async Task ActivateReenteredScopeAsync(SqliteConnection journal, SyncCommunityStore community,
        byte[] key, SyncPlatformScope scope, CancellationToken ct)
    {
        var records = new List<(SyncEnvelope Envelope, SyncDocument Document, string? Hash, bool Dirty)>();
        await using (var query = journal.CreateCommand())
        {
            query.CommandText = "SELECT Id,Version,Ciphertext,Hash,Dirty FROM Records WHERE Tracked=0 ORDER BY Id LIMIT $limit";
            query.Parameters.AddWithValue("$limit", Limit);
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var envelope = new SyncEnvelope(reader.GetString(0), reader.GetString(1), reader.GetString(2));
                records.Add((envelope, SyncCrypto.Open(key, _config!.Group, envelope), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetBoolean(4)));
            }
        }
        // Nothing is ignored, so the community store is not read at all.
        if (records.Count is 0) return;
        var current = await community.ReadAsync(ct);
        var currentById = current.GroupBy(x => (x.Kind, x.Id)).ToDictionary(x => x.Key, x => x.First());
        var inScope = ScopeFilter(scope, current, records.Select(x => x.Document));
        var needsApply = false;
        await using var tx = journal.BeginTransaction();
        foreach (var record in records.Where(x => inScope.Contains((x.Document.Kind, x.Document.Id))))
        {
            currentById.TryGetValue((record.Document.Kind, record.Document.Id), out var currentDocument);
            var currentHash = currentDocument is null ? null : SyncCommunityStore.Hash(currentDocument);
            var newHash = record.Document.Fields is null ? null : SyncCommunityStore.Hash(record.Document);
            var acknowledgeCurrent = !record.Dirty && currentHash == newHash;
            var applyCurrent = !record.Dirty && !acknowledgeCurrent && currentHash == record.Hash;
            needsApply |= applyCurrent;
            await ExecuteAsync(journal,
                "UPDATE Records SET Tracked=1,Apply=CASE WHEN Dirty=0 THEN $apply ELSE Apply END,Hash=CASE WHEN Dirty=0 AND $ack=1 THEN $hash ELSE Hash END WHERE Id=$id AND Version=$version",
                ct, tx,
                ("$apply", applyCurrent ? 1 : 0), ("$ack", acknowledgeCurrent ? 1 : 0), ("$hash", (object?)newHash ?? DBNull.Value),
                ("$id", record.Envelope.Id), ("$version", record.Envelope.Version));
        }
        if (needsApply)
            await ExecuteAsync(journal, "INSERT INTO Meta(Key,Value) VALUES($key,1) ON CONFLICT(Key) DO UPDATE SET Value=1",
                ct, tx, ("$key", ScopeTransitionKey));
        tx.Commit();
    }

    /// <summary>
    /// Returns the (kind, id) pairs in scope among stored and incoming documents. With Both,
    /// everything is in scope. Otherwise scope follows viewers: profiles and identities on a
    /// selected platform pick the viewer ids, memories belong to those viewers, occurrences follow
    /// their memory, and other kinds follow ViewerProfileId.
    /// </summary>
    private static HashSet<(string Kind, Guid Id)> ScopeFilter(SyncPlatformScope scope,
        IEnumerable<SyncDocument> current, IEnumerable<SyncDocument> incoming)
    {
        var all = current.Concat(incoming).ToArray();
        if (scope == SyncPlatformScope.Both) return all.Select(x => (x.Kind, x.Id)).ToHashSet();
        var viewers = new HashSet<Guid>();
        foreach (var document in all.Where(x => x.Fields is not null))
        {
            // An identity on a selected platform brings its owning profile into scope even when
            // the profile's own Platform is not selected.
            if (document.Kind == "ViewerProfiles" && document.Fields!.TryGetValue("Platform", out var platform) && SelectedPlatform(platform, scope))
                viewers.Add(document.Id);
            else if (document.Kind == "ViewerPlatformIdentities"
                && document.Fields!.TryGetValue("Platform", out platform) && SelectedPlatform(platform, scope)
                && document.Fields.TryGetValue("ViewerProfileId", out var owner) && Guid.TryParse(owner.GetString(), out var ownerId))
                viewers.Add(ownerId);
        }
        var memories = all.Where(x => x.Kind == "ViewerMemories" && x.Fields is not null
            && x.Fields.TryGetValue("ViewerProfileId", out var owner) && Guid.TryParse(owner.GetString(), out var ownerId)
            && viewers.Contains(ownerId)).Select(x => x.Id).ToHashSet();
        var existing = current.Select(x => (x.Kind, x.Id)).ToHashSet();
        // A tombstone is in scope only if its document still exists in the community store,
        // because there is nothing to delete otherwise.
        return all.Where(document => document.Fields is null
            ? existing.Contains((document.Kind, document.Id))
            : document.Kind switch
            {
                "ViewerProfiles" => viewers.Contains(document.Id),
                "MemoryOccurrences" => document.Fields.TryGetValue("ViewerMemoryId", out var memoryValue)
                    && Guid.TryParse(memoryValue.GetString(), out var memoryId) && memories.Contains(memoryId),
                _ => document.Fields.TryGetValue("ViewerProfileId", out var viewerValue)
                    && Guid.TryParse(viewerValue.GetString(), out var viewerId) && viewers.Contains(viewerId),
            })
            .Select(x => (x.Kind, x.Id)).ToHashSet();
    }

    /// <summary>
    /// True only for a narrowed scope when some incoming, selected-platform identity names a
    /// profile that is absent from both the incoming and the stored live profiles.
    /// </summary>
    private static bool NeedsIgnoredDependencies(SyncPlatformScope scope, IEnumerable<SyncDocument> current,
        IEnumerable<SyncDocument> incoming)
    {
        if (scope == SyncPlatformScope.Both) return false;
        var documents = incoming.ToArray();
        var knownProfiles = documents.Concat(current)
            .Where(x => x.Kind == "ViewerProfiles" && x.Fields is not null)
            .Select(x => x.Id)
            .ToHashSet();
        return documents.Any(document =>
            document.Kind == "ViewerPlatformIdentities"
            && document.Fields is not null
            && document.Fields.TryGetValue("Platform", out var platform)
            && SelectedPlatform(platform, scope)
            && document.Fields.TryGetValue("ViewerProfileId", out var profileValue)
            && Guid.TryParse(profileValue.GetString(), out var profileId)
            && !knownProfiles.Contains(profileId));
    }

    /// <summary>
    /// A value that is not an integer or not a defined Platform is never selected. A defined
    /// platform other than TikTok or Twitch is selected under every scope.
    /// </summary>
    private static bool SelectedPlatform(JsonElement value, SyncPlatformScope selected)
    {
        if (!value.TryGetInt32(out var number) || !Enum.IsDefined(typeof(Platform), number)) return false;
        var platform = (Platform)number;
        return platform is not (Platform.TikTok or Platform.Twitch)
            || (selected == SyncPlatformScope.TikTok && platform == Platform.TikTok)
            || (selected == SyncPlatformScope.Twitch && platform == Platform.Twitch);
    }

    /// <summary>
    /// Upserts a locally sealed envelope as Dirty, tracked and not waiting to be applied. At 50000
    /// rows only existing ids may be updated, which matches the sync_capacity trigger.
    /// </summary>
    private async Task PutLocalAsync(SqliteConnection db, SyncEnvelope e, string? hash, CancellationToken ct)
    {
        await using var count = db.CreateCommand();
        count.CommandText = "SELECT count(*) FROM Records";
        if (Convert.ToInt64(await count.ExecuteScalarAsync(ct)) >= 50000)
        {
            await using var exists = db.CreateCommand();
            exists.CommandText = "SELECT count(*) FROM Records WHERE Id=$id";
            exists.Parameters.AddWithValue("$id", e.Id);
            if (Convert.ToInt64(await exists.ExecuteScalarAsync(ct)) == 0) throw new InvalidDataException("Sync limit reached.");
        }
        await ExecuteAsync(db, "INSERT INTO Records(Id,Version,Ciphertext,Hash,Dirty,Apply,Tracked) VALUES($id,$version,$cipher,$hash,1,0,1) ON CONFLICT(Id) DO UPDATE SET Version=excluded.Version,Ciphertext=excluded.Ciphertext,Hash=excluded.Hash,Dirty=1,Apply=0,Tracked=1", ct,
            null, ("$id", e.Id), ("$version", e.Version), ("$cipher", e.Ciphertext), ("$hash", (object?)hash ?? DBNull.Value));
    }

    /// <summary>
    /// Without a seed the clock is max(now in ms, stored clock + 1), so versions only grow on this
    /// device. The stored clock keeps its maximum even when a seed is lower. A clock of 42 gives
    /// "0000000000042-" followed by the device id.
    /// </summary>
    private async Task<string> NextVersionAsync(SqliteConnection db, long? seed = null, CancellationToken ct = default)
    {
        var clock = seed ?? Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), await MetaAsync(db, "clock", ct) + 1);
        await ExecuteAsync(db, "INSERT INTO Meta(Key,Value) VALUES('clock',$clock) ON CONFLICT(Key) DO UPDATE SET Value=max(Value,excluded.Value)", ct, parameters: ("$clock", clock));
        return $"{clock:D13}-{_config!.Device}";
    }

    /// <summary>
    /// Uses the latest parseable timestamp among the listed fields, capped at the current time.
    /// Unparseable values count as 0, and a document with none of the fields yields 0.
    /// </summary>
    private static long SeedTime(SyncDocument d)
    {
        var fields = new[] { "LastUpdatedAt", "UpdatedAt", "ApprovedAt", "CreatedAt", "FirstSeenAt" };
        return Math.Min(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), fields.Where(d.Fields!.ContainsKey).Select(t => DateTimeOffset.TryParse(d.Fields![t].ToString(), out var parsed) ? parsed.ToUnixTimeMilliseconds() : 0).DefaultIfEmpty().Max());
    }

    /// <summary>
    /// Expects 13 clock digits, a hyphen and a 32-character "N" GUID, for 46 characters in total,
    /// which is the format NextVersionAsync produces.
    /// </summary>
    private static void ValidateVersion(string version)
    {
        if (version.Length != 46 || version[13] != '-' || !long.TryParse(version[..13], out _) || !Guid.TryParseExact(version[14..], "N", out _)) throw new InvalidDataException();
    }
    /// <summary>
    /// A blank name falls back to the machine name. A trimmed name over 80 characters, or any
    /// control character, is rejected.
    /// </summary>
    private static string CleanName(string name) => string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name.Trim().Length <= 80 && !name.Any(char.IsControl) ? name.Trim() : throw new ArgumentException("Use a device name up to 80 characters.");
    /// <summary>
    /// Persists the current configuration; callers must have set _config first.
    /// </summary>
    private Task SaveConfigurationAsync(CancellationToken ct) => _secrets.SaveAsync(ConfigurationKey, JsonSerializer.Serialize(_config!), ct);
    /// <summary>
    /// Writes this device's id into the main database as the restore marker that InitializeAsync
    /// checks.
    /// </summary>
    private async Task SetMarkerAsync(string device, CancellationToken ct)
    {
        await using var db = new SqliteConnection($"Data Source={_databasePath};Pooling=False");
        await db.OpenAsync(ct);
        await ExecuteAsync(db, "INSERT INTO AppSettings(Key,Value,UpdatedAt) VALUES('sync.database.marker',$device,strftime('%Y-%m-%d %H:%M:%f+00:00','now')) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value", ct, parameters: ("$device", device));
    }
    /// <summary>
    /// The caller owns and disposes the returned connection. DefaultTimeout sets the command
    /// timeout to 5 seconds.
    /// </summary>
    private async Task<SqliteConnection> OpenJournalAsync(CancellationToken ct)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = JournalPath, Pooling = false, DefaultTimeout = 5 }.ToString());
        await db.OpenAsync(ct);
        // Creates Meta and Records on first use. WAL mode applies to the journal file.
        await ExecuteAsync(db, "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS Meta(Key TEXT PRIMARY KEY,Value INTEGER NOT NULL); CREATE TABLE IF NOT EXISTS Records(Id TEXT PRIMARY KEY,Version TEXT NOT NULL,Ciphertext TEXT NOT NULL,Hash TEXT,Dirty INTEGER NOT NULL,Apply INTEGER NOT NULL,Tracked INTEGER NOT NULL DEFAULT 1);", ct);
        var hasTracked = false;
        await using (var schema = db.CreateCommand())
        {
            schema.CommandText = "PRAGMA table_info(Records)";
            await using var reader = await schema.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) hasTracked |= string.Equals(reader.GetString(1), "Tracked", StringComparison.OrdinalIgnoreCase);
        }
        // Adds Tracked, defaulting to 1, to a Records table that lacks it.
        if (!hasTracked) await ExecuteAsync(db, "ALTER TABLE Records ADD COLUMN Tracked INTEGER NOT NULL DEFAULT 1", ct);
        // A database-level guard: a new id is refused once Records holds 50000 rows, even for
        // inserts such as remote records that do not go through PutLocalAsync.
        await ExecuteAsync(db, "CREATE TRIGGER IF NOT EXISTS sync_capacity BEFORE INSERT ON Records WHEN NOT EXISTS(SELECT 1 FROM Records WHERE Id=NEW.Id) AND (SELECT count(*) FROM Records)>=50000 BEGIN SELECT RAISE(ABORT,'sync capacity'); END;", ct);
        return db;
    }
    /// <summary>
    /// A missing key reads as 0, because Convert.ToInt64 of null is 0. The clock, cursor and scope
    /// keys rely on this.
    /// </summary>
    private static async Task<long> MetaAsync(SqliteConnection db, string key, CancellationToken ct)
    {
        await using var q = db.CreateCommand();
        q.CommandText = "SELECT Value FROM Meta WHERE Key=$key";
        q.Parameters.AddWithValue("$key", key);
        return Convert.ToInt64(await q.ExecuteScalarAsync(ct));
    }
    /// <summary>
    /// The where fragment is spliced into the SQL as text; every caller here passes a fixed
    /// condition. Results are ordered by Id and capped at limit.
    /// </summary>
    private static async Task<SyncEnvelope[]> ReadEnvelopesAsync(SqliteConnection db, string where, int limit, CancellationToken ct)
    {
        await using var q = db.CreateCommand();
        q.CommandText = "SELECT Id,Version,Ciphertext FROM Records WHERE " + where + " ORDER BY Id LIMIT $limit";
        q.Parameters.AddWithValue("$limit", limit);
        var result = new List<SyncEnvelope>();
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new(r.GetString(0), r.GetString(1), r.GetString(2)));
        return result.ToArray();
    }
    /// <summary>
    /// Runs a non-query, optionally inside tx. Null values must be passed as DBNull.Value, as the
    /// callers do.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection db, string sql, CancellationToken ct, SqliteTransaction? tx = null, params (string, object?)[] parameters)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var p in parameters) command.Parameters.AddWithValue(p.Item1, p.Item2);
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Only signals the background loop to stop; it does not wait for a running pass.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
