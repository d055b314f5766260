using Beacon.Core;

namespace Beacon.Infrastructure;

// The product's own update feed. Its address is the update.feed.endpoint setting, read on each
// check; this build knows no feed address of its own, so without the setting there is nothing to
// fetch and the check ends as not reachable.
public sealed class VeldetiaUpdateFeed(HttpClient http, IBeaconRepository settings)
{
    public const string EndpointSettingKey = "update.feed.endpoint";

    /// <summary>The manifest document, or null when no feed is set, it cannot be reached or it answers with an error.</summary>
    public async Task<string?> FetchManifestJsonAsync(CancellationToken cancellationToken = default)
    {
        if (await settings.GetSettingAsync(EndpointSettingKey, cancellationToken) is not { Length: > 0 } endpoint) return null;
        try
        {
            using var response = await http.GetAsync(endpoint, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cancellationToken) : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }
}
