using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

// The start-up repairs, run on the repository's own database.
public sealed partial class BeaconRepository
{
    /// <summary>Ownership rows the last backfill left alone, with why.</summary>
    public IReadOnlyList<string> OwnershipIgnoredReasons { get; private set; } = [];

    public async Task<OwnershipBackfillResult> ApplyOwnershipBackfillAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        var result = await OwnershipBackfillRunner.RunAsync(
            lease.Db, lease.Db.Database.GetDbConnection().DataSource, cancellationToken);
        OwnershipIgnoredReasons = result.Plan.Warnings;
        return result;
    }

    public async Task<StructuredMemoryBackfillResult> ApplyStructuredMemoryBackfillAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await StructuredMemoryBackfill.RunAsync(lease.Db, _zone, cancellationToken);
    }

    public async Task<OccurrenceRepairResult> RepairFallbackOccurrencesAsync(CancellationToken cancellationToken = default)
    {
        await using var lease = await OpenAsync(cancellationToken);
        return await OccurrenceRepair.RunAsync(lease.Db, _zone, cancellationToken);
    }
}
