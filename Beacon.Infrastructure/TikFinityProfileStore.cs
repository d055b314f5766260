/*
 * Keeps named TikFinity connection profiles as JSON in the repository, while each profile's
 * personal source URL lives in the secret store under a key built from its id. Loading repairs the
 * collection so it has at least one profile and a valid active id, fills in URLs, and may assign a
 * community. Saving validates uniqueness, writes or deletes each secret, then writes the JSON; the
 * lookup and removal methods all start from Load.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class TikFinityProfileStore : ITikFinityProfileStore
{
    private IBeaconRepository _repository;
    private ISecretStore _secrets;
    private const string Key = "tikfinity.connection.profiles";

    public TikFinityProfileStore(IBeaconRepository repository, ISecretStore secrets)
    {
        _repository = repository;
        _secrets = secrets;
    }

    /// <summary>
    /// Format "N" writes the id as 32 hex digits without hyphens.
    /// </summary>
    internal static string SourceSecretKey(Guid id) => $"tikfinity.source.{id:N}";

    public async Task<TikFinityProfileCollection> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        var collection = string.IsNullOrWhiteSpace(json)
            ? new TikFinityProfileCollection()
            : JsonSerializer.Deserialize<TikFinityProfileCollection>(json) ?? new TikFinityProfileCollection();
        collection.Profiles ??= [];
        if (collection.Profiles.Count == 0)
        {
            var profile = new TikFinityConnectionProfile { Name = "Main TikTok" };
            collection.Profiles.Add(profile);
            collection.ActiveProfileId = profile.Id;
        }
        // A stale or empty active id falls back to the first profile.
        if (collection.Profiles.All(x => x.Id != collection.ActiveProfileId))
            collection.ActiveProfileId = collection.Profiles[0].Id;
        foreach (var profile in collection.Profiles)
        {
            // The URL always comes from the secret store, replacing whatever the JSON held; a
            // deleted secret leaves it null.
            profile.PersonalSourceUrl = await _secrets.GetAsync(SourceSecretKey(profile.Id), cancellationToken);
        }
        // The seeded profile and repaired active id are written back only when a community was
        // assigned here.
        if (await BackfillCommunityAsync(collection, cancellationToken))
            await SaveAsync(collection, cancellationToken);
        return collection;
    }

    private async Task<bool> BackfillCommunityAsync(
        TikFinityProfileCollection collection, CancellationToken cancellationToken)
    {
        var missing = collection.Profiles.Where(x => x.CommunityId is null).ToList();
        if (missing.Count == 0) return false;
        var communities = await _repository.GetCommunitiesAsync(cancellationToken);
        // Assigns only when exactly one community exists; with none or several, the profiles stay
        // unassigned and nothing is saved.
        if (communities.Count != 1) return false;
        foreach (var profile in missing)
            profile.CommunityId = communities[0].Id;
        return true;
    }

    public async Task SaveAsync(TikFinityProfileCollection profiles, CancellationToken cancellationToken = default)
    {
        profiles.Profiles ??= [];
        // Names must differ after trimming and ignoring case, so "Main" and " main " collide.
        // Validation runs before any write, so a rejected save changes nothing.
        if (profiles.Profiles.GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            throw new InvalidOperationException("Connection profile names must be unique.");
        // Only profiles with both a customer id and a dock id take part in this check, keyed
        // case-insensitively as "customer:dock".
        if (profiles.Profiles
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceCustomerId) && !string.IsNullOrWhiteSpace(x.DockId))
            .GroupBy(x => x.SourceCustomerId + ":" + x.DockId, StringComparer.OrdinalIgnoreCase)
            .Any(x => x.Count() > 1))
            throw new InvalidOperationException("That TikFinity personal source already belongs to another profile.");
        foreach (var profile in profiles.Profiles)
        {
            // Secrets are written before the JSON, and a blank URL removes the profile's secret.
            if (string.IsNullOrWhiteSpace(profile.PersonalSourceUrl))
                await _secrets.DeleteAsync(SourceSecretKey(profile.Id), cancellationToken);
            else
                await _secrets.SaveAsync(
                    SourceSecretKey(profile.Id), profile.PersonalSourceUrl, cancellationToken);
        }
        await _repository.SetSettingAsync(Key, JsonSerializer.Serialize(profiles), cancellationToken);
    }

    public async Task<TikFinityConnectionProfile?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        var collection = await LoadAsync(cancellationToken);
        // Load guarantees that the active id names an existing profile, so this finds one.
        return collection.Profiles.FirstOrDefault(x => x.Id == collection.ActiveProfileId);
    }

    // The personal source URL (held in the secret store) of the profile whose TikFinity source
    // belongs to the given owner, or null: a profile whose source secret is gone, as after a restore
    // from another PC, no longer vouches for its owner.
    public async Task<string?> GetSynchronizationTokenAsync(string ownerUserId, CancellationToken cancellationToken = default)
    {
        var collection = await LoadAsync(cancellationToken);
        return collection.Profiles.FirstOrDefault(x => string.Equals(x.SourceCustomerId, ownerUserId, StringComparison.OrdinalIgnoreCase))?.PersonalSourceUrl;
    }

    public async Task RemoveSourceAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        var collection = await LoadAsync(cancellationToken);
        var profile = collection.Profiles.FirstOrDefault(x => x.Id == profileId);
        // An unknown id leaves storage untouched. Clearing the URL means the following save
        // deletes the secret as well.
        if (profile is null) return;
        profile.PersonalSourceUrl = null;
        profile.SourceCustomerId = null;
        profile.DockId = null;
        profile.WidgetType = null;
        await _secrets.DeleteAsync(SourceSecretKey(profileId), cancellationToken);
        await SaveAsync(collection, cancellationToken);
    }
}
