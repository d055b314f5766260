using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// Persists Twitch tokens through the OS secure-storage boundary.
/// Nothing here writes a token anywhere but through <see cref="ISecretStore" />.
/// </summary>
public sealed class TwitchTokenStore : ITwitchTokenStore
{
    private const string Key = "twitch.tokens";

    private readonly ISecretStore _secrets;

    public TwitchTokenStore(ISecretStore secrets)
    {
        _secrets = secrets;
    }

    /// <summary>
    /// Reads the saved token envelope. A missing, unreadable, or corrupt envelope is reported
    /// as "not connected" rather than thrown: a blank page is a useful answer, a crash is not.
    /// </summary>
    public async Task<TwitchTokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        string? text;
        try
        {
            // Cancellation is let through so a caller that gave up sees it; any other storage
            // failure counts as no saved tokens.
            text = await _secrets.GetAsync(Key, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(text);
            // An envelope without an access token cannot authenticate anything, so it is treated
            // the same as no envelope.
            if (stored is null || string.IsNullOrWhiteSpace(stored.AccessToken))
            {
                return null;
            }

            return new TwitchTokens(
                stored.AccessToken,
                stored.RefreshToken,
                stored.ExpiresAt,
                stored.Scopes,
                stored.UserId,
                stored.Login);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task SaveAsync(TwitchTokens tokens, CancellationToken cancellationToken = default)
    {
        // Scopes are copied to an array so the stored shape holds a plain JSON array whatever
        // collection the domain type uses.
        var stored = new Stored(
            tokens.AccessToken,
            tokens.RefreshToken,
            tokens.ExpiresAt,
            tokens.Scopes.ToArray(),
            tokens.UserId,
            tokens.Login);

        // Every save overwrites the single entry under one key, so only one Twitch account is ever
        // remembered.
        return _secrets.SaveAsync(Key, JsonSerializer.Serialize(stored), cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        _secrets.DeleteAsync(Key, cancellationToken);

    /// <summary>
    /// The stored shape. A private contract keeps the serializer's choices away from the
    /// domain type.
    /// </summary>
    private sealed record Stored(
        string AccessToken,
        string? RefreshToken,
        DateTimeOffset ExpiresAt,
        string[] Scopes,
        string? UserId,
        string? Login);
}
