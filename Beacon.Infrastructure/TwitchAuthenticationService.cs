/*
 * Checks the stored Twitch access token against the validate endpoint and keeps the outcome in two
 * properties that callers read afterwards: BroadcasterUserId and Status. ValidateAsync is the only
 * method that writes them, so both keep their initial values until it has run once. It tells apart
 * four outcomes: no stored token, a token Twitch refused with 401, a confirmed token, and a
 * failure to reach or parse Twitch, where the identity saved with the token is kept.
 */
using System.Net;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>Validates the stored Twitch token with Twitch and remembers whose it is.</summary>
public sealed class TwitchAuthenticationService
{
    private readonly ITwitchTokenStore _tokens;
    private readonly HttpClient _http;
    private readonly Uri _validateUri;

    public TwitchAuthenticationService(ITwitchTokenStore tokens, HttpClient http, TwitchApplication application)
    {
        _tokens = tokens;
        _http = http;
        // Only the address is copied, so a TwitchApplication built later from changed settings
        // does not move where this instance validates.
        _validateUri = application.ValidateUri;
    }

    /// <summary>The Twitch user id of the validated token, which is the creator's channel.</summary>
    public string? BroadcasterUserId { get; private set; }

    public TwitchAuthenticationStatus Status { get; private set; } = new(TwitchAuthenticationState.NotConnected);

    /// <summary>
    /// Rejected and Unreachable both count as not connected, even though Unreachable keeps a
    /// BroadcasterUserId.
    /// </summary>
    public bool IsConnected => Status.State == TwitchAuthenticationState.Connected;

    /// <summary>
    /// True when Twitch accepts the stored token. A refused token forgets the broadcaster; when
    /// Twitch cannot be reached the stored identity is kept.
    /// </summary>
    public async Task<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await _tokens.LoadAsync(cancellationToken);
        if (tokens is null)
        {
            BroadcasterUserId = null;
            Status = new TwitchAuthenticationStatus(TwitchAuthenticationState.NotConnected);
            return false;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _validateUri);
            request.Headers.Authorization = new("OAuth", tokens.AccessToken);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                BroadcasterUserId = null;
                Status = new TwitchAuthenticationStatus(TwitchAuthenticationState.Rejected, tokens.Login);
                return false;
            }
            // Any other error status throws HttpRequestException, which ends in the Unreachable
            // branch rather than Rejected.
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // A missing user_id or login throws KeyNotFoundException, and a non-string value
            // throws InvalidOperationException; the catch then replaces the id set here with the
            // stored one.
            BroadcasterUserId = document.RootElement.GetProperty("user_id").GetString();
            Status = new TwitchAuthenticationStatus(TwitchAuthenticationState.Connected, document.RootElement.GetProperty("login").GetString());
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
                                   || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter admits TaskCanceledException only when the caller did not cancel, which
            // covers an HttpClient timeout; a caller's own cancellation still propagates.
            BroadcasterUserId = tokens.UserId;
            Status = new TwitchAuthenticationStatus(TwitchAuthenticationState.Unreachable, tokens.Login);
            return false;
        }
    }
}
