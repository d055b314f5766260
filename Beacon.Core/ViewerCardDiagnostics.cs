namespace Beacon.Core;

/// <summary>The facts a card decision rested on, shown in the Live Room feed and read by the HUD.</summary>
public sealed record ViewerCardDiagnostics(
    ChatEventType EventType,
    string StableViewerId,
    string Username,
    bool ViewerCreated,
    Guid ViewerId,
    Guid SessionId,
    bool IsFirstComment,
    bool HasApprovedMemories,
    bool HasUnresolvedReminder,
    DateTimeOffset? LastCardDisplayedAt,
    TimeSpan CooldownRemaining,
    bool IsSessionLive,
    string Decision,
    string OverlayResult,
    string HudResult);
