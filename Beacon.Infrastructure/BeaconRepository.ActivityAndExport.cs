/*
 * Stores and queries per-session viewer activity, coverage gaps, stream session end states and
 * key-value settings, and builds recaps and JSON exports from them. Each method opens its own
 * lease through OpenAsync, works on lease.Db and commits through SaveAsync before the lease is
 * disposed, so tracked entities never outlive one call. Queries filter by creator id, except the
 * settings lookups, which match only the key. Recaps are built by collecting sessions, activities,
 * memories, gaps and profiles in several queries, then passing them to LiveRecapBuilder on a
 * thread-pool task.
 */
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    /// <summary>
    /// Builds one recap per selected session, newest first. Only real sessions count: not
    /// simulated, ended with Normal state, and with an EndedAt value. The optional sessionId
    /// filter, the ordering and the limit run in memory after all matching sessions load. Example:
    /// with limit 2 and sessions ending at 10:00, 11:00 and 12:00, the 12:00 and 11:00 sessions are
    /// returned. A sessionId yields at most that session, or nothing if it is not a normally ended
    /// one.
    /// </summary>
    async Task<IReadOnlyList<LiveRecap>> ReadRecapsAsync(Guid creatorId, int limit, Guid? sessionId, CancellationToken cancellationToken = default)
    {
        // A zero or negative limit returns an empty list before any database work.
        if (limit <= 0) return [];
        await using var lease = await OpenAsync(cancellationToken);
        var sessions = await lease.Db.StreamSessions.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && !x.IsSimulated && x.EndState == SessionEndState.Normal && x.EndedAt != null)
            .ToListAsync(cancellationToken);
        // Sessions with the same EndedAt are ordered by the later StartedAt first.
        var selected = sessions
            .Where(x => !sessionId.HasValue || x.Id == sessionId)
            .OrderByDescending(x => x.EndedAt).ThenByDescending(x => x.StartedAt)
            .Take(limit).ToArray();
        if (selected.Length == 0) return [];
        var selectedSessionIds = selected.Select(x => x.Id).ToArray();
        // These rows only decide which viewers appear in the selected sessions.
        var activityRows = await lease.Db.ViewerSessionActivities.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && selectedSessionIds.Contains(x.StreamSessionId))
            .ToListAsync(cancellationToken);
        var observedViewerIds = activityRows.Select(x => x.ViewerProfileId).Distinct().ToArray();
        // Loads every activity row for those viewers across all of the creator's sessions, not
        // just the selected ones. The builder can therefore see each viewer's earlier history. An
        // empty id list skips the query.
        var activities = observedViewerIds.Length == 0
            ? new List<ViewerSessionActivity>()
            : await lease.Db.ViewerSessionActivities.AsNoTracking()
                .Where(x => x.CreatorAccountId == creatorId && observedViewerIds.Contains(x.ViewerProfileId))
                .ToListAsync(cancellationToken);
        // All of the creator's memories load, whatever viewer they belong to.
        var memories = await lease.Db.ViewerMemories.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .ToListAsync(cancellationToken);
        var coverageGaps = await lease.Db.SessionCoverageGaps.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && selectedSessionIds.Contains(x.StreamSessionId))
            .ToListAsync(cancellationToken);
        // Profiles are needed for viewers seen in the selected sessions and for any viewer with a
        // memory. Duplicates are removed first.
        var neededViewerIds = observedViewerIds.Concat(memories.Select(x => x.ViewerProfileId)).Distinct().ToArray();
        var viewers = neededViewerIds.Length == 0
            ? new List<ViewerProfile>()
            : await lease.Db.ViewerProfiles.AsNoTracking()
                .Where(x => x.CreatorAccountId == creatorId && neededViewerIds.Contains(x.Id))
                .ToListAsync(cancellationToken);
        // The token only stops the task if it is cancelled before the task starts. Each builder
        // call gets the same full lists, and output order matches the selected order.
        return await Task.Run(() =>
            selected.Select(session => LiveRecapBuilder.Build(session, activities, viewers, memories, coverageGaps)).ToArray(), cancellationToken);
    }
    /// <summary>
    /// Adds a gap only when no open gap (EndedAt null) exists for this creator, session and
    /// platform. A repeat call while one is open changes nothing, and the later startedAt is
    /// dropped.
    /// </summary>
    public async Task OpenSessionCoverageGapAsync(Guid creatorId, Guid sessionId, Platform platform, DateTimeOffset startedAt, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        if (!await lease.Db.SessionCoverageGaps.AnyAsync(x => x.CreatorAccountId == creatorId && x.StreamSessionId == sessionId && x.Platform == platform && x.EndedAt == null, cancellationToken))
        {
            lease.Db.SessionCoverageGaps.Add(new SessionCoverageGap { CreatorAccountId = creatorId, StreamSessionId = sessionId, Platform = platform, StartedAt = startedAt });
            await SaveAsync(lease.Db, cancellationToken);
        }
    }
    public async Task CloseSessionCoverageGapAsync(Guid creatorId, Guid sessionId, Platform platform, DateTimeOffset endedAt, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Open gaps are sorted in memory, and the most recently started one is closed. With no
        // open gap, nothing changes.
        var gap = (await lease.Db.SessionCoverageGaps.Where(x => x.CreatorAccountId == creatorId && x.StreamSessionId == sessionId && x.Platform == platform && x.EndedAt == null).ToListAsync(cancellationToken)).OrderByDescending(x => x.StartedAt).FirstOrDefault();
        if (gap != null)
        {
            // Clamps the end so a gap never ends before it starts. Example: a start of 10:05 and
            // an endedAt of 10:03 store 10:05, a zero-length gap.
            gap.EndedAt = endedAt < gap.StartedAt ? gap.StartedAt : endedAt;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    /// <summary>
    /// Sets the end time and Normal state whatever the earlier state, which makes the session
    /// eligible for ReadRecapsAsync. An unknown session id, or one owned by another creator, is
    /// ignored.
    /// </summary>
    public async Task CompleteStreamSessionAsync(Guid creatorId, Guid sessionId, DateTimeOffset endedAt, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var session = await lease.Db.StreamSessions.FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == sessionId, cancellationToken);
        if (session != null)
        {
            session.EndedAt = endedAt;
            session.EndState = SessionEndState.Normal;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    public async Task RecoverStreamSessionAsync(Guid creatorId, Guid sessionId, DateTimeOffset recoveredAt, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var session = await lease.Db.StreamSessions.FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == sessionId, cancellationToken);
        // Acts only on sessions in the Unclean state. It stamps RecoveredAt and EndedAt but leaves
        // EndState Unclean, so ReadRecapsAsync still excludes the session.
        if (session is { EndState: SessionEndState.Unclean })
        {
            session.RecoveredAt = recoveredAt;
            session.EndedAt = recoveredAt;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    public async Task SaveActivityAsync(ViewerSessionActivity activity, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // The viewer step runs first. The activity is added only if the session also belongs to
        // this creator. Otherwise InvalidOperationException is thrown and nothing is added.
        await EnsureViewerAsync(lease.Db, activity.CreatorAccountId, activity.ViewerProfileId, cancellationToken);
        if (!await lease.Db.StreamSessions.AnyAsync(x => x.CreatorAccountId == activity.CreatorAccountId && x.Id == activity.StreamSessionId, cancellationToken))
            throw new InvalidOperationException("Stream session not found.");
        lease.Db.ViewerSessionActivities.Add(activity);
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>
    /// Sets the displayed flag on one activity row and can be called repeatedly. A missing row, or
    /// one owned by another creator, is ignored.
    /// </summary>
    public async Task MarkActivityCardDisplayedAsync(Guid creatorId, Guid activityId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var activity = await lease.Db.ViewerSessionActivities.FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == activityId, cancellationToken);
        if (activity != null)
        {
            activity.CardDisplayed = true;
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    /// <summary>
    /// True when any activity row for this viewer in this session has been marked displayed,
    /// whatever its event type.
    /// </summary>
    public async Task<bool> WasCardDisplayedAsync(Guid creatorId, Guid sessionId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await lease.Db.ViewerSessionActivities.AnyAsync(x =>
            x.CreatorAccountId == creatorId && x.StreamSessionId == sessionId && x.ViewerProfileId == viewerId && x.CardDisplayed, cancellationToken);
    }

    /// <summary>
    /// Like WasCardDisplayedAsync, but only rows of the given event type count.
    /// </summary>
    public async Task<bool> WasCardDisplayedForEventAsync(Guid creatorId, Guid sessionId, Guid viewerId, ChatEventType eventType, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await lease.Db.ViewerSessionActivities.AnyAsync(x =>
            x.CreatorAccountId == creatorId && x.StreamSessionId == sessionId && x.ViewerProfileId == viewerId
            && x.EventType == eventType && x.CardDisplayed, cancellationToken);
    }

    /// <summary>
    /// Any recorded activity row counts, displayed or not.
    /// </summary>
    public async Task<bool> WasViewerActiveAsync(Guid creatorId, Guid sessionId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await lease.Db.ViewerSessionActivities.AnyAsync(x =>
            x.CreatorAccountId == creatorId && x.StreamSessionId == sessionId && x.ViewerProfileId == viewerId, cancellationToken);
    }

    public async Task<bool> WasViewerEventObservedAsync(Guid creatorId, Guid sessionId, Guid viewerId, ChatEventType eventType, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await lease.Db.ViewerSessionActivities.AnyAsync(x =>
            x.CreatorAccountId == creatorId && x.StreamSessionId == sessionId && x.ViewerProfileId == viewerId
            && x.EventType == eventType, cancellationToken);
    }

    /// <summary>
    /// Looks across all sessions and returns the latest OccurredAt among displayed rows. The
    /// maximum is computed in memory, and the result is null when there are none.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastCardDisplayedAtAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var times = await lease.Db.ViewerSessionActivities.Where(x =>
            x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId && x.CardDisplayed)
            .Select(x => x.OccurredAt)
            .ToListAsync(cancellationToken);
        return times.Count == 0 ? null : times.Max();
    }

    /// <summary>
    /// Viewers with at least one note or tag. The set removes viewers that have both.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GetViewerIdsWithCreatorContextAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var noted = await lease.Db.ViewerNotes.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .Select(x => x.ViewerProfileId)
            .Distinct()
            .ToListAsync(cancellationToken);
        var tagged = await lease.Db.ViewerTags.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .Select(x => x.ViewerProfileId)
            .Distinct()
            .ToListAsync(cancellationToken);
        return noted.Concat(tagged).ToHashSet();
    }

    public async Task<int> CountActiveRemindersAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Counts only reminders not yet resolved.
        return await lease.Db.ViewerReminders.CountAsync(x => x.CreatorAccountId == creatorId && !x.IsResolved, cancellationToken);
    }

    /// <summary>
    /// Settings are global: the lookup uses only the key and returns null when the key is absent.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var setting = await lease.Db.AppSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key, cancellationToken);
        return setting?.Value;
    }

    public async Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var setting = await lease.Db.AppSettings.FirstOrDefaultAsync(x => x.Key == key, cancellationToken);
        // Inserts or updates. A new row is created without setting UpdatedAt here, while an update
        // stamps UtcNow.
        if (setting == null)
            lease.Db.Add(new AppSetting { Key = key, Value = value });
        else
        {
            setting.Value = value;
            setting.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>
    /// Throws InvalidOperationException when GetViewerAsync returns null. Otherwise the viewer is
    /// serialized with the shared JsonOptions.
    /// </summary>
    public async Task<string> ExportViewerAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default) =>
        JsonSerializer.Serialize(await GetViewerAsync(creatorId, viewerId, cancellationToken) ?? throw new InvalidOperationException("Viewer not found."), JsonOptions);

    /// <summary>
    /// Serializes whatever GetViewersAsync returns for the creator, called with null as its second
    /// argument, using the same JsonOptions.
    /// </summary>
    public async Task<string> ExportAllViewerDataAsync(Guid creatorId, CancellationToken cancellationToken = default) =>
        JsonSerializer.Serialize(await GetViewersAsync(creatorId, null, cancellationToken), JsonOptions);
}
