/*
 * Gives the repository's other parts a database context, common queries, ownership checks, text
 * validation and a save step. A caller opens a DbLease, queries or changes entities through it,
 * then calls SaveAsync and disposes the lease. The lease holds one of two contexts: one made by
 * the factory, which the lease disposes, or the single shared context, which it leaves open. Every
 * save clears the change tracker, so entities read before a save are no longer tracked after it.
 */
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
    /// <summary>
    /// Writes indented JSON, and writes a cyclic back-reference as null instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles
    };

    public async Task DeleteAllViewerDataAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        // The rows are loaded first because RemoveRange works on tracked entities. All three
        // removals then go out in the single SaveAsync call. The creator account row itself is
        // kept.
        var viewers = await lease.Db.ViewerProfiles.Where(x => x.CreatorAccountId == creatorId).ToListAsync(cancellationToken);
        var sessions = await lease.Db.StreamSessions.Where(x => x.CreatorAccountId == creatorId).ToListAsync(cancellationToken);
        lease.Db.ViewerPlatformIdentities.RemoveRange(await lease.Db.ViewerPlatformIdentities.Where(x => x.CreatorAccountId == creatorId).ToListAsync(cancellationToken));
        lease.Db.RemoveRange(viewers);
        lease.Db.RemoveRange(sessions);
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>
    /// With no factory, the shared context is lent with owns=false, so disposing the lease leaves
    /// it open. With neither a factory nor a shared context, this throws.
    /// </summary>
    private ValueTask<DbLease> OpenAsync(CancellationToken cancellationToken)
    {
        if (_factory is null)
        {
            return ValueTask.FromResult(new DbLease(_sharedDb ?? throw new InvalidOperationException("No database context is configured."), false));
        }

        return OpenFactoryAsync(_factory, cancellationToken);
    }

    private static async ValueTask<DbLease> OpenFactoryAsync(IDbContextFactory<BeaconDbContext> factory, CancellationToken cancellationToken)
    {
        // Marked as owned, so each lease gets a fresh context that DisposeAsync releases.
        return new DbLease(await factory.CreateDbContextAsync(cancellationToken), true);
    }

    /// <summary>
    /// Loads the full profile for detail views. AsSplitQuery runs one SQL query per included
    /// collection, so seven collections do not multiply into one joined row set.
    /// </summary>
    private static IQueryable<ViewerProfile> ViewerGraph(BeaconDbContext db)
    {
        return db.ViewerProfiles
            .Include(x => x.Memories).ThenInclude(x => x.Occurrence)
            .Include(x => x.Suggestions)
            .Include(x => x.Reminders)
            .Include(x => x.Notes)
            .Include(x => x.Tags)
            .Include(x => x.Activities)
            .Include(x => x.Identities)
            .AsSplitQuery();
    }

    /// <summary>
    /// A lighter load for lists: only memories with their occurrence, reminders and identities.
    /// </summary>
    private static IQueryable<ViewerProfile> ViewerListGraph(BeaconDbContext db)
    {
        return db.ViewerProfiles
            .Include(x => x.Memories).ThenInclude(x => x.Occurrence)
            .Include(x => x.Reminders)
            .Include(x => x.Identities)
            .AsSplitQuery();
    }

    /// <summary>Removes one row of the creator's; a missing row, or another creator's, is left alone.</summary>
    private async Task DeleteOwnedAsync<TEntity>(Guid creatorId, Guid id, CancellationToken cancellationToken) where TEntity : class
    {
        await using var lease = await OpenAsync(cancellationToken);
        // EF.Property needs TEntity to map columns named CreatorAccountId and Id. Matching on both
        // means another creator's id finds nothing.
        var row = await lease.Db.Set<TEntity>().FirstOrDefaultAsync(
            x => EF.Property<Guid>(x, "CreatorAccountId") == creatorId && EF.Property<Guid>(x, "Id") == id, cancellationToken);
        if (row is null) return;
        lease.Db.Remove(row);
        await SaveAsync(lease.Db, cancellationToken);
    }

    /// <summary>Ordinal case-insensitive Contains across profile fields and linked identity names.</summary>
    private static bool MatchesViewerSearch(ViewerProfile viewer, string term) =>
        viewer.Username.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        viewer.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        (viewer.Nickname?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
        viewer.Identities.Any(p =>
            p.Username.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            p.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase));

    private static async Task EnsureCreatorAsync(BeaconDbContext db, Guid creatorId, CancellationToken cancellationToken)
    {
        if (!await db.CreatorAccounts.AnyAsync(x => x.Id == creatorId, cancellationToken))
        {
            throw new InvalidOperationException("Creator account not found.");
        }
    }

    private static async Task EnsureViewerAsync(BeaconDbContext db, Guid creatorId, Guid viewerId, CancellationToken cancellationToken)
    {
        if (!await db.ViewerProfiles.AnyAsync(x => x.CreatorAccountId == creatorId && x.Id == viewerId, cancellationToken))
        {
            throw new InvalidOperationException("Viewer not found for this creator.");
        }
    }

    /// <summary>
    /// Lengths are checked after trimming, and the values themselves are not changed here.
    /// </summary>
    private static void ValidateViewer(ViewerProfile viewer)
    {
        ValidateText(viewer.Username, "Username", 100);
        ValidateText(viewer.DisplayName, "Display name", 150);
        ValidateText(viewer.StablePlatformViewerId, "Stable platform viewer ID", 200);
    }

    private static void ValidateText(string? value, string name, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(name + " is required.");
        }

        // For example, "  abc  " counts as 3 characters. A whitespace-only value has already
        // failed as required.
        if (value.Trim().Length > maximumLength)
        {
            throw new ArgumentException($"{name} cannot exceed {maximumLength} characters.");
        }
    }

    private static string NormalizeTag(string value)
    {
        // " vip " and "Vip" both become "VIP", so tags differing only in spaces or case compare
        // equal.
        return value.Trim().ToUpperInvariant();
    }

    private static string Limit(string value, int maximumLength)
    {
        // Cuts without trimming: Limit("abcdef", 4) gives "abcd".
        return value.Length > maximumLength ? value[..maximumLength] : value;
    }

    private static string? CleanOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? LimitOptional(string? value, int maximumLength)
    {
        // Trims before cutting. "  hello  " with a limit of 3 gives "hel", and "   " gives null.
        var cleaned = CleanOptional(value);
        return cleaned is null ? null : Limit(cleaned, maximumLength);
    }

    private static async Task SaveAsync(BeaconDbContext db, CancellationToken cancellationToken)
    {
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            // Clearing the tracker after every save, successful or not, keeps a long-lived shared
            // context from serving stale entities or growing without bound across calls.
            db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Ties a context to whether this call made it, so callers dispose every lease the same way
    /// without knowing its source.
    /// </summary>
    private sealed class DbLease : IAsyncDisposable
    {
        private readonly bool _owns;

        public DbLease(BeaconDbContext db, bool owns)
        {
            _owns = owns;
            Db = db;
        }

        public BeaconDbContext Db { get; }

        public ValueTask DisposeAsync()
        {
            // The shared context outlives the lease, so it must not be disposed here.
            if (!_owns)
            {
                return ValueTask.CompletedTask;
            }

            return Db.DisposeAsync();
        }
    }
}
