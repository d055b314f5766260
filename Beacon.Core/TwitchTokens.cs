/*
 * Holds the persisted Twitch OAuth tokens and the contract that loads, saves and clears them.
 * RefreshToken, UserId and Login may be absent, and LoadAsync may return null.
 */
namespace Beacon.Core;

public interface ITwitchTokenStore
{
    Task<TwitchTokens?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(TwitchTokens tokens, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public sealed record TwitchTokens(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> Scopes,
    string? UserId,
    string? Login);
