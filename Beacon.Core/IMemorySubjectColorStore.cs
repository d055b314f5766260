namespace Beacon.Core;

/// <summary>The colours the creator chose for memory subjects ("#RRGGBB"); a subject not in the map keeps its shipped colour.</summary>
public interface IMemorySubjectColorStore
{
    Task<Dictionary<MemoryCategory, string>> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Dictionary<MemoryCategory, string> colors, CancellationToken cancellationToken = default);
}
