namespace Beacon.Core;

/// <summary>Reads the structured facets (who, which occasion) out of a memory's text.</summary>
public interface IMemoryExtractionService
{
    MemoryFacets? Extract(string summary, string? details, MemoryCategory category);
}

/// <summary>The local rules of <see cref="MemoryFacetExtractor"/>; no AI and no network.</summary>
public sealed class MemoryFacetExtractionService : IMemoryExtractionService
{
    public MemoryFacets? Extract(string summary, string? details, MemoryCategory category) =>
        MemoryFacetExtractor.Extract(summary, details, category);
}
