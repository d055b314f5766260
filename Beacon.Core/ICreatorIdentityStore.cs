namespace Beacon.Core;

public interface ICreatorIdentityStore
{
    Task<CreatorIdentity> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CreatorIdentity identity, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>The stored identity together with whether one is stored and whether it could be read.</summary>
    Task<CreatorIdentityPayload> LoadPayloadAsync(CancellationToken cancellationToken = default);

    /// <summary>Applies the change and saves it only while the condition holds for the stored identity; false when it did not hold.</summary>
    Task<bool> RepairAccountAsync(CreatorRepairCondition condition, Action<CreatorIdentity> change, CancellationToken cancellationToken = default);
}

/// <summary>The creator identity as stored: IsPersisted when a value is stored at all.</summary>
public sealed record CreatorIdentityPayload(bool IsPersisted, StoredCreatorIdentity State);

/// <summary>
/// The stored value. IsRedacted when the stored text could not be read back: no value is given in its
/// place, so nothing decides on (or overwrites) an identity it cannot see.
/// </summary>
public sealed record StoredCreatorIdentity(CreatorIdentity? Value, bool IsRedacted);
