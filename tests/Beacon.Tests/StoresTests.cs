using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

public sealed class MemorySecretStore : ISecretStore
{
    public readonly Dictionary<string, string> Values = [];
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task SaveAsync(string key, string value, CancellationToken cancellationToken = default) { Values[key] = value; return Task.CompletedTask; }
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) { Values.Remove(key); return Task.CompletedTask; }
}

public class CrashReportTests
{
    private sealed class LeakyException(string message) : Exception(message)
    {
        public override string StackTrace => "   at Login(user=sam@example.com, password=hunter2) in Auth.cs:line 4";
    }

    [Fact]
    public async Task ReportHoldsNeitherTheEmailNorThePassword()
    {
        var directory = Path.Combine(Path.GetTempPath(), "beacon-crash-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = await new PrivacySafeCrashReportService(directory).WriteAsync(new LeakyException("failed for sam@example.com"));
            var text = await File.ReadAllTextAsync(path);
            Assert.DoesNotContain("sam@example.com", text);
            Assert.DoesNotContain("hunter2", text);
            Assert.Contains("[redacted-secret]", text);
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
        Assert.Equal(tokens with { Scopes = loaded!.Scopes }, loaded);
        Assert.Equal(["chat:read"], loaded.Scopes);

        secrets.Values["twitch.tokens"] = "{not json";
        Assert.Null(await store.LoadAsync());
        secrets.Values["twitch.tokens"] = """{"AccessToken":" ","ExpiresAt":"2020-01-01T00:00:00Z","Scopes":[]}""";
        Assert.Null(await store.LoadAsync());
        await store.ClearAsync();
        Assert.Empty(secrets.Values);
    }
}
