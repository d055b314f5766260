/*
 * Maps one community's viewer data between a SQLite database and platform-neutral sync documents,
 * in both directions. ReadAsync loads the owner's rows for each kind, drops local-only columns,
 * filters by platform scope, swaps local ids for wire ids and returns one document per row.
 * ApplyAsync writes one incoming document in a single transaction: it rebuilds the same rows and
 * wire-id map, checks the current row's hash against the caller's expected hash, then deletes,
 * merges or upserts. Reads and writes depend on the same Kinds order, Included filter and WireIds
 * mapping, so a change to one has to be matched in the other.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Beacon.Core;
using Microsoft.Data.Sqlite;
namespace Beacon.Infrastructure;
public sealed class SyncCommunityStore
{
    /// <summary>
    /// Order matters: ViewerProfiles comes first so its wire ids already exist when ViewerTags rows
    /// are mapped, and ApplyAsync's delete checks use Skip(1) to mean every kind except profiles.
    /// </summary>
    public static readonly string[] Kinds = new[] { "ViewerProfiles", "ViewerPlatformIdentities", "ViewerMemories", "MemoryOccurrences", "ViewerReminders", "ViewerNotes", "ViewerTags" };
    string dbPath; Guid owner; SyncPlatformScope platformScope;
    public SyncCommunityStore(string databasePath, Guid communityId, SyncPlatformScope platformScope = SyncPlatformScope.Both) { dbPath = databasePath; owner = communityId; this.platformScope = platformScope; }
    /// <summary>
    /// Columns rejected here are never read into documents and are not accepted from them, so they
    /// stay local to each database: CreatorAccountId, SourceSuggestionId, CustomColor and AvatarUrl
    /// for every kind, the session and comment counters and LastSeenAt on profiles, and LastSeenAt
    /// on identities.
    /// </summary>
    static bool Included(string kind, string field) => field is not ("CreatorAccountId" or "SourceSuggestionId" or "CustomColor" or "AvatarUrl") && !(kind == "ViewerProfiles" && field is "TotalSessionsSeen" or "TotalCommentsObserved" or "LastSeenAt") && (kind != "ViewerPlatformIdentities" || field != "LastSeenAt");
    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the UTF-8 text as a Guid, so the same text gives
    /// the same id in any database.
    /// </summary>
    public static Guid StableId(string text) => new(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
    static Guid GuidValue(JsonElement value) => Guid.Parse(value.GetString()!);
    static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value);
    static string Text(Dictionary<string, JsonElement> fields, string name) => fields[name].ToString();
    sealed record Row(string Kind, Guid LocalId, Dictionary<string, JsonElement> Fields);
    /// <summary>
    /// Rows come back grouped by kind in Kinds order, and only rows whose CreatorAccountId matches
    /// the owner are read.
    /// </summary>
    async Task<List<Row>> ReadRowsAsync(SqliteConnection db, SqliteTransaction tx, CancellationToken ct)
    {
        var result = new List<Row>();
        foreach (var kind in Kinds)
        {
            using var command = db.CreateCommand(); command.Transaction = tx;
            command.CommandText = "SELECT * FROM \"" + kind + "\" WHERE CreatorAccountId=$owner LIMIT 50001"; command.Parameters.AddWithValue("$owner", owner);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The cap counts rows of all kinds together: 50,000 rows load, and reading a
                // 50,001st row of any kind throws; LIMIT 50001 is the most any single kind needs
                // to reach that point.
                if (result.Count >= 50000) throw new InvalidDataException("This community exceeds the early sync limit.");
                var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                // Column values become JSON elements, with database NULL stored as a JSON null;
                // every kind is expected to have an Id column.
                for (var i = 0; i < reader.FieldCount; i++) if (Included(kind, reader.GetName(i))) fields.Add(reader.GetName(i), Element(reader.IsDBNull(i) ? null! : reader.GetValue(i)));
                result.Add(new(kind, GuidValue(fields["Id"]), fields));
            }
        }
        return result;
    }
    /// <summary>
    /// Builds the map from (kind, local id) to wire id. Rows with no special rule keep their local
    /// id, so memories, reminders and notes share ids across the sync.
    /// </summary>
    static Dictionary<(string Kind, Guid Id), Guid> WireIds(List<Row> rows)
    {
        var ids = new Dictionary<(string, Guid), Guid>();
        foreach (var row in rows)
        {
            var f = row.Fields; Guid wire = row.LocalId;
            // A profile with a platform viewer id gets an id built from the platform and that id,
            // for example "person/1/abc", so databases that hold the same platform viewer derive
            // the same wire id; a profile without one keeps its local id.
            if (row.Kind == "ViewerProfiles" && !string.IsNullOrWhiteSpace(Text(f, "StablePlatformViewerId"))) wire = StableId("person/" + Text(f, "Platform") + "/" + Text(f, "StablePlatformViewerId"));
            else if (row.Kind == "ViewerPlatformIdentities") wire = StableId("identity/" + Text(f, "Platform") + "/" + Text(f, "StablePlatformViewerId"));
            else if (row.Kind == "MemoryOccurrences") wire = StableId($"occurrence/{GuidValue(f["ViewerMemoryId"]):D}");
            else if (row.Kind == "ViewerTags") wire = StableId($"tag/{ids[("ViewerProfiles", GuidValue(f["ViewerProfileId"]))]:D}/{Text(f, "NormalizedName")}");
            ids[(row.Kind, row.LocalId)] = wire;
        }
        return ids;
    }
    /// <summary>
    /// With a single-platform scope, keeps only viewers reached through a profile or an identity on
    /// that platform, plus their dependent rows.
    /// </summary>
    List<Row> RowsInScope(List<Row> rows)
    {
        if (platformScope == SyncPlatformScope.Both) return rows;
        // A Platform value must be an integer defined in the enum. TikTok and Twitch values must
        // match the scope, any other defined platform always passes, and anything else fails.
        bool InScope(JsonElement value) => value.TryGetInt32(out var n) && Enum.IsDefined(typeof(Platform), n) && (Platform)n switch { Platform.TikTok => platformScope == SyncPlatformScope.TikTok, Platform.Twitch => platformScope == SyncPlatformScope.Twitch, _ => true };
        var viewers = rows.Where(x => x.Kind == "ViewerProfiles" && InScope(x.Fields["Platform"])).Select(x => x.LocalId).ToHashSet();
        // A profile on another platform still counts if it has an identity on the scoped platform.
        viewers.UnionWith(rows.Where(x => x.Kind == "ViewerPlatformIdentities" && InScope(x.Fields["Platform"])).Select(x => GuidValue(x.Fields["ViewerProfileId"])));
        var memories = rows.Where(x => x.Kind == "ViewerMemories" && viewers.Contains(GuidValue(x.Fields["ViewerProfileId"]))).Select(x => x.LocalId).ToHashSet();
        // Every other kind is kept through its ViewerProfileId, so an identity on another platform
        // still comes along when its profile is in scope.
        return rows.Where(row => row.Kind switch { "ViewerProfiles" => viewers.Contains(row.LocalId), "MemoryOccurrences" => memories.Contains(GuidValue(row.Fields["ViewerMemoryId"])), _ => viewers.Contains(GuidValue(row.Fields["ViewerProfileId"])) }).ToList();
    }
    /// <summary>
    /// Replaces the row's own Id and any ViewerProfileId with wire ids in upper-case "D" format;
    /// the parent profile must be present in the map.
    /// </summary>
    static SyncDocument Project(Row row, Dictionary<(string, Guid), Guid> ids)
    {
        var fields = new Dictionary<string, JsonElement>(row.Fields); var id = ids[(row.Kind, row.LocalId)]; fields["Id"] = Element(id.ToString("D").ToUpperInvariant());
        if (fields.TryGetValue("ViewerProfileId", out var parent)) fields["ViewerProfileId"] = Element(ids[("ViewerProfiles", GuidValue(parent))].ToString("D").ToUpperInvariant());
        return new SyncDocument(row.Kind, id, fields);
    }
    public async Task<IReadOnlyList<SyncDocument>> ReadAsync(CancellationToken ct)
    {
        await using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false, Mode = SqliteOpenMode.ReadOnly }.ToString()); await db.OpenAsync(ct);
        // The wire-id map is built from the scoped rows only, and the read-only transaction keeps
        // all seven kinds reads consistent with each other.
        using var tx = db.BeginTransaction(true); var scopedRows = RowsInScope(await ReadRowsAsync(db, tx, ct)); var ids = WireIds(scopedRows);
        return scopedRows.Select(row => Project(row, ids)).ToArray();
    }
    /// <summary>
    /// A field counts as set only when it is present, not null and not blank text.
    /// </summary>
    static bool HasValue(Dictionary<string, JsonElement> fields, string name) => fields.TryGetValue(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) && !string.IsNullOrWhiteSpace(value.ToString());
    /// <summary>
    /// Returns true only when both CreatedAt values parse and the target profile was created after
    /// the identity; a missing or unparseable date gives false.
    /// </summary>
    static bool IsExplicitDetach(Dictionary<string, JsonElement> identity, List<Row> rows, Guid target)
    {
        if (!identity.TryGetValue("CreatedAt", out var createdAt) || !DateTimeOffset.TryParse(createdAt.ToString(), out var identityCreatedAt)) return false;
        var person = rows.FirstOrDefault(x => x.Kind == "ViewerProfiles" && x.LocalId == target);
        return person != null && person.Fields.TryGetValue("CreatedAt", out var targetCreated) && DateTimeOffset.TryParse(targetCreated.ToString(), out var targetCreatedAt) && targetCreatedAt > identityCreatedAt;
    }
    /// <summary>
    /// Folds the source profile into the target and deletes the source, all inside the caller's
    /// transaction. It does nothing when the ids match or either profile is not among the rows.
    /// </summary>
    static async Task MergePeopleAsync(SqliteConnection db, SqliteTransaction tx, List<Row> rows, Guid source, Guid target, CancellationToken ct)
    {
        if (source == target) return;
        var s = rows.FirstOrDefault(x => x.Kind == "ViewerProfiles" && x.LocalId == source); var t = rows.FirstOrDefault(x => x.Kind == "ViewerProfiles" && x.LocalId == target);
        if (s == null || t == null) return;
        string Text(Row row, string name) => row.Fields.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
        // Merges both comma lists case-insensitively, keeping the first spelling and sorting, so
        // "Food, games" and "Games,Music" become "Food,games,Music".
        var suppressed = Text(s, "SuppressedMemoryCategories").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Concat(Text(t, "SuppressedMemoryCategories").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x, StringComparer.OrdinalIgnoreCase);
        using var merge = db.CreateCommand(); merge.Transaction = tx; merge.Parameters.AddWithValue("$source", source); merge.Parameters.AddWithValue("$target", target); merge.Parameters.AddWithValue("$suppressed", string.Join(',', suppressed));
        // Source tags whose names the target already has are deleted before the move, so the
        // target ends with one tag per name.
        merge.CommandText = "DELETE FROM ViewerTags WHERE ViewerProfileId=$source AND NormalizedName IN (SELECT NormalizedName FROM ViewerTags WHERE ViewerProfileId=$target);";
        // Re-parents every dependent table, including the non-synced suggestion and activity
        // tables, and gives moved rows the target's owner.
        merge.CommandText += string.Join(';', new[] { "ViewerPlatformIdentities", "ViewerMemories", "ViewerReminders", "ViewerNotes", "ViewerTags", "MemorySuggestions", "ViewerSessionActivities" }.Select(kind => $"UPDATE \"{kind}\" SET ViewerProfileId=$target,CreatorAccountId=(SELECT CreatorAccountId FROM ViewerProfiles WHERE Id=$target) WHERE ViewerProfileId=$source")) + ";";
        // Counters add, first and last seen widen, flags keep the larger value, and a blank
        // nickname is filled from the source. Notes are joined with a blank line unless one side
        // is empty or the target already contains the source text.
        merge.CommandText += "UPDATE ViewerProfiles SET\r\n  TotalCommentsObserved=TotalCommentsObserved+(SELECT TotalCommentsObserved FROM ViewerProfiles WHERE Id=$source),\r\n  TotalSessionsSeen=TotalSessionsSeen+(SELECT TotalSessionsSeen FROM ViewerProfiles WHERE Id=$source),\r\n  FirstSeenAt=min(FirstSeenAt,(SELECT FirstSeenAt FROM ViewerProfiles WHERE Id=$source)),\r\n  LastSeenAt=max(LastSeenAt,(SELECT LastSeenAt FROM ViewerProfiles WHERE Id=$source)),\r\n  Nickname=coalesce(nullif(trim(Nickname),''),(SELECT Nickname FROM ViewerProfiles WHERE Id=$source)),\r\n  ManualNotes=CASE\r\n    WHEN coalesce(trim(ManualNotes),'')='' THEN (SELECT ManualNotes FROM ViewerProfiles WHERE Id=$source)\r\n    WHEN coalesce(trim((SELECT ManualNotes FROM ViewerProfiles WHERE Id=$source)),'')='' THEN ManualNotes\r\n    WHEN instr(ManualNotes,(SELECT ManualNotes FROM ViewerProfiles WHERE Id=$source))>0 THEN ManualNotes\r\n    ELSE ManualNotes||char(10)||char(10)||(SELECT ManualNotes FROM ViewerProfiles WHERE Id=$source) END,\r\n  IsFavorite=max(IsFavorite,(SELECT IsFavorite FROM ViewerProfiles WHERE Id=$source)),\r\n  MemoryOptOut=max(MemoryOptOut,(SELECT MemoryOptOut FROM ViewerProfiles WHERE Id=$source)),\r\n  SuppressedMemoryCategories=$suppressed,\r\n  UpdatedAt=max(UpdatedAt,(SELECT UpdatedAt FROM ViewerProfiles WHERE Id=$source))\r\nWHERE Id=$target;\r\nDELETE FROM ViewerProfiles WHERE Id=$source;";
        await merge.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Returns false for a stale expected hash or an unresolvable reference. Any return before the
    /// commit leaves the transaction uncommitted, so a merge already run is discarded.
    /// </summary>
    public async Task<bool> ApplyAsync(SyncDocument document, string? expectedHash, CancellationToken ct)
    {
        if (!Kinds.Contains(document.Kind)) throw new InvalidDataException("Unsupported sync data.");
        await using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false, ForeignKeys = true, DefaultTimeout = 5 }.ToString()); await db.OpenAsync(ct); using var tx = db.BeginTransaction();
        var scopedRows = await ReadRowsAsync(db, tx, ct); var ids = WireIds(scopedRows); Row? current = scopedRows.FirstOrDefault(row => row.Kind == document.Kind && ids[(row.Kind, row.LocalId)] == document.Id);
        // A missing row hashes as null, so a null expected hash means "create". A new row takes
        // the document's id as its local id.
        if ((current == null ? null : Hash(Project(current, ids))) != expectedHash) return false; Guid id = current?.LocalId ?? document.Id; using var command = db.CreateCommand(); command.Transaction = tx; command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$owner", owner);
        if (document.Fields == null)
        {
            // A profile delete with RedirectTo first merges this profile into the one with that
            // wire id, which moves its dependents away before the checks below.
            if (document.Kind == "ViewerProfiles" && document.RedirectTo is { } targetWire && current != null)
            {
                var target = ids.FirstOrDefault(x => x.Key.Kind == "ViewerProfiles" && x.Value == targetWire).Key.Id;
                if (target == Guid.Empty || target == id) return false;
                await MergePeopleAsync(db, tx, scopedRows, id, target, ct);
            }
            // Profiles check every dependent kind except occurrences; memories check occurrences;
            // other kinds have no dependents.
            string[] dependents = document.Kind == "ViewerProfiles" ? Kinds.Skip(1).Where(k => k != "MemoryOccurrences").ToArray() : document.Kind is "ViewerProfiles" or "ViewerMemories" ? new[] { "MemoryOccurrences" } : Array.Empty<string>();
            // The delete is refused while any row still points at the parent.
            foreach (var t in dependents) { using var q = db.CreateCommand(); q.Transaction = tx; q.CommandText = $"SELECT count(*) FROM \"{t}\" WHERE \"{(document.Kind == "ViewerProfiles" ? "ViewerProfileId" : "ViewerMemoryId")}\"=$id"; q.Parameters.AddWithValue("$id", id); if (Convert.ToInt64(await q.ExecuteScalarAsync(ct)) > 0) return false; }
            if (document.Kind == "ViewerProfiles") { using var q = db.CreateCommand(); q.Transaction = tx; q.CommandText = "SELECT (SELECT count(*) FROM ViewerSessionActivities WHERE ViewerProfileId=$id)+(SELECT count(*) FROM MemorySuggestions WHERE ViewerProfileId=$id)"; q.Parameters.AddWithValue("$id", id); if (Convert.ToInt64(await q.ExecuteScalarAsync(ct)) > 0) return false; }
            command.CommandText = "DELETE FROM \"" + document.Kind + "\" WHERE Id=$id AND CreatorAccountId=$owner";
        }
        else
        {
            // Handles an identity whose incoming profile differs from its current one.
            if (document.Kind == "ViewerPlatformIdentities" && current != null && document.Fields.TryGetValue("ViewerProfileId", out var rawRequested))
            {
                var requestedWire = GuidValue(rawRequested);
                var requested = ids.FirstOrDefault(x => x.Key.Kind == "ViewerProfiles" && x.Value == requestedWire).Key.Id;
                var existing = GuidValue(current.Fields["ViewerProfileId"]);
                if (requested != Guid.Empty && requested != existing)
                {
                    var linked = HasValue(document.Fields, "LinkedAt");
                    // A linked identity is not moved unless the incoming copy is also linked or
                    // the move is an explicit detach. Returning true here reports success without
                    // writing anything.
                    if (HasValue(current.Fields, "LinkedAt") && !linked && !IsExplicitDetach(document.Fields, scopedRows, requested)) return true;
                    // When both copies are linked, the old profile is merged into the requested
                    // one, and the update below then sets the identity's parent.
                    if (linked) await MergePeopleAsync(db, tx, scopedRows, existing, requested, ct);
                }
            }
            // The allowed columns are the table's real column names that pass Included; column 1
            // of table_info is the name.
            var allowed = new HashSet<string>(StringComparer.Ordinal); using (var q = db.CreateCommand()) { q.Transaction = tx; q.CommandText = "PRAGMA table_info(\"" + document.Kind + "\")"; await using var r = await q.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) if (Included(document.Kind, r.GetString(1))) allowed.Add(r.GetString(1)); }
            if (document.Fields.Keys.Any(k => !allowed.Contains(k)) || !document.Fields.ContainsKey("Id")) throw new InvalidDataException("Unsupported sync fields.");
            var fields = new Dictionary<string, JsonElement>(document.Fields); fields["Id"] = Element(id.ToString("D").ToUpperInvariant());
            // The parent's wire id must map to a local profile; memories need no mapping because
            // their wire id is their local id.
            if (fields.TryGetValue("ViewerProfileId", out var rawParent)) { var wireParent = GuidValue(rawParent); var localParent = ids.FirstOrDefault(x => x.Key.Kind == "ViewerProfiles" && x.Value == wireParent).Key.Id; if (localParent == Guid.Empty) return false; fields["ViewerProfileId"] = Element(localParent.ToString("D").ToUpperInvariant()); }
            // An occurrence must point at a memory this owner already has.
            if (fields.TryGetValue("ViewerMemoryId", out var memory) && scopedRows.All(r => r.Kind != "ViewerMemories" || r.LocalId != GuidValue(memory))) return false;
            fields["CreatorAccountId"] = Element(owner.ToString("D").ToUpperInvariant());
            // New rows get local-only values: counters start at zero and LastSeenAt starts equal
            // to FirstSeenAt.
            if (current == null && document.Kind == "ViewerProfiles") {
                fields["TotalSessionsSeen"] = Element(0);
                fields["TotalCommentsObserved"] = Element(0);
                fields["LastSeenAt"] = fields["FirstSeenAt"];
            }
            if (current == null && document.Kind == "ViewerPlatformIdentities") {
                fields["LastSeenAt"] = fields["FirstSeenAt"];
            }
            // JSON values become SQLite parameters: null becomes DBNull, numbers become doubles,
            // booleans become 1 or 0, and objects or arrays throw.
            var columns = fields.Keys.ToArray(); for (var i = 0; i < columns.Length; i++) { var v = fields[columns[i]]; command.Parameters.AddWithValue("$v" + i, v.ValueKind == JsonValueKind.Null ? DBNull.Value : v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetDouble() : v.ValueKind == JsonValueKind.True ? (object)1 : v.ValueKind == JsonValueKind.False ? (object)0 : throw new InvalidDataException()); }
            // Updates are limited to the owner's row; the Id column is rewritten with its own
            // local id.
            command.CommandText = current == null ? $"INSERT INTO \"{document.Kind}\" ({string.Join(',', columns.Select(n => "\"" + n + "\""))}) VALUES ({string.Join(',', columns.Select((_, i) => "$v" + i))})" : $"UPDATE \"{document.Kind}\" SET {string.Join(',', columns.Select((n,i)=>$"\"{n}\"=$v{i}"))} WHERE Id=$id AND CreatorAccountId=$owner";
        }
        await command.ExecuteNonQueryAsync(ct); tx.Commit(); return true;
    }
    /// <summary>
    /// Fields are sorted by ordinal key so the hash does not depend on dictionary order, and a
    /// profile's UpdatedAt is left out of it.
    /// </summary>
    public static string Hash(SyncDocument document) { var copy = document with { Fields = document.Fields?.Where(x => document.Kind != "ViewerProfiles" || x.Key != "UpdatedAt").OrderBy(x => x.Key, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Value) }; return SyncCrypto.Hash(JsonSerializer.Serialize(copy)); }
}
