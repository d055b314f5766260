/*
 * Exercises creator identity storage, join-event filtering, raw database backup and restore,
 * update-manifest parsing, the update decision and installer download verification. Each test
 * combines the fixture's repository (_repo, _path, StartAsync) with its own temporary root in
 * _paths for backups, served release files and downloaded installers. Settings are written through
 * the production stores and then read back through new stores or a newly started repository, so
 * the assertions check what was actually stored rather than objects still in memory.
 */
using System.Security.Cryptography;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Stubs;

namespace Beacon.Tests;

public sealed class SettingsAndUpdatesTests : RepositoryFixture
{
    /// <summary>
    /// A fresh temporary folder is created for each test-class instance, so tests never share
    /// backups or installers.
    /// </summary>
    private readonly WelriTiaPaths _paths = new(Directory.CreateTempSubdirectory("beacon-settings-").FullName);

    public override void Dispose()
    {
        // The fixture's own cleanup runs first, then the whole temporary root is removed
        // recursively, including everything the tests wrote under it.
        base.Dispose();
        Directory.Delete(_paths.Root, true);
    }

    [Fact]
    public async Task ClearingTheTikTokAccountKeepsTheTwitchOneConfirmed()
    {
        var store = new CreatorIdentityStore(_repo);
        var identity = await store.LoadAsync();
        // Both accounts are given empty stable ids and only usernames, so confirmation here rests
        // on usernames alone.
        identity.SetAccount(Platform.TikTok, string.Empty, "@sam", DateTimeOffset.UtcNow);
        identity.SetAccount(Platform.Twitch, string.Empty, "sam_tv", DateTimeOffset.UtcNow);
        await store.SaveAsync(identity);

        // The identity is reloaded before clearing, so ClearAccount works on the persisted state
        // rather than on the object that was just saved.
        identity = await store.LoadAsync();
        identity.ClearAccount(Platform.TikTok);
        await store.SaveAsync(identity);

        // A new store over a newly started repository reads what was saved, so the asserts cannot
        // see in-memory leftovers.
        identity = await new CreatorIdentityStore(await StartAsync()).LoadAsync();
        Assert.Null(identity.AccountFor(Platform.TikTok));
        Assert.True(identity.IsConfirmed);
        // Stored "sam_tv" matches "@Sam_TV" with a null id, so the username comparison here
        // tolerates the leading @ and the different letter case.
        Assert.True(identity.Matches(Platform.Twitch, null, "@Sam_TV"));
    }

    [Fact]
    public void AMadeUpIdAloneDoesNotNameTheCreatorsOwnAccount()
    {
        // Settings › Your accounts refuses a blank username with such an id, and never stores it.
        Assert.All(["", " ", "0", "local:7f3a", "Fallback:sam", "username:sam", "legacy:12"], id => Assert.False(CreatorOwnershipRules.IsRealStableId(id)));
        // Surrounding spaces around a numeric id are accepted, unlike the prefixed, blank or "0"
        // ids above.
        Assert.True(CreatorOwnershipRules.IsRealStableId(" 6912345 "));
        var identity = new CreatorIdentity();
        // Setting a made-up id with a blank username must neither confirm the identity nor let a
        // viewer match on that id.
        identity.SetAccount(Platform.TikTok, "local:7f3a", "", DateTimeOffset.UtcNow);
        Assert.False(identity.IsConfirmed);
        Assert.False(identity.Matches(Platform.TikTok, "local:7f3a", "viewer"));
    }

    /// <summary>
    /// Always reports live, so only the session coordinator and the saved filters decide whether a
    /// join is handled.
    /// </summary>
    private sealed class OnAir : ILiveSessionGate
    {
        public bool IsLive => true;
    }

    [Fact]
    public async Task JoinsAreProcessedOnlyWhileTrackedAndTheirCardFollowsTheJoinCardChoice()
    {
        var repository = _repo;
        var sessions = new LiveSessionCoordinator(repository);
        var events = new TikFinitySettingsStore(repository);
        // Every store shares the one repository, so filters saved by SaveFiltersAsync are read by
        // the processor on the next event.
        var processor = new ChatEventProcessor(repository, sessions, new OnAir(), new OverlaySettingsStore(repository), events,
            new MemoryIntelligenceSettingsStore(repository), new CreatorIdentityStore(repository), new MemoryApprovalPolicy(), TimeZoneInfo.Utc);
        // The creator is resolved from TikTok identity "creator-1"; all sessions and events below
        // belong to it.
        var creatorId = (await repository.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "creator-1", "Creator")).Id;
        // Saved as Settings › Connection saves its filters: the stored settings, with the choices changed.
        async Task SaveFiltersAsync(bool trackJoins, bool joinCardsWithMemories)
        {
            // Loading the stored settings first keeps every other saved choice unchanged when only
            // these two flags are written back.
            var settings = await events.LoadAsync();
            settings.TrackJoins = trackJoins;
            settings.ShowJoinCardsWithMemories = joinCardsWithMemories;
            await events.SaveAsync(settings);
        }
        async Task<Guid> GoLiveAsync()
        {
            // Each call starts a new session with a fresh id, so the join in each phase happens in
            // a later session than the chat.
            var sessionId = Guid.NewGuid();
            await sessions.EnsureAsync(creatorId, sessionId, false, DateTimeOffset.UtcNow);
            return sessionId;
        }
        // The join comes from the same viewer "tt-3" as the chat, so it can find the memory
        // accepted in the first session.
        Task<ChatProcessingResult> JoinAsync() =>
            processor.ProcessAsync(creatorId, new ChatEvent("tt-3", "leo", "Leo", ChatEventType.JoinGalaxy, null, DateTimeOffset.UtcNow));

        var first = await GoLiveAsync();
        // This chat must yield a memory suggestion (the ! asserts it did); accepting it gives the
        // viewer a stored memory for later joins.
        var told = await processor.ProcessAsync(creatorId, new ChatEvent("tt-3", "leo", "Leo", ChatEventType.Chat, "My dog is Cooper and we are training for agility", DateTimeOffset.UtcNow));
        await repository.AcceptSuggestionAsync(creatorId, told.MemorySuggestionId!.Value);
        await sessions.CompleteAsync(creatorId, first, DateTimeOffset.UtcNow);

        var second = await GoLiveAsync();
        await SaveFiltersAsync(trackJoins: false, joinCardsWithMemories: true);
        // With TrackJoins off the join is ignored even though the viewer has a memory.
        Assert.True((await JoinAsync()).WasIgnored);
        await SaveFiltersAsync(trackJoins: true, joinCardsWithMemories: true);
        var tracked = await JoinAsync();
        Assert.False(tracked.WasIgnored);
        // Tracked, with join cards for viewers with memories on, the decision queues the viewer's
        // memories.
        Assert.Equal(OverlayDecisionType.QueueMemories, tracked.Decision!.Type);
        await sessions.CompleteAsync(creatorId, second, DateTimeOffset.UtcNow);

        await GoLiveAsync();
        await SaveFiltersAsync(trackJoins: true, joinCardsWithMemories: false);
        var noCard = await JoinAsync();
        Assert.False(noCard.WasIgnored);
        // Turning the join card off still processes the join, but the decision is None, so no card
        // is shown.
        Assert.Equal(OverlayDecisionType.None, noCard.Decision!.Type);
    }

    [Fact]
    public async Task RawBackupRestoresTheNewestSavedCopy()
    {
        var database = new DatabaseMaintenanceService(_path);
        // Two backup folders are searched: one with the current name and one with the older name.
        var backups = Directory.CreateDirectory(Path.Combine(_paths.Root, "WelriTia Backups")).FullName;
        var legacy = Directory.CreateDirectory(Path.Combine(_paths.Root, "Beacon Backups")).FullName;
        // The marker is set before either backup, so both copies contain it.
        await _repo.SetSettingAsync("home.whatsnew.dismissed", "older");
        await _repo.SetSettingAsync("sync.database.marker", "this-device");
        await database.BackupAsync(Path.Combine(backups, "welritia-20240101-000000.db"));
        // The first backup (holding "older") is backdated by a day, so the legacy copy written
        // next (holding "saved") is the newest by write time despite its file name.
        File.SetLastWriteTimeUtc(Path.Combine(backups, "welritia-20240101-000000.db"), DateTime.UtcNow.AddDays(-1));
        await _repo.SetSettingAsync("home.whatsnew.dismissed", "saved");
        await database.BackupAsync(Path.Combine(legacy, "beacon.db"));
        await _repo.SetSettingAsync("home.whatsnew.dismissed", "after");

        // A folder that does not exist is included to show that the finder skips it and still
        // returns the newest copy from the others.
        var latest = BackupFinder.MostRecent([backups, legacy, Path.Combine(_paths.Root, "missing")]);
        await database.RestoreAsync(latest!);

        var restored = await StartAsync();
        // "saved" proves both that the newest copy across both folders was chosen and that
        // restoring replaced the live value "after".
        Assert.Equal("saved", await restored.GetSettingAsync("home.whatsnew.dismissed"));
        // Community sync sees the restored file as a replaced database.
        Assert.Null(await restored.GetSettingAsync("sync.database.marker"));
    }

    /// <summary>
    /// Expected installer digest, 64 lowercase hex characters.
    /// </summary>
    private const string Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";
    /// <summary>
    /// Double-dollar raw string: {{Hash}} is interpolated while single braces stay literal JSON.
    /// </summary>
    private const string Manifest = $$"""{"latestVersion":"1.4.0","installerUrl":"https://updates.invalid/setup.exe","installerSize":4,"installerSha256":"{{Hash}}"}""";

    [Fact]
    public void ManifestWithoutAVersionOrWithABadHashIsRejected()
    {
        Assert.Equal("1.4.0", UpdateManifestParser.Parse(Manifest).Manifest!.LatestVersion);
        // The trailing comma is removed with the key, so the JSON stays valid and the rejection
        // comes only from the missing version.
        var withoutVersion = UpdateManifestParser.Parse(Manifest.Replace("\"latestVersion\":\"1.4.0\",", ""));
        // Replacing the last character with 'g' keeps the length at 64 but makes the digest
        // non-hex.
        var badHash = UpdateManifestParser.Parse(Manifest.Replace(Hash, Hash[..63] + "g"));
        Assert.All([withoutVersion, badHash], parsed => { Assert.Null(parsed.Manifest); Assert.NotNull(parsed.Rejection); });
        // A rejected parse decides Rejected whatever the running version.
        Assert.Equal(UpdateDecision.Rejected, UpdatePolicy.Decide(badHash, "1.3.6"));
    }

    [Fact]
    public void OnlyANewerVersionIsAnUpdate()
    {
        var parsed = UpdateManifestParser.Parse(Manifest);
        Assert.Equal(UpdateDecision.UpdateAvailable, UpdatePolicy.Decide(parsed, "1.3.6"));
        Assert.Equal(UpdateDecision.UpToDate, UpdatePolicy.Decide(parsed, "1.4.0"));
        // "1.10.0" is numerically newer than "1.4.0" (10 > 4), so versions are compared by numeric
        // components; an ordinal string comparison would rank "1.10.0" lower and offer an update.
        Assert.Equal(UpdateDecision.UpToDate, UpdatePolicy.Decide(parsed, "1.10.0"));
    }

    /// <summary>
    /// Records every progress value in order, so the test can check the final one.
    /// </summary>
    private sealed class Reports : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    [Fact]
    public async Task InstallerFromTheUpdateFeedStandInIsVerifiedAndRefusedOnceItsBytesChange()
    {
        var release = Directory.CreateDirectory(Path.Combine(_paths.Root, "release")).FullName;
        var served = Path.Combine(release, "WelriTia-Setup.exe");
        // 300,000 random bytes act as the installer that the feed serves.
        await File.WriteAllBytesAsync(served, RandomNumberGenerator.GetBytes(300_000));
        // Builds a feed that serves the release folder and advertises version 99.0.0; await using
        // shuts it down at the end of the test.
        await using var feed = new UpdateFeedStandIn().Build(0, release, "99.0.0");
        await feed.StartAsync();
        // The feed client reads its endpoint from this repository setting, here the feed's first
        // bound address plus "/manifest".
        await _repo.SetSettingAsync(VeldetiaUpdateFeed.EndpointSettingKey, feed.Urls.First() + "/manifest");
        // Redirects are turned off, so every request must be answered directly by the feed.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        var parsed = UpdateManifestParser.Parse((await new VeldetiaUpdateFeed(http, _repo).FetchManifestJsonAsync())!);
        Assert.Equal(UpdateDecision.UpdateAvailable, UpdatePolicy.Decide(parsed, "1.3.6"));
        var downloader = new InstallerDownloader(http, _paths);
        var progress = new Reports();
        var result = await downloader.DownloadAsync(parsed.Manifest!, progress);
        Assert.True(result.Succeeded);
        // The last progress report is 1, the completed fraction.
        Assert.Equal(1, progress[^1]);
        // The staged installer is opened once and its open handle is checked against the manifest
        // hash.
        using (var staged = downloader.OpenForVerifiedLaunch(result.InstallerPath!)!)
            Assert.True(downloader.VerifyOpenArtifact(parsed.Manifest!, staged));

        // One byte changed on disk after the download.
        var bytes = await File.ReadAllBytesAsync(result.InstallerPath!);
        // Flipping the low bit of the last byte changes the file's hash without changing its size.
        bytes[^1] ^= 1;
        await File.WriteAllBytesAsync(result.InstallerPath!, bytes);
        using (var staged = downloader.OpenForVerifiedLaunch(result.InstallerPath!)!)
            Assert.False(downloader.VerifyOpenArtifact(parsed.Manifest!, staged));

        // The served file changed after the manifest was read: the download itself is refused.
        await File.WriteAllBytesAsync(served, bytes);
        // The served file now differs from the hash in the manifest read earlier, so the download
        // is refused; a null progress reporter is accepted.
        Assert.Equal(InstallerDownloadOutcome.VerificationFailed, (await downloader.DownloadAsync(parsed.Manifest!, null)).Outcome);
    }
}
