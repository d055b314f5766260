/*
 * Covers the one-time move of data from a legacy Beacon folder into a WelriTia root, and the
 * database backfill that assigns viewer data to creator accounts. Each test works inside its own
 * temporary directory, which is deleted on disposal. The migration tests build folders on disk,
 * call LegacyDataMigration.Run, and check both the outcome and which root Resolve picks. The
 * backfill tests seed a SQLite file through one context, run ApplyOwnershipBackfillAsync through a
 * second, and read the results through a third.
 */
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Tests;

public sealed class LegacyMigrationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("beacon-legacy-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void LegacyFolderMigratesOnceIntoAnEmptyRoot()
    {
        // The legacy folder holds a database and one log file, so two files are expected to be
        // copied.
        var legacy = Path.Combine(_dir, "Beacon");
        Directory.CreateDirectory(Path.Combine(legacy, "logs"));
        File.WriteAllText(Path.Combine(legacy, "beacon.db"), "database");
        File.WriteAllText(Path.Combine(legacy, "logs", "app.log"), "log");
        var paths = new WelriTiaPaths(Path.Combine(_dir, "WelriTia"));

        var first = LegacyDataMigration.Run(legacy, paths);
        Assert.Equal((LegacyDataMigrationOutcome.Migrated, 2), (first.Outcome, first.FilesCopied));
        Assert.Equal("database", File.ReadAllText(paths.DatabasePath));
        Assert.True(File.Exists(Path.Combine(paths.Root, "logs", "app.log")));
        // After copying, the legacy folder gains MIGRATED-TO-WELRITIA.txt naming the new root, and
        // no .welritia-migration-* staging directory remains beside it.
        Assert.Contains(paths.Root, File.ReadAllText(Path.Combine(legacy, "MIGRATED-TO-WELRITIA.txt")));
        Assert.Empty(Directory.GetDirectories(_dir, ".welritia-migration-*"));
        // On success, Resolve returns the same paths object it was given.
        Assert.Same(paths, LegacyDataMigration.Resolve(first, legacy, paths));

        // A second run finds the destination already in use and copies nothing, so the migration
        // happens only once.
        var second = LegacyDataMigration.Run(legacy, paths);
        Assert.Equal((LegacyDataMigrationOutcome.DestinationAlreadyInUse, 0), (second.Outcome, second.FilesCopied));
    }

    [Fact]
    public void FolderWithoutADatabaseIsNothingToDo()
    {
        // A folder without beacon.db counts as NothingToDo, and so does a folder that does not
        // exist; in both cases the destination root is never created.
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
        // Both folders contain settings.json. The merge keeps the destination's copy and still
        // reports Migrated.
        File.WriteAllText(Path.Combine(paths.Root, "settings.json"), "current");

        Assert.Equal(LegacyDataMigrationOutcome.Migrated, LegacyDataMigration.Run(legacy, paths).Outcome);
        Assert.Equal("current", File.ReadAllText(Path.Combine(paths.Root, "settings.json")));

        // A Failed result makes Resolve fall back to paths rooted at the legacy folder.
        var failed = new LegacyDataMigrationResult(LegacyDataMigrationOutcome.Failed, "copy failed");
        Assert.Equal(legacy, LegacyDataMigration.Resolve(failed, legacy, paths).Root);
    }

    [Fact]
    public async Task OwnershipBackfillConsolidatesDuplicatesAfterABackupAndReportsIgnoredRows()
    {
        var path = Path.Combine(_dir, "beacon.db");
        // Pooling=False closes the SQLite file when each context is disposed, so Dispose can
        // delete the directory.
        var options = new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options;
        // Three accounts: a workspace, a channel community, and a compatibility local creator.
        CreatorAccount workspace = new() { DisplayName = "Me", Kind = CreatorAccountKind.Workspace },
            community = new() { DisplayName = "Channel", Kind = CreatorAccountKind.ChannelCommunity },
            legacy = new() { DisplayName = "Old", Kind = CreatorAccountKind.CompatibilityLocalCreator };
        ViewerProfile Viewer(CreatorAccount owner, string id, int day, int sessions) => new()
        {
            CreatorAccountId = owner.Id, Platform = Platform.TikTok, StablePlatformViewerId = id, Username = "u" + id,
            DisplayName = "U" + id, FirstSeenAt = new(2025, 1, day, 0, 0, 0, TimeSpan.Zero),
            LastSeenAt = new(2025, 2, day, 0, 0, 0, TimeSpan.Zero), TotalSessionsSeen = sessions,
        };
        // Viewer 123 exists in both the community and the workspace. The community copy has 2
        // sessions and was first seen on Jan 10; the workspace copy has 1 session and Jan 5.
        // Viewer 456 exists only in the workspace, and 999 only under the compatibility account.
        var canonical = Viewer(community, "123", 10, 2);
        var duplicate = Viewer(workspace, "123", 5, 1);
        var stray = Viewer(workspace, "456", 1, 1);
        var kept = Viewer(legacy, "999", 1, 1);
        // merged belongs to the duplicate and moved belongs to the stray viewer; both sit under
        // the workspace.
        var merged = new ViewerMemory { CreatorAccountId = workspace.Id, ViewerProfileId = duplicate.Id, Summary = "Has a dog" };
        var moved = new ViewerMemory { CreatorAccountId = workspace.Id, ViewerProfileId = stray.Id, Summary = "Plays chess" };
        await using (var db = new BeaconDbContext(options))
        {
            await db.Database.EnsureCreatedAsync();
            db.AddRange(workspace, community, legacy, canonical, duplicate, stray, kept, merged, moved,
                new CreatorStoryItem { CreatorAccountId = workspace.Id, Title = "Story" },
                new ViewerTag { CreatorAccountId = workspace.Id, ViewerProfileId = duplicate.Id, Name = "VIP", NormalizedName = "vip" });
            await db.SaveChangesAsync();
        }

        await using (var db = new BeaconDbContext(options))
        {
            var repository = new BeaconRepository(db);
            var result = await repository.ApplyOwnershipBackfillAsync();
            Assert.True(result.Applied);
            // Before changing any data, the backfill writes a backup file named pre-ownership-
            // under a Backups folder.
            Assert.True(File.Exists(result.BackupPath));
            Assert.Contains($"Backups{Path.DirectorySeparatorChar}pre-ownership-", result.BackupPath);
            // The stray viewer and its memory move to the community, giving one transferred viewer
            // and one moved memory.
            Assert.Equal((workspace.Id, community.Id, 1, 1), (result.Plan.WorkspaceId, result.Plan.CommunityId, result.Plan.ViewersTransferred, result.Plan.MemoriesMoved));
            var consolidation = Assert.Single(result.Plan.Consolidations);
            // The duplicate is merged into the community viewer: one memory and one tag move
            // across, and sessions add up to 2 + 1 = 3.
            Assert.Equal((canonical.Id, duplicate.Id, 1, 1, 3), (consolidation.CanonicalId, consolidation.DuplicateId,
                consolidation.MemoriesMoved, consolidation.TagsMoved, consolidation.TotalSessionsSeen));
            // The compatibility account is skipped and named by id in OwnershipIgnoredReasons.
            Assert.Contains(legacy.Id.ToString(), Assert.Single(repository.OwnershipIgnoredReasons));

            // A second run applies nothing and writes no backup.
            var again = await repository.ApplyOwnershipBackfillAsync();
            Assert.Equal((false, null), (again.Applied, again.BackupPath));
        }

        await using var check = new BeaconDbContext(options);
        Assert.False(await check.ViewerProfiles.AnyAsync(x => x.Id == duplicate.Id));
        var profile = await check.ViewerProfiles.SingleAsync(x => x.Id == canonical.Id);
        // The merged profile keeps the earlier FirstSeenAt of the two, Jan 5, and the summed total
        // of 3 sessions.
        Assert.Equal((new DateTimeOffset(2025, 1, 5, 0, 0, 0, TimeSpan.Zero), 3), (profile.FirstSeenAt, profile.TotalSessionsSeen));
        Assert.Equal((canonical.Id, community.Id), await check.ViewerMemories.Where(x => x.Id == merged.Id).Select(x => ValueTuple.Create(x.ViewerProfileId, x.CreatorAccountId)).SingleAsync());
        Assert.Equal(community.Id, (await check.ViewerMemories.SingleAsync(x => x.Id == moved.Id)).CreatorAccountId);
        Assert.Equal(community.Id, (await check.ViewerProfiles.SingleAsync(x => x.Id == stray.Id)).CreatorAccountId);
        // The compatibility account is reclassified as Legacy.
        Assert.Equal(CreatorAccountKind.Legacy, (await check.CreatorAccounts.SingleAsync(x => x.Id == legacy.Id)).Kind);
    }

    [Fact]
    public async Task OwnershipBackfillWithNoCommunitySavesTheReclassification()
    {
        var options = new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={Path.Combine(_dir, "beacon.db")};Pooling=False").Options;
        CreatorAccount workspace = new() { DisplayName = "Me", Kind = CreatorAccountKind.Workspace },
            legacy = new() { DisplayName = "Old", Kind = CreatorAccountKind.CompatibilityLocalCreator };
        await using (var db = new BeaconDbContext(options))
        {
            await db.Database.EnsureCreatedAsync();
            db.AddRange(workspace, legacy, new CreatorStoryItem { CreatorAccountId = workspace.Id, Title = "Story" });
            await db.SaveChangesAsync();
        }

        await using (var db = new BeaconDbContext(options))
        {
            var repository = new BeaconRepository(db);
            // Even without a community account, the backfill applies once and then reports nothing
            // to apply. The fresh context below confirms that the Legacy reclassification was
            // saved.
            Assert.True((await repository.ApplyOwnershipBackfillAsync()).Applied);
            Assert.False((await repository.ApplyOwnershipBackfillAsync()).Applied);
        }

        await using var check = new BeaconDbContext(options);
        Assert.Equal(CreatorAccountKind.Legacy, (await check.CreatorAccounts.SingleAsync(x => x.Id == legacy.Id)).Kind);
    }
}
