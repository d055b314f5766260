/*
 * Stores the per-viewer reminders, notes and tags a creator keeps, and that creator's stream
 * sessions, through EF Core. Each method opens its own lease with OpenAsync, works on lease.Db and
 * disposes the lease when it returns, so no context outlives a call. Writes check the text first,
 * make sure the owning creator or viewer exists, trim and stamp timestamps, then persist with
 * SaveAsync. Reads use AsNoTracking and hand back detached entities, while updates load a tracked
 * row scoped to the creator and change it in place. Deletes go through DeleteOwnedAsync.
 */
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    public async Task<IReadOnlyList<ViewerReminder>> GetRemindersAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var reminders = await lease.Db.ViewerReminders.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .ToListAsync(cancellationToken);

        // Sorted in memory after loading. False sorts before true, so open reminders come first,
        // each group by earliest due date, and ties go newest-created first. For example, an open
        // reminder due tomorrow is listed above a resolved one due yesterday.
        return reminders
            .OrderBy(x => x.IsResolved)
            .ThenBy(x => x.DueAt)
            .ThenByDescending(x => x.CreatedAt)
            .ToList();
    }

    public async Task AddReminderAsync(ViewerReminder reminder, CancellationToken cancellationToken = default)
    {
        // Validation runs before a lease is opened, so text over 500 characters fails without
        // touching the database.
        ValidateText(reminder.Text, "Reminder", 500);
        await using var lease = await OpenAsync(cancellationToken);
        await EnsureViewerAsync(lease.Db, reminder.CreatorAccountId, reminder.ViewerProfileId, cancellationToken);
        reminder.Text = reminder.Text.Trim();
        // Only UpdatedAt is stamped here. CreatedAt keeps whatever the caller set.
        reminder.UpdatedAt = DateTimeOffset.UtcNow;
        lease.Db.ViewerReminders.Add(reminder);
        await SaveAsync(lease.Db, cancellationToken);
    }

    public async Task UpdateReminderAsync(ViewerReminder reminder, CancellationToken cancellationToken = default)
    {
        ValidateText(reminder.Text, "Reminder", 500);
        await using var lease = await OpenAsync(cancellationToken);
        // Matching on creator as well as Id means another creator's reminder is reported as not
        // found instead of being edited.
        var stored = await lease.Db.ViewerReminders.FirstOrDefaultAsync(
            x => x.CreatorAccountId == reminder.CreatorAccountId && x.Id == reminder.Id,
            cancellationToken)
            ?? throw new InvalidOperationException("Reminder not found.");
        // Only text, due date and resolved state are copied from the argument. The viewer and
        // creation fields keep their stored values. The row is tracked, so SaveAsync writes these
        // changes.
        stored.Text = reminder.Text.Trim();
        stored.DueAt = reminder.DueAt;
        stored.IsResolved = reminder.IsResolved;
        stored.UpdatedAt = DateTimeOffset.UtcNow;
        await SaveAsync(lease.Db, cancellationToken);
    }

    public Task DeleteReminderAsync(Guid creatorId, Guid reminderId, CancellationToken cancellationToken = default)
        => DeleteOwnedAsync<ViewerReminder>(creatorId, reminderId, cancellationToken);

    public async Task<IReadOnlyList<ViewerNote>> GetNotesAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var notes = await lease.Db.ViewerNotes.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .ToListAsync(cancellationToken);

        // Most recently edited notes come first.
        return notes
            .OrderByDescending(x => x.UpdatedAt)
            .ToList();
    }

    public async Task AddNoteAsync(ViewerNote note, CancellationToken cancellationToken = default)
    {
        ValidateText(note.Text, "Note", 4000);
        await using var lease = await OpenAsync(cancellationToken);
        await EnsureViewerAsync(lease.Db, note.CreatorAccountId, note.ViewerProfileId, cancellationToken);
        note.Text = note.Text.Trim();
        // Both timestamps get the same instant, overwriting any values the caller supplied.
        note.CreatedAt = note.UpdatedAt = DateTimeOffset.UtcNow;
        lease.Db.ViewerNotes.Add(note);
        await SaveAsync(lease.Db, cancellationToken);
    }

    public async Task UpdateNoteAsync(ViewerNote note, CancellationToken cancellationToken = default)
    {
        ValidateText(note.Text, "Note", 4000);
        await using var lease = await OpenAsync(cancellationToken);
        var stored = await lease.Db.ViewerNotes.FirstOrDefaultAsync(x => x.CreatorAccountId == note.CreatorAccountId && x.Id == note.Id, cancellationToken)
            ?? throw new InvalidOperationException("Note not found.");
        // Text is the only field an update changes.
        stored.Text = note.Text.Trim();
        stored.UpdatedAt = DateTimeOffset.UtcNow;
        await SaveAsync(lease.Db, cancellationToken);
    }

    public Task DeleteNoteAsync(Guid creatorId, Guid noteId, CancellationToken cancellationToken = default)
        => DeleteOwnedAsync<ViewerNote>(creatorId, noteId, cancellationToken);

    public async Task<IReadOnlyList<ViewerTag>> GetTagsAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Tags for one viewer, alphabetical by display name.
        return await lease.Db.ViewerTags.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.ViewerProfileId == viewerId)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ViewerTag>> GetTagsAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Ordering by NormalizedName first groups the same tag across different viewers; Name then
        // breaks ties between spellings.
        return await lease.Db.ViewerTags.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .OrderBy(x => x.NormalizedName).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    public async Task AddTagAsync(ViewerTag tag, CancellationToken cancellationToken = default)
    {
        ValidateText(tag.Name, "Tag", 50);
        await using var lease = await OpenAsync(cancellationToken);
        await EnsureViewerAsync(lease.Db, tag.CreatorAccountId, tag.ViewerProfileId, cancellationToken);
        // The name is trimmed before it is normalized, so surrounding spaces do not affect the
        // duplicate check below.
        tag.Name = tag.Name.Trim();
        tag.NormalizedName = NormalizeTag(tag.Name);
        tag.CreatedAt = tag.UpdatedAt = DateTimeOffset.UtcNow;
        // Duplicates are judged on the normalized name within one viewer. The same tag on two
        // different viewers is allowed.
        if (await lease.Db.ViewerTags.AnyAsync(x => x.CreatorAccountId == tag.CreatorAccountId && x.ViewerProfileId == tag.ViewerProfileId && x.NormalizedName == tag.NormalizedName, cancellationToken))
            throw new InvalidOperationException("This viewer already has that tag.");
        lease.Db.ViewerTags.Add(tag);
        await SaveAsync(lease.Db, cancellationToken);
    }

    public async Task UpdateTagAsync(ViewerTag tag, CancellationToken cancellationToken = default)
    {
        ValidateText(tag.Name, "Tag", 50);
        await using var lease = await OpenAsync(cancellationToken);
        var stored = await lease.Db.ViewerTags.FirstOrDefaultAsync(x => x.CreatorAccountId == tag.CreatorAccountId && x.Id == tag.Id, cancellationToken)
            ?? throw new InvalidOperationException("Tag not found.");
        // The duplicate check excludes this tag's own Id, so renaming a tag to a name that
        // normalizes the same as its current one still succeeds.
        var normalized = NormalizeTag(tag.Name);
        // Uses the stored viewer, not the caller's, so an update cannot move a tag to another
        // viewer.
        if (await lease.Db.ViewerTags.AnyAsync(x => x.Id != tag.Id && x.CreatorAccountId == tag.CreatorAccountId && x.ViewerProfileId == stored.ViewerProfileId && x.NormalizedName == normalized, cancellationToken))
            throw new InvalidOperationException("This viewer already has that tag.");
        stored.Name = tag.Name.Trim();
        stored.NormalizedName = normalized;
        stored.UpdatedAt = DateTimeOffset.UtcNow;
        await SaveAsync(lease.Db, cancellationToken);
    }

    public Task DeleteTagAsync(Guid creatorId, Guid tagId, CancellationToken cancellationToken = default)
        => DeleteOwnedAsync<ViewerTag>(creatorId, tagId, cancellationToken);

    public async Task AddStreamSessionAsync(StreamSession session, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        await EnsureCreatorAsync(lease.Db, session.CreatorAccountId, cancellationToken);
        // Makes the call idempotent. A session whose Id already exists is silently skipped, and
        // the existing row is not changed. The check is on Id alone, not on creator.
        if (!await lease.Db.StreamSessions.AnyAsync(x => x.Id == session.Id, cancellationToken))
        {
            lease.Db.StreamSessions.Add(session);
            await SaveAsync(lease.Db, cancellationToken);
        }
    }

    public async Task<StreamSession?> GetStreamSessionAsync(Guid creatorId, Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Activities are loaded with the session. The result is null when the Id is unknown or
        // belongs to another creator.
        return await lease.Db.StreamSessions.AsNoTracking().Include(x => x.Activities)
            .FirstOrDefaultAsync(x => x.CreatorAccountId == creatorId && x.Id == sessionId, cancellationToken);
    }

    public async Task<IReadOnlyList<StreamSession>> GetInterruptedSessionsAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // A session counts as interrupted only when it is marked Unclean and still has no end
        // time. The newest start comes first.
        var sessions = await lease.Db.StreamSessions.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.EndState == SessionEndState.Unclean && x.EndedAt == null)
            .ToListAsync(cancellationToken);
        return sessions
            .OrderByDescending(x => x.StartedAt)
            .ToList();
    }

    public async Task<StreamSession?> GetLastCompletedSessionAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Simulated sessions and sessions that are still open are skipped. The latest end time
        // wins, with StartedAt breaking ties. The result is null when nothing matches.
        var sessions = await lease.Db.StreamSessions.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && !x.IsSimulated && x.EndedAt != null)
            .ToListAsync(cancellationToken);
        return sessions
            .OrderByDescending(x => x.EndedAt)
            .ThenByDescending(x => x.StartedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns at most 12 recaps unless the caller passes another limit. Null is passed through as
    /// ReadRecapsAsync's third argument.
    /// </summary>
    public Task<IReadOnlyList<LiveRecap>> GetCompletedLiveRecapsAsync(Guid creatorId, int limit = 12, CancellationToken cancellationToken = default)
        => ReadRecapsAsync(creatorId, limit, null, cancellationToken);

    /// <summary>
    /// Loads the creator's data through LoadAsync and then picks the session in memory. The result
    /// is null when no recap has that SessionId.
    /// </summary>
    public async Task<LiveRecap?> LoadSessionAsync(Guid creatorId, Guid sessionId, CancellationToken cancellationToken = default)
        => (await LoadAsync(creatorId, cancellationToken)).Sessions.FirstOrDefault(x => x.SessionId == sessionId);
}
