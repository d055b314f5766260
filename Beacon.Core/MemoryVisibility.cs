namespace Beacon.Core;

/// <summary>Which of a viewer's memories may be shown outside the person's own page.</summary>
public static class MemoryVisibility
{
    /// <summary>The categories named in the viewer's comma-separated SuppressedMemoryCategories; unknown names are skipped.</summary>
    public static IReadOnlySet<MemoryCategory> SuppressedCategories(ViewerProfile viewer) =>
        viewer.SuppressedMemoryCategories.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Enum.TryParse<MemoryCategory>(name, true, out var category) ? category : (MemoryCategory?)null)
            .OfType<MemoryCategory>()
            .ToHashSet();

    /// <summary>Active, unarchived, unexpired memories outside the suppressed categories.</summary>
    public static IEnumerable<ViewerMemory> Shareable(IEnumerable<ViewerMemory> memories, IReadOnlySet<MemoryCategory> suppressed, DateTimeOffset now) =>
        memories.Where(x => !x.IsArchived
            && x.LifecycleState != MemoryLifecycleState.Merged
            && !suppressed.Contains(x.Category)
            && (x.ExpiresAt is null || x.ExpiresAt > now));
}
