namespace Beacon.Core;

/// <summary>One saved memory that answers an Ask WelriTia question, with whose it is and how well it matched.</summary>
public sealed record AskWelriTiaResult(
    Guid ViewerId,
    Guid MemoryId,
    string DisplayName,
    string Username,
    string MemoryText,
    MemoryCategory Category,
    DateTimeOffset RememberedAt,
    MemoryOccurrence? Occurrence,
    int Score);
