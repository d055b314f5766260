using Microsoft.Data.Sqlite;

namespace Beacon.Infrastructure;

/// <summary>
/// The raw copy of the local database that Settings › Data makes and puts back. Both directions
/// use SQLite's online backup, so the copy is consistent while the app keeps its connections open.
/// </summary>
public sealed class DatabaseMaintenanceService(string databasePath)
{
    public Task BackupAsync(string destination, CancellationToken cancellationToken = default) =>
        PortableBackupService.SnapshotAsync(databasePath, destination, cancellationToken);

    /// <summary>
    /// Replaces the live database with the backup's contents. The app is restarted before more
    /// changes are made, and the start-up migration brings an older backup up to date. The copy's
    /// sync marker is dropped, so community sync sees a replaced database, as after a portable restore.
    /// </summary>
    public async Task RestoreAsync(string backup, CancellationToken cancellationToken = default)
    {
        await PortableBackupService.SnapshotAsync(backup, databasePath, cancellationToken);
        await using var db = new SqliteConnection(PortableBackupService.Connection(databasePath));
        await db.OpenAsync(cancellationToken);
        await using var command = db.CreateCommand();
        command.CommandText = "DELETE FROM AppSettings WHERE Key=$key";
        command.Parameters.AddWithValue("$key", "sync.database.marker");
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
