using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>
/// Pairs a chat event with the viewer profile and the creator and session it belongs to.
/// </summary>
public sealed record ProcessedLiveActivity(Guid CreatorId, Guid SessionId, ViewerProfile Viewer, ChatEvent Event);
