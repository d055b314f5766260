/*
 * Stores the creator identity as one JSON string under a single settings key through the
 * repository. LoadAsync hides a missing or unreadable value behind a fresh default identity, while
 * LoadPayloadAsync also reports whether anything was stored and marks unparseable JSON separately.
 * RepairAccountAsync builds on that payload so it changes and saves only a readable identity that
 * meets the fallback condition. ClearAsync writes a serialized default identity instead of
 * removing the key.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class CreatorIdentityStore : ICreatorIdentityStore
{
    private const string Key = "creator.identity";
    /// <summary>
    /// Used only when serializing; deserialization here runs with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = false };
    private readonly IBeaconRepository _repository;

    public CreatorIdentityStore(IBeaconRepository repository) => _repository = repository;

    public async Task<CreatorIdentity> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new CreatorIdentity();
        }

        try
        {
            // A stored JSON "null" deserializes to null and also yields a default identity.
            return JsonSerializer.Deserialize<CreatorIdentity>(json) ?? new CreatorIdentity();
        }
        catch (JsonException)
        {
            return new CreatorIdentity();
        }
    }

    public async Task SaveAsync(
        CreatorIdentity identity,
        CancellationToken cancellationToken = default)
    {
        await _repository.SetSettingAsync(
            Key,
            JsonSerializer.Serialize(identity, Options),
            cancellationToken);
    }

    public async Task<CreatorIdentityPayload> LoadPayloadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            // The first argument false means no setting was stored at all.
            return new CreatorIdentityPayload(false, new StoredCreatorIdentity(new CreatorIdentity(), false));
        }

        try
        {
            return new CreatorIdentityPayload(true, new StoredCreatorIdentity(
                JsonSerializer.Deserialize<CreatorIdentity>(json) ?? new CreatorIdentity(), false));
        }
        catch (JsonException)
        {
            // Unparseable JSON is reported as stored but flagged, with no value, rather than
            // replaced by a default.
            return new CreatorIdentityPayload(true, new StoredCreatorIdentity(null, true));
        }
    }

    /// <summary>
    /// HasLegacyFallback holds while the stored active account is still the local fallback account
    /// (Platform.Local) without a real platform id. An unreadable stored identity is never repaired.
    /// </summary>
    public async Task<bool> RepairAccountAsync(
        CreatorRepairCondition condition,
        Action<CreatorIdentity> change,
        CancellationToken cancellationToken = default)
    {
        var payload = await LoadPayloadAsync(cancellationToken);
        if (payload.State is not { IsRedacted: false, Value: { } identity }
            || condition != CreatorRepairCondition.HasLegacyFallback
            || identity.ActiveAccount is not { Platform: Platform.Local, SyncUserId: null })
        {
            return false;
        }

        // The delegate edits the loaded identity in place, and that same object is serialized
        // back.
        change(identity);
        await SaveAsync(identity, cancellationToken);
        return true;
    }

    /// <summary>
    /// Because a default identity is written, a later LoadPayloadAsync reports a stored value.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        SaveAsync(new CreatorIdentity(), cancellationToken);
}
