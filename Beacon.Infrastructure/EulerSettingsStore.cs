/*
 * Keeps the Euler settings as one JSON value under a fixed key in the repository's settings store.
 * Loading returns fresh defaults when the stored text is missing or blank, or deserializes to
 * null. Saving serializes the whole object and overwrites that value.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class EulerSettingsStore : IEulerSettingsStore
{
    private IBeaconRepository _repository;
    private const string Key = "euler.settings";
    public EulerSettingsStore(IBeaconRepository repository) => _repository = repository;
    public async Task<EulerSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        return string.IsNullOrWhiteSpace(json)
            ? new EulerSettings()
            : JsonSerializer.Deserialize<EulerSettings>(json) ?? new EulerSettings();
    }
    public Task SaveAsync(EulerSettings settings, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
}
