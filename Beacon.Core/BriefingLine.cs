namespace Beacon.Core;

/// <summary>
/// One line of the Home briefing: whom it is about (the headline), what about them, and when.
/// Lines drawn from a memory carry its id so the follow-up can be resolved.
/// </summary>
public sealed record BriefingLine(string Headline, string Detail, string? When, Guid? ViewerId, Guid? MemoryId);
