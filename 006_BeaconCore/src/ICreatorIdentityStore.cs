namespace Beacon.Core;

public interface ICreatorIdentityStore
{
    Task<CreatorIdentity> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CreatorIdentity identity, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
