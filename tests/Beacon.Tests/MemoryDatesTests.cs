using Beacon.Core;

namespace Beacon.Tests;

public class MemoryDatesTests
{
    // Wednesday 5 March 2025, 22:30 in UTC-5: already Thursday in UTC.
    private static readonly DateTimeOffset Said = new(2025, 3, 5, 22, 30, 0, TimeSpan.FromHours(-5));
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("UTC-5", TimeSpan.FromHours(-5), "UTC-5", "UTC-5");

    [Theory]
    [InlineData("Her birthday is next Friday", null, "2025-03-07", "2025-03-07", OccurrencePrecision.Exact, OccurrenceRecurrence.Annual, 0.8)]
    [InlineData("Sister's wedding", "wedding on 2025-06-14", "2025-06-14", "2025-06-14", OccurrencePrecision.Exact, OccurrenceRecurrence.None, 0.95)]
    [InlineData("2025年下半年搬家", null, "2025-07-01", "2025-12-31", OccurrencePrecision.Range, OccurrenceRecurrence.None, 0.7)]
    [InlineData("Mom's surgery tomorrow", null, "2025-03-06", "2025-03-06", OccurrencePrecision.Exact, OccurrenceRecurrence.None, 0.9)]
    [InlineData("Going on a trip next week", null, "2025-03-10", "2025-03-16", OccurrencePrecision.Range, OccurrenceRecurrence.None, 0.7)]
    public void SavedMemoryIsDatedByTheReadingRules(string summary, string? details, string starts, string ends,
        OccurrencePrecision precision, OccurrenceRecurrence recurrence, double confidence)
    {
        var (facets, reading, unresolved) = MemoryStructuring.Structure(summary, details, MemoryCategory.Event, Said, Zone);
        var memoryId = Guid.NewGuid();
        var occurrence = MemoryStructuring.Apply(null, reading, Guid.Empty, memoryId, Said, Zone)!;

        Assert.NotNull(facets);
        Assert.Null(unresolved);
        Assert.Equal((DateOnly.Parse(starts), DateOnly.Parse(ends)), (occurrence.StartsOn, occurrence.EndsOn));
        Assert.Equal((precision, recurrence, confidence), (occurrence.Precision, occurrence.Recurrence, occurrence.Confidence));
        Assert.Equal((memoryId, Said, "UTC-5"), (occurrence.ViewerMemoryId, occurrence.ResolvedFrom, occurrence.ResolvedInTimeZone));
    }

    [Fact]
    public void CountdownIsReadAsAMarkerOffsetButEarnsNoOccurrence()
    {
        var reading = TemporalResolver.Resolve("婚禮倒數40天", Said, Zone)!;
        Assert.Equal((new DateOnly(2025, 4, 14), OccurrencePrecision.Exact, 0.6), (reading.StartsOn, reading.Precision, reading.Confidence));
        Assert.Equal(MemoryEventContext.Marker, MemoryEventContextClassifier.Classify("婚禮倒數40天"));
        Assert.Null(MemoryStructuring.Structure("婚禮倒數40天", null, MemoryCategory.Event, Said, Zone).Reading);
    }

    [Theory]
    [InlineData("Loves pineapple pizza", "2025-03-05", null)]
    [InlineData("Her exam is soon", "2025-03-05", "soon")]
    [InlineData("Dad's surgery tomorrow", null, "tomorrow")]
    public void TextWithoutAReadableDateGetsNoOccurrence(string summary, string? said, string? unresolved)
    {
        var result = MemoryStructuring.Structure(summary, null, MemoryCategory.Other,
            said is null ? null : DateTimeOffset.Parse(said), Zone);
        Assert.Null(result.Reading);
        Assert.Null(MemoryStructuring.Apply(null, result.Reading, Guid.Empty, Guid.Empty, Said, Zone));
        Assert.Equal(unresolved, result.Unresolved);
    }

    [Fact]
    public void ResolverEdgeCases()
    {
        // A month and day without a year already past this year falls next year; Feb 29 clamps.
        Assert.Equal(new DateOnly(2026, 1, 2), TemporalResolver.Resolve("party on Jan 2nd", Said, Zone)!.StartsOn);
        Assert.Null(TemporalResolver.Resolve("wedding on 2025-02-30", Said, Zone));
        Assert.Equal(new DateOnly(2025, 2, 28), TemporalResolver.NextAnnual(new DateOnly(2024, 2, 29), new DateOnly(2025, 1, 1)));
        Assert.Equal(new DateOnly(2026, 3, 1), TemporalResolver.NextAnnual(new DateOnly(2020, 3, 1), new DateOnly(2025, 3, 2)));
    }
}
