/*
 * Activates a license key for one device against a remote HTTP endpoint and turns each reply into
 * an ActivationResult outcome. FromSettingsAsync picks the endpoint from a stored setting or the
 * built-in default, and ActivateAsync posts the request. On failure, ReadCode and MapFailure turn
 * the reply's JSON code and HTTP status into an outcome.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

// Veldetia Platform POST /api/license/activate for the "welritia" product. Network failures never count as
// success, and a success response without a token is a protocol error.
public sealed class VeldetiaLicenseApi(HttpClient http, string endpoint) : ILicenseApi
{
    public VeldetiaLicenseApi(HttpClient http)
        : this(http, "https://veldetia.gg/api/license/activate")
    {
    }

    public const string EndpointSettingKey = "license.endpoint";

    /// <summary>
    /// Uses the endpoint stored in the <c>license.endpoint</c> setting when one is set, else the default.
    /// </summary>
    public static async Task<VeldetiaLicenseApi> FromSettingsAsync(HttpClient http, IBeaconRepository settings, CancellationToken cancellationToken = default) =>
        await settings.GetSettingAsync(EndpointSettingKey, cancellationToken) is { Length: > 0 } endpoint ? new(http, endpoint) : new(http);

    public async Task<ActivationResult> ActivateAsync(string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default)
    {
        try
        {
            // The anonymous-type members serialize as licenseKey, deviceFingerprint and productId.
            var body = new { licenseKey, deviceFingerprint, productId = "welritia" };
            using var response = await http.PostAsJsonAsync(endpoint, body, cancellationToken);
            // The body is read before the status check because both paths need it: the token on
            // success and the error code on failure.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    using var document = JsonDocument.Parse(responseBody);
                    var token = document.RootElement.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
                    // A 2xx reply that is not JSON, lacks a token property or has a null or blank
                    // token counts as a protocol error, not an activation.
                    return string.IsNullOrWhiteSpace(token)
                        ? new ActivationResult(ActivationOutcome.ProtocolError)
                        : new ActivationResult(ActivationOutcome.Activated, token);
                }
                catch (JsonException)
                {
                    return new ActivationResult(ActivationOutcome.ProtocolError);
                }
            }

            return new ActivationResult(MapFailure(response.StatusCode, ReadCode(responseBody)));
        }
        catch (TaskCanceledException)
        {
            // Catches HttpClient timeouts and caller cancellation alike; both are reported as
            // Unreachable.
            return new ActivationResult(ActivationOutcome.Unreachable);
        }
        catch (HttpRequestException)
        {
            return new ActivationResult(ActivationOutcome.Unreachable);
        }
    }

    static string? ReadCode(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Returns null for a non-JSON body or a missing code, leaving MapFailure to decide
            // from the status alone.
            return document.RootElement.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static ActivationOutcome MapFailure(HttpStatusCode status, string? code)
    {
        // A recognized code wins over the HTTP status: a 429 carrying device_limit maps to
        // TooManyPcs. With no code or an unknown one, a 429 is RateLimited and a 500 is
        // ServiceUnavailable.
        return code switch
        {
            "invalid_license" => ActivationOutcome.LicenseNotFound,
            "wrong_product" => ActivationOutcome.WrongProduct,
            "product_required" => ActivationOutcome.WrongProduct,
            "unknown_product" => ActivationOutcome.UnknownProduct,
            "revoked" => ActivationOutcome.Revoked,
            "device_mismatch" => ActivationOutcome.PcReplaced,
            "device_limit" => ActivationOutcome.TooManyPcs,
            "trial_expired" => ActivationOutcome.TrialExpired,
            "subscription_expired" => ActivationOutcome.SubscriptionExpired,
            "rate_limited" => ActivationOutcome.RateLimited,
            "not_connected" => ActivationOutcome.ServiceUnavailable,
            "invalid_request" => ActivationOutcome.ProtocolError,
            "server_error" => ActivationOutcome.ServiceUnavailable,
            _ => status == HttpStatusCode.TooManyRequests ? ActivationOutcome.RateLimited : ActivationOutcome.ServiceUnavailable,
        };
    }
}
