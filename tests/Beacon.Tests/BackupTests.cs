/*
 * Runs the portable backup and the automatic backup services against real SQLite files in a
 * temporary folder that is deleted on dispose. Each test seeds one or two databases through
 * SeedAsync. An archive is created from one database and then validated or restored into another.
 * The assertions pin down what a restore keeps and drops, how passwords are checked, how
 * connection secrets get cleared, how scheduled runs rotate old files and record their last
 * success, and that a failed step leaves data and records as they were.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Tests;

public sealed class BackupTests : IDisposable
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory for
    /// databases and archives, and Dispose removes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("beacon-backup-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Uses the connection string that PortableBackupService.Connection builds for the path, so the
    /// test reads each file through the same connection settings the service uses.
    /// </summary>
    private static BeaconDbContext Open(string path) =>
        new(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite(PortableBackupService.Connection(path)).Options);

    /// <summary>
    /// Each name gives its own subfolder, which keeps source and target files apart. The viewer
    /// string fills the stable id, username and display name and starts the memory summary, so the
    /// assertions can tell whose rows survived a restore.
    /// </summary>
    private async Task<string> SeedAsync(string name, string viewer, Guid profileId)
    {
        var path = Path.Combine(_root, name, "welritia.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var db = Open(path);
        // Builds the schema from migrations on a fresh file; the first test expects the archive's
        // manifest to list migrations.
        await db.Database.MigrateAsync();
        var creator = new CreatorAccount { DisplayName = "Me", Platform = Platform.TikTok };
        var profile = new ViewerProfile { CreatorAccount = creator, Platform = Platform.TikTok, StablePlatformViewerId = viewer, Username = viewer, DisplayName = viewer };
        db.ViewerMemories.Add(new ViewerMemory { CreatorAccountId = creator.Id, Viewer = profile, Summary = viewer + " has a dog", Category = MemoryCategory.Other });
        // The profile carries a SourceCustomerId so a restore can be checked for clearing it. Its
        // id comes from the caller so that secret keys of the form tikfinity.source.{id:N} can be
        // matched to it.
        var profiles = new TikFinityProfileCollection { ActiveProfileId = profileId, Profiles = [new TikFinityConnectionProfile { Id = profileId, Name = "Main", SourceCustomerId = "c1", DockId = "d1" }] };
        db.AppSettings.AddRange(
            new AppSetting { Key = "tikfinity.connection.profiles", Value = JsonSerializer.Serialize(profiles) },
            new AppSetting { Key = "sync.relay.url", Value = "http://127.0.0.1:9/" });
        await db.SaveChangesAsync();
        return path;
    }

    [Fact]
    public async Task ArchiveValidatesAndRestoresTheSameRowsWithoutPrivateSettings()
    {
        // The source holds sarah and the target holds tom; after the restore the target must hold
        // only sarah's rows.
        var source = await SeedAsync("source", "sarah", Guid.NewGuid());
        var archive = Path.Combine(_root, "out", "community.ssbackup");
        await new PortableBackupService(source, "1.0").CreateAsync(archive, Password);

        var target = await SeedAsync("target", "tom", Guid.NewGuid());
        var service = new PortableBackupService(target, "1.0");
        // Validation decrypts the archive into a separate database file and returns its manifest,
        // without touching the target.
        var manifest = await service.ValidateToDatabaseAsync(archive, Password, Path.Combine(_root, "validated.db"));
        Assert.Equal("1.0", manifest.ApplicationVersion);
        Assert.NotEmpty(manifest.Migrations);

        var safety = await service.RestoreAsync(archive, Password);
        await using (var db = Open(target))
        {
            Assert.Equal("sarah", (await db.ViewerProfiles.SingleAsync()).Username);
            Assert.Equal("sarah has a dog", (await db.ViewerMemories.SingleAsync()).Summary);
            // Both databases had the relay setting, yet none remains after the restore. The
            // profiles setting survives, but its SourceCustomerId is now null.
            Assert.False(await db.AppSettings.AnyAsync(x => x.Key == "sync.relay.url"));
            var profiles = JsonSerializer.Deserialize<TikFinityProfileCollection>((await db.AppSettings.SingleAsync(x => x.Key == "tikfinity.connection.profiles")).Value)!;
            Assert.Null(profiles.Profiles.Single().SourceCustomerId);
        }
        // The replaced data is kept as an archive under the same password.
        Assert.True(File.Exists(safety));
        await service.ValidateToDatabaseAsync(safety!, Password, Path.Combine(_root, "previous.db"));
    }

    [Fact]
    public async Task WrongOrShortPasswordFails()
    {
        var source = await SeedAsync("source", "sarah", Guid.NewGuid());
        var service = new PortableBackupService(source, "1.0");
        var archive = Path.Combine(_root, "a.ssbackup");
        // The length rule is checked by CreateAsync and its message is compared word for word;
        // "short" has 5 characters. The same service then succeeds with the long password.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(archive, "short"));
        Assert.Equal("Use a backup password of at least 12 characters.", error.Message);
        await service.CreateAsync(archive, Password);

        var destination = Path.Combine(_root, "validated.db");
        // ThrowsAnyAsync also accepts exception types derived from CryptographicException. The
        // destination file must not exist afterwards, so a failed decrypt leaves no partial
        // database.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.ValidateToDatabaseAsync(archive, "wrong password here", destination));
        Assert.False(File.Exists(destination));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.RestoreAsync(archive, "wrong password here"));
        // A failed restore must leave the active database readable, with its original viewer.
        await using var db = Open(source);
        Assert.Equal("sarah", (await db.ViewerProfiles.SingleAsync()).Username);
    }

    [Fact]
    public async Task ConnectionSecretsOfOldAndRestoredProfilesAreClearedAfterRestore()
    {
        // One id belongs to the profile inside the archive and one to the target's profile that
        // gets replaced. The secret keys embed each id in N format: 32 hex digits and no hyphens.
        Guid restoredProfile = Guid.NewGuid(), oldProfile = Guid.NewGuid();
        var source = await SeedAsync("source", "sarah", restoredProfile);
        var archive = Path.Combine(_root, "a.ssbackup");
        await new PortableBackupService(source, "1.0").CreateAsync(archive, Password);
        var target = await SeedAsync("target", "tom", oldProfile);
        var service = new PortableBackupService(target, "1.0");
        var secrets = new MemorySecretStore();
        // Five secrets are seeded. Afterwards only the backup password may remain, so both token
        // keys and both profiles' source secrets must be gone.
        foreach (var key in new[] { "twitch.tokens", "bettertok.token", "portable.backup.password", $"tikfinity.source.{restoredProfile:N}", $"tikfinity.source.{oldProfile:N}" })
            await secrets.SaveAsync(key, "secret");

        await service.RestoreAsync(archive, Password);
        // This service was built without a secret store, so the restore can only mark the cleanup
        // as pending; the secrets are still present at this point.
        Assert.True(await service.HasPendingConnectionSecretCleanupAsync());
        // The next start's backup upkeep finishes the cleanup.
        var automatic = new AutomaticBackupService(service, secrets);
        await automatic.RunStartupMaintenanceAsync();
        await automatic.StopAsync();

        Assert.Equal(["portable.backup.password"], secrets.Values.Keys);
        Assert.False(await service.HasPendingConnectionSecretCleanupAsync());
    }

    [Fact]
    public async Task AutomaticScheduleRunsWhenDueKeepsItsRotationAndRecordsLastSuccess()
    {
        var source = await SeedAsync("source", "sarah", Guid.NewGuid());
        var folder = Directory.CreateDirectory(Path.Combine(_root, "auto")).FullName;
        // Eight placeholder archives dated January 1 to 8, 2000 follow the automatic naming
        // pattern. One new file makes 9, and the 7 files left mean two were removed; the oldest,
        // January 1, must be one of them.
        for (var day = 1; day <= 8; day++)
            await File.WriteAllTextAsync(Path.Combine(folder, $"WelriTia-auto-daily-200001{day:00}-000000-x.ssbackup"), "old");
        var secrets = new MemorySecretStore();
        using var automatic = new AutomaticBackupService(new PortableBackupService(source, "1.0"), secrets);
        // Configuring the schedule stores the password in the secret store under
        // portable.backup.password.
        await automatic.ConfigureAsync(folder, BackupSchedule.Daily, Password);
        Assert.Equal(Password, secrets.Values["portable.backup.password"]);

        var now = new DateTimeOffset(2026, 1, 2, 10, 0, 0, TimeSpan.Zero);
        // With no last success recorded, the first run is due. The new file's name stamps Now as
        // 20260102-100000.
        await automatic.RunDueAsync(now);
        var files = Directory.GetFiles(folder, "*.ssbackup").Select(Path.GetFileName).ToArray();
        Assert.Equal(7, files.Length);
        Assert.Contains(files, x => x!.StartsWith("WelriTia-auto-daily-20260102-100000-"));
        Assert.DoesNotContain("WelriTia-auto-daily-20000101-000000-x.ssbackup", files);
        Assert.Equal(now, (await automatic.LoadAsync()).LastSuccess);

        // Twenty-three hours after the last success the run is not yet due, so LastSuccess stays
        // the same. Twenty-four hours after it the run is due and records the new time.
        await automatic.RunDueAsync(now.AddHours(23));
        Assert.Equal(now, (await automatic.LoadAsync()).LastSuccess);
        await automatic.RunDueAsync(now.AddDays(1));
        Assert.Equal(now.AddDays(1), (await automatic.LoadAsync()).LastSuccess);

        // Turning the schedule off with an empty password removes the stored password, which
        // leaves the store empty.
        await automatic.ConfigureAsync(folder, BackupSchedule.Off, "");
        Assert.Empty(secrets.Values);
    }

    [Fact]
    public async Task ArchiveIsNeverWrittenOverTheActiveDatabase()
    {
        var source = await SeedAsync("source", "sarah", Guid.NewGuid());
        // Giving the active database's own path as the archive target is refused with
        // InvalidOperationException, and the database still reads back sarah.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new PortableBackupService(source, "1.0").CreateAsync(source, Password));
        Assert.Equal("Choose an archive file, not the active database.", error.Message);
        await using var db = Open(source);
        Assert.Equal("sarah", (await db.ViewerProfiles.SingleAsync()).Username);
    }

    [Fact]
    public async Task AutomaticBackupIntoAMissingFolderReportsAndRecordsNoSuccess()
    {
        var source = await SeedAsync("source", "sarah", Guid.NewGuid());
        var folder = Directory.CreateDirectory(Path.Combine(_root, "auto")).FullName;
        using var automatic = new AutomaticBackupService(new PortableBackupService(source, "1.0"), new MemorySecretStore());
        await automatic.ConfigureAsync(folder, BackupSchedule.Daily, Password);
        // Deleting the configured folder makes the next run fail. The test expects the failure to
        // come back through Status rather than as an exception, with LastSuccess left null.
        Directory.Delete(folder);

        await automatic.RunDueAsync(DateTimeOffset.UtcNow);
        Assert.StartsWith("Automatic backup couldn’t complete.", automatic.Status);
        Assert.Null((await automatic.LoadAsync()).LastSuccess);
    }
}
