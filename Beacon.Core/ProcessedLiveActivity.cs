namespace Beacon.Core;

/// <summary>
/// Pairs a chat event with the viewer profile and the creator and session it belongs to.
/// </summary>
public sealed record ProcessedLiveActivity(Guid CreatorId, Guid SessionId, ViewerProfile Viewer, ChatEvent Event)
{
    /// <summary>The card decision the processor made for this activity.</summary>
    public OverlayDecision? Decision { get; init; }
}
