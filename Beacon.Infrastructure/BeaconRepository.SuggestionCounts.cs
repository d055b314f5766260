/*
 * Counts a creator's memory suggestions that still await action: pending ones, plus snoozed ones
 * whose snooze has no end time or has already passed. Each method loads only pending and snoozed
 * rows, without change tracking, and then applies the snooze-time test in memory against one UTC
 * reading.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    public async Task<int> CountPendingSuggestionsAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var suggestions = await lease.Db.MemorySuggestions
            .Where(x => x.CreatorAccountId == creatorId && (x.Status == SuggestionStatus.Pending || x.Status == SuggestionStatus.Snoozed))
            .Select(x => new { x.Status, x.SnoozedUntil })
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;

        // A snoozed suggestion whose snooze ended an hour ago is counted, while one snoozed until
        // tomorrow is not.
        return suggestions.Count(x => x.Status == SuggestionStatus.Pending || (x.Status == SuggestionStatus.Snoozed && (x.SnoozedUntil == null || x.SnoozedUntil <= now)));
    }

    public async Task<IReadOnlyDictionary<Guid, int>> CountPendingSuggestionsByViewerAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var suggestions = await lease.Db.MemorySuggestions
            .Where(x => x.CreatorAccountId == creatorId && (x.Status == SuggestionStatus.Pending || x.Status == SuggestionStatus.Snoozed))
            .Select(x => new { x.ViewerProfileId, x.Status, x.SnoozedUntil })
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;

        return suggestions
            .Where(x => x.Status == SuggestionStatus.Pending || (x.Status == SuggestionStatus.Snoozed && (x.SnoozedUntil == null || x.SnoozedUntil <= now)))
            .GroupBy(x => x.ViewerProfileId)
            .ToDictionary(group => group.Key, group => group.Count());
    }
}
