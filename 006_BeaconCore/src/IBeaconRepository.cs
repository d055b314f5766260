namespace Beacon.Core;

/// <summary>The app's local store of creators, viewers, memories and settings.</summary>
public interface IBeaconRepository
{
    Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default);
    Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CreatorAccount>> GetCommunitiesAsync(CancellationToken cancellationToken = default);
}
