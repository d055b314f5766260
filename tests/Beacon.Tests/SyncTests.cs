/*
 * Runs CommunitySyncService end to end between simulated PCs through a SyncRelayStandIn web app
 * started for each test. Each PC has its own SQLite file, BeaconRepository, MemorySecretStore and
 * sync service, whose HttpSyncTransport reads the relay URL from a repository setting. PairAsync
 * sets up the first PC as a new group and joins the second using the first one's pairing. Data
 * moves only when SyncNowAsync runs, so tests call it on the sender before the receiver; a restart
 * is modelled by a new service over the same database path and secret store.
 */
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Beacon.Tests;

public sealed class SyncTests : IAsyncLifetime
{
    /// <summary>
    /// Holds everything one simulated PC needs; Path is kept so a later service can reopen the same
    /// database.
    /// </summary>
    private sealed record Pc(string Path, BeaconRepository Repository, Guid Community, MemorySecretStore Secrets, CommunitySyncService Sync);

    /// <summary>
    /// One temporary directory per test instance holds every PC's database and the backup archive,
    /// and DisposeAsync deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("beacon-sync-").FullName;
    private readonly HttpClient _http = new();
    private readonly List<Pc> _pcs = [];
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private WebApplication _relay = null!;

    public async Task InitializeAsync() => _relay = await new SyncRelayStandIn().StartAsync(0);

    public async Task DisposeAsync()
    {
        // The sync services are disposed before the relay they talk to.
        foreach (var pc in _pcs) pc.Sync.Dispose();
        await _relay.DisposeAsync();
        _http.Dispose();
        Directory.Delete(_dir, true);
    }

    private async Task<Pc> NewPcAsync()
    {
        var path = Path.Combine(_dir, $"{Guid.NewGuid():N}.db");
        // Pooling=False means no pooled SQLite connection keeps the file open once a context is
        // done.
        var repository = new BeaconRepository(new PooledDbContextFactory<BeaconDbContext>(
            new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options));
        // The schema must exist before settings or the creator account can be written.
        await repository.InitializeAsync();
        // The relay address is stored before the transport is built, with a trailing slash added
        // to the first URL the relay listens on.
        await repository.SetSettingAsync(HttpSyncTransport.RelaySettingKey, _relay.Urls.First() + "/");
        var secrets = new MemorySecretStore();
        // The creator account from GetOrCreateCreatorAsync serves as the community being synced.
        var pc = new Pc(path, repository, (await repository.GetOrCreateCreatorAsync()).Id, secrets,
            new CommunitySyncService(path, secrets, new HttpSyncTransport(_http, repository)));
        await pc.Sync.InitializeAsync();
        _pcs.Add(pc);
        return pc;
    }

    private static async Task AddViewerAsync(Pc pc, Platform platform, string stableId, string? memory = null, string? tag = null)
    {
        var viewer = await pc.Repository.CreateViewerAsync(new ViewerProfile { CreatorAccountId = pc.Community, Platform = platform, StablePlatformViewerId = stableId, Username = stableId, DisplayName = stableId, FirstSeenAt = DateTimeOffset.UtcNow.AddDays(-1), LastSeenAt = DateTimeOffset.UtcNow });
        // Memory and tag are optional, so the same helper covers viewers with and without extra
        // records.
        if (memory is not null) await pc.Repository.AddMemoryAsync(new ViewerMemory { CreatorAccountId = pc.Community, ViewerProfileId = viewer.Id, Category = MemoryCategory.Pet, Summary = memory });
        if (tag is not null) await pc.Repository.AddTagAsync(new ViewerTag { CreatorAccountId = pc.Community, ViewerProfileId = viewer.Id, Name = tag });
    }

    private static Task<IReadOnlyList<ViewerProfile>> ViewersAsync(Pc pc) => pc.Repository.GetViewersAsync(pc.Community);

    /// <summary>
    /// Only the first PC's platform scope can be chosen; the second joins with the default.
    /// </summary>
    private async Task<(Pc First, Pc Second)> PairAsync(SyncPlatformScope firstScope = SyncPlatformScope.Both)
    {
        var first = await NewPcAsync();
        var second = await NewPcAsync();
        await first.Sync.SetupAsync(first.Community, "First PC", platformScope: firstScope);
        // Passing the first PC's pairing makes the second join the existing group rather than
        // start a new one.
        await second.Sync.SetupAsync(second.Community, "Second PC", await first.Sync.CreatePairingAsync());
        return (first, second);
    }

    [Fact]
    public async Task PairedPcsExchangeViewersMemoriesTagsAndEdits()
    {
        var (first, second) = await PairAsync();
        await AddViewerAsync(first, Platform.TikTok, "sarah_k", "Has a cat called Miso", "regular");
        // The sender syncs first, so its records are on the relay when the receiver syncs.
        await first.Sync.SyncNowAsync();
        await second.Sync.SyncNowAsync();

        var viewer = Assert.Single(await ViewersAsync(second));
        Assert.Equal("sarah_k", viewer.StablePlatformViewerId);
        Assert.Equal("Has a cat called Miso", Assert.Single(viewer.Memories).Summary);
        Assert.Equal("regular", Assert.Single(viewer.Tags).Name);
        Assert.Equal("Synced", second.Sync.Status.State);
        // After both have synced, the first PC's device list holds both PCs.
        Assert.Equal(2, first.Sync.Status.Devices.Length);

        var memory = viewer.Memories[0];
        memory.Summary = "Has two cats, Miso and Yuzu";
        // The edit goes the other way: the second PC sends and the first receives.
        await second.Repository.UpdateMemoryAsync(memory);
        await second.Sync.SyncNowAsync();
        await first.Sync.SyncNowAsync();
        Assert.Equal("Has two cats, Miso and Yuzu", Assert.Single(Assert.Single(await ViewersAsync(first)).Memories).Summary);
    }

    [Fact]
    public async Task MoreRecordsThanOnePageArriveOverSeveralPages()
    {
        var (first, second) = await PairAsync();
        // 45 records are enough to need more than one page, and all of them must arrive.
        for (var i = 0; i < 45; i++) await AddViewerAsync(first, Platform.Twitch, $"viewer{i}");
        await first.Sync.SyncNowAsync();
        await second.Sync.SyncNowAsync();
        Assert.Equal(45, (await ViewersAsync(second)).Count);
    }

    [Fact]
    public async Task TwitchScopeDoesNotSendTikTokOnlyViewers()
    {
        var (first, second) = await PairAsync(SyncPlatformScope.Twitch);
        // After a restart the saved configuration keeps its scope.
        using var restarted = new CommunitySyncService(first.Path, first.Secrets, new HttpSyncTransport(_http, first.Repository));
        await restarted.InitializeAsync();
        Assert.Equal(SyncPlatformScope.Twitch, restarted.Status.PlatformScope);
        await AddViewerAsync(first, Platform.TikTok, "tiktok_only", "Only on TikTok");
        await AddViewerAsync(first, Platform.Twitch, "twitch_fan", "Watches on Twitch");
        // Only the restarted service syncs for the first PC, and its Twitch scope must hold the
        // TikTok viewer back.
        await restarted.SyncNowAsync();
        await second.Sync.SyncNowAsync();
        var viewer = Assert.Single(await ViewersAsync(second));
        Assert.Equal("twitch_fan", viewer.StablePlatformViewerId);
        // The Twitch viewer's memory comes along with it.
        Assert.Single(viewer.Memories);
    }

    [Fact]
    public async Task RemovedDeviceStopsExchangingAndUnlinkClearsTheSecret()
    {
        var (first, second) = await PairAsync();
        await first.Sync.SyncNowAsync();
        // The first sync registers both devices, so the second PC's id can be looked up by name.
        var secondId = first.Sync.Status.Devices.Single(d => d.Name == "Second PC").Id;
        await first.Sync.RemoveDeviceAsync(secondId);
        Assert.DoesNotContain(first.Sync.Status.Devices, d => d.Id == secondId);

        await AddViewerAsync(second, Platform.TikTok, "late_viewer");
        await second.Sync.SyncNowAsync();
        // The removed device can no longer exchange data and reports an Offline state.
        Assert.StartsWith("Offline", second.Sync.Status.State);
        await first.Sync.SyncNowAsync();
        // Nothing the removed PC added reaches the first one.
        Assert.Empty(await ViewersAsync(first));

        await second.Sync.UnlinkAsync();
        // Unlinking deletes every secret the service kept and leaves no group.
        Assert.Empty(second.Secrets.Values);
        Assert.Null(second.Sync.Status.Group);
    }

    [Fact]
    public async Task RestoredDatabaseTurnsSyncOffUntilPairedAgain()
    {
        var pc = await NewPcAsync();
        await pc.Sync.SetupAsync(pc.Community, "First PC");
        var archive = Path.Combine(_dir, "community.ssbackup");
        var backup = new PortableBackupService(pc.Path, "1.0");
        await backup.CreateAsync(archive, "correct horse battery");
        // Restoring the backup over the same database path is what the restarted service detects.
        await backup.RestoreAsync(archive, "correct horse battery");

        using var restarted = new CommunitySyncService(pc.Path, pc.Secrets, new HttpSyncTransport(_http, pc.Repository));
        await restarted.InitializeAsync();
        Assert.StartsWith("Disabled after database restore", restarted.Status.State);
        Assert.False(restarted.Status.Enabled);
        // Re-enabling is refused until the device unlinks and pairs again.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.SetEnabledAsync(true, "First PC"));
        Assert.StartsWith("Unlink and pair again", refused.Message);
    }

    [Fact]
    public async Task PairingFileWithAShortKeyIsRefused()
    {
        var first = await NewPcAsync();
        await first.Sync.SetupAsync(first.Community, "First PC");
        var pairing = await first.Sync.CreatePairingAsync();
        var second = await NewPcAsync();
        // Only the pairing key is replaced, with 16 bytes encoded as Base64, and setup rejects it
        // as an invalid pairing file.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => second.Sync.SetupAsync(second.Community, "Second PC", pairing with { Key = Convert.ToBase64String(new byte[16]) }));
        Assert.Equal("Invalid pairing file.", error.Message);
        // The refused setup leaves the second PC without a group.
        Assert.Null(second.Sync.Status.Group);
    }
}
