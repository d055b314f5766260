namespace Beacon.Core;

/// <summary>What a second reading of a suggestion is asked to look at.</summary>
public enum MemoryInterpretationTask
{
    /// <summary>Whether the message speaks of an event, and of whom.</summary>
    Reading,
    /// <summary>Whether the message changes one of the person's saved memories.</summary>
    Contradiction
}

/// <summary>A saved memory the second reading may find the message changes.</summary>
public sealed record InterpretationCandidate(Guid MemoryId, string Summary);

public sealed record MemoryInterpretationRequest(
    MemoryInterpretationTask Task,
    string? SourceMessage,
    DateTimeOffset SaidAt,
    string TimeZoneId,
    List<InterpretationCandidate> Candidates);

/// <summary>A second reading's answer; the arbiter weighs it against the local rules.</summary>
public sealed record MemoryInterpretation(
    MemoryEventContext EventContext,
    string? Subject,
    Guid? ChangesMemoryId,
    double Confidence);

/// <summary>An outside service that reads harder memory suggestions a second time.</summary>
public interface IMemoryInterpretationProvider
{
    bool IsConfigured { get; }

    Task<MemoryInterpretation> InterpretAsync(MemoryInterpretationRequest request, CancellationToken cancellationToken = default);
}
