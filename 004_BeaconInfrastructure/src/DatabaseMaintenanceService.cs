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
    /// changes are made, and the start-up migration brings an older backup up to date.
    /// </summary>
    public Task RestoreAsync(string backup, CancellationToken cancellationToken = default) =>
        PortableBackupService.SnapshotAsync(backup, databasePath, cancellationToken);
}
