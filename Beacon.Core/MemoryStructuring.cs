using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>Derives a memory's facets and date from its text, and turns a reading into its occurrence.</summary>
public static class MemoryStructuring
{
    // Time words that name no day on their own, or none without the instant they were said.
    private static readonly Regex Unresolved = new(
        @"\b(day after tomorrow|tomorrow|today|tonight|yesterday|next week|this week|next month|soon|someday|one day|later this year)\b|" +
        @"(改天|過幾天|过几天|下次|以後|以后|最近)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Facets JSON, the date reading when the text describes an event and the instant it was said is
    /// known, and otherwise the time words left unread.
    /// </summary>
    public static (string? Facets, TemporalReading? Reading, string? Unresolved) Structure(
        string summary, string? details, MemoryCategory category, DateTimeOffset? sourceInstant, TimeZoneInfo zone)
    {
        var text = $"{summary} {details}".Trim();
        var facets = MemoryFacetExtractor.Extract(summary, details, category)?.ToJson();
        var reading = sourceInstant is { } said && MemoryEventContextClassifier.EarnsAnOccurrence(text)
            ? TemporalResolver.Resolve(text, said, zone)
            : null;
        var unresolved = reading is null && Unresolved.Match(text) is { Success: true } left ? Trim(left.Value) : null;
        return (facets, reading, unresolved);
    }

    /// <summary>The occurrence for a reading: the existing row updated, a new row, or null without a reading.</summary>
    public static MemoryOccurrence? Apply(
        MemoryOccurrence? existing, TemporalReading? reading, Guid creatorId, Guid memoryId,
        DateTimeOffset resolvedFrom, TimeZoneInfo zone)
    {
        if (reading is null) return null;
        var occurrence = existing ?? new MemoryOccurrence { CreatorAccountId = creatorId, ViewerMemoryId = memoryId };
        occurrence.StartsOn = reading.StartsOn;
        occurrence.EndsOn = reading.EndsOn;
        occurrence.Precision = reading.Precision;
        occurrence.Recurrence = reading.Recurrence;
        occurrence.SourceExpression = Trim(reading.SourceExpression);
        occurrence.Confidence = reading.Confidence;
        occurrence.ResolvedFrom = resolvedFrom;
        occurrence.ResolvedInTimeZone = zone.Id;
        occurrence.UpdatedAt = DateTimeOffset.UtcNow;
        return occurrence;
    }

    private static string Trim(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= 100 ? trimmed : trimmed[..100];
    }
}
