using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>What the ownership migration classifies, moves and merges; the same counts for a dry run and a real one.</summary>
public sealed record OwnershipPlan(
    Guid? WorkspaceId,
    Guid? CommunityId,
    List<(Guid Id, string DisplayName, CreatorAccountKind Before, CreatorAccountKind After)> Classifications,
    int ViewersTransferred,
    int ActivitiesMoved,
    int SessionsMoved,
    int MemoriesMoved,
    int SuggestionsMoved,
    int RemindersMoved,
    int NotesMoved,
    int TagsMoved,
    List<ViewerConsolidation> Consolidations,
    List<string> Warnings)
{
    /// <summary>Whether applying would write anything: a kind changes, a row moves or two profiles merge.</summary>
    public bool RequiresChanges =>
        Classifications.Any(x => x.Before != x.After) || Consolidations.Count > 0
        || ViewersTransferred + ActivitiesMoved + SessionsMoved + MemoriesMoved + SuggestionsMoved
           + RemindersMoved + NotesMoved + TagsMoved > 0;
}

/// <summary>A duplicate viewer profile merged into the canonical profile of the same person.</summary>
public sealed record ViewerConsolidation(
    string StablePlatformViewerId,
    Guid CanonicalId,
    Guid DuplicateId,
    int MemoriesMoved,
    int SuggestionsMoved,
    int RemindersMoved,
    int NotesMoved,
    int TagsMoved,
    int ActivitiesMoved,
    int ActivitiesKept,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    int TotalSessionsSeen,
    int TotalCommentsObserved);
