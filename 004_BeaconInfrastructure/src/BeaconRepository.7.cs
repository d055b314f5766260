using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    private async Task<IReadOnlyList<ViewerPlatformIdentity>> GetViewerPlatformIdentitiesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var identities = await db.Db.PlatformIdentities
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .OrderBy(x => x.Platform)
            .ThenBy(x => x.PlatformUserId)
            .ToListAsync(cancellationToken);

        // A stored profile URL that is not a valid absolute URI becomes null instead of failing
        // the whole list.
        return identities.Select(x => new ViewerPlatformIdentity(
            x.Platform,
            x.PlatformUserId,
            Uri.TryCreate(x.ProfileUrl, UriKind.Absolute, out var uri) ? uri : null,
            x.LastSeenAt)).ToArray();
    }

    public async Task<int> GetPendingSuggestionCountAsync(Guid creatorId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var suggestions = await db.Db.MemorySuggestions
            .Where(x => x.CreatorAccountId == creatorId && (x.Status == SuggestionStatus.Pending || x.Status == SuggestionStatus.Snoozed))
            .Select(x => new { x.Status, x.SnoozedUntil })
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // The snooze check runs in memory after the query, so both the database filter and this
        // one must keep the same statuses; time is read once so every row is judged against the
        // same instant.
        var now = DateTimeOffset.UtcNow;

        // A snoozed suggestion with no end time counts as open, as does one whose snooze ends
        // exactly now.
        return suggestions.Count(x => x.Status == SuggestionStatus.Pending || (x.Status == SuggestionStatus.Snoozed && (x.SnoozedUntil == null || x.SnoozedUntil <= now)));
    }

    /// <summary>
    /// Viewers with no open suggestions get no entry, so callers should treat a missing key as
    /// zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetPendingSuggestionCountsByViewerAsync(Guid creatorId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var suggestions = await db.Db.MemorySuggestions
            .Where(x => x.CreatorAccountId == creatorId && (x.Status == SuggestionStatus.Pending || x.Status == SuggestionStatus.Snoozed))
            .Select(x => new { x.ViewerProfileId, x.Status, x.SnoozedUntil })
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // Rows share one clock reading, so a snooze cannot expire partway through grouping.
        var now = DateTimeOffset.UtcNow;

        return suggestions
            .Where(x => x.Status == SuggestionStatus.Pending || (x.Status == SuggestionStatus.Snoozed && (x.SnoozedUntil == null || x.SnoozedUntil <= now)))
            .GroupBy(x => x.ViewerProfileId)
            .ToDictionary(group => group.Key, group => group.Count());
    }
}
