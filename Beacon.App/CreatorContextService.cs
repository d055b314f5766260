/*
 * Chooses the creator account that data is stored under. Viewer data first tries the community
 * routed from the active profile, then a creator tied to that profile's identity, then the default
 * creator. Workspace work always uses the default creator.
 */
using Beacon.Core;

namespace Beacon.App;

public sealed class CreatorContextService
{
    private readonly IBeaconRepository repository;
    /// <summary>
    /// Null when the repository-only constructor is used, which skips the profile lookup entirely.
    /// </summary>
    private readonly ITikFinityProfileStore? profiles;

    public CreatorContextService(IBeaconRepository repository, ITikFinityProfileStore profiles)
        => (this.repository, this.profiles) = (repository, profiles);

    public CreatorContextService(IBeaconRepository repository) => this.repository = repository;

    public async Task<CreatorAccount> GetViewerDataCreatorAsync(CancellationToken cancellationToken = default)
    {
        var active = profiles is null ? null : await profiles.GetActiveAsync(cancellationToken);
        var routed = await repository.GetCommunityAsync(active?.CommunityId, cancellationToken);
        if (routed is not null)
        {
            return routed;
        }
        if (active is not null)
        {
            // The profile Id is formatted with "N" (32 hex digits, no hyphens), so a given profile
            // always yields the same identity key.
            return await repository.GetOrCreateCreatorForIdentityAsync(
                Platform.TikTok,
                $"tikfinity-profile:{active.Id:N}",
                active.Name,
                cancellationToken);
        }
        return await repository.GetOrCreateCreatorAsync(cancellationToken);
    }

    public Task<CreatorAccount> GetWorkspaceCreatorAsync(CancellationToken cancellationToken = default)
        => repository.GetOrCreateCreatorAsync(cancellationToken);
}
