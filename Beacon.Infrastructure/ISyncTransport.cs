using System.Net.Http.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>Carries sync requests to the relay, which only routes sealed envelopes.</summary>
public interface ISyncTransport
{
    Task<SyncReply> SendAsync(SyncRequest request, CancellationToken ct = default);
}

/// <summary>Posts each request as JSON to the relay address stored in the <c>sync.relay.url</c> setting.</summary>
public sealed class HttpSyncTransport(HttpClient http, IBeaconRepository settings) : ISyncTransport
{
    public const string RelaySettingKey = "sync.relay.url";

    public async Task<SyncReply> SendAsync(SyncRequest request, CancellationToken ct = default)
    {
        var relay = await settings.GetSettingAsync(RelaySettingKey, ct);
        if (!Uri.TryCreate(relay, UriKind.Absolute, out var address)) throw new HttpRequestException("No sync relay address is set.");
        using var response = await http.PostAsJsonAsync(address, request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SyncReply>(ct) ?? throw new InvalidDataException("Empty sync reply.");
    }
}
