using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// The shared secret that authenticates BetterTok webhook POSTs. It is
/// generated once, kept in the secret store, and read again on each
/// request so the creator can rotate it without restarting the listener.
/// </summary>
public sealed class BetterTokTokenStore
{
    private readonly ISecretStore secrets;

    private const string Key = "bettertok.token";

    public BetterTokTokenStore(ISecretStore secrets)
    {
        this.secrets = secrets;
    }

    /// <summary>Return the creator's token, creating it on first use.</summary>
    public async Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        var existing = await secrets.GetAsync(Key, cancellationToken);
        // A blank or whitespace value counts as missing and is replaced with a fresh token.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;

        // Saved before returning, so the value the creator copies is the one requests are checked
        // against.
        var token = BetterTok.NewToken();
        await secrets.SaveAsync(Key, token, cancellationToken);
        return token;
    }

    /// <summary>Read without creating, for the hot path that checks each POST.</summary>
    public Task<string?> PeekAsync(CancellationToken cancellationToken = default)
        => secrets.GetAsync(Key, cancellationToken);

    /// <summary>
    /// Replace the token. Anything that copied the old one into BetterTok's
    /// webhook URL must be updated before it can reach Beacon again.
    /// </summary>
    public async Task<string> RegenerateAsync(CancellationToken cancellationToken = default)
    {
        // Overwrites without reading the old value. The receiver peeks the store on every POST, so
        // the old token stops working at the next request.
        var token = BetterTok.NewToken();
        await secrets.SaveAsync(Key, token, cancellationToken);
        return token;
    }
}
