/*
 * Persists TikFinity settings as JSON under a fixed key, falls back to default settings when
 * nothing usable is stored, and applies a one-time migration on load.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class TikFinitySettingsStore : ITikFinitySettingsStore
{
    private IBeaconRepository _repository;
    private const string Key = "tikfinity.settings";
    public TikFinitySettingsStore(IBeaconRepository repository) => _repository = repository;
    public async Task<TikFinitySettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        var settings = string.IsNullOrWhiteSpace(json)
            ? new TikFinitySettings()
            : JsonSerializer.Deserialize<TikFinitySettings>(json) ?? new TikFinitySettings();
        // Settings below policy version 1 get joins turned on, are stamped version 1 and are saved
        // at once, so this runs only once and a later choice to turn tracking off is kept.
        if (settings.JoinTrackingPolicyVersion < 1)
        {
            settings.TrackJoins = true;
            settings.JoinTrackingPolicyVersion = 1;
            await _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
        }
        return settings;
    }
    public Task SaveAsync(TikFinitySettings settings, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
}
