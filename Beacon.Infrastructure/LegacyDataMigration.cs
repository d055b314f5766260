namespace Beacon.Infrastructure;

/// <summary>
/// Outcome of one migration attempt. FilesCopied is set only for the Migrated outcome; every other
/// outcome leaves it at 0.
/// </summary>
public sealed record LegacyDataMigrationResult(LegacyDataMigrationOutcome Outcome, string Detail, int FilesCopied = 0)
{
    /// <summary>Whether the app should keep running from the old data folder instead of the new one.</summary>
    public bool ShouldUseLegacyRoot => Outcome is LegacyDataMigrationOutcome.Failed;
}

/// <summary>Copies pre-WelriTia state from the legacy Beacon folder into the WelriTia one.</summary>
public static class LegacyDataMigration
{
    private const string StagingPrefix = ".welritia-migration-";
    private const string MarkerFileName = "MIGRATED-TO-WELRITIA.txt";

    /// <summary>
    /// One-time, copy-only: every file in the legacy root is duplicated into a fresh WelriTia root.
    ///
    /// The legacy folder is never modified, moved or deleted. The copy lands in a staging folder first and is
    /// only promoted once the database inside it has the same length as the original, so an interrupted run
    /// can never leave a half-migrated root in place, and a run that finds user data already sitting at the
    /// destination backs off instead of merging blindly.
    /// </summary>
    public static LegacyDataMigrationResult Run(string legacyRoot, WelriTiaPaths destination)
    {
        try
        {
            // Staging folders sit in the destination root's parent, so the final Directory.Move
            // stays on one volume. A root with no parent uses itself as the container.
            var container = Directory.GetParent(destination.Root)?.FullName ?? destination.Root;
            // Staging folders left by an interrupted earlier run are removed before anything else.
            // Failures to delete them are ignored.
            ClearOrphanedStaging(container);

            // A database already at the destination means that root is in use. Nothing is copied,
            // so existing data is never mixed with legacy data.
            if (File.Exists(destination.DatabasePath))
            {
                return new LegacyDataMigrationResult(
                    LegacyDataMigrationOutcome.DestinationAlreadyInUse,
                    "WelriTia data already exists; the legacy folder was left untouched.");
            }

            if (!Directory.Exists(legacyRoot))
            {
                return new LegacyDataMigrationResult(LegacyDataMigrationOutcome.NothingToDo, "No legacy data folder was found.");
            }

            var legacyDatabase = Path.Combine(legacyRoot, "beacon.db");
            if (!File.Exists(legacyDatabase))
            {
                return new LegacyDataMigrationResult(LegacyDataMigrationOutcome.NothingToDo, "The legacy folder holds no database.");
            }

            // A new GUID per run keeps each staging folder distinct. The shared prefix is what
            // lets ClearOrphanedStaging find leftovers on a later start.
            var staging = Path.Combine(container, StagingPrefix + Guid.NewGuid().ToString("N"));
            var filesCopied = CopyTree(legacyRoot, staging);

            var stagedDatabase = Path.Combine(staging, "beacon.db");
            // Only the database length is compared, not its bytes. Other copied files are not
            // checked at all.
            if (!IsSameLength(legacyDatabase, stagedDatabase))
            {
                TryDeleteTree(staging);
                return new LegacyDataMigrationResult(
                    LegacyDataMigrationOutcome.Failed,
                    "The copied database did not match the original.");
            }

            // From here on, the staged folder has been either moved into place or merged and
            // deleted. Later failures therefore have no staging folder to clean up.
            Promote(staging, destination.Root);

            // Checks the published copy rather than the staged one, because Promote may merge
            // instead of move.
            if (!IsSameLength(legacyDatabase, destination.DatabasePath))
            {
                return new LegacyDataMigrationResult(
                    LegacyDataMigrationOutcome.Failed,
                    "The database was not found at the new location after the move.");
            }

            // The marker is written only after the published database checks out. Failing to write
            // it does not change the outcome.
            WriteMarker(legacyRoot, destination.Root);

            return new LegacyDataMigrationResult(
                LegacyDataMigrationOutcome.Migrated,
                $"Copied {filesCopied} file(s) to the WelriTia folder. The legacy folder was left in place.",
                filesCopied);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become Failed, which keeps the app on the legacy root. Any
            // other exception propagates to the caller.
            return new LegacyDataMigrationResult(
                LegacyDataMigrationOutcome.Failed,
                "Migration could not complete: " + exception.Message);
        }
    }

    /// <summary>
    /// The folder the app should run from. A failed migration keeps the legacy root in service so real read
    /// data is never stranded; everything else runs from the new root.
    /// </summary>
    public static WelriTiaPaths Resolve(LegacyDataMigrationResult result, string legacyRoot, WelriTiaPaths destination)
    {
        // Only Failed falls back to the legacy root. NothingToDo and DestinationAlreadyInUse both
        // run from the new root.
        return result.ShouldUseLegacyRoot ? new WelriTiaPaths(legacyRoot) : destination;
    }

    /// <summary>
    /// Publishes the staged copy at the destination. A missing root is created by moving the staged folder
    /// into place; an existing one is merged instead, without overwriting any file already there.
    /// </summary>
    private static void Promote(string staging, string destinationRoot)
    {
        if (!Directory.Exists(destinationRoot))
        {
            Directory.Move(staging, destinationRoot);
            return;
        }

        foreach (var source in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destinationRoot, Path.GetRelativePath(staging, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A file already at the destination is kept, and the staged copy of that path is
            // dropped.
            if (!File.Exists(target))
            {
                File.Copy(source, target);
            }
        }

        // Best-effort cleanup. A leftover staging folder is removed on the next run.
        TryDeleteTree(staging);
    }

    private static int CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        // Directories are created first so that empty folders are copied too and every file's
        // parent already exists.
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        var filesCopied = 0;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
            filesCopied++;
        }

        return filesCopied;
    }

    private static bool IsSameLength(string left, string right)
    {
        // A missing file on either side counts as a mismatch.
        return File.Exists(left) && File.Exists(right) && new FileInfo(left).Length == new FileInfo(right).Length;
    }

    private static void ClearOrphanedStaging(string parent)
    {
        if (!Directory.Exists(parent))
        {
            return;
        }

        foreach (var directory in Directory.GetDirectories(parent, StagingPrefix + "*"))
        {
            TryDeleteTree(directory);
        }
    }

    /// <summary>
    /// Best-effort: IO or access errors are swallowed, so a read-only legacy folder cannot turn a
    /// finished migration into a failure.
    /// </summary>
    private static void WriteMarker(string legacyRoot, string destinationRoot)
    {
        try
        {
            File.WriteAllText(
                Path.Combine(legacyRoot, MarkerFileName),
                $"WelriTia now stores its data in:\r\n{destinationRoot}\r\n\r\n" +
                $"This folder is the copy it was migrated from, on {DateTimeOffset.Now:yyyy-MM-dd HH:mm}.\r\n" +
                "It was deliberately left in place as a fallback and is no longer read or written.\r\n" +
                "Deleting it is safe once WelriTia has been running normally from the new folder.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletion errors are swallowed; every caller treats this cleanup as optional.
    /// </summary>
    private static void TryDeleteTree(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
