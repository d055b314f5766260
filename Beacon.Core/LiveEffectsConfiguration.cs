/*
 * Holds the creator's sound settings and the effects added to My Effects, plus the store contract
 * that loads and saves them as one object.
 */
namespace Beacon.Core;

public sealed class LiveEffectsConfiguration
{
    /// <summary>
    /// Starts at 0.8; no range is enforced here.
    /// </summary>
    public double MasterVolume { get; set; } = 0.8;
    public bool SoundsEnabled { get; set; } = true;
    public List<LiveEffectChoiceSettings> MyEffects { get; set; } = [];
}

/// <summary>One effect the creator added to My Effects.</summary>
public sealed record LiveEffectChoiceSettings(LiveEffectId EffectId, bool Enabled, double Intensity, double Volume, double CooldownSeconds, bool SoundEnabled, string? CustomText);

public interface ILiveEffectsConfigurationStore
{
    Task<LiveEffectsConfiguration> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LiveEffectsConfiguration configuration, CancellationToken cancellationToken = default);
}
