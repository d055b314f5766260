namespace Beacon.Core;

/// <summary>A person who could be linked with another, and the platform accounts they hold.</summary>
public sealed record LinkCandidate(Guid PersonId, string Name, string? Nickname, List<PlatformAccountSummary> Accounts);

public sealed record PlatformAccountSummary(Platform Platform, string Username, string StablePlatformViewerId);
