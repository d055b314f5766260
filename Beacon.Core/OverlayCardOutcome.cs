/*
 * Records what became of one overlay card, and why.
 */
namespace Beacon.Core;

public enum OverlayCardStatus { Queued, Displayed, Suppressed, Stale }

public sealed record OverlayCardOutcome(Guid? ViewerId, Guid? ActivityId, string Reason, OverlayCardStatus Status, string Details);
