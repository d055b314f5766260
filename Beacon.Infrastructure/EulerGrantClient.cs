using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// Where TikTok Direct asks for its grant and which Euler WebSocket it opens. Read from the
/// <c>euler.grant.endpoint</c> and <c>euler.socket.endpoint</c> settings so that a stand-in can
/// take their place. No grant address is known to this build, so without the setting the grant
/// answers Unavailable.
/// </summary>
public sealed record EulerEndpoints(Uri? Grant = null, Uri? Socket = null)
{
    public const string GrantSettingKey = "euler.grant.endpoint";
    public const string SocketSettingKey = "euler.socket.endpoint";

    public static async Task<EulerEndpoints> FromSettingsAsync(IBeaconRepository settings, CancellationToken cancellationToken = default) => new(
        await settings.GetSettingAsync(GrantSettingKey, cancellationToken) is { Length: > 0 } grant ? new Uri(grant) : null,
        await settings.GetSettingAsync(SocketSettingKey, cancellationToken) is { Length: > 0 } socket ? new Uri(socket) : null);
}

/// <summary>Asks the WelriTia server (veldetia.gg) for a short-lived Euler credential for one TikTok username.</summary>
public sealed class EulerGrantClient
{
    private readonly HttpClient _http;
    private readonly Uri? _endpoint;
    private readonly Func<CancellationToken, Task<string?>>? _entitlementToken;

    /// <param name="entitlementToken">The stored licence entitlement, sent so the server can check the licence.</param>
    public EulerGrantClient(HttpClient http, EulerEndpoints endpoints, Func<CancellationToken, Task<string?>>? entitlementToken = null)
    {
        _http = http;
        _endpoint = endpoints.Grant;
        _entitlementToken = entitlementToken;
    }

    /// <summary>Never throws for a failed request; only cancellation of the caller's token escapes.</summary>
    public async Task<EulerGrantResult> RequestGrantAsync(string username, CancellationToken cancellationToken = default)
    {
        if (_endpoint is null) return new EulerGrantResult(EulerGrantOutcome.Unavailable);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = JsonContent.Create(new { username }) };
            if (_entitlementToken is not null && await _entitlementToken(cancellationToken) is { Length: > 0 } token)
                request.Headers.Authorization = new("Bearer", token);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                return document.RootElement.ValueKind == JsonValueKind.Object
                       && document.RootElement.TryGetProperty("credential", out var credential)
                       && credential.GetString() is { Length: > 0 } jwt
                    ? new EulerGrantResult(EulerGrantOutcome.Succeeded, new EulerGrant(jwt))
                    : new EulerGrantResult(EulerGrantOutcome.Failed);
            }
            return new EulerGrantResult(response.StatusCode switch
            {
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => EulerGrantOutcome.InvalidUsername,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => EulerGrantOutcome.Unauthorized,
                HttpStatusCode.TooManyRequests => EulerGrantOutcome.RateLimited,
                HttpStatusCode.NotImplemented or HttpStatusCode.ServiceUnavailable => EulerGrantOutcome.Unavailable,
                _ => EulerGrantOutcome.Failed
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
                                   || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new EulerGrantResult(EulerGrantOutcome.Failed);
        }
    }
}
