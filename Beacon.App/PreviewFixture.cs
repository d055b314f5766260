using Beacon.Core;

namespace Beacon.App;

/// <summary>
/// Routes the desktop preview onto a disposable, demo-only database.
///
/// Launching the preview with <c>--fixture</c> writes to a temp-folder database
/// that is created fresh and may be discarded freely, so the preview never
/// writes to the live database path.
///
/// A diagnostic override still exists, but it is opt-in (an explicit path),
/// so running the plain preview is always safe.
/// </summary>
public static class PreviewFixture
{
    /// <summary>Command-line flag that switches the preview onto a disposable fixture database.</summary>
    public const string FixtureFlag = "--fixture";

    private const string FixtureFolderName = "WelriTia.Fixtures";

    /// <summary>
    /// Decides which database the preview opens. <paramref name="defaultDatabasePath"/>
    /// is the product's real local database; only <paramref name="diagnosticOverride"/>
    /// (an opt-in path) may direct the run elsewhere.
    /// </summary>
    public static PreviewDatabasePlan Plan(
        IReadOnlyList<string> args,
        string? diagnosticOverride,
        string defaultDatabasePath,
        Func<string> disposablePathFactory)
    {
        // The flag is matched case-insensitively and takes priority over the override, so
        // --fixture with an override still gets a fresh disposable path.
        if (args.Any(x => string.Equals(x, FixtureFlag, StringComparison.OrdinalIgnoreCase)))
        {
            return new PreviewDatabasePlan(disposablePathFactory(), IsDisposableFixture: true);
        }

        // A null, empty or whitespace override falls back to the default path. The plan is then
        // not a fixture, so Discard leaves it alone.
        return new PreviewDatabasePlan(
            string.IsNullOrWhiteSpace(diagnosticOverride) ? defaultDatabasePath : diagnosticOverride!,
            IsDisposableFixture: false);
    }

    /// <summary>A fresh, uniquely named database path inside the temp fixture folder.</summary>
    public static string CreateDisposableDatabasePath() =>
        Path.Combine(Path.GetTempPath(), FixtureFolderName, $"fixture-{Guid.NewGuid():N}.db");

    /// <summary>
    /// Removes a disposable fixture database and its WAL/SHM siblings on a clean
    /// preview exit. It refuses anything that is not an actual fixture, so it
    /// never deletes the real local database.
    /// </summary>
    public static void Discard(PreviewDatabasePlan plan)
    {
        // Both checks must pass. The plan must be marked disposable, and its file must sit
        // directly in a folder whose name ends with the fixture folder name.
        if (!plan.IsDisposableFixture || !IsInFixtureFolder(plan.DatabasePath))
        {
            return;
        }

        // Pooled connections can keep the database file open after the preview is done with it,
        // and File.Delete would then fail on the locked file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        DeleteDatabaseFiles(plan.DatabasePath);
    }

    /// <summary>
    /// Best-effort sweep of fixture databases orphaned by a forced exit (task
    /// kill, debugger stop, crash) so the temp folder does not accumulate them.
    /// Files that are still in use are left for a later sweep.
    /// </summary>
    public static void DiscardStale(TimeSpan olderThan)
    {
        var folder = Path.Combine(Path.GetTempPath(), FixtureFolderName);
        if (!Directory.Exists(folder))
        {
            return;
        }

        // Files last written at or before the cutoff are removed. For example, with olderThan of
        // one hour at 12:00 UTC, anything untouched since 11:00 goes.
        var cutoff = DateTime.UtcNow - olderThan;
        try
        {
            // The pattern matches only names made by CreateDisposableDatabasePath. The -wal and
            // -shm siblings are removed together with their database.
            foreach (var file in Directory.EnumerateFiles(folder, "fixture-*.db"))
            {
                if (File.GetLastWriteTimeUtc(file) <= cutoff)
                {
                    DeleteDatabaseFiles(file);
                }
            }
        }
        catch
        {
            // Cleanup is incidental; a sweep that fails must never block a new preview run.
        }
    }

    private static bool IsInFixtureFolder(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // Only the immediate parent folder is checked, by name suffix and ignoring case.
        return directory is not null
            && directory.EndsWith(FixtureFolderName, StringComparison.OrdinalIgnoreCase);
    }

    private static void DeleteDatabaseFiles(string databasePath)
    {
        // SQLite in WAL mode keeps -wal and -shm files beside the database, so they are deleted
        // along with it.
        foreach (var candidate in new[] { databasePath, databasePath + "-wal", databasePath + "-shm" })
        {
            try
            {
                // File.Delete does not throw when the file is missing, so the catch mainly covers
                // files that are still locked.
                File.Delete(candidate);
            }
            catch
            {
                // The database (or its WAL/SHM siblings) may still be held open or
                // already gone; discarding is best-effort and must never crash exit.
            }
        }
    }
}
