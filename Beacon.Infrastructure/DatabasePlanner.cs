using Beacon.Core;
using Microsoft.Data.Sqlite;

namespace Beacon.Infrastructure;

/// <summary>
/// Reads what is at the database path before any service opens it: nothing yet, this version's
/// database, an older one to migrate, or one this version must not take over. It only reads.
/// </summary>
public static class DatabasePlanner
{
    public static PreviewDatabasePlan Plan(string databasePath, string latestMigrationId, bool writable)
    {
        // Checked first: a folder that cannot be written fails every later step anyway.
        if (!writable) return Planned(databasePath, DatabaseStartupState.NotWritable);
        if (!new PortableBackupService(databasePath, string.Empty).CanReadPendingRestoreKey())
            return Planned(databasePath, DatabaseStartupState.UnreadableProtection);
        if (!File.Exists(databasePath)) return Planned(databasePath, DatabaseStartupState.Fresh);

        var applied = LastMigration(databasePath);
        var state = applied is not { } id ? DatabaseStartupState.Unreadable
            : id.Length == 0 ? DatabaseStartupState.Upgrade
            : string.CompareOrdinal(id, latestMigrationId) > 0 ? DatabaseStartupState.NewerVersion
            : id == latestMigrationId ? DatabaseStartupState.Current
            : DatabaseStartupState.Upgrade;
        return Planned(databasePath, state) with
        {
            RecoveryPath = state is DatabaseStartupState.NewerVersion or DatabaseStartupState.Unreadable
                ? Recovery(databasePath, latestMigrationId)
                : null
        };
    }

    private static PreviewDatabasePlan Planned(string databasePath, DatabaseStartupState state) =>
        new(databasePath, IsDisposableFixture: false) { State = state };

    /// <summary>
    /// The newest copy of the database in the Backups folder beside it (where the ownership backfill
    /// keeps its copies) that this version can open, or null.
    /// </summary>
    private static string? Recovery(string databasePath, string latestMigrationId)
    {
        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath))!, "Backups");
        if (!Directory.Exists(folder)) return null;
        return new DirectoryInfo(folder).EnumerateFiles(Path.GetFileName(databasePath), SearchOption.AllDirectories)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => file.FullName)
            .FirstOrDefault(copy => LastMigration(copy) is { } id && string.CompareOrdinal(id, latestMigrationId) <= 0);
    }

    /// <summary>The id of the last migration applied, "" when none is recorded, null when the file is not a readable database.</summary>
    private static string? LastMigration(string databasePath)
    {
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory'";
            if (Convert.ToInt64(command.ExecuteScalar()) == 0) return "";
            command.CommandText = "SELECT MAX(MigrationId) FROM __EFMigrationsHistory";
            return command.ExecuteScalar() as string ?? "";
        }
        catch (SqliteException)
        {
            return null;
        }
    }
}
