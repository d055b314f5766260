/*
 * Loads and saves the live-effects configuration as an indented JSON file. Both directions pass
 * through Normalize, so values are within range whether read or written. A missing, unreadable or
 * malformed file yields a default configuration. Saves go to a temporary file that then replaces
 * the real one.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class LiveEffectsConfigurationStore(WelriTiaPaths paths) : ILiveEffectsConfigurationStore
{
    private const string FileName = "live-effects.json";
    private readonly string _path = Path.Combine(paths.Root, FileName);
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public async Task<LiveEffectsConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new LiveEffectsConfiguration();
            }

            await using var stream = File.OpenRead(_path);
            var configuration = await JsonSerializer.DeserializeAsync<LiveEffectsConfiguration>(stream, Options, cancellationToken);
            // A file holding a JSON null deserializes to null and is replaced by defaults before
            // normalizing.
            return Normalize(configuration ?? new LiveEffectsConfiguration());
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return new LiveEffectsConfiguration();
        }
    }

    public async Task SaveAsync(LiveEffectsConfiguration configuration, CancellationToken cancellationToken = default)
    {
        var normalized = Normalize(configuration);
        var temporary = _path + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, normalized, Options, cancellationToken);
        }

        File.Move(temporary, _path, overwrite: true);
    }

    /// <summary>
    /// Mutates the passed object in place and returns it, so SaveAsync also changes the caller's
    /// instance.
    /// </summary>
    private static LiveEffectsConfiguration Normalize(LiveEffectsConfiguration value)
    {
        value.MasterVolume = Clamp(value.MasterVolume, 0d, 1d, 0.8);
        // Among duplicates by EffectId, the first entry is kept, and the 50-item cap applies after
        // deduplication. Custom text is trimmed and cut to 120 characters, and blank text becomes
        // null.
        value.MyEffects = value.MyEffects
            .DistinctBy(x => x.EffectId)
            .Select(x => x with
            {
                Intensity = Clamp(x.Intensity, 0d, 1d, 1d),
                Volume = Clamp(x.Volume, 0d, 1d, 0.8),
                CooldownSeconds = Clamp(x.CooldownSeconds, 0d, 300d, 3d),
                CustomText = string.IsNullOrWhiteSpace(x.CustomText) ? null : x.CustomText.Trim()[..Math.Min(120, x.CustomText.Trim().Length)],
            })
            .Take(50)
            .ToList();
        return value;
    }

    private static double Clamp(double value, double min, double max, double fallback)
    {
        // Non-finite input takes the fallback, not a bound. A volume of NaN or +Infinity becomes
        // 0.8, while 1.7 clamps to 1.
        return double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }
}
