/*
 * Exercises the persistence layer: a crash report writer, the Twitch token store over
 * ISecretStore, and the settings, profile, creator feature and install identity stores over the
 * repository from RepositoryFixture. MemorySecretStore keeps secrets in a plain dictionary, so
 * tests can read, corrupt and count the stored entries directly. Most settings tests write through
 * one store instance and read back through a fresh one, often on the repository returned by
 * StartAsync, so a passing value has to come from storage rather than from an object in memory.
 * Several tests seed raw rows with SetSettingAsync to cover blank, broken and older JSON.
 */
using System.Text.Json;
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

public sealed class MemorySecretStore : ISecretStore
{
    /// <summary>
    /// Public so tests can assert on what was saved and plant raw values, as the token test does
    /// with broken envelopes.
    /// </summary>
    public readonly Dictionary<string, string> Values = [];
    /// <summary>
    /// GetValueOrDefault yields null for a missing key, which the stores read as nothing saved.
    /// </summary>
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task SaveAsync(string key, string value, CancellationToken cancellationToken = default) { Values[key] = value; return Task.CompletedTask; }
    /// <summary>
    /// Removing a missing key is a no-op, so clearing twice does not throw.
    /// </summary>
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) { Values.Remove(key); return Task.CompletedTask; }
}

public class CrashReportTests
{
    /// <summary>
    /// The exception is never thrown, so without this override StackTrace would be null; the fixed
    /// trace puts an email and a password argument into the report's input.
    /// </summary>
    private sealed class LeakyException(string message) : Exception(message)
    {
        public override string StackTrace => "   at Login(user=sam@example.com, password=hunter2) in Auth.cs:line 4";
    }

    [Fact]
    public async Task ReportHoldsNeitherTheEmailNorThePassword()
    {
        // A fresh directory name per run keeps reports from different runs apart, and the finally
        // block removes it even when an assertion fails.
        var directory = Path.Combine(Path.GetTempPath(), "beacon-crash-" + Guid.NewGuid().ToString("N"));
        try
        {
            // WriteAsync returns the path of the report it wrote, which is then read back as text.
            var path = await new PrivacySafeCrashReportService(directory).WriteAsync(new LeakyException("failed for sam@example.com"));
            var text = await File.ReadAllTextAsync(path);
            Assert.DoesNotContain("sam@example.com", text);
            Assert.DoesNotContain("hunter2", text);
            // The placeholder shows the secret was replaced in place rather than the whole trace
            // being dropped.
            Assert.Contains("[redacted-secret]", text);
            // FullName of a nested type includes the enclosing class joined with a plus sign, so
            // the report must keep the exact type name.
            Assert.Contains(typeof(LeakyException).FullName!, text);
        }
        finally { Directory.Delete(directory, true); }
    }
}

public class TwitchTokenStoreTests
{
    [Fact]
    public async Task TokensRoundTripThroughTheSecretStoreAndBadEnvelopesReadAsNotConnected()
    {
        var secrets = new MemorySecretStore();
        var store = new TwitchTokenStore(secrets);
        var tokens = new TwitchTokens("access", "refresh", DateTimeOffset.UnixEpoch.AddDays(1), ["chat:read"], "42", "sam");
        await store.SaveAsync(tokens);
        var loaded = await store.LoadAsync();
        // Record equality compares the Scopes array by reference, so the loaded array is swapped
        // in before comparing the other members, and its contents are checked separately.
        Assert.Equal(tokens with { Scopes = loaded!.Scopes }, loaded);
        Assert.Equal(["chat:read"], loaded.Scopes);

        // Invalid JSON under the key the store uses must read as not connected instead of
        // throwing.
        secrets.Values["twitch.tokens"] = "{not json";
        Assert.Null(await store.LoadAsync());
        // Valid JSON with a blank access token and no refresh token also loads as null.
        secrets.Values["twitch.tokens"] = """{"AccessToken":" ","ExpiresAt":"2020-01-01T00:00:00Z","Scopes":[]}""";
        Assert.Null(await store.LoadAsync());
        await store.ClearAsync();
        Assert.Empty(secrets.Values);
    }
}

public sealed class SettingsStoreTests : RepositoryFixture
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test starts with an empty secret store.
    /// </summary>
    private readonly MemorySecretStore _secrets = new();

    [Fact]
    public async Task SettingsSurviveARestart()
    {
        var repository = _repo;
        await new EulerSettingsStore(repository).SaveAsync(new EulerSettings { Username = "sarah_k" });
        await new OnboardingStateStore(repository).SaveAsync(new OnboardingState { IsCompleted = true, LastCompletedStep = 3 });
        // Saving policy version 1 keeps TrackJoins false on load; with version 0 the migration
        // tested below turns it back on.
        await new TikFinitySettingsStore(repository).SaveAsync(new TikFinitySettings { TrackJoins = false, JoinTrackingPolicyVersion = 1, ProcessGifts = false });
        await new ViewerHudSettingsStore(repository).SaveAsync(new ViewerHudSettings { Width = 500, VisibleFactOrder = ["pets"], Hotkeys = new() { ["ApprovalQueue"] = "F8" } });
        await new CreatorIdentityStore(repository).SaveAsync(new CreatorIdentity { Platform = Platform.TikTok, Username = "me", StablePlatformUserId = "123" });

        // From here on, every store is new and reads the repository returned by StartAsync.
        repository = await StartAsync();
        Assert.Equal("sarah_k", (await new EulerSettingsStore(repository).LoadAsync()).Username);
        var onboarding = await new OnboardingStateStore(repository).LoadAsync();
        Assert.True(onboarding.IsCompleted);
        Assert.Equal(3, onboarding.LastCompletedStep);
        var tikfinity = await new TikFinitySettingsStore(repository).LoadAsync();
        Assert.False(tikfinity.TrackJoins);
        Assert.False(tikfinity.ProcessGifts);
        var hud = await new ViewerHudSettingsStore(repository).LoadAsync();
        Assert.Equal(500, hud.Width);
        Assert.Equal(["pets"], hud.VisibleFactOrder!);
        Assert.Equal("F8", hud.Hotkeys!["ApprovalQueue"]);
        Assert.Equal("123", (await new CreatorIdentityStore(repository).LoadAsync()).StablePlatformUserId);
    }

    [Fact]
    public async Task BlankOrMissingRowsGiveTheDefaults()
    {
        // This seeds a whitespace-only row and two unparsable rows; the onboarding and TikFinity
        // rows are never written, so those stores see missing rows.
        await _repo.SetSettingAsync("euler.settings", " ");
        await _repo.SetSettingAsync("viewer.hud.settings", "{broken");
        await _repo.SetSettingAsync("creator.identity", "{broken");
        Assert.Null((await new EulerSettingsStore(_repo).LoadAsync()).Username);
        Assert.False((await new OnboardingStateStore(_repo).LoadAsync()).IsCompleted);
        Assert.Equal("tikfinity", (await new TikFinitySettingsStore(_repo).LoadAsync()).ProviderId);
        Assert.Equal("", (await new CreatorIdentityStore(_repo).LoadAsync()).Username);
        var hud = await new ViewerHudSettingsStore(_repo).LoadAsync();
        Assert.Equal(new ViewerHudSettings().Width, hud.Width);
        // The default hotkey map binds ApprovalQueue to Ctrl+Shift+A even when the stored row is
        // broken.
        Assert.Equal("Ctrl+Shift+A", hud.Hotkeys!["ApprovalQueue"]);
    }

    [Fact]
    public async Task LoadingMigratesOldTikFinityAndHudSettingsOnce()
    {
        await _repo.SetSettingAsync("tikfinity.settings", """{"TrackJoins":false,"JoinTrackingPolicyVersion":0}""");
        // This is an older HUD row: Accept is bound to ctrl+shift+a, which matches the
        // ApprovalQueue default when case is ignored, Width is oversized and every notification
        // flag is off.
        await _repo.SetSettingAsync("viewer.hud.settings", """{"Hotkeys":{"Accept":"ctrl+shift+a"},"Width":99999,"NewViewerComment":false,"ReturningViewerComment":false,"FirstCommentOfSession":false,"JoinWithSavedContext":false,"JoinWithUnresolvedReminder":false}""");
        var tikfinity = await new TikFinitySettingsStore(_repo).LoadAsync();
        Assert.True(tikfinity.TrackJoins);
        // Loading also rewrites the row with policy version 1, so the TrackJoins reset happens
        // only once.
        Assert.Contains("\"JoinTrackingPolicyVersion\":1", await _repo.GetSettingAsync("tikfinity.settings"));

        var hud = await new ViewerHudSettingsStore(_repo).LoadAsync();
        // Accept moves to Ctrl+Alt+A and ApprovalQueue gets its default, so the two actions no
        // longer share one key combination.
        Assert.Equal("Ctrl+Alt+A", hud.Hotkeys!["Accept"]);
        Assert.Equal("Ctrl+Shift+A", hud.Hotkeys["ApprovalQueue"]);
        Assert.True(hud.NewViewerComment);
        Assert.True(hud.Width < 99999);
        // A fresh store on a restarted repository still sees Ctrl+Alt+A, so the migrated HUD row
        // was written back.
        Assert.Equal("Ctrl+Alt+A", (await new ViewerHudSettingsStore(await StartAsync()).LoadAsync()).Hotkeys!["Accept"]);
    }

    [Fact]
    public async Task MemoryIntelligenceIgnoresStoredValuesAndKeepsTheBuiltInPolicy()
    {
        // Saving non-default values still stores exactly the serialized defaults.
        await new MemoryIntelligenceSettingsStore(_repo).SaveAsync(new MemoryIntelligenceSettings { LocalOnlyMode = false, AllowedCategories = [] });
        Assert.Equal(JsonSerializer.Serialize(new MemoryIntelligenceSettings()), await _repo.GetSettingAsync("memory.intelligence.settings"));
        // A hand-written row that turns LocalOnlyMode off is ignored on load as well.
        await _repo.SetSettingAsync("memory.intelligence.settings", """{"LocalOnlyMode":false}""");
        var loaded = await new MemoryIntelligenceSettingsStore(await StartAsync()).LoadAsync();
        Assert.True(loaded.LocalOnlyMode);
        // MemoryCategory.Other stays allowed even though an empty AllowedCategories list was
        // saved.
        Assert.True(loaded.IsAllowed(MemoryCategory.Other));
    }

    [Fact]
    public async Task ProfileSourceUrlLivesInTheSecretStoreAndIsDeletedWithItsSource()
    {
        var store = new TikFinityProfileStore(_repo, _secrets);
        var profiles = await store.LoadAsync();
        // With nothing stored, the store creates a single profile named Main TikTok.
        var main = Assert.Single(profiles.Profiles);
        Assert.Equal("Main TikTok", main.Name);
        main.PersonalSourceUrl = "https://tikfinity.zerody.one/widget/activity-feed?cid=c1&did=d1";
        main.SourceCustomerId = "c1";
        main.DockId = "d1";
        await store.SaveAsync(profiles);

        // The URL goes to the secret store under tikfinity.source. followed by the profile Id in N
        // format (32 hex digits without hyphens), while the settings row holds none of it.
        Assert.Equal(main.PersonalSourceUrl, _secrets.Values[$"tikfinity.source.{main.Id:N}"]);
        Assert.DoesNotContain("widget", await _repo.GetSettingAsync("tikfinity.connection.profiles"));
        store = new TikFinityProfileStore(await StartAsync(), _secrets);
        // After the restart, GetActiveAsync joins the profile from settings with its URL from the
        // secret store.
        var active = await store.GetActiveAsync();
        Assert.Equal(main.PersonalSourceUrl, active!.PersonalSourceUrl);

        // Removing the source deletes the secret and clears the profile's URL and customer id.
        await store.RemoveSourceAsync(main.Id);
        Assert.Empty(_secrets.Values);
        active = await store.GetActiveAsync();
        Assert.Null(active!.PersonalSourceUrl);
        Assert.Null(active.SourceCustomerId);
    }

    [Fact]
    public async Task ProfileSaveRefusesDuplicateNamesOrSourcesBeforeWritingAnything()
    {
        var store = new TikFinityProfileStore(_repo, _secrets);
        // Names are compared after trimming and ignoring case, so Main and " main " clash.
        var clash = new TikFinityProfileCollection { Profiles = [new() { Name = "Main", PersonalSourceUrl = "u1" }, new() { Name = " main ", PersonalSourceUrl = "u2" }] };
        Assert.Equal("Connection profile names must be unique.", (await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(clash))).Message);
        // Two profiles that point at the same customer and dock ids, differing only in case, are
        // also refused.
        var sameSource = new TikFinityProfileCollection { Profiles = [new() { Name = "A", SourceCustomerId = "c", DockId = "d" }, new() { Name = "B", SourceCustomerId = "C", DockId = "D" }] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(sameSource));
        // Both refusals happen before any secret is written.
        Assert.Empty(_secrets.Values);
    }

    [Fact]
    public async Task ProfilesWithoutCommunityJoinTheOnlyCommunity()
    {
        // A channel community account is added straight through a DbContext, outside the
        // repository.
        await using (var db = _factory.CreateDbContext())
        {
            db.CreatorAccounts.Add(new CreatorAccount { DisplayName = "Channel", Kind = CreatorAccountKind.ChannelCommunity });
            await db.SaveChangesAsync();
        }
        var community = Assert.Single(await _repo.GetCommunitiesAsync());
        // Loading creates the default profile, assigns it the only community and persists that;
        // the raw row is deserialized to check the stored CommunityId.
        await new TikFinityProfileStore(_repo, _secrets).LoadAsync();
        var stored = JsonSerializer.Deserialize<TikFinityProfileCollection>((await _repo.GetSettingAsync("tikfinity.connection.profiles"))!)!;
        Assert.Equal(community.Id, Assert.Single(stored.Profiles).CommunityId);
    }

    [Fact]
    public async Task CreatorFeaturesClampPreferencesAndCountTopicSessionsOnce()
    {
        var store = new CreatorFeatureStore(_factory);
        var creator = Guid.NewGuid();
        // These preferences are out of range or blank: 5 comes back as 15, 900 as 30 and the blank
        // hotkey as F9.
        await store.SavePreferencesAsync(new CreatorFeaturePreferences { CreatorAccountId = creator, DeadAirSeconds = 5, CueDurationSeconds = 900, HandsFreeHotkey = " " });
        var preferences = await store.LoadPreferencesAsync(creator);
        Assert.Equal((15, 30, "F9"), (preferences.DeadAirSeconds, preferences.CueDurationSeconds, preferences.HandsFreeHotkey));

        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        var label = LocalTopicExtractor.Normalize("  Dog   Training ");
        ExtractedTopic[] topics = [new("Dog training", label, 2), new("dog training", label, 5)];
        // Two entries for one label arrive in one call, then a second call comes for the same
        // session and one for another session.
        await store.UpsertTopicsAsync(creator, first, topics, DateTimeOffset.UtcNow);
        await store.UpsertTopicsAsync(creator, first, [new("Dog training", label, 0)], DateTimeOffset.UtcNow);
        await store.UpsertTopicsAsync(creator, second, [new("Dog training", label, 1)], DateTimeOffset.UtcNow);
        // All upserts share one label, so a single topic row results, and SessionsDiscussed is 2
        // because the repeat for the first session id is not counted again.
        var topic = Assert.Single(await store.LoadTopicsAsync(creator));
        Assert.Equal(("dog training", 4, 2), (topic.NormalizedLabel, topic.MentionCount, topic.SessionsDiscussed));
    }

    [Fact]
    public async Task InstallFingerprintIsKeptAcrossStartsAndAShortOneIsReplaced()
    {
        var root = Directory.CreateTempSubdirectory("beacon-install-").FullName;
        try
        {
            var paths = new WelriTiaPaths(root);
            var fingerprint = await new InstallIdentityStore(paths).GetFingerprintAsync();
            Assert.Matches("^[0-9a-f]{64}$", fingerprint);
            // A second store on the same paths returns the same value, so the fingerprint is read
            // back from the install-id file rather than generated again.
            Assert.Equal(fingerprint, await new InstallIdentityStore(paths).GetFingerprintAsync());
            // Overwriting the file with a too-short value makes the store replace it with a new
            // fingerprint.
            await File.WriteAllTextAsync(Path.Combine(root, "install-id"), "short");
            Assert.NotEqual("short", await new InstallIdentityStore(paths).GetFingerprintAsync());
        }
        finally { Directory.Delete(root, true); }
    }
}
