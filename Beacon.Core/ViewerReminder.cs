/*
 * Defines three small per-viewer records: reminders, free-text notes and tags. Each is owned by
 * one creator account and one ViewerProfile through ViewerProfileId, and its creation and update
 * stamps default to the current UTC time.
 */
namespace Beacon.Core;

public sealed class ViewerReminder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// DueAt is optional, so a reminder can have no due time, and IsResolved starts false.
    /// </summary>
    public DateTimeOffset? DueAt { get; set; }
    public bool IsResolved { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ViewerNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ViewerTag
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// NormalizedName is stored beside Name, and nothing in this class derives one from the other,
    /// so whoever sets Name must set it too.
    /// </summary>
    public string NormalizedName { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
