/*
 * Stores overlay settings as one JSON value under a fixed repository key. Missing or blank text,
 * or JSON that deserializes to null, loads as default settings, and saving overwrites the value
 * with the serialized object.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class OverlaySettingsStore : IOverlaySettingsStore
{
    private IBeaconRepository _repository;
    private const string Key = "overlay.settings";
    public OverlaySettingsStore(IBeaconRepository repository) => _repository = repository;
    public async Task<OverlaySettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken); return string.IsNullOrWhiteSpace(json)
            ? new OverlaySettings() : JsonSerializer.Deserialize<OverlaySettings>(json) ?? new OverlaySettings();
    }
    public Task SaveAsync(OverlaySettings settings, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
}
