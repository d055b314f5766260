/*
 * Stores and looks up creator accounts, viewer profiles and their per-platform identities in an
 * Entity Framework Core database, and runs the ownership, structured-memory and occurrence
 * backfills against it. Every public method opens a lease through OpenAsync, works on lease.Db and
 * disposes the lease when it returns; writes go through SaveAsync. The repository is built either
 * around a context factory or around one shared context. The time zone given at construction, the
 * local zone by default, is handed to the memory and occurrence backfills. Viewer lookups first
 * resolve an identity through MatchIdentityAsync, which prefers a stable platform id over a
 * case-insensitive username, and then load the viewer through ViewerGraph.
 */
using Beacon.Core;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    /// <summary>
    /// Set only by the factory constructor; the shared-context constructor leaves it null.
    /// </summary>
    private readonly IDbContextFactory<BeaconDbContext>? _factory;
    /// <summary>
    /// Set only by the shared-context constructor; the factory constructor leaves it null.
    /// </summary>
    private readonly BeaconDbContext? _sharedDb;
    /// <summary>
    /// Passed to StructuredMemoryBackfill and OccurrenceRepair.
    /// </summary>
    private readonly TimeZoneInfo _zone;


    /// <summary>
    /// Runs the whole read on a thread-pool thread, with the lease opened and disposed inside that
    /// delegate. The token also goes to Task.Run, so a token cancelled before the delegate starts
    /// keeps it from running at all.
    /// </summary>
    public Task<CommunityHistory> LoadAsync(Guid creatorId, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var lease = await OpenAsync(cancellationToken);
            return await CommunityHistoryReader.LoadAsync(
                lease.Db, creatorId, cancellationToken);
        }, cancellationToken);

    public async Task SetLiveTypeAsync(
        Guid creatorId, Guid sessionId, string? label,
        CancellationToken cancellationToken = default)
    {
        // A null or blank label becomes null, which clears the LIVE type; any other label is
        // trimmed first, so "  Chat  " is checked and stored as "Chat".
        label = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        // Both checks run after trimming and before the database is opened. A null label makes
        // both comparisons false, so clearing never throws.
        if (label?.Length > 80 || label?.Any(char.IsControl) == true)
            throw new ArgumentException(
                "Use a LIVE type of up to 80 characters without control characters.");

        await using var lease = await OpenAsync(cancellationToken);

        // The creator filter makes a session owned by another creator look the same as a missing
        // one.
        var session = await lease.Db.StreamSessions.SingleOrDefaultAsync(
            x => x.Id == sessionId && x.CreatorAccountId == creatorId, cancellationToken)
            ?? throw new InvalidOperationException("The LIVE was not found in this community.");

        // The session is tracked (no AsNoTracking), so SaveAsync writes this change.
        session.LiveType = label;
        await SaveAsync(lease.Db, cancellationToken);
    }

    public BeaconRepository(
        IDbContextFactory<BeaconDbContext> factory,
        TimeZoneInfo? zone = null)
    {
        _factory = factory;
        _zone = zone ?? TimeZoneInfo.Local;
    }

    public BeaconRepository(BeaconDbContext db, TimeZoneInfo? zone = null)
    {
        _sharedDb = db;
        _zone = zone ?? TimeZoneInfo.Local;
    }

    /// <summary>Creates the database, or brings an older one up to the latest migration.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Applies any pending migrations, creating the database when it does not exist yet.
        await lease.Db.Database.MigrateAsync(cancellationToken);
    }

    /// <summary>The warnings of the last ownership backfill: rows it left alone and why.</summary>
    public IReadOnlyList<string> OwnershipIgnoredReasons { get; private set; } = [];

    /// <summary>
    /// Sorts creator accounts into workspace and community, backing the database file up first when it writes.
    /// The account that already holds the verified owner's id, when one does, is kept as the community.
    /// </summary>
    public async Task<OwnershipBackfillResult> ApplyOwnershipBackfillAsync(VerifiedSessionOwner? owner = null, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // known is the id of the account whose StablePlatformAccountId equals the owner's UserId.
        // It is null when no owner is given or no account matches.
        var known = owner is null ? null : await lease.Db.CreatorAccounts.AsNoTracking()
            .Where(x => x.StablePlatformAccountId == owner.UserId)
            .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(cancellationToken);
        // The connection's DataSource is passed as the location the runner backs up before it
        // writes.
        var result = await OwnershipBackfillRunner.RunAsync(
            lease.Db, lease.Db.Database.GetDbConnection().DataSource, known, cancellationToken);
        // Drops whatever the runner left tracked, so later calls on a shared context start from
        // the stored rows.
        lease.Db.ChangeTracker.Clear();
        OwnershipIgnoredReasons = result.Plan.Warnings;
        // IgnoredReason is null when there is no owner or the plan chose known as the community.
        // Otherwise it says either that no account holds the identity (known is null) or that the
        // known account became the workspace.
        return result with
        {
            VerifiedUserId = owner?.UserId,
            HasPreviouslyKnownVerifiedIdentity = known is not null,
            IgnoredReason = owner is null || (known is not null && result.Plan.CommunityId == known) ? null
                : known is null ? $"no creator account holds this {owner.Source} identity"
                : "its account is the workspace, not a community"
        };
    }

    public async Task<StructuredMemoryBackfillResult> ApplyStructuredMemoryBackfillAsync(IMemoryExtractionService extraction, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var result = await StructuredMemoryBackfill.RunAsync(lease.Db, extraction, _zone, cancellationToken);
        // Clears entities tracked by the backfill so they do not leak into later work on a shared
        // context.
        lease.Db.ChangeTracker.Clear();
        return result;
    }

    public async Task<OccurrenceRepairResult> RepairFallbackOccurrencesAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var result = await OccurrenceRepair.RunAsync(lease.Db, _zone, cancellationToken);
        // Same clearing as after the other backfills.
        lease.Db.ChangeTracker.Clear();
        return result;
    }


    /// <summary>
    /// Picks the oldest CompatibilityLocalCreator and falls back to the oldest account of any kind.
    /// Only an empty table leads to an insert. Every account is loaded into memory before choosing.
    /// </summary>
    public async Task<CreatorAccount> GetOrCreateCreatorAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        var accounts = await lease.Db.CreatorAccounts.AsNoTracking()
            .ToListAsync(cancellationToken);
        var preferred = Oldest(accounts.Where(x =>
            x.Kind == CreatorAccountKind.CompatibilityLocalCreator));
        if (preferred is not null) return preferred;

        var previous = Oldest(accounts);
        if (previous is not null) return previous;

        // The new account is named after the operating-system user.
        var creator = new CreatorAccount
        {
            DisplayName = Environment.UserName,
            Kind = CreatorAccountKind.CompatibilityLocalCreator
        };
        lease.Db.Add(creator);
        await SaveAsync(lease.Db, cancellationToken);
        return creator;
    }

    public async Task<CreatorAccount> GetCommunityAsync(
        Guid? preferredCommunityId = null, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        // The preferred id is matched without checking Kind, so any account with that id is
        // returned. An unknown id falls through to the community search.
        if (preferredCommunityId is { } preferred)
        {
            var selected = await lease.Db.CreatorAccounts.AsNoTracking().FirstOrDefaultAsync(
                x => x.Id == preferred, cancellationToken);
            if (selected is not null) return selected;
        }

        var creators = await lease.Db.CreatorAccounts.AsNoTracking()
            .Where(x => x.Kind == CreatorAccountKind.ChannelCommunity)
            .ToListAsync(cancellationToken);

        // With no ChannelCommunity rows, Oldest yields null and that null is what the caller
        // receives.
        return Oldest(creators)!;
    }

    /// <summary>
    /// Ties on CreatedAt are broken by Id, so the same rows always give the same pick; an empty
    /// sequence gives null.
    /// </summary>
    private static CreatorAccount? Oldest(IEnumerable<CreatorAccount> accounts) =>
        accounts.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).FirstOrDefault();

    public async Task<IReadOnlyList<CreatorAccount>> GetCommunitiesAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var creators = await lease.Db.CreatorAccounts.AsNoTracking()
            .Where(x => x.Kind == CreatorAccountKind.ChannelCommunity)
            .ToListAsync(cancellationToken);
        // Sorted in memory after loading, in the same order Oldest uses, so the first element
        // matches GetCommunityAsync's fallback.
        return creators.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToList();
    }

    public async Task<CreatorAccount> GetOrCreateCreatorForIdentityAsync(
        Platform platform, string stableAccountId, string? displayName,
        CancellationToken cancellationToken = default)
    {
        // Only a blank id is rejected. A non-blank id is stored and compared exactly as given,
        // without trimming.
        if (string.IsNullOrWhiteSpace(stableAccountId))
            throw new ArgumentException(
                "A stable creator identity is required.", nameof(stableAccountId));

        await using var lease = await OpenAsync(cancellationToken);

        // An account is identified by the pair of platform and stable id.
        var creator = await lease.Db.CreatorAccounts.AsNoTracking().FirstOrDefaultAsync(
            x => x.Platform == platform && x.StablePlatformAccountId == stableAccountId,
            cancellationToken);
        if (creator is not null) return creator;

        // A blank display name falls back to a fixed default, and any other name is trimmed.
        creator = new CreatorAccount
        {
            Platform = platform,
            StablePlatformAccountId = stableAccountId,
            DisplayName = string.IsNullOrWhiteSpace(displayName)
                ? "TikFinity Creator" : displayName.Trim()
        };
        lease.Db.Add(creator);
        await SaveAsync(lease.Db, cancellationToken);
        return creator;
    }

    public async Task<IReadOnlyList<ViewerProfile>> GetViewersAsync(
        Guid creatorId, string? search = null, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        // Loads every viewer of the creator, with the ViewerGraph includes, before any filtering.
        var viewers = await ViewerGraph(lease.Db).AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId)
            .ToListAsync(cancellationToken);

        // Search runs in memory through MatchesViewerSearch with the trimmed term; a blank search
        // returns everyone.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            viewers = viewers.Where(x => MatchesViewerSearch(x, term)).ToList();
        }

        // Most recently seen viewers come first.
        return viewers.OrderByDescending(x => x.LastSeenAt).ToList();
    }

    public async Task<ViewerProfile?> GetViewerAsync(
        Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await ViewerGraph(lease.Db).AsNoTracking().FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == viewerId, cancellationToken);
    }

    public async Task<ViewerProfile?> FindViewerByPlatformIdAsync(
        Guid creatorId, Platform platform, string stableId,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Matches on stable id only; username is passed as null.
        var match = await MatchIdentityAsync(
            lease.Db, creatorId, platform, stableId, null, cancellationToken);
        // The profile is loaded under the same creator, so an identity pointing at another
        // creator's profile yields null.
        return match is null ? null : await LoadViewerAsync(
            lease.Db, creatorId, match.ViewerProfileId, cancellationToken);
    }

    public async Task<ViewerProfile?> FindViewerByUsernameAsync(
        Guid creatorId, Platform platform, string username,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // Matches on username only, so the rule against merging two stable ids cannot reject this
        // lookup.
        var match = await MatchIdentityAsync(
            lease.Db, creatorId, platform, null, username, cancellationToken);
        return match is null ? null : await LoadViewerAsync(
            lease.Db, creatorId, match.ViewerProfileId, cancellationToken);
    }

    /// <summary>Resolves the same platform account that identity matching uses.</summary>
    public async Task<ViewerIdentityMatch?> FindIdentityAsync(
        Guid creatorId, Platform platform, string? stableId, string? username,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await MatchIdentityAsync(
            lease.Db, creatorId, platform, stableId, username, cancellationToken);
    }

    private static async Task<ViewerIdentityMatch?> MatchIdentityAsync(
        BeaconDbContext db, Guid creatorId, Platform platform,
        string? stableId, string? username, CancellationToken cancellationToken)
    {
        // Every lookup below is limited to this creator and platform.
        var accounts = db.ViewerPlatformIdentities.AsNoTracking()
            .Where(x => x.CreatorAccountId == creatorId && x.Platform == platform);

        var incomingStableId = CleanOptional(stableId);

        if (incomingStableId is not null)
        {
            // A stable id must match exactly, and a hit there wins over any username.
            var byStableId = await accounts.FirstOrDefaultAsync(
                x => x.StablePlatformViewerId == incomingStableId, cancellationToken);
            if (byStableId is not null) return Match(byStableId);
        }

        var incomingUsername = CleanOptional(username);
        if (incomingUsername is null) return null;

        // Both sides are upper-cased, so "Alice" and "ALICE" match. When several rows share a
        // name, the first one the query returns is used.
        var normalized = incomingUsername.ToUpper();
        var byUsername = await accounts.FirstOrDefaultAsync(
            x => x.Username.ToUpper() == normalized, cancellationToken);
        if (byUsername is null) return null;

        // A username-only update cannot merge two accounts that both carry
        // stable, provider viewer identifiers.
        if (CreatorOwnershipRules.IsRealStableId(incomingStableId) &&
            CreatorOwnershipRules.IsRealStableId(byUsername.StablePlatformViewerId))
            return null;

        return Match(byUsername);
    }

    /// <summary>
    /// Projects the identity row into the match record that callers receive.
    /// </summary>
    private static ViewerIdentityMatch Match(ViewerPlatformIdentity identity) => new(
        identity.Id, identity.ViewerProfileId, identity.Platform,
        identity.StablePlatformViewerId);

    public async Task TouchIdentityAsync(
        Guid creatorId, Guid identityId, string? stableId, string? username,
        string? displayName, string? avatarUrl, DateTimeOffset seenAt,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var identity = await lease.Db.ViewerPlatformIdentities.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == identityId, cancellationToken);
        if (identity is null) return;   // nothing to touch

        // The stable id is replaced only when the incoming one differs and the stored one does not
        // count as real. No other identity of this creator and platform may already hold it. This
        // keeps one identity per stable id.
        var incoming = CleanOptional(stableId);
        if (incoming is not null &&
            !string.Equals(
                incoming, identity.StablePlatformViewerId, StringComparison.Ordinal) &&
            !CreatorOwnershipRules.IsRealStableId(identity.StablePlatformViewerId) &&
            !await lease.Db.ViewerPlatformIdentities.AnyAsync(x =>
                x.CreatorAccountId == creatorId &&
                x.Platform == identity.Platform && x.StablePlatformViewerId == incoming,
                cancellationToken))
        {
            // Cut to 200 characters before storing.
            identity.StablePlatformViewerId = Limit(incoming, 200);
        }

        // Blank values leave the stored username and display name as they are; non-blank ones are
        // cut to 100 and 150 characters.
        if (CleanOptional(username) is { } name)
            identity.Username = Limit(name, 100);
        if (CleanOptional(displayName) is { } shown)
            identity.DisplayName = Limit(shown, 150);
        if (CleanOptional(avatarUrl) is { } avatar)
            identity.AvatarUrl = avatar;   // never overwritten with nothing

        // The seen range only widens. With first 10:00 and last 11:00, a seenAt of 09:30 moves
        // first to 09:30 and leaves last at 11:00.
        if (seenAt > identity.LastSeenAt) identity.LastSeenAt = seenAt;
        if (seenAt < identity.FirstSeenAt) identity.FirstSeenAt = seenAt;
        identity.UpdatedAt = DateTimeOffset.UtcNow;
        await SaveAsync(lease.Db, cancellationToken);
    }

    public async Task UpdateViewerIdentityAsync(
        ViewerProfile viewer, CancellationToken cancellationToken = default)
    {
        // Validation happens before the database is opened, so invalid input never opens a lease.
        ValidateViewer(viewer);

        await using var lease = await OpenAsync(cancellationToken);

        var loaded = await lease.Db.ViewerProfiles.FirstOrDefaultAsync(
            x => x.CreatorAccountId == viewer.CreatorAccountId && x.Id == viewer.Id,
            cancellationToken)
            ?? throw new InvalidOperationException("Viewer not found.");

        // Copies the identity fields, seen times and counters as given, replacing stored values
        // even when they are lower. Nickname, favorite, opt-out and notes are left to
        // UpdateViewerAsync.
        loaded.Username = viewer.Username.Trim();
        loaded.DisplayName = viewer.DisplayName.Trim();
        loaded.AvatarUrl = CleanOptional(viewer.AvatarUrl);

        loaded.FirstSeenAt = viewer.FirstSeenAt;
        loaded.LastSeenAt = viewer.LastSeenAt;
        loaded.TotalSessionsSeen = viewer.TotalSessionsSeen;
        loaded.TotalCommentsObserved = viewer.TotalCommentsObserved;
        loaded.UpdatedAt = DateTimeOffset.UtcNow;

        await SaveAsync(lease.Db, cancellationToken);
    }



    public async Task<ViewerProfile> CreateViewerAsync(
        ViewerProfile viewer, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        // Unlike the update methods, validation runs after the lease is open.
        ValidateViewer(viewer);

        if (CleanOptional(viewer.StablePlatformViewerId) is { } stableId)
        {
            // When a viewer already owns this stable id, that viewer is returned and the passed
            // object is not inserted.
            var owner = await ExistingOwnerAsync(
                lease.Db, viewer.CreatorAccountId, viewer.Platform, stableId, cancellationToken);
            if (owner is not null) return owner;
        }
        // The avatar is normalized before insert in the same way the update methods normalize it.
        viewer.AvatarUrl = CleanOptional(viewer.AvatarUrl);
        viewer.UpdatedAt = DateTimeOffset.UtcNow;
        lease.Db.Add(viewer);
        await SaveAsync(lease.Db, cancellationToken);
        return viewer;
    }

    private static async Task<ViewerProfile?> ExistingOwnerAsync(
        BeaconDbContext db,
        Guid creatorId, Platform platform, string stableId,
        CancellationToken cancellationToken)
    {
        // Route through the identity matcher: a provider username is not a
        // stable viewer id, so merging on it could wrongly fuse viewers.
        var match = await MatchIdentityAsync(
            db, creatorId, platform, stableId, null, cancellationToken);
        if (match is not null)
            return await LoadViewerAsync(
                db, creatorId, match.ViewerProfileId, cancellationToken);

        // Finds a profile that carries the stable id on the profile itself but has no identity row
        // yet.
        var orphan = await db.ViewerProfiles.AsNoTracking().FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Platform == platform &&
                 x.StablePlatformViewerId == stableId, cancellationToken);
        if (orphan is null) return null;

        // Backfill the identity row for a viewer no matcher could find yet.
        db.ViewerPlatformIdentities.Add(new ViewerPlatformIdentity
        {
            CreatorAccountId = creatorId,
            ViewerProfileId = orphan.Id,
            Platform = platform,
            StablePlatformViewerId = stableId,
            Username = orphan.Username,
            DisplayName = orphan.DisplayName,
            AvatarUrl = orphan.AvatarUrl,
            FirstSeenAt = orphan.FirstSeenAt,
            LastSeenAt = orphan.LastSeenAt
        });
        // Saves the new identity row on the caller's context.
        await SaveAsync(db, cancellationToken);
        // Reloads through ViewerGraph so the returned viewer includes the identity row just added.
        return await LoadViewerAsync(
            db, creatorId, orphan.Id, cancellationToken);
    }

    private static Task<ViewerProfile?> LoadViewerAsync(
        BeaconDbContext db, Guid creatorId, Guid viewerId,
        CancellationToken cancellationToken) =>
        ViewerGraph(db).AsNoTracking().FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == viewerId, cancellationToken);


    public async Task UpdateViewerAsync(ViewerProfile viewer, CancellationToken cancellationToken = default)
    {
        ValidateViewer(viewer);

        await using var lease = await OpenAsync(cancellationToken);

        // Tracked load so the assignments below are saved; a viewer belonging to another creator
        // counts as not found.
        var loaded = await lease.Db.ViewerProfiles.FirstOrDefaultAsync(
            x => x.CreatorAccountId == viewer.CreatorAccountId && x.Id == viewer.Id,
            cancellationToken)
            ?? throw new InvalidOperationException("Viewer not found.");

        // Copies names and the user-edited fields. Seen times and counters are left to
        // UpdateViewerIdentityAsync.
        loaded.Username = viewer.Username.Trim();
        loaded.DisplayName = viewer.DisplayName.Trim();
        loaded.Nickname = LimitOptional(viewer.Nickname, 80);
        loaded.AvatarUrl = CleanOptional(viewer.AvatarUrl);
        loaded.IsFavorite = viewer.IsFavorite;
        loaded.MemoryOptOut = viewer.MemoryOptOut;
        // Trimmed and then cut to 500 characters.
        loaded.SuppressedMemoryCategories = Limit(
            viewer.SuppressedMemoryCategories.Trim(), 500);
        loaded.ManualNotes = CleanOptional(viewer.ManualNotes);
        loaded.UpdatedAt = DateTimeOffset.UtcNow;

        await SaveAsync(lease.Db, cancellationToken);
    }

    public async Task SaveViewerAsync(ViewerProfile viewer, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        // Existence is checked under the viewer's own creator, so the same id under another
        // creator takes the create path.
        var exists = await lease.Db.ViewerProfiles.AsNoTracking().AnyAsync(
            x => x.CreatorAccountId == viewer.CreatorAccountId && x.Id == viewer.Id,
            cancellationToken);

        if (exists)
        {
            // The update and create calls each open their own lease while this method's lease is
            // still in scope.
            await UpdateViewerAsync(viewer, cancellationToken);
            return;
        }

        // Any existing viewer that CreateViewerAsync returns in place of an insert is discarded
        // here.
        await CreateViewerAsync(viewer, cancellationToken);
    }

    public async Task DeleteViewerAsync(Guid creatorId, Guid viewerId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);

        var viewer = await lease.Db.ViewerProfiles.FirstOrDefaultAsync(
            x => x.CreatorAccountId == creatorId && x.Id == viewerId, cancellationToken);

        // Deleting a viewer that is missing or belongs to another creator does nothing.
        if (viewer is null) return;

        // The viewer has already been confirmed as this creator's, so its identities can be
        // selected by profile id alone.
        var identities = await lease.Db.ViewerPlatformIdentities
            .Where(x => x.ViewerProfileId == viewerId)
            .ToListAsync(cancellationToken);
        lease.Db.ViewerPlatformIdentities.RemoveRange(identities);
        lease.Db.Remove(viewer);

        // Identities and profile are removed in a single save.
        await SaveAsync(lease.Db, cancellationToken);
    }

}
