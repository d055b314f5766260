using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

/// <summary>Outcome of the ownership backfill.</summary>
public sealed record OwnershipBackfillResult(
    OwnershipPlan Plan,
    bool Applied,
    /// <summary>Path of the byte copy taken before the write. It is the undo.</summary>
    string? BackupPath)
{
    /// <summary>The verified owner of legacy sessions the run was given, or null.</summary>
    public string? VerifiedUserId { get; init; }

    /// <summary>A creator account already held <see cref="VerifiedUserId"/> before this run.</summary>
    public bool HasPreviouslyKnownVerifiedIdentity { get; init; }

    /// <summary>Why the verified owner did not choose the community; null when it did or none was given.</summary>
    public string? IgnoredReason { get; init; }
}

/// <summary>
/// Decides from a dry inspection first, so the backup is taken only when ApplyAsync will write.
/// </summary>
public static class OwnershipBackfillRunner
{
    /// <summary>
    /// Classifies the library and, when there is work, backs the database up and applies the result.
    /// Nothing is written unless <see cref="OwnershipPlan.RequiresChanges"/>: a consistent database is
    /// left untouched and no backup is taken, so the backup folder means what it says.
    ///
    /// <para>A failed backup does not stop the migration. Refusing to fix truncated ownership because
    /// the byte copy failed would leave the user with neither; they asked for the fix and the state is
    /// otherwise safe to write. The result records the path, or null, for exactly this reason.</para>
    /// </summary>
    public static async Task<OwnershipBackfillResult> RunAsync(
        BeaconDbContext db,
        string databasePath,
        Guid? activeProfileCommunityId = null,
        CancellationToken cancellationToken = default)
    {
        var plan = await CreatorOwnershipMigrator.InspectAsync(db, activeProfileCommunityId, cancellationToken);
        if (!plan.RequiresChanges)
            return new OwnershipBackfillResult(plan, Applied: false, BackupPath: null);

        var backupPath = await TryBackUpAsync(db, databasePath, cancellationToken);
        var applied = await CreatorOwnershipMigrator.ApplyAsync(db, activeProfileCommunityId, cancellationToken);
        // The result carries the plan returned by ApplyAsync, not the inspected one.
        return new OwnershipBackfillResult(applied, Applied: true, backupPath);
    }

    private static async Task<string?> TryBackUpAsync(
        BeaconDbContext db,
        string databasePath,
        CancellationToken cancellationToken)
    {
        // A blank or absent path yields no backup and the migration still goes ahead.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return null;

        try
        {
            // Truncating the WAL first folds pending pages into the main file, so the copy of that
            // file is complete on its own.
            await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);", cancellationToken);
            var folder = Path.Combine(Path.GetDirectoryName(databasePath)!, "Backups",
                $"pre-ownership-{DateTime.Now:yyyyMMdd-HHmmss}");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Path.GetFileName(databasePath));
            // overwrite false means an existing copy is never replaced.
            File.Copy(databasePath, target, overwrite: false);
            foreach (var sidecar in new[] { "-wal", "-shm" })
                if (File.Exists(databasePath + sidecar)) File.Copy(databasePath + sidecar, target + sidecar, false);
            return target;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are absorbed; any other failure propagates and stops
            // the migration.
            return null;
        }
    }
}
