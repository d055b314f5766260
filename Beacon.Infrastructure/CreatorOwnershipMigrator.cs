/*
 * Reclassifies every creator account as the workspace, the community or a legacy owner, and moves
 * viewer profiles filed under the workspace, along with their child rows, to the community.
 * InspectAsync and ApplyAsync share one pass that loads the accounts and viewers, uses
 * CreatorOwnershipRules to pick the workspace and community, and then either moves each stray
 * profile or merges it into a matching community profile through ConsolidateAsync. Every move only
 * changes tracked entities, and one SaveChangesAsync at the end writes them all. When apply is
 * false the same queries and counts run but nothing is changed, so the returned plan previews the
 * real run.
 */
using Beacon.Core;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Beacon.Infrastructure;

/// <summary>
/// Classifies each creator account as the Workspace, the Community or a Legacy owner. Viewer
/// profiles stored under the workspace are moved to the community together with their
/// memories, memory suggestions, reminders, notes, tags, session activity and platform
/// identities. A moved profile that matches an existing community profile is merged into that
/// profile instead.
/// </summary>
public static class CreatorOwnershipMigrator
{
    /// <summary>Returns the plan without writing anything.</summary>
    public static Task<OwnershipPlan> InspectAsync(
        BeaconDbContext db,
        Guid? activeProfileCommunityId = null,
        CancellationToken cancellationToken = default) =>
        RunAsync(db, activeProfileCommunityId, apply: false, cancellationToken);

    /// <summary>Applies the plan inside a single SaveChanges — and an implicit database
    /// transaction — so a failure halfway through rolls back rather than leaving child rows
    /// pointed at half-moved ownership.</summary>
    public static Task<OwnershipPlan> ApplyAsync(
        BeaconDbContext db,
        Guid? activeProfileCommunityId = null,
        CancellationToken cancellationToken = default) =>
        RunAsync(db, activeProfileCommunityId, apply: true, cancellationToken);

    /// <summary>
    /// Counts are added up whether or not apply is set, and entities are only changed when it is,
    /// so a dry run and a real run over the same data report the same plan.
    /// </summary>
    private static async Task<OwnershipPlan> RunAsync(
        BeaconDbContext db,
        Guid? activeProfileCommunityId,
        bool apply,
        CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var consolidations = new List<ViewerConsolidation>();
        var classifications = new List<(Guid Id, string DisplayName, CreatorAccountKind Before, CreatorAccountKind After)>();

        // With no accounts at all, the result is an empty plan with null workspace and community
        // ids and all counts set to zero.
        var accounts = await db.CreatorAccounts.ToListAsync(cancellationToken);
        if (accounts.Count == 0)
            return new OwnershipPlan(null, null, classifications, 0, 0, 0, 0, 0, 0, 0, 0, consolidations, warnings);

        var viewers = await db.ViewerProfiles.ToListAsync(cancellationToken);
        // The list holds one owner id for each story item, so counting an id gives that account's
        // number of story items, which is passed to ChooseWorkspace as its data measure.
        var storyOwnerIds = await db.CreatorStoryItems.Select(x => x.CreatorAccountId).ToListAsync(cancellationToken);

        var workspace = CreatorOwnershipRules.ChooseWorkspace(accounts, id => storyOwnerIds.Count(x => x == id));
        var community = CreatorOwnershipRules.ChooseCommunity(
            accounts, workspace.Id, activeProfileCommunityId,
            id => viewers.Count(x => x.CreatorAccountId == id));

        // This counts the kinds as stored, before reclassification, so it detects earlier runs or
        // edits that marked several accounts Workspace.
        var workspaceCandidates = accounts.Count(x => x.Kind == CreatorAccountKind.Workspace);
        if (workspaceCandidates > 1)
        {
            warnings.Add($"{workspaceCandidates} accounts were marked Workspace; the one holding the most creator-level data was kept and the others reclassified.");
        }

        var strayViewers = viewers.Where(x => x.CreatorAccountId == workspace.Id).ToList();
        var createdCommunity = false;
        // A community account is created only when none was chosen and the workspace still holds
        // viewers. It takes the workspace's display name and the platform of the first stray
        // viewer.
        if (community is null && strayViewers.Count > 0)
        {
            community = new CreatorAccount
            {
                DisplayName = workspace.DisplayName,
                Platform = strayViewers[0].Platform,
                Kind = CreatorAccountKind.ChannelCommunity
            };
            createdCommunity = true;
            // The new account is attached to the context only when applying, so a dry run leaves
            // the database untouched. Its classification entry shows ChannelCommunity both before
            // and after.
            if (apply) db.CreatorAccounts.Add(community);
            classifications.Add((community.Id, community.DisplayName, CreatorAccountKind.ChannelCommunity, CreatorAccountKind.ChannelCommunity));
        }

        // The accounts list was loaded before any new community was created, so the new account is
        // not classified a second time here.
        foreach (var account in accounts)
        {
            var kind = CreatorOwnershipRules.Classify(account.Id, workspace.Id, community?.Id);
            classifications.Add((account.Id, account.DisplayName, account.Kind, kind));
            if (apply) account.Kind = kind;
            // Viewer counts come from the snapshot loaded at the start, so they reflect ownership
            // before any moves.
            if (kind == CreatorAccountKind.Legacy && viewers.Count(x => x.CreatorAccountId == account.Id) > 0)
            {
                warnings.Add($"Account {account.Id} is a legacy profile owner but still owns {viewers.Count(x => x.CreatorAccountId == account.Id)} viewer(s); left unchanged to avoid merging separate communities.");
            }
        }

        if (community is null)
        {
            // With no community there is nothing to move, but when applying, the save is still
            // needed to persist the kind changes.
            if (apply) await db.SaveChangesAsync(cancellationToken);
            return new OwnershipPlan(workspace.Id, null, classifications, 0, 0, 0, 0, 0, 0, 0, 0, consolidations, warnings);
        }

        var transferred = 0;
        var activityMoved = 0;
        var memoryMoved = 0;
        var suggestionMoved = 0;
        var reminderMoved = 0;
        var noteMoved = 0;
        var tagMoved = 0;
        // A community created above owns no viewers in this snapshot, so each of its strays is
        // transferred whole instead of being merged.
        var communityViewers = viewers.Where(x => x.CreatorAccountId == community.Id).ToList();

        foreach (var stray in strayViewers)
        {
            // The first community profile that CanConsolidate accepts becomes the canonical
            // profile, and the stray's data is merged into it instead of being re-owned.
            var canonical = communityViewers.FirstOrDefault(x => CreatorOwnershipRules.CanConsolidate(x, stray));
            if (canonical is not null)
            {
                consolidations.Add(await ConsolidateAsync(db, canonical, stray, apply, cancellationToken));
                continue;
            }

            // This counts only whole-profile transfers. Merged profiles are reported through
            // consolidations instead.
            transferred++;

            memoryMoved += await MoveChildrenAsync(
                db.ViewerMemories, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);
            suggestionMoved += await MoveChildrenAsync(
                db.MemorySuggestions, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);
            reminderMoved += await MoveChildrenAsync(
                db.ViewerReminders, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);
            noteMoved += await MoveChildrenAsync(
                db.ViewerNotes, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);
            tagMoved += await MoveChildrenAsync(
                db.ViewerTags, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);
            activityMoved += await MoveChildrenAsync(
                db.ViewerSessionActivities, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);
            // Platform identities move with the profile, but the returned count is not added to
            // any total in the plan.
            await MoveChildrenAsync(
                db.ViewerPlatformIdentities, x => x.ViewerProfileId == stray.Id,
                x => x.CreatorAccountId = community.Id, apply, cancellationToken);

            // The profile is re-owned after its children. In a dry run it stays under the
            // workspace.
            if (apply) stray.CreatorAccountId = community.Id;
        }

        // Every stream session owned by the workspace moves to the community, whether or not any
        // stray viewers were found.
        var sessionsMoved = await MoveChildrenAsync(
            db.StreamSessions,
            x => x.CreatorAccountId == workspace.Id,
            x => x.CreatorAccountId = community.Id,
            apply,
            cancellationToken);

        if (apply)
        {
            // This is the only save on this path, so every move, merge, removal and new community
            // account is written together.
            await db.SaveChangesAsync(cancellationToken);
        }

        if (createdCommunity)
        {
            warnings.Add("A dedicated community owner was created because community data was stored under the workspace.");
        }

        return new OwnershipPlan(
            workspace.Id,
            community.Id,
            classifications,
            transferred,
            activityMoved,
            sessionsMoved,
            memoryMoved,
            suggestionMoved,
            reminderMoved,
            noteMoved,
            tagMoved,
            consolidations,
            warnings);
    }

    /// <summary>
    /// Merges the duplicate profile into the canonical one. Memories, suggestions, reminders and
    /// notes are re-pointed unconditionally. Tags, session activity and platform identities are
    /// first checked against the canonical's current rows, and only the ones it lacks are moved.
    /// </summary>
    private static async Task<ViewerConsolidation> ConsolidateAsync(
        BeaconDbContext db,
        ViewerProfile canonical,
        ViewerProfile duplicate,
        bool apply,
        CancellationToken cancellationToken)
    {
        // The canonical profile comes from the community's viewers, so every merged row ends up
        // owned by the community.
        var owner = canonical.CreatorAccountId;

        var memoryMoved = await MoveChildrenAsync(
            db.ViewerMemories, x => x.ViewerProfileId == duplicate.Id,
            x => { x.ViewerProfileId = canonical.Id; x.CreatorAccountId = owner; },
            apply, cancellationToken);
        var suggestionMoved = await MoveChildrenAsync(
            db.MemorySuggestions, x => x.ViewerProfileId == duplicate.Id,
            x => { x.ViewerProfileId = canonical.Id; x.CreatorAccountId = owner; },
            apply, cancellationToken);
        var reminderMoved = await MoveChildrenAsync(
            db.ViewerReminders, x => x.ViewerProfileId == duplicate.Id,
            x => { x.ViewerProfileId = canonical.Id; x.CreatorAccountId = owner; },
            apply, cancellationToken);
        var noteMoved = await MoveChildrenAsync(
            db.ViewerNotes, x => x.ViewerProfileId == duplicate.Id,
            x => { x.ViewerProfileId = canonical.Id; x.CreatorAccountId = owner; },
            apply, cancellationToken);

        // CurrentRowsAsync is used here so that tags moved onto the canonical profile by an
        // earlier merge in the same run, which are not saved yet, count as already present.
        var existingTags = (await CurrentRowsAsync(db.ViewerTags, x => x.ViewerProfileId == canonical.Id, cancellationToken)).Select(x => x.NormalizedName).ToList();
        var stagedTags = await db.ViewerTags.Where(x => x.ViewerProfileId == duplicate.Id).ToListAsync(cancellationToken);
        var tagMoved = 0;
        foreach (var tag in stagedTags)
        {
            // Names are compared ordinally, and each moved name is added to the set. For example,
            // if the canonical has "vip" and the duplicate has "vip", "new" and "new", only one
            // "new" moves and tagMoved is 1. The skipped tags are neither moved nor counted.
            if (existingTags.Contains(tag.NormalizedName, StringComparer.Ordinal)) continue;
            existingTags.Add(tag.NormalizedName);
            tagMoved++;
            if (apply) { tag.ViewerProfileId = canonical.Id; tag.CreatorAccountId = owner; }
        }

        var existing = (await CurrentRowsAsync(db.ViewerSessionActivities, x => x.ViewerProfileId == canonical.Id, cancellationToken))
            .Select(x => new { x.StreamSessionId, x.OccurredAt, x.EventType, x.Message })
            .ToList();
        var staged = await db.ViewerSessionActivities.Where(x => x.ViewerProfileId == duplicate.Id).ToListAsync(cancellationToken);
        var activityMoved = 0;
        var activityKept = 0;
        foreach (var activity in staged)
        {
            // An activity counts as already present only when the session, time, event type and
            // message all match. Matches are tallied as kept and left where they are.
            var present = existing.Any(x => x.StreamSessionId == activity.StreamSessionId && x.OccurredAt == activity.OccurredAt && x.EventType == activity.EventType && x.Message == activity.Message);
            if (present) { activityKept++; continue; }
            activityMoved++;
            if (apply) { activity.ViewerProfileId = canonical.Id; activity.CreatorAccountId = owner; }
        }

        var existingIdentities = (await CurrentRowsAsync(db.ViewerPlatformIdentities, x => x.ViewerProfileId == canonical.Id, cancellationToken))
            .Select(x => new { x.Platform, x.StablePlatformViewerId })
            .ToList();
        var accounts = await db.ViewerPlatformIdentities.Where(x => x.ViewerProfileId == duplicate.Id).ToListAsync(cancellationToken);
        // Reconcile runs in both modes so that the plan reports the merged first and last seen
        // times and totals even in a dry run.
        var (mergedFirst, mergedLast, sessions, comments) = CreatorOwnershipRules.Reconcile(canonical, duplicate);
        if (apply)
        {
            foreach (var account in accounts)
            {
                var present = existingIdentities.Any(x => x.Platform == account.Platform && string.Equals(x.StablePlatformViewerId, account.StablePlatformViewerId, StringComparison.Ordinal));
                // An identity the canonical already has for the same platform and stable viewer id
                // is deleted rather than re-pointed. All other identities move to the canonical
                // profile.
                if (present) { db.ViewerPlatformIdentities.Remove(account); continue; }
                account.ViewerProfileId = canonical.Id;
                account.CreatorAccountId = owner;
                account.UpdatedAt = DateTimeOffset.UtcNow;
            }
            canonical.FirstSeenAt = mergedFirst;
            canonical.LastSeenAt = mergedLast;
            canonical.TotalSessionsSeen = sessions;
            canonical.TotalCommentsObserved = comments;
            // Username and display name are filled from the duplicate only where the canonical's
            // value is blank. The favorite flag is combined as an OR.
            if (string.IsNullOrWhiteSpace(canonical.Username) && !string.IsNullOrWhiteSpace(duplicate.Username))
                canonical.Username = duplicate.Username;
            if (string.IsNullOrWhiteSpace(canonical.DisplayName) && !string.IsNullOrWhiteSpace(duplicate.DisplayName))
                canonical.DisplayName = duplicate.DisplayName;
            if (duplicate.IsFavorite) canonical.IsFavorite = true;
            // Manual notes are copied only when the canonical's notes are blank, so existing notes
            // are never overwritten.
            if (string.IsNullOrWhiteSpace(canonical.ManualNotes)) canonical.ManualNotes = duplicate.ManualNotes;
            canonical.UpdatedAt = DateTimeOffset.UtcNow;
            // The duplicate is marked for deletion after its rows are re-pointed, and it is
            // removed when the caller saves.
            db.ViewerProfiles.Remove(duplicate);
        }

        return new ViewerConsolidation(
            canonical.StablePlatformViewerId,
            canonical.Id,
            duplicate.Id,
            memoryMoved,
            suggestionMoved,
            reminderMoved,
            noteMoved,
            tagMoved,
            activityMoved,
            activityKept,
            mergedFirst,
            mergedLast,
            sessions,
            comments);
    }

    /// <summary>
    /// The rows the predicate matches as they stand in this run: stored rows are loaded into the
    /// context, whose local view also holds rows an earlier merge in the same run moved there and
    /// leaves out rows it removed.
    /// </summary>
    private static async Task<List<T>> CurrentRowsAsync<T>(
        DbSet<T> set,
        Expression<Func<T, bool>> predicate,
        CancellationToken cancellationToken) where T : class
    {
        // Loading first brings stored matches into the context. The Local view then adds tracked,
        // unsaved changes, and the compiled predicate filters them by their in-memory values.
        await set.Where(predicate).LoadAsync(cancellationToken);
        return set.Local.Where(predicate.Compile()).ToList();
    }

    /// <summary>
    /// Returns how many rows the predicate matched and, when <paramref name="apply"/> is set,
    /// moves each of them. Counting happens on every mode so the dry-run result is the exact
    /// number the real run would report.
    /// </summary>
    private static async Task<int> CountAndMoveAsync<T>(
        DbSet<T> set,
        Expression<Func<T, bool>> predicate,
        Action<T> move,
        bool apply,
        CancellationToken cancellationToken) where T : class
    {
        // Materializing the rows also makes the context track them, so changes made by move are
        // written by the caller's later SaveChangesAsync.
        var rows = await set.Where(predicate).ToListAsync(cancellationToken);
        if (apply)
        {
            foreach (var row in rows) move(row);
        }
        return rows.Count;
    }

    /// <summary>
    /// Forwards unchanged to CountAndMoveAsync, so every child move uses the same count-then-move
    /// behavior.
    /// </summary>
    private static Task<int> MoveChildrenAsync<T>(
        DbSet<T> set,
        Expression<Func<T, bool>> predicate,
        Action<T> move,
        bool apply,
        CancellationToken cancellationToken) where T : class =>
        CountAndMoveAsync(set, predicate, move, apply, cancellationToken);
}
