/*
 * Holds global settings for the event-source provider and the contract that loads and saves them
 * as one object. Every Process flag and TrackJoins start true, and AutoConnect, DeveloperMode and
 * ShowAllReturningJoins start false. JoinTrackingPolicyVersion starts at zero until a stored value
 * replaces it.
 */
namespace Beacon.Core;

public interface ITikFinitySettingsStore
{
    Task<TikFinitySettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(TikFinitySettings settings, CancellationToken cancellationToken = default);
}

public sealed class TikFinitySettings
{
    public string ProviderId { get; set; } = "tikfinity";
    public bool TrackJoins { get; set; } = true;
    public int JoinTrackingPolicyVersion { get; set; }
    public bool AutoConnect { get; set; }
    public bool DeveloperMode { get; set; }
    public bool ShowAllReturningJoins { get; set; }
    public bool ShowJoinCardsWithMemories { get; set; } = true;
    public bool ProcessChat { get; set; } = true;
    public bool ProcessJoins { get; set; } = true;
    public bool ProcessFollows { get; set; } = true;
    public bool ProcessShares { get; set; } = true;
    public bool ProcessGifts { get; set; } = true;
    public bool ProcessSubscriptions { get; set; } = true;
    public bool ProcessTreasureChests { get; set; } = true;
}
