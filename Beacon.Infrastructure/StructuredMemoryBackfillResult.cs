namespace Beacon.Infrastructure;

/// <summary>What the structured memory backfill changed.</summary>
public sealed record StructuredMemoryBackfillResult(int Structured, int Dated, int Undated, bool Applied)
{
    /// <summary>Nothing changed: the backfill had already run, or no memory needed it.</summary>
    public static readonly StructuredMemoryBackfillResult None = new(0, 0, 0, false);
}
