namespace Beacon.Core;

/// <summary>
/// What a cue is about. ViewerStatus, CommunityActivity, GoalCelebration, ConversationRescue and
/// SystemConnection are the ones the creator switches on and off in Cue Settings.
/// </summary>
public enum CreatorCueCategory
{
    Test,
    ViewerStatus,
    CommunityActivity,
    GoalCelebration,
    ConversationRescue,
    SystemConnection,
    HandsFree,
    Moderation,
}

/// <summary>Ordered: a higher value outranks a lower one in the cue queue.</summary>
public enum CreatorCuePriority { StyleObservation, Informational, Normal, Important }

/// <summary>
/// One short message for the creator's desktop card and companion. Key names what the cue is
/// about, so repeats of the same thing can be held back.
/// </summary>
public sealed record CreatorCue(
    Guid Id,
    string Key,
    CreatorCueCategory Category,
    CreatorCuePriority Priority,
    string Title,
    string Message,
    DateTimeOffset CreatedAt,
    TimeSpan Duration,
    Guid? ViewerId = null,
    Guid? GoalId = null,
    bool IsTtsEligible = false);
