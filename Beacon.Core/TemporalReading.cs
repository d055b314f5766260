namespace Beacon.Core;

/// <summary>A day or period read from memory text, and how sure the reading is.</summary>
public sealed record TemporalReading(
    DateOnly StartsOn,
    DateOnly EndsOn,
    OccurrencePrecision Precision,
    OccurrenceRecurrence Recurrence,
    string SourceExpression,
    double Confidence);
