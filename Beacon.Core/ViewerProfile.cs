/*
 * Defines a viewer as seen by one creator account, together with the extra platform accounts
 * linked to it. A ViewerProfile keeps its own platform, stable id and username. It owns lists of
 * memories, suggestions, reminders, notes, tags, activities and identities, each created empty so
 * callers can add to them without a null check. A ViewerPlatformIdentity records one linked
 * account and points back to its profile through ViewerProfileId. When a profile's Identities list
 * is empty, ViewerIdentityBadges.For falls back to the profile's own platform, stable id and
 * username.
 */
namespace Beacon.Core;

public sealed class ViewerProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public CreatorAccount? CreatorAccount { get; set; }
    public Platform Platform { get; set; }
    /// <summary>
    /// This stable id, not Username, is what ViewerIdentityBadges.For compares ordinally against
    /// the live event's source id to mark the current account.
    /// </summary>
    public string StablePlatformViewerId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Nickname { get; set; }
    public string? AvatarUrl { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public int TotalSessionsSeen { get; set; }
    public int TotalCommentsObserved { get; set; }
    public bool IsFavorite { get; set; }
    public bool MemoryOptOut { get; set; }
    /// <summary>Comma-separated MemoryCategory names that are never shown live.</summary>
    public string SuppressedMemoryCategories { get; set; } = string.Empty;
    public string? ManualNotes { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<ViewerMemory> Memories { get; set; } = [];
    public List<MemorySuggestion> Suggestions { get; set; } = [];
    public List<ViewerReminder> Reminders { get; set; } = [];
    public List<ViewerNote> Notes { get; set; } = [];
    public List<ViewerTag> Tags { get; set; } = [];
    public List<ViewerSessionActivity> Activities { get; set; } = [];
    public List<ViewerPlatformIdentity> Identities { get; set; } = [];
}

/// <summary>One platform account of a person; several may be linked to one ViewerProfile.</summary>
public sealed class ViewerPlatformIdentity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public Platform Platform { get; set; }
    public string StablePlatformViewerId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// LinkedAt is nullable, unlike the seen and audit timestamps, so an identity can exist with no
    /// recorded link time.
    /// </summary>
    public DateTimeOffset? LinkedAt { get; set; }
}
