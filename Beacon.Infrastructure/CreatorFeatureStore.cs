/*
 * Keeps per-creator feature settings, conversation ideas, learned topics and community goals in
 * the database through EF Core, and reads viewer memories for a timeline. Every method opens its
 * own context from the factory and disposes it when it returns, so no tracked state carries over
 * between calls. Reads use AsNoTracking, and some sort in memory after loading. Saves first look
 * up the stored row by creator (and id), then either add the passed entity or copy its values onto
 * the tracked row before one SaveChangesAsync. Deletes run as one direct ExecuteDeleteAsync
 * statement scoped to the creator.
 */
using System.Linq;
using System.Linq.Expressions;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed class CreatorFeatureStore : ICreatorFeatureStore
{
    private readonly IDbContextFactory<BeaconDbContext> _factory;

    public CreatorFeatureStore(IDbContextFactory<BeaconDbContext> factory) => _factory = factory;

    public async Task<CreatorFeaturePreferences> LoadPreferencesAsync(
        Guid creatorId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        // Disposes the context asynchronously when the method ends, without resuming on the
        // captured synchronization context.
        await using var _ = db.ConfigureAwait(false);
        // SingleOrDefaultAsync throws if more than one row matches; with no row, an unsaved object
        // with only CreatorAccountId set is returned, so callers always get preferences.
        return await db.CreatorFeaturePreferences
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.CreatorAccountId == creatorId, ct)
            ?? new CreatorFeaturePreferences
            {
                CreatorAccountId = creatorId,
            };
    }

    public async Task SavePreferencesAsync(
        CreatorFeaturePreferences preferences,
        CancellationToken ct = default)
    {
        // Normalizes the caller's object in place before saving, e.g. DeadAirSeconds 5 becomes 15
        // and 900 becomes 600; CueDurationSeconds is kept within 3 to 30.
        preferences.DeadAirSeconds = Math.Clamp(preferences.DeadAirSeconds, 15, 600);
        preferences.CueDurationSeconds = Math.Clamp(preferences.CueDurationSeconds, 3, 30);
        // A null, empty or whitespace hotkey is stored as "F9"; any other value is stored trimmed.
        preferences.HandsFreeHotkey = string.IsNullOrWhiteSpace(preferences.HandsFreeHotkey)
            ? "F9"
            : preferences.HandsFreeHotkey.Trim();
        preferences.UpdatedAt = DateTimeOffset.UtcNow;

        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Loaded with tracking so the SetValues call below marks the changed properties and
        // SaveChangesAsync writes them.
        var existing = await db.CreatorFeaturePreferences
            .SingleOrDefaultAsync(x => x.CreatorAccountId == preferences.CreatorAccountId, ct);
        if (existing is null)
        {
            db.CreatorFeaturePreferences.Add(preferences);
        }
        else
        {
            // Copies the incoming values onto the tracked row instead of attaching the passed
            // object.
            db.Entry(existing).CurrentValues.SetValues(preferences);
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<CreatorConversationIdea>> LoadIdeasAsync(
        Guid creatorId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        var ideas = await db.CreatorConversationIdeas
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .ToListAsync(ct);
        // Sorted in memory after loading: favorites first (true sorts after false, so descending
        // puts them on top), then SortOrder ascending, then oldest first.
        return ideas.OrderByDescending(x => x.IsFavorite)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.CreatedAt)
            .ToArray();
    }

    public async Task SaveIdeaAsync(
        CreatorConversationIdea idea,
        CancellationToken ct = default)
    {
        idea.Text = idea.Text.Trim();
        // Length is checked after trimming, so "  a  " becomes "a" (length 1) and throws; the
        // trimmed text is what gets stored.
        if (idea.Text.Length is < 2 or > 500)
        {
            throw new ArgumentException("Enter an idea between 2 and 500 characters.");
        }

        idea.UpdatedAt = DateTimeOffset.UtcNow;
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // The lookup needs both creator and id to match; with no match the idea is added as a new
        // row.
        var existing = await db.CreatorConversationIdeas
            .SingleOrDefaultAsync(
                x => x.CreatorAccountId == idea.CreatorAccountId && x.Id == idea.Id,
                ct);
        if (existing is null)
        {
            db.CreatorConversationIdeas.Add(idea);
        }
        else
        {
            db.Entry(existing).CurrentValues.SetValues(idea);
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteIdeaAsync(
        Guid creatorId,
        Guid ideaId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Issues one DELETE without loading rows; if nothing matches, nothing is deleted and no
        // error is raised.
        await db.CreatorConversationIdeas
            .Where(x => x.CreatorAccountId == creatorId && x.Id == ideaId)
            .ExecuteDeleteAsync(ct);
    }

    public async Task<IReadOnlyList<CreatorLearnedTopic>> LoadTopicsAsync(
        Guid creatorId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Sorted in the database: topics seen in the most sessions first, then the most mentions,
        // then label alphabetically.
        return await db.CreatorLearnedTopics
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .OrderByDescending(x => x.SessionsDiscussed)
            .ThenByDescending(x => x.MentionCount)
            .ThenBy(x => x.Label)
            .ToListAsync(ct);
    }

    public async Task UpsertTopicsAsync(
        Guid creatorId,
        Guid? sessionId,
        IReadOnlyList<ExtractedTopic> topics,
        DateTimeOffset at,
        CancellationToken ct = default)
    {
        // An empty list returns before any context is opened.
        if (topics.Count == 0)
        {
            return;
        }

        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Fetches, in one tracked query, every stored topic whose normalized label appears in the
        // input, so updates below are saved.
        var keys = topics.Select(x => x.NormalizedLabel).Distinct().ToArray();
        var existing = await db.CreatorLearnedTopics
            .Where(x => x.CreatorAccountId == creatorId && keys.Contains(x.NormalizedLabel))
            .ToListAsync(ct);
        // DistinctBy keeps only the first topic per normalized label; the mentions of later
        // duplicates in the same call are not counted.
        foreach (var topic in topics.DistinctBy(x => x.NormalizedLabel))
        {
            // Topics whose normalized label is under 2 or over 100 characters, or whose display
            // label exceeds 100, are skipped silently.
            if (topic.NormalizedLabel.Length is < 2 or > 100 || topic.Label.Length > 100)
            {
                continue;
            }

            var record = existing.FirstOrDefault(x => x.NormalizedLabel == topic.NormalizedLabel);
            if (record is null)
            {
                // Mentions count at least 1 even when the extracted count is 0 or negative; a
                // session is counted only when a session id is given.
                record = new CreatorLearnedTopic
                {
                    CreatorAccountId = creatorId,
                    Label = topic.Label,
                    NormalizedLabel = topic.NormalizedLabel,
                    MentionCount = Math.Max(1, topic.Mentions),
                    SessionsDiscussed = sessionId.HasValue ? 1 : 0,
                    LastStreamSessionId = sessionId,
                    LastDiscussedAt = at,
                };
                db.CreatorLearnedTopics.Add(record);
                // Keeps the in-memory list matching the pending inserts.
                existing.Add(record);
            }
            else
            {
                record.MentionCount += Math.Max(1, topic.Mentions);
                // A session is counted once: with LastStreamSessionId A and SessionsDiscussed 3, a
                // call for A leaves 3 and a call for B makes 4; mentions still grow on every call.
                if (sessionId.HasValue
                    && record.LastStreamSessionId != sessionId.Value)
                {
                    record.SessionsDiscussed++;
                }

                // A null session id keeps the last known session, so a later call for that same
                // session is not counted again.
                record.LastStreamSessionId = sessionId ?? record.LastStreamSessionId;
                record.LastDiscussedAt = at;
                record.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }

        // All inserts and updates for the batch are written in one SaveChangesAsync.
        await db.SaveChangesAsync(ct);
    }

    public async Task SaveTopicAsync(
        CreatorLearnedTopic topic,
        CancellationToken ct = default)
    {
        topic.Label = topic.Label.Trim();
        // The normalized key is derived from the trimmed label; only the display label's length is
        // validated.
        topic.NormalizedLabel = LocalTopicExtractor.Normalize(topic.Label);
        if (topic.Label.Length is < 2 or > 100)
        {
            throw new ArgumentException("Enter a topic between 2 and 100 characters.");
        }

        topic.UpdatedAt = DateTimeOffset.UtcNow;
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Excludes the topic's own id, so saving a topic with an unchanged label does not conflict
        // with itself.
        var duplicate = await db.CreatorLearnedTopics.AnyAsync(
            x => x.CreatorAccountId == topic.CreatorAccountId
                && x.Id != topic.Id
                && x.NormalizedLabel == topic.NormalizedLabel,
            ct);
        if (duplicate)
        {
            throw new InvalidOperationException("That topic already exists.");
        }

        // Unlike ideas and goals, a topic is never inserted here; a row missing for this creator
        // and id throws.
        var existing = await db.CreatorLearnedTopics
            .SingleOrDefaultAsync(
                x => x.CreatorAccountId == topic.CreatorAccountId && x.Id == topic.Id,
                ct);
        if (existing is null)
        {
            throw new InvalidOperationException("That topic no longer exists.");
        }

        db.Entry(existing).CurrentValues.SetValues(topic);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteTopicAsync(
        Guid creatorId,
        Guid topicId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        await db.CreatorLearnedTopics
            .Where(x => x.CreatorAccountId == creatorId && x.Id == topicId)
            .ExecuteDeleteAsync(ct);
    }

    public async Task ClearTopicsAsync(
        Guid creatorId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Removes every learned topic of the creator in one statement.
        await db.CreatorLearnedTopics
            .Where(x => x.CreatorAccountId == creatorId)
            .ExecuteDeleteAsync(ct);
    }

    public async Task<IReadOnlyList<CreatorCommunityGoal>> LoadGoalsAsync(
        Guid creatorId,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        var goals = await db.CreatorCommunityGoals
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .ToListAsync(ct);
        // Sorted in memory by State in ascending order, then newest first within each state.
        return goals.OrderBy(x => x.State)
            .ThenByDescending(x => x.CreatedAt)
            .ToArray();
    }

    public async Task SaveGoalAsync(
        CreatorCommunityGoal goal,
        CancellationToken ct = default)
    {
        // Target is clamped before validation, e.g. 0 becomes 1 and 250000 becomes 100000; an end
        // equal to the start is rejected.
        goal.Target = Math.Clamp(goal.Target, 1, 100000);
        if (goal.PeriodEnd <= goal.PeriodStart)
        {
            throw new ArgumentException("The goal end must be after its start.");
        }

        goal.UpdatedAt = DateTimeOffset.UtcNow;
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        var existing = await db.CreatorCommunityGoals
            .SingleOrDefaultAsync(
                x => x.CreatorAccountId == goal.CreatorAccountId && x.Id == goal.Id,
                ct);
        if (existing is null)
        {
            db.CreatorCommunityGoals.Add(goal);
        }
        else
        {
            db.Entry(existing).CurrentValues.SetValues(goal);
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<ViewerMemory>> LoadMemoriesForTimelineAsync(
        Guid creatorId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        await using var _ = db.ConfigureAwait(false);
        // Loads all unarchived memories of the creator, then filters in memory to approvals within
        // start and end, both inclusive, oldest first.
        var memories = await db.ViewerMemories
            .AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && !x.IsArchived)
            .ToListAsync(ct);
        return memories.Where(x => x.ApprovedAt >= start && x.ApprovedAt <= end)
            .OrderBy(x => x.ApprovedAt)
            .ToArray();
    }
}
