/*
 * Keeps per-subject colour choices as one JSON object in the memory.subject.colors setting, keyed
 * by category name. Load and save both also put the map into the static MemorySubjects.Chosen, so
 * other code sees the last colours loaded or saved.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class MemorySubjectColorStore : IMemorySubjectColorStore
{
    private readonly IBeaconRepository _repository;
    private const string Key = "memory.subject.colors";

    public MemorySubjectColorStore(IBeaconRepository repository) => _repository = repository;

    /// <summary>Stored colours that are no longer usable, or name no subject, are left out.</summary>
    public async Task<Dictionary<MemoryCategory, string>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        Dictionary<string, string>? stored = null;
        // Malformed JSON is treated like a missing setting, so a damaged value loads as an empty
        // map instead of throwing.
        try { stored = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(json); }
        catch (JsonException) { }
        // Kept values go through Normalize, so both the caller and Chosen get the normalized form
        // of each colour.
        var chosen = (stored ?? [])
            .Where(x => Enum.TryParse<MemoryCategory>(x.Key, out _) && MemoryColors.IsUsable(x.Value))
            .ToDictionary(x => Enum.Parse<MemoryCategory>(x.Key), x => MemoryColors.Normalize(x.Value)!);
        // Chosen gets its own copy, so later edits to the returned dictionary do not change it.
        MemorySubjects.Chosen = new Dictionary<MemoryCategory, string>(chosen);
        return chosen;
    }

    /// <summary>Refuses the whole map when one colour is not a usable "#RRGGBB".</summary>
    public async Task SaveAsync(Dictionary<MemoryCategory, string> colors, CancellationToken cancellationToken = default)
    {
        // Every colour is checked before anything is written, so one bad entry leaves both the
        // stored setting and Chosen as they were.
        foreach (var (subject, color) in colors)
        {
            if (!MemoryColors.IsUsable(color))
                throw new ArgumentException($"“{color}” is not a colour WelriTia can use for {MemorySubjects.Name(subject)}. Use #RRGGBB.");
        }
        await _repository.SetSettingAsync(Key,
            JsonSerializer.Serialize(colors.ToDictionary(x => x.Key.ToString(), x => MemoryColors.Normalize(x.Value)!)), cancellationToken);
        MemorySubjects.Chosen = colors.ToDictionary(x => x.Key, x => MemoryColors.Normalize(x.Value)!);
    }
}
