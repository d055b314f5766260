/*
 * Reads one creator's viewer identities and profiles with no-tracking queries, each on a lease
 * that is disposed when the method ends. Only the creator filter runs in the database; text search
 * and sorting run in memory on the loaded rows.
 */
using System.Linq;
using System.Threading;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    private async Task<IReadOnlyList<ViewerPlatformIdentity>> ListViewerIdentitiesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Identities are ordered by the platform's numeric value, then oldest LastSeenAt first.
        return (await lease.Db.ViewerPlatformIdentities.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .ToListAsync(cancellationToken))
            .OrderBy(x => (int)x.Platform)
            .ThenBy(x => x.LastSeenAt)
            .ToList();
    }

    private async Task<IReadOnlyList<ViewerProfile>> SearchViewerProfilesAsync(Guid creatorId, string? search, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // A null or blank search returns every profile; otherwise " ann " is trimmed to "ann".
        var normalized = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        var results = await lease.Db.ViewerProfiles.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .ToListAsync(cancellationToken);
        // Newest LastSeenAt comes first; ties sort by display name, ignoring case.
        return (normalized is null ? results : results.Where(x => MatchesViewerSearch(x, normalized)).ToList())
            .OrderByDescending(x => x.LastSeenAt)
            .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
