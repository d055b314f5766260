namespace Beacon.Core;

/// <summary>A person named in an answer about the community, with the evidence for them.</summary>
public sealed record CommunityAnswerPerson(Guid ViewerId, string DisplayName, string Username, string Evidence);
