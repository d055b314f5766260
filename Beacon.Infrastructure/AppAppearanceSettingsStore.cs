/*
 * Loads and saves the app's appearance settings as one JSON string under the theme.settings key of
 * the repository's key-value settings.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class AppAppearanceSettingsStore : IAppAppearanceSettingsStore
{
    private IBeaconRepository _repository;
    private const string Key = "theme.settings";
    public AppAppearanceSettingsStore(IBeaconRepository repository) => _repository = repository;
    public async Task<AppAppearanceSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Missing, blank or null JSON gives the default appearance.
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        return string.IsNullOrWhiteSpace(json)
            ? new AppAppearanceSettings()
            : JsonSerializer.Deserialize<AppAppearanceSettings>(json) ?? new AppAppearanceSettings();
    }
    /// <summary>
    /// The whole serialized object replaces the stored value, so every field is written on each
    /// save.
    /// </summary>
    public Task SaveAsync(AppAppearanceSettings settings, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
}
