/*
 * Models a creator's story as a record tied to a creator account, with tag rows and usage rows
 * that each point back to their story both by id and by an optional navigation property.
 */
namespace Beacon.Core;

/// <summary>A story the creator keeps private notes about.</summary>
public sealed class CreatorStoryItem
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ShortSummary { get; set; } = string.Empty;
    public string FullPrivateNotes { get; set; } = string.Empty;
    public string NeverMention { get; set; } = string.Empty;
    /// <summary>
    /// Both collections start empty rather than null, so items can be added without a null check.
    /// </summary>
    public List<CreatorStoryTag> Tags { get; set; } = [];
    public List<CreatorStoryUsage> Usage { get; set; } = [];
}

public sealed class CreatorStoryTag
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid CreatorStoryItemId { get; set; }
    public CreatorStoryItem? Story { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Kept beside Name as a separate value; nothing in this type derives one from the other.
    /// </summary>
    public string NormalizedName { get; set; } = string.Empty;
}

public sealed class CreatorStoryUsage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorStoryItemId { get; set; }
    public CreatorStoryItem? Story { get; set; }
}
