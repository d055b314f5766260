using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// Keeps the creator identity as one JSON string under a single settings key.
/// </summary>
public sealed class CreatorIdentityStore : ICreatorIdentityStore
{
    private const string Key = "creator.identity";
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = false };
    private readonly IBeaconRepository _repository;

    public CreatorIdentityStore(IBeaconRepository repository) => _repository = repository;

    public async Task<CreatorIdentity> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        // A missing, blank or unreadable setting always yields a default identity, so loading
        // never throws for bad stored data.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new CreatorIdentity();
        }

        try
        {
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

    /// <summary>
    /// Clearing writes a default identity rather than deleting the key, and LoadAsync then reads it
    /// back as a default.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        SaveAsync(new CreatorIdentity(), cancellationToken);
}
