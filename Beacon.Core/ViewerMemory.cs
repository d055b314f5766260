/*
 * Defines the stored shape of a remembered fact about a viewer and, optionally, when it happens. A
 * ViewerMemory belongs to one creator account and one ViewerProfile, and carries a category, a
 * summary and a lifecycle state. It may hold one MemoryOccurrence, which points back to it through
 * ViewerMemoryId. The enums give the allowed categories and lifecycle states, where an occurrence
 * came from, how exact it is and whether it repeats yearly.
 */
namespace Beacon.Core;

public enum MemoryCategory
{
    Unknown,
    Other,
    Important,
    Family,
    Pet,
    Partner,
    Work,
    Hobby,
    Food,
    Goal,
    Event,
    Story,
    BirthdayDate,
    FavoriteCommonThings
}

public enum MemoryLifecycleState
{
    Active,
    Verified,
    Merged
}

/// <summary>Where a memory's occurrence came from.</summary>
public enum MemoryTemporalSource
{
    None,
    Resolved,
    Inherited,
    RecurrenceOccurrence,
    Manual,
    Cleared
}

public enum OccurrencePrecision
{
    Unknown,
    Exact,
    Day,
    Range
}

public enum OccurrenceRecurrence
{
    None,
    Annual
}

public sealed class ViewerMemory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public Guid? SourceSuggestionId { get; set; }
    public MemoryCategory Category { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? SourceMessage { get; set; }
    public DateTimeOffset? FollowUpAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset ApprovedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public MemoryLifecycleState LifecycleState { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Defaults to true, so a new memory has live surfacing on until a caller turns it off.
    /// </summary>
    public bool SurfaceLive { get; set; } = true;
    public string? CustomColor { get; set; }
    public string? Facets { get; set; }
    public string? UnresolvedTemporalExpression { get; set; }
    /// <summary>
    /// New memories start as Resolved rather than None unless a caller sets another source.
    /// </summary>
    public MemoryTemporalSource TemporalSource { get; set; } = MemoryTemporalSource.Resolved;
    public MemoryOccurrence? Occurrence { get; set; }
}

/// <summary>When a memory happens: a day, a range or a yearly date.</summary>
public sealed class MemoryOccurrence
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerMemoryId { get; set; }
    public ViewerMemory? Memory { get; set; }
    public DateOnly StartsOn { get; set; }
    public DateOnly EndsOn { get; set; }
    /// <summary>
    /// AtTime is optional, so an occurrence can name a day or range without a time of day.
    /// </summary>
    public TimeOnly? AtTime { get; set; }
    public OccurrencePrecision Precision { get; set; }
    public OccurrenceRecurrence Recurrence { get; set; }
    public string SourceExpression { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public DateTimeOffset ResolvedFrom { get; set; }
    public string? ResolvedInTimeZone { get; set; }
    public DateTimeOffset? EmphasisDismissedUntil { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
