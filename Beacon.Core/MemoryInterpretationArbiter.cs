namespace Beacon.Core;

/// <summary>The reading a suggestion is approved with, and what the reviewer is told about it.</summary>
public sealed record ArbitratedInterpretation(MemoryEventContext EventContext, string Advisory);

/// <summary>Weighs a second reading against the local rules: the local reading stands unless the second one is sure.</summary>
public static class MemoryInterpretationArbiter
{
    /// <summary>Below this confidence a second reading changes nothing and says nothing.</summary>
    private const double Sure = 0.8;

    public static ArbitratedInterpretation Apply(
        MemoryEventContext local,
        MemoryFacets? facets,
        Guid? relatedMemoryId,
        MemoryInterpretation model,
        List<InterpretationCandidate> candidates)
    {
        if (model.Confidence < Sure) return new(local, string.Empty);
        var context = local == MemoryEventContext.None ? model.EventContext : local;
        // Only a memory that was offered to the reading counts, and only when it is not the one
        // the suggestion already updates.
        var changed = candidates.FirstOrDefault(x => x.MemoryId == model.ChangesMemoryId && x.MemoryId != relatedMemoryId);
        var advisory = changed is not null
            ? $"A second reading thinks this may change “{changed.Summary}”."
            : context == MemoryEventContext.Event && local == MemoryEventContext.None
                ? "A second reading thinks this is an event worth a date."
                : facets?.Subject is null && !string.IsNullOrWhiteSpace(model.Subject)
                    ? $"A second reading thinks this is about their {model.Subject}."
                    : string.Empty;
        return new(context, advisory);
    }
}
