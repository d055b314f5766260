/*
 * Pins the memory-intelligence settings to a built-in policy instead of persisting user edits.
 * Loading ignores the stored JSON and always returns default settings, and saving discards its
 * argument and writes the same defaults.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class MemoryIntelligenceSettingsStore : IMemoryIntelligenceSettingsStore
{
    private IBeaconRepository _repository;
    private const string Key = "memory.intelligence.settings";

    public MemoryIntelligenceSettingsStore(IBeaconRepository repository) => _repository = repository;

    public async Task<MemoryIntelligenceSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        var settings = BuiltInPolicy();
        var policyJson = JsonSerializer.Serialize(settings);
        // The stored text is compared ordinally with the serialized defaults, so any difference,
        // even formatting, causes a rewrite, and a matching value costs no write.
        if (!string.Equals(json, policyJson, StringComparison.Ordinal))
            await _repository.SetSettingAsync(Key, policyJson, cancellationToken);
        return settings;
    }

    public Task SaveAsync(MemoryIntelligenceSettings settings, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(
            Key, JsonSerializer.Serialize(BuiltInPolicy()), cancellationToken);

    private static MemoryIntelligenceSettings BuiltInPolicy() => new();
}
