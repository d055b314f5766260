/*
 * Builds a creator's community history: one recap per logical live, plus live titles, viewer
 * aliases and per-live activity counts. Database work runs first: EF Core loads the sessions that
 * ended normally and are not simulated, then raw SQLite queries and EF queries fetch per-viewer
 * activity aggregates, approved memories, profiles, coverage gaps and platform identities. The
 * in-memory pass drops near-identical duplicate sessions and merges close sessions into clusters
 * keyed by their first session's Id. It then assigns memories to clusters and builds each recap.
 * Times cross the SQL boundary as Julian day numbers, converted by ToJulian and FromJulian.
 */
using Beacon.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public static class CommunityHistoryReader
{
    public static async Task<CommunityHistory> LoadAsync(
        BeaconDbContext db,
        Guid creatorId,
        CancellationToken ct = default)
    {
        // Filtering runs in the database and sorting runs in memory after ToListAsync. The
        // StartedAt, EndedAt, Id order makes the duplicate pass below keep the earliest of any
        // matching sessions.
        var sessions = (await db.StreamSessions
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId
                && !x.IsSimulated
                && x.EndState == SessionEndState.Normal
                && x.EndedAt != null)
            .ToListAsync(ct))
            .OrderBy(x => x.StartedAt)
            .ThenBy(x => x.EndedAt)
            .ThenBy(x => x.Id)
            .ToArray();

        // Returning here also keeps the Min and Max calls below from running on an empty array,
        // which would throw.
        if (sessions.Length == 0)
            return new CommunityHistory(
                Array.Empty<LiveRecap>(),
                new Dictionary<Guid, string>(),
                new Dictionary<Guid, string[]>());

        // Produces one row per session, viewer and event type, with a count and the first and last
        // times as Julian days. Only activity inside the session's window is counted, and sessions
        // with a null EndedAt have no upper bound. EndState is not filtered, so rows can belong to
        // sessions absent from the loaded list.
        var activityCounts = await db.Database
            .SqlQueryRaw<ActivityAggregate>(
                """
                SELECT a.StreamSessionId AS SessionId, a.ViewerProfileId AS ViewerId,
                       a.EventType AS EventType, COUNT(*) AS Count,
                       MIN(julianday(a.OccurredAt)) AS FirstJulian, MAX(julianday(a.OccurredAt)) AS LastJulian
                FROM ViewerSessionActivities a JOIN StreamSessions s ON s.Id = a.StreamSessionId
                WHERE a.CreatorAccountId = $creator AND s.CreatorAccountId = $creator
                  AND s.IsSimulated = 0
                  AND julianday(a.OccurredAt) >= julianday(s.StartedAt)
                  AND (s.EndedAt IS NULL OR julianday(a.OccurredAt) <= julianday(s.EndedAt))
                GROUP BY a.StreamSessionId, a.ViewerProfileId, a.EventType
                """,
                new SqliteParameter("$creator", creatorId))
            .ToListAsync(ct);
        // Folds event types into one span per session and viewer. For example, chat at 2.0–2.1 and
        // gifts at 2.05–2.3 give First 2.0 and Last 2.3.
        var attendance = activityCounts
            .GroupBy(x => (x.SessionId, x.ViewerId))
            .Select(group => new Attendance
            {
                SessionId = group.Key.SessionId,
                ViewerId = group.Key.ViewerId,
                FirstJulian = group.Min(x => x.FirstJulian),
                LastJulian = group.Max(x => x.LastJulian)
            })
            .ToArray();

        var completedSessionIds = sessions.Select(x => x.Id).ToHashSet();
        // Restricted to the loaded sessions; these rows feed the duplicate keys and the final
        // ActivityCounts.
        var completedActivityCounts = activityCounts
            .Where(x => completedSessionIds.Contains(x.SessionId))
            .ToArray();
        var firstSessionTime = sessions.Min(x => x.StartedAt);
        // The query filter guarantees EndedAt is set, so the null-forgiving access cannot fail
        // here.
        var lastSessionTime = sessions.Max(x => x.EndedAt!.Value);

        // Takes unarchived memories approved anywhere in the overall span. Those falling between
        // clusters are discarded during assignment below.
        var savedMemories = await db.Database
            .SqlQueryRaw<SavedMemory>(
                """
                SELECT m.Id AS MemoryId, m.ViewerProfileId AS ViewerId, m.Summary AS Summary,
                       julianday(m.ApprovedAt) AS ApprovedJulian
                FROM ViewerMemories m
                WHERE m.CreatorAccountId = $creator AND m.IsArchived = 0
                  AND julianday(m.ApprovedAt) >= $first AND julianday(m.ApprovedAt) <= $last
                """,
                new SqliteParameter("$creator", creatorId),
                new SqliteParameter("$first", ToJulian(firstSessionTime)),
                new SqliteParameter("$last", ToJulian(lastSessionTime)))
            .ToListAsync(ct);
        // Includes viewers seen only in sessions outside the loaded list, because their attendance
        // is still needed to find earlier activity.
        var neededViewerIds = attendance.Select(x => x.ViewerId)
            .Concat(savedMemories.Select(x => x.ViewerId))
            .Distinct()
            .ToArray();
        
        // Skips the query when there are no ids. Viewers without a profile row for this creator
        // are filtered out later through people.ContainsKey.
        var personRows = neededViewerIds.Length == 0
            ? new List<PersonRow>()
            : await db.ViewerProfiles
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && neededViewerIds.Contains(x.Id))
            .Select(x => new PersonRow
            {
                Id = x.Id,
                DisplayName = x.DisplayName,
                Username = x.Username,
                Nickname = x.Nickname
            })
            .ToListAsync(ct);
        var people = personRows.ToDictionary(x => x.Id);

        var completedIds = sessions.Select(x => x.Id).ToArray();
        var gaps = await db.SessionCoverageGaps
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId
                && completedIds.Contains(x.StreamSessionId))
            .ToListAsync(ct);

        var aliasRows = neededViewerIds.Length == 0
            ? new List<AliasRow>()
            : await db.ViewerPlatformIdentities
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId
                && neededViewerIds.Contains(x.ViewerProfileId))
            .Select(x => new AliasRow
            {
                ViewerProfileId = x.ViewerProfileId,
                Username = x.Username,
                DisplayName = x.DisplayName
            })
            .ToListAsync(ct);

        // Merges each viewer's platform usernames and display names, drops blank values and exact
        // duplicates. Viewers with no identity rows get no entry.
        var aliases = aliasRows
            .GroupBy(x => x.ViewerProfileId)
            .ToDictionary(
                g => g.Key,
                g => g.SelectMany(x => new[] { x.Username, x.DisplayName })
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToArray());

        // The token only prevents the work from starting; the lambda itself never checks it.
        return await Task.Run(() =>
        {
            var bySession = attendance
                .Where(x => people.ContainsKey(x.ViewerId))
                .ToLookup(x => x.SessionId);
            // Sorted by LastJulian so that LastOrDefault below finds the most recent attendance
            // ending before a cluster starts. It spans every session returned by the activity
            // query.
            var boundsByViewer = attendance
                .Where(x => people.ContainsKey(x.ViewerId))
                .GroupBy(x => x.ViewerId)
                .ToDictionary(
                    x => x.Key,
                    x => x.OrderBy(row => row.LastJulian).ToArray());
            // Built from all activity rows, not only completed sessions, so it holds each viewer's
            // earliest observed activity.
            var firstActivityByViewer = activityCounts
                .GroupBy(x => x.ViewerId)
                .ToDictionary(x => x.Key, x => x.Min(row => row.FirstJulian));
            var gapLookup = gaps.ToLookup(x => x.StreamSessionId);
            var sessionMap = new Dictionary<Guid, Guid>();
            var activeSessions = new List<StreamSession>();
            var activeByPresence = new Dictionary<string, List<StreamSession>>(StringComparer.Ordinal);
            foreach (var session in sessions)
            {
                // The key joins sorted viewer spans (round-trip "R" format) with per-event counts.
                // Two sessions collide only when attendees, times and counts all match. Sessions
                // with no activity all share the key "#".
                var attendanceKey = string.Join('|', bySession[session.Id]
                    .OrderBy(x => x.ViewerId)
                    .Select(x => $"{x.ViewerId:N}:{x.FirstJulian:R}:{x.LastJulian:R}"));
                var activityKey = string.Join('|', completedActivityCounts
                    .Where(x => x.SessionId == session.Id)
                    .OrderBy(x => x.ViewerId)
                    .ThenBy(x => x.EventType)
                    .Select(x => $"{x.ViewerId:N}:{x.EventType}:{x.Count}"));
                var key = $"{attendanceKey}#{activityKey}";
                if (!activeByPresence.TryGetValue(key, out var matches))
                    activeByPresence[key] = matches = [];
                // A session is skipped when an earlier one with the same key started and ended
                // within 2 seconds of it. For example, 10:00:00–11:00:00 is kept and
                // 10:00:01–11:00:02 is dropped.
                var exists = matches.Any(existing =>
                    Math.Abs((existing.StartedAt - session.StartedAt).TotalSeconds) <= 2
                    && Math.Abs((existing.EndedAt!.Value - session.EndedAt!.Value).TotalSeconds) <= 2);
                if (exists)
                    continue;
                matches.Add(session);
                activeSessions.Add(session);
            }
            var logicalClusters = new List<List<StreamSession>>();
            foreach (var session in activeSessions.OrderBy(x => x.StartedAt).ThenBy(x => x.EndedAt))
            {
                // A session opens a new cluster only if it starts strictly after the current
                // cluster's latest end plus the continuation window. Overlapping sessions, and
                // sessions starting exactly at that limit, join the current cluster.
                if (logicalClusters.Count == 0 || session.StartedAt > logicalClusters[^1].Max(x => x.EndedAt!.Value)
                    + CommunityBuilder.LogicalSessionContinuationWindow)
                    logicalClusters.Add([session]);
                else
                    logicalClusters[^1].Add(session);
            }
            // Sessions dropped as duplicates get no entry, so their activity is left out of
            // ActivityCounts.
            foreach (var cluster in logicalClusters)
                foreach (var session in cluster)
                    sessionMap[session.Id] = cluster[0].Id;

            // Every cluster gets an entry, even one with no memories, so the savedByCluster lookups
            // below never throw.
            var savedByCluster = logicalClusters.ToDictionary(c => c[0].Id, _ => new List<SavedMemory>());
            // Each new cluster starts after the previous cluster's latest end, so these (id,
            // start, end) bounds ascend. The sweep below depends on that order.
            var clusterBounds = logicalClusters.Select(c => (c[0].Id,
                ToJulian(c.Min(s => s.StartedAt)), ToJulian(c.Max(s => s.EndedAt!.Value)))).ToArray();
            // Two-pointer sweep over memories sorted by approval time. With clusters [1,2] and
            // [5,6], a memory at 3 moves the pointer to the second cluster but is dropped because
            // 3 < 5, while a memory at 5.5 is assigned.
            var boundsIndex = 0;
            foreach (var memory in savedMemories
                .Where(x => people.ContainsKey(x.ViewerId))
                .DistinctBy(x => x.MemoryId)
                .OrderBy(x => x.ApprovedJulian))
            {
                while (boundsIndex < clusterBounds.Length
                    && memory.ApprovedJulian > clusterBounds[boundsIndex].Item3)
                    boundsIndex++;
                if (boundsIndex < clusterBounds.Length
                    && memory.ApprovedJulian >= clusterBounds[boundsIndex].Item2)
                    savedByCluster[clusterBounds[boundsIndex].Item1].Add(memory);
            }

            var recaps = new List<LiveRecap>();
            foreach (var cluster in logicalClusters)
            {
                var startedAt = cluster.Min(s => s.StartedAt);
                var endedAt = cluster.Max(s => s.EndedAt!.Value);
                var recapPeople = new List<LiveRecapPerson>();
                // Combines a viewer's spans across the cluster's sessions into one row spanning
                // the earliest first time to the latest last time.
                foreach (var group in cluster.SelectMany(session => bySession[session.Id])
                             .GroupBy(x => x.ViewerId).Select(group => new Attendance
                             {
                                 SessionId = cluster[0].Id,
                                 ViewerId = group.Key,
                                 FirstJulian = group.Min(x => x.FirstJulian),
                                 LastJulian = group.Max(x => x.LastJulian)
                             }))
                {
                    // The indexer is safe because bySession kept only viewers present in people.
                    var profile = people[group.ViewerId];
                    var joined = FromJulian(group.FirstJulian);
                    var startedJulian = ToJulian(startedAt);
                    // Finds the latest attendance ending before the cluster starts. Joining at day
                    // 40 19:00 after ending at day 10 18:00 gives 30.04 days, floored to 30.
                    var priorBounds = boundsByViewer[group.ViewerId]
                        .LastOrDefault(x => x.LastJulian < startedJulian);
                    var previous = priorBounds is null ? (DateTimeOffset?)null : FromJulian(priorBounds.LastJulian);
                    // Uses the nickname, or else the display name, stripped of symbols, and falls
                    // back to the username when the result is blank. The handle is "@" plus the
                    // username without leading @ signs.
                    var displayNickname = ViewerDisplayText.WithoutSymbols(string.IsNullOrWhiteSpace(
                        profile.Nickname) ? profile.DisplayName : profile.Nickname);
                    recapPeople.Add(new(profile.Id, string.IsNullOrWhiteSpace(displayNickname)
                        ? profile.Username : displayNickname, "@" + profile.Username.TrimStart('@'), joined,
                        previous is null ? null : (int)Math.Floor((joined - previous.Value).TotalDays), previous,
                        FromJulian(firstActivityByViewer[group.ViewerId])));
                }
                // A viewer counts as new only with no earlier attendance and a first-ever activity
                // inside this cluster.
                var newPeople = recapPeople.Where(x => x.PreviousActivityAt is null
                    && x.FirstActivityAt >= startedAt && x.FirstActivityAt <= endedAt).ToArray();
                var comebackPeople = recapPeople.Where(x => x.DaysSincePreviousActivity >= 30).ToArray();
                var memories = savedByCluster[cluster[0].Id]
                    .Select(x =>
                {
                    var p = people[x.ViewerId];
                    var displayNickname = ViewerDisplayText.WithoutSymbols(string.IsNullOrWhiteSpace(
                        p.Nickname) ? p.DisplayName : p.Nickname);
                    return new LiveRecapMemory(x.MemoryId, p.Id, string.IsNullOrWhiteSpace(displayNickname)
                        ? p.Username : displayNickname, "@" + p.Username.TrimStart('@'), x.Summary,
                        FromJulian(x.ApprovedJulian));
                }).ToArray();
                var recapGaps = cluster.SelectMany(session => gapLookup[session.Id]).OrderBy(x => x.StartedAt)
                    .Select(x => new LiveRecapCoverageGap(x.Platform, x.StartedAt, x.EndedAt)).ToArray();
                // Returning means 30 days or fewer since the last activity, while comeback means
                // 30 or more. The fourth count is everyone else, for example viewers with no
                // earlier attendance whose first activity predates the cluster.
                var returningCount = recapPeople.Count(x => x.DaysSincePreviousActivity is not null
                    && x.DaysSincePreviousActivity.Value <= 30);
                var recap = new LiveRecap(cluster[0].Id, startedAt, endedAt, recapPeople.Count,
                    returningCount, newPeople.Length,
                    recapPeople.Count - returningCount - newPeople.Length,
                    comebackPeople.Length, memories.Length, memories.Select(x => x.ViewerId).Distinct().Count(),
                    newPeople, comebackPeople, memories)
                {
                    People = recapPeople.OrderBy(x => x.ObservedAt).ToArray(),
                    CoverageGaps = recapGaps
                };
                recaps.Add(recap);
            }
            // The title is the LiveType of the latest-starting session in the cluster that has a
            // non-blank one. Clusters where none do get no entry.
            var titles = logicalClusters.Select(cluster => (cluster[0].Id, cluster
                .OrderByDescending(x => x.StartedAt).Select(x => x.LiveType)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)))).Where(x => x.Item2 != null)
                .ToDictionary(x => x.Id, x => x.Item2!);

            // Recaps are ordered by most recent end. ActivityCounts sums counts per cluster,
            // viewer and event type, and casts the stored integer to ChatEventType.
            return new CommunityHistory(recaps.OrderByDescending(x => x.EndedAt).ToArray(), titles, aliases)
            {
                ActivityCounts = completedActivityCounts
                    .Where(x => people.ContainsKey(x.ViewerId) && sessionMap.ContainsKey(x.SessionId))
                    .GroupBy(x => (ClusterId: sessionMap[x.SessionId], x.ViewerId, x.EventType))
                    .Select(x => new CommunityActivityCount(x.Key.ClusterId, x.Key.ViewerId, (ChatEventType)x.Key.EventType,
                        x.Sum(row => row.Count))).ToArray()
            };
        }, ct);
    }

    /// <summary>
    /// The Julian day at the Unix epoch is 2440587.5, matching SQLite's julianday. For example,
    /// 1970-01-02T00:00Z gives 2440588.5.
    /// </summary>
    internal static double ToJulian(DateTimeOffset at) =>
        2440587.5 + (at.ToUniversalTime() - DateTimeOffset.UnixEpoch).TotalDays;

    /// <summary>
    /// Inverse of ToJulian, rounded to the nearest millisecond to absorb floating-point error.
    /// </summary>
    internal static DateTimeOffset FromJulian(double julian) =>
        DateTimeOffset.UnixEpoch.AddMilliseconds(Math.Round((julian - 2440587.5) * 86400000));

    /// <summary>
    /// A viewer's span within one session, or within one cluster when rebuilt for a recap. The
    /// times are Julian days.
    /// </summary>
    public sealed class Attendance
    {
        public Guid SessionId { get; set; }
        public Guid ViewerId { get; set; }
        public double FirstJulian { get; set; }
        public double LastJulian { get; set; }
    }

    /// <summary>
    /// Filled by SqlQueryRaw, so the property names must match the column aliases in the memory
    /// query.
    /// </summary>
    public sealed class SavedMemory
    {
        public Guid MemoryId { get; set; }
        public Guid ViewerId { get; set; }
        public string Summary { get; set; } = string.Empty;
        public double ApprovedJulian { get; set; }
    }

    /// <summary>
    /// Filled by SqlQueryRaw from the activity query's aliases. EventType stays an integer until it
    /// is cast to ChatEventType.
    /// </summary>
    public sealed class ActivityAggregate
    {
        public Guid SessionId { get; set; }
        public Guid ViewerId { get; set; }
        public int EventType { get; set; }
        public int Count { get; set; }
        public double FirstJulian { get; set; }
        public double LastJulian { get; set; }
    }

    public sealed class PersonRow
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string? Nickname { get; set; }
    }

    public sealed class AliasRow
    {
        public Guid ViewerProfileId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }
}
