/*
 * Carries the result of one hands-free command, with optional supporting details.
 */
namespace Beacon.App;

public sealed record HandsFreeCommandOutcome(
    HandsFreeOutcomeKind Kind,
    string Answer,
    string Evidence = "",
    string? Destination = null,
    Guid? ViewerId = null,
    string? MemoryText = null);
