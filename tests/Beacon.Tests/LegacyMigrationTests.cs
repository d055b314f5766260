using Beacon.Infrastructure;

namespace Beacon.Tests;

public sealed class LegacyMigrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("beacon-legacy-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void LegacyFolderMigratesOnceIntoAnEmptyRoot()
    {
        var legacy = Path.Combine(_dir, "Beacon");
        Directory.CreateDirectory(Path.Combine(legacy, "logs"));
        File.WriteAllText(Path.Combine(legacy, "beacon.db"), "database");
        File.WriteAllText(Path.Combine(legacy, "logs", "app.log"), "log");
        var paths = new WelriTiaPaths(Path.Combine(_dir, "WelriTia"));

        var first = LegacyDataMigration.Run(legacy, paths);
        Assert.Equal((LegacyDataMigrationOutcome.Migrated, 2), (first.Outcome, first.FilesCopied));
        Assert.Equal("database", File.ReadAllText(paths.DatabasePath));
        Assert.True(File.Exists(Path.Combine(paths.Root, "logs", "app.log")));
        Assert.Contains(paths.Root, File.ReadAllText(Path.Combine(legacy, "MIGRATED-TO-WELRITIA.txt")));
        Assert.Empty(Directory.GetDirectories(_dir, ".welritia-migration-*"));
        Assert.Same(paths, LegacyDataMigration.Resolve(first, legacy, paths));

        var second = LegacyDataMigration.Run(legacy, paths);
        Assert.Equal((LegacyDataMigrationOutcome.DestinationAlreadyInUse, 0), (second.Outcome, second.FilesCopied));
    }

    [Fact]
    public void FolderWithoutADatabaseIsNothingToDo()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_dir, "Beacon")).FullName;
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{}");
        var paths = new WelriTiaPaths(Path.Combine(_dir, "WelriTia"));

        Assert.Equal(LegacyDataMigrationOutcome.NothingToDo, LegacyDataMigration.Run(legacy, paths).Outcome);
        Assert.Equal(LegacyDataMigrationOutcome.NothingToDo, LegacyDataMigration.Run(Path.Combine(_dir, "missing"), paths).Outcome);
        Assert.False(Directory.Exists(paths.Root));
    }

    [Fact]
    public void AnExistingRootIsMergedWithoutOverwritingAndFailureKeepsTheLegacyRoot()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_dir, "Beacon")).FullName;
        File.WriteAllText(Path.Combine(legacy, "beacon.db"), "database");
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "legacy");
        var paths = new WelriTiaPaths(Directory.CreateDirectory(Path.Combine(_dir, "WelriTia")).FullName);
        File.WriteAllText(Path.Combine(paths.Root, "settings.json"), "current");

        Assert.Equal(LegacyDataMigrationOutcome.Migrated, LegacyDataMigration.Run(legacy, paths).Outcome);
        Assert.Equal("current", File.ReadAllText(Path.Combine(paths.Root, "settings.json")));

        var failed = new LegacyDataMigrationResult(LegacyDataMigrationOutcome.Failed, "copy failed");
        Assert.Equal(legacy, LegacyDataMigration.Resolve(failed, legacy, paths).Root);
    }
}
