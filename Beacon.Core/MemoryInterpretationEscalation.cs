namespace Beacon.Core;

/// <summary>Whether a suggestion earns a second reading, and of what.</summary>
public sealed record InterpretationEscalation(bool Escalate, MemoryInterpretationTask Task);

/// <summary>
/// Decides when the local reading of a suggestion is unsure enough to ask the interpretation
/// provider; by default nothing is sent anywhere.
/// </summary>
public static class MemoryInterpretationEscalation
{
    private static readonly InterpretationEscalation Stay = new(false, MemoryInterpretationTask.Reading);

    public static InterpretationEscalation Evaluate(
        string? sourceMessage,
        MemoryIntelligenceSettings settings,
        bool providerConfigured,
        MemoryFacets? facets,
        TemporalReading? dates,
        MemoryUpdateMatch? related)
    {
        // Only with a provider, with processing allowed off this PC and the second reading turned on.
        if (!providerConfigured || settings.LocalOnlyMode || !settings.AiInterpretationEnabled
            || string.IsNullOrWhiteSpace(sourceMessage))
            return Stay;
        // A message that points at a saved memory may correct it.
        if (related is not null) return new(true, MemoryInterpretationTask.Contradiction);
        // An event the local rules could not date, or text they found nobody and nothing in.
        var unread = facets is null
            || (MemoryEventContextClassifier.EarnsAnOccurrence(sourceMessage) && dates is null);
        return unread ? new(true, MemoryInterpretationTask.Reading) : Stay;
    }
}
