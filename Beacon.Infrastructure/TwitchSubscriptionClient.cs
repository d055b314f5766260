/*
 * Creates Twitch EventSub subscriptions for a WebSocket session by posting to Helix with the
 * stored token and the application's client id. Each call reloads the token from the store. A
 * missing token, a refused request or an unreachable host comes back as a TwitchSubscriptionResult
 * carrying a readable reason instead of an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public interface ITwitchSubscriptionClient
{
    /// <summary>Creates one EventSub subscription delivered to the given WebSocket session.</summary>
    Task<TwitchSubscriptionResult> CreateAsync(string sessionId, TwitchSubscription subscription, CancellationToken cancellationToken = default);
}

/// <summary>Helix <c>POST eventsub/subscriptions</c> with the stored token.</summary>
public sealed class HelixTwitchSubscriptionClient : ITwitchSubscriptionClient
{
    private readonly HttpClient _http;
    private readonly ITwitchTokenStore _tokens;
    private readonly TwitchApplication _application;

    public HelixTwitchSubscriptionClient(HttpClient http, ITwitchTokenStore tokens, TwitchApplication application)
    {
        _http = http;
        _tokens = tokens;
        _application = application;
    }

    public async Task<TwitchSubscriptionResult> CreateAsync(string sessionId, TwitchSubscription subscription, CancellationToken cancellationToken = default)
    {
        var tokens = await _tokens.LoadAsync(cancellationToken);
        if (tokens is null) return new TwitchSubscriptionResult(false, "Connect your Twitch account first.");
        // Relative resolution keeps the base path only when HelixUri ends in '/': the default
        // .../helix/ gives .../helix/eventsub/subscriptions, while a base of .../helix would give
        // .../eventsub/subscriptions.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_application.HelixUri, "eventsub/subscriptions"))
        {
            Content = JsonContent.Create(new
            {
                type = subscription.Type,
                version = subscription.Version,
                condition = subscription.Condition,
                transport = new { method = "websocket", session_id = sessionId }
            })
        };
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        request.Headers.Add("Client-Id", _application.ClientId);
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            // Any 2xx status counts as created, and the response body is not read.
            if (response.IsSuccessStatusCode) return new TwitchSubscriptionResult(true);
            // Helix errors carry their reason in "message".
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            try
            {
                using var document = JsonDocument.Parse(body);
                // A null message becomes an empty reason.
                return new TwitchSubscriptionResult(false, document.RootElement.GetProperty("message").GetString() ?? string.Empty);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // A body that is not JSON, lacks message, or holds a non-string there falls back
                // to the status code, such as "Twitch answered 400."
                return new TwitchSubscriptionResult(false, $"Twitch answered {(int)response.StatusCode}.");
            }
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException becomes a result here; cancellations and HttpClient
            // timeouts reach the caller as exceptions.
            return new TwitchSubscriptionResult(false, "Twitch could not be reached.");
        }
    }
}
