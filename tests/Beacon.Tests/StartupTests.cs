/*
 * Tests startup decisions: how DatabasePlanner classifies the database path as Fresh, Current,
 * NewerVersion or NotWritable and when it offers a recovery copy, plus ownership backfill, repair
 * of the legacy local fallback identity, and TikFinity session-owner selection.
 * WriteNewerDatabaseAsync imitates a database from a later release by adding a migration-history
 * row that this build does not know, which the planner compares against
 * BeaconDbContext.LatestMigrationId. Each instance works in its own temporary folder, which is
 * deleted after the fixture's own cleanup.
 */
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Tests;

public sealed class StartupTests : RepositoryFixture
{
    /// <summary>
    /// A fresh temporary folder for each test-class instance.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("beacon-startup-").FullName;

    public override void Dispose()
    {
        base.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>A database a newer WelriTia wrote: this version's schema plus a migration it does not know.</summary>
    private async Task WriteNewerDatabaseAsync(string path)
    {
        // StartAsync first builds a current database at the path; the extra history row then makes
        // it look newer.
        await StartAsync(path);
        // Pooling is off so the file handle is released when the connection is disposed, letting
        // the planner and later tests open or copy the file.
        await using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ($id, '10.0.0')";
        // The id is passed as a parameter and is not among this build's migrations.
        command.Parameters.AddWithValue("$id", "29991231000000_FromANewerVersion");
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task AFreshPathIsCreatedAndThenOpensAsCurrent()
    {
        var paths = new WelriTiaPaths(Path.Combine(_dir, "WelriTia"));

        // Planning a path with no file reports Fresh with no attention or recovery, and does not
        // create the file.
        var fresh = DatabasePlanner.Plan(paths.DatabasePath, BeaconDbContext.LatestMigrationId, DatabaseWritability.Check(paths));
        Assert.Equal((DatabaseStartupState.Fresh, false, null), (fresh.State, fresh.NeedsAttention, fresh.RecoveryPath));
        Assert.False(File.Exists(paths.DatabasePath));

        // Once StartAsync has created and migrated the database, the same plan reports Current.
        await StartAsync(paths.DatabasePath);
        var current = DatabasePlanner.Plan(paths.DatabasePath, BeaconDbContext.LatestMigrationId, DatabaseWritability.Check(paths));
        Assert.Equal((DatabaseStartupState.Current, false), (current.State, current.NeedsAttention));
    }

    [Fact]
    public async Task ADatabaseFromANewerVersionNeedsAttentionAndHasARecoveryPathOnlyWithACompatibleCopy()
    {
        var paths = new WelriTiaPaths(_dir);
        await WriteNewerDatabaseAsync(paths.DatabasePath);

        var without = DatabasePlanner.Plan(paths.DatabasePath, BeaconDbContext.LatestMigrationId, DatabaseWritability.Check(paths));
        // With no copies present a newer database needs attention and offers nothing to recover
        // from.
        Assert.Equal((DatabaseStartupState.NewerVersion, true, null), (without.State, without.NeedsAttention, without.RecoveryPath));

        // A copy the newer version itself made is no way back; one this version wrote is.
        var newerCopy = Path.Combine(_dir, "Backups", "pre-ownership-2", "beacon.db");
        var olderCopy = Path.Combine(_dir, "Backups", "pre-ownership-1", "beacon.db");
        Directory.CreateDirectory(Path.GetDirectoryName(newerCopy)!);
        Directory.CreateDirectory(Path.GetDirectoryName(olderCopy)!);
        // newerCopy carries the unknown migration, so it cannot be a recovery path; olderCopy has
        // this build's schema.
        await WriteNewerDatabaseAsync(newerCopy);
        await StartAsync(olderCopy);
        // olderCopy is backdated so it is older than newerCopy: it is chosen for compatibility,
        // not for being the most recent file.
        File.SetLastWriteTimeUtc(olderCopy, DateTime.UtcNow.AddDays(-1));

        var with = DatabasePlanner.Plan(paths.DatabasePath, BeaconDbContext.LatestMigrationId, DatabaseWritability.Check(paths));
        Assert.Equal((DatabaseStartupState.NewerVersion, true, olderCopy), (with.State, with.NeedsAttention, with.RecoveryPath));
    }

    [Fact]
    public void AFolderThatCannotBeWrittenNeedsAttentionWithoutARecoveryPath()
    {
        var blocker = Path.Combine(_dir, "not-a-folder");
        // A plain file where a folder is expected makes creating the data folder beneath it
        // impossible.
        File.WriteAllText(blocker, "");
        var paths = new WelriTiaPaths(Path.Combine(blocker, "WelriTia"));

        Assert.False(DatabaseWritability.Check(paths));
        // Unwritable takes the NotWritable state, with attention and no recovery path.
        var plan = DatabasePlanner.Plan(paths.DatabasePath, BeaconDbContext.LatestMigrationId, DatabaseWritability.Check(paths));
        Assert.Equal((DatabaseStartupState.NotWritable, true, null), (plan.State, plan.NeedsAttention, plan.RecoveryPath));
    }

    [Fact]
    public async Task TheVerifiedOwnersAccountIsKeptAsTheCommunityAndAnUnknownOwnerIsReported()
    {
        var path = Path.Combine(_dir, "beacon.db");
        // Its own folder: the backfill backs the database up into a folder beside it.
        var repository = await StartAsync(path);
        // Two TikTok creators; only "Bigger" gets a viewer, so the owner's community is not picked
        // by size.
        var owned = await repository.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "7001", "Owned");
        var bigger = await repository.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "7002", "Bigger");
        await repository.CreateViewerAsync(new ViewerProfile
        {
            CreatorAccountId = bigger.Id, Platform = Platform.TikTok, StablePlatformViewerId = "v1", Username = "v1", DisplayName = "V1"
        });
        // A separate context adds a Workspace-kind account with a story item directly, and is
        // disposed before the backfill runs.
        await using (var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={path}").Options))
        {
            var workspace = new CreatorAccount { DisplayName = "Me", Kind = CreatorAccountKind.Workspace };
            db.AddRange(workspace, new CreatorStoryItem { CreatorAccountId = workspace.Id, Title = "Story" });
            await db.SaveChangesAsync();
        }

        var known = await repository.ApplyOwnershipBackfillAsync(new VerifiedSessionOwner("7001", "creator"));
        // The verified id "7001" matches the existing "Owned" creator, so its id becomes the
        // community, the identity counts as previously known, and nothing is ignored.
        Assert.Equal((owned.Id, "7001", true, null), (known.Plan.CommunityId, known.VerifiedUserId, known.HasPreviouslyKnownVerifiedIdentity, known.IgnoredReason));

        var unknown = await repository.ApplyOwnershipBackfillAsync(new VerifiedSessionOwner("7999", "tikfinity"));
        Assert.False(unknown.HasPreviouslyKnownVerifiedIdentity);
        // An owner id matching no creator is not previously known, and the ignored reason names
        // its source.
        Assert.Contains("tikfinity", unknown.IgnoredReason);
    }

    [Fact]
    public async Task OnlyTheLocalFallbackAccountIsRepairedAndAnUnreadableOneIsLeftAlone()
    {
        var store = new CreatorIdentityStore(_repo);
        // The repair gives the Local account the id "7001" and keeps the current username.
        Action<CreatorIdentity> repair = creator => creator.SetAccount(Platform.Local, "7001", creator.ActiveAccount.Username, DateTimeOffset.UtcNow);

        // Before anything is saved the payload reports nothing persisted.
        Assert.False((await store.LoadPayloadAsync()).IsPersisted);
        var confirmed = new CreatorIdentity();
        confirmed.SetAccount(Platform.TikTok, string.Empty, "sam", DateTimeOffset.UtcNow);
        await store.SaveAsync(confirmed);
        // A confirmed TikTok account holds no legacy fallback, so the repair is not applied.
        Assert.False(await store.RepairAccountAsync(CreatorRepairCondition.HasLegacyFallback, repair));
        var fallback = new CreatorIdentity();
        // A Local account with an empty id is the fallback the condition looks for, so the repair
        // runs.
        fallback.SetAccount(Platform.Local, string.Empty, "sam", DateTimeOffset.UtcNow);
        await store.SaveAsync(fallback);
        Assert.True(await store.RepairAccountAsync(CreatorRepairCondition.HasLegacyFallback, repair));
        var repaired = (await store.LoadPayloadAsync()).State.Value!;
        Assert.Equal((Platform.Local, "7001", "sam"), (repaired.Platform, repaired.SyncUserId, repaired.Username));

        // The account now has a real id, so it no longer holds the fallback.
        Assert.False(await store.RepairAccountAsync(CreatorRepairCondition.HasLegacyFallback, repair));

        // Stored text that is not valid JSON.
        await _repo.SetSettingAsync("creator.identity", "{not json");
        var unreadable = await store.LoadPayloadAsync();
        // Unreadable data counts as persisted but is redacted, with no value.
        Assert.Equal((true, true, null), (unreadable.IsPersisted, unreadable.State.IsRedacted, unreadable.State.Value));
        Assert.False(await store.RepairAccountAsync(CreatorRepairCondition.HasLegacyFallback, repair));
        // The refused repair leaves the raw setting exactly as it was.
        Assert.Equal("{not json", await _repo.GetSettingAsync("creator.identity"));
    }

    [Fact]
    public async Task ATikFinityOwnerHasASynchronizationTokenOnlyWhileItsSourceSecretIsStored()
    {
        // In-memory secret store whose Values can be cleared to simulate a lost source secret.
        var secrets = new MemorySecretStore();
        var store = new TikFinityProfileStore(_repo, secrets);
        var profiles = await store.LoadAsync();
        profiles.Profiles[0].SourceCustomerId = "7001";
        profiles.Profiles[0].PersonalSourceUrl = "https://tikfinity.zerody.one/widget/activity-feed?cid=7001&did=1";
        await store.SaveAsync(profiles);
        // The owner is built from the first profile and the active profile id, with the selection
        // validated.
        var owner = SessionOwnershipPolicy.VerifiedTikFinityFromProfile(profiles.Profiles[0], profiles.ActiveProfileId, validateSelection: true);

        // With no current owner, a stored synchronization token lets the same owner instance be
        // selected.
        Assert.Same(owner, await SessionOwnershipPolicy.SelectLegacySessionOwnerAsync(null, id => store.GetSynchronizationTokenAsync(id), owner));

        // A restore from another PC keeps the profile but clears its source secret.
        secrets.Values.Clear();
        // Without the stored secret no token is found, so no owner is selected.
        Assert.Null(await SessionOwnershipPolicy.SelectLegacySessionOwnerAsync(null, id => store.GetSynchronizationTokenAsync(id), owner));
    }
}
