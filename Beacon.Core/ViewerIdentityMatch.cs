/*
 * Pairs a matched platform account's identity id with its owning profile id.
 */
namespace Beacon.Core;

public sealed record ViewerIdentityMatch(Guid IdentityId, Guid ViewerProfileId, Platform Platform, string StablePlatformViewerId);
