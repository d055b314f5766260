/*
 * Holds the creator's memory-intelligence switches behind a store contract that loads and saves
 * them whole. New settings start local-only, with AI detection and interpretation off and every
 * memory category allowed.
 */
namespace Beacon.Core;

public interface IMemoryIntelligenceSettingsStore
{
    Task<MemoryIntelligenceSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(MemoryIntelligenceSettings settings, CancellationToken cancellationToken = default);
}

public enum SensitiveSuggestionHandling
{
    RequireReview,
    SaveForReview,
    DoNotSave
}

public sealed class MemoryIntelligenceSettings
{
    /// <summary>
    /// A second reading is never requested while this is true, even with AiInterpretationEnabled
    /// set and a provider configured.
    /// </summary>
    public bool LocalOnlyMode { get; set; } = true;
    public bool AiMemoryDetectionEnabled { get; set; }
    public bool AiInterpretationEnabled { get; set; }
    public bool RetainSourceMessages { get; set; }
    public bool AutoCreateFollowUpSuggestions { get; set; } = true;
    public SensitiveSuggestionHandling SensitiveSuggestionHandling { get; set; }
    public HashSet<MemoryCategory> AllowedCategories { get; set; } = [.. Enum.GetValues<MemoryCategory>()];

    public bool IsAllowed(MemoryCategory category) => AllowedCategories.Contains(category);
}
