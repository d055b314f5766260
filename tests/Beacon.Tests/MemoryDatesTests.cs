/*
 * Checks how memory text becomes dated occurrence rows, with a fresh SQLite file for each test
 * instance. TemporalResolver reads the text and MemoryStructuring filters that reading.
 * BeaconRepository.AddMemoryAsync saves the memory together with its reading, and
 * SetMemoryOccurrenceAsync places or clears a date by hand. Two passes, StructuredMemoryBackfill
 * and OccurrenceRepair, each run twice over seeded rows to show they change data once and then
 * report nothing. Every reading is anchored to one instant, Said, in a fixed UTC-5 zone, so the
 * expected dates do not depend on the machine's clock or zone.
 */
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Tests;

public sealed class MemoryDatesTests : IDisposable
{
    /// <summary>
    /// Made unique with a Guid so test instances do not share a database; Dispose deletes the file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"beacon-dates-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Ids of the creator and viewer rows that SeedAsync inserts; every memory built here points at
    /// them.
    /// </summary>
    private readonly Guid _creator = Guid.NewGuid();
    private readonly Guid _viewer = Guid.NewGuid();

    // Wednesday 5 March 2025, 22:30 in UTC-5: already Thursday in UTC.
    private static readonly DateTimeOffset Said = new(2025, 3, 5, 22, 30, 0, TimeSpan.FromHours(-5));
    /// <summary>
    /// A fixed offset with no daylight rule keeps every expected date stable, and its id "UTC-5" is
    /// what the first theory expects in ResolvedInTimeZone.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("UTC-5", TimeSpan.FromHours(-5), "UTC-5", "UTC-5");

    /// <summary>
    /// Each row gives the text, optional details, the expected span, precision, recurrence and
    /// confidence. From Said, Wednesday 5 March in the zone, "next Friday" is 7 March and a
    /// birthday repeats yearly, "next week" is Monday 10 to Sunday 16 March, and the half-year
    /// phrase spans 1 July to 31 December. The ISO date in the details is read at 0.95 although the
    /// summary holds no date.
    /// </summary>
    [Theory]
    [InlineData("Her birthday is next Friday", null, "2025-03-07", "2025-03-07", OccurrencePrecision.Exact, OccurrenceRecurrence.Annual, 0.8)]
    [InlineData("Sister's wedding", "wedding on 2025-06-14", "2025-06-14", "2025-06-14", OccurrencePrecision.Exact, OccurrenceRecurrence.None, 0.95)]
    [InlineData("2025年下半年搬家", null, "2025-07-01", "2025-12-31", OccurrencePrecision.Range, OccurrenceRecurrence.None, 0.7)]
    [InlineData("Going on a trip next week", null, "2025-03-10", "2025-03-16", OccurrencePrecision.Range, OccurrenceRecurrence.None, 0.7)]
    public async Task SavedMemoryIsDatedByTheReadingRules(string summary, string? details, string starts, string ends,
        OccurrencePrecision precision, OccurrenceRecurrence recurrence, double confidence)
    {
        // The schema and the creator and viewer rows must exist before a memory that refers to
        // them is saved.
        await using var db = await SeedAsync();
        var memory = new ViewerMemory { CreatorAccountId = _creator, ViewerProfileId = _viewer, Summary = summary, Details = details, ApprovedAt = Said };
        // Saving the memory is the step that structures it; the test then only reads back the rows
        // that saving produced.
        await new BeaconRepository(db, Zone).AddMemoryAsync(memory);

        // SingleAsync also proves that exactly one occurrence row was written.
        var occurrence = await db.MemoryOccurrences.AsNoTracking().SingleAsync();
        var saved = await db.ViewerMemories.AsNoTracking().SingleAsync();
        Assert.NotNull(saved.Facets);
        // Every row in this theory is fully readable, so no leftover phrase is kept.
        Assert.Null(saved.UnresolvedTemporalExpression);
        Assert.Equal((DateOnly.Parse(starts), DateOnly.Parse(ends)), (occurrence.StartsOn, occurrence.EndsOn));
        Assert.Equal((precision, recurrence, confidence), (occurrence.Precision, occurrence.Recurrence, occurrence.Confidence));
        // The row is tied to the memory and records ApprovedAt as the instant the text was read
        // from.
        Assert.Equal((memory.Id, Said, "UTC-5"), (occurrence.ViewerMemoryId, occurrence.ResolvedFrom, occurrence.ResolvedInTimeZone));
    }

    /// <summary>
    /// A date placed by hand marks the memory Manual, and removing it sets Cleared rather than
    /// going back to an automatic source.
    /// </summary>
    [Fact]
    public async Task PlacedDateIsManualAndARemovedOneIsCleared()
    {
        await using var db = await SeedAsync();
        var repo = new BeaconRepository(db, Zone);
        var memory = new ViewerMemory { CreatorAccountId = _creator, ViewerProfileId = _viewer, Summary = "Loves tea", ApprovedAt = Said };
        await repo.AddMemoryAsync(memory);
        await repo.SetMemoryOccurrenceAsync(_creator, memory.Id, new DateOnly(2025, 4, 1));
        Assert.Equal(MemoryTemporalSource.Manual, (await db.ViewerMemories.AsNoTracking().SingleAsync()).TemporalSource);
        // Passing null removes the date that was placed above.
        await repo.SetMemoryOccurrenceAsync(_creator, memory.Id, null);
        Assert.Equal(MemoryTemporalSource.Cleared, (await db.ViewerMemories.AsNoTracking().SingleAsync()).TemporalSource);
    }

    /// <summary>
    /// Read on its own, "40 days" from 5 March gives 14 April (26 days to the end of March plus
    /// 14), exact at 0.6. The classifier calls the text a Marker, though, so Structure drops the
    /// reading and no occurrence is made.
    /// </summary>
    [Fact]
    public void CountdownIsReadAsAMarkerOffsetButEarnsNoOccurrence()
    {
        var reading = TemporalResolver.Resolve("婚禮倒數40天", Said, Zone)!;
        Assert.Equal((new DateOnly(2025, 4, 14), OccurrencePrecision.Exact, 0.6), (reading.StartsOn, reading.Precision, reading.Confidence));
        Assert.Equal(MemoryEventContext.Marker, MemoryEventContextClassifier.Classify("婚禮倒數40天"));
        Assert.Null(MemoryStructuring.Structure("婚禮倒數40天", null, MemoryCategory.Event, Said, Zone).Reading);
    }

    /// <summary>
    /// Text with no date words leaves nothing unresolved. A vague word such as "soon" is kept as
    /// unresolved, and so is "tomorrow" when no said time gives it an anchor.
    /// </summary>
    [Theory]
    [InlineData("Loves pineapple pizza", "2025-03-05", null)]
    [InlineData("Her exam is soon", "2025-03-05", "soon")]
    [InlineData("Dad's surgery tomorrow", null, "tomorrow")]
    public void TextWithoutAReadableDateGetsNoOccurrence(string summary, string? said, string? unresolved)
    {
        // A null said time means the text has no anchor instant.
        var result = MemoryStructuring.Structure(summary, null, MemoryCategory.Other,
            said is null ? null : DateTimeOffset.Parse(said), Zone);
        Assert.Null(result.Reading);
        // Apply given no reading returns null, so nothing would be saved.
        Assert.Null(MemoryStructuring.Apply(null, result.Reading, Guid.Empty, Guid.Empty, Said, Zone));
        Assert.Equal(unresolved, result.Unresolved);
    }

    [Fact]
    public void ResolverEdgeCases()
    {
        // A month and day without a year already past this year falls next year; Feb 29 clamps.
        Assert.Equal(new DateOnly(2026, 1, 2), TemporalResolver.Resolve("party on Jan 2nd", Said, Zone)!.StartsOn);
        // An impossible day gives no reading at all rather than a clamped one.
        Assert.Null(TemporalResolver.Resolve("wedding on 2025-02-30", Said, Zone));
        // 2025 has no 29 February, so the yearly date falls on the 28th.
        Assert.Equal(new DateOnly(2025, 2, 28), TemporalResolver.NextAnnual(new DateOnly(2024, 2, 29), new DateOnly(2025, 1, 1)));
        // 1 March 2025 comes before the from-date of 2 March, so the next one is 1 March 2026.
        Assert.Equal(new DateOnly(2026, 3, 1), TemporalResolver.NextAnnual(new DateOnly(2020, 3, 1), new DateOnly(2025, 3, 2)));
    }

    [Fact]
    public async Task StructureBackfillRunsOnce()
    {
        // Seeded so that the spoken memory's SourceSuggestionId points at a real row.
        var suggestion = new MemorySuggestion { CreatorAccountId = _creator, ViewerProfileId = _viewer, DetectedAt = Said };
        var spoken = Memory("Her birthday is next Friday");
        spoken.SourceSuggestionId = suggestion.Id;
        // The backfill is expected to clear this expiry once the memory is dated, as asserted
        // below.
        spoken.ExpiresAt = Said.AddDays(30);
        // 23:30 on 10 May in UTC-5 is already 11 May in UTC; the expected 10 May row shows that
        // the follow-up is read in the zone.
        var due = Memory("Anniversary dinner", due: new DateTimeOffset(2025, 5, 10, 23, 30, 0, TimeSpan.FromHours(-5)));
        var unanchored = Memory("Exam tomorrow");
        var plain = Memory("Loves tea");
        var done = Memory("Wedding on 2025-06-14");
        // Existing facets mark this memory as done, so the backfill passes over it, and its clear
        // ISO date gets no row.
        done.Facets = "{}";
        // The seeding context is disposed at once, so the backfill works through a fresh context
        // that tracks nothing.
        await using (var db = await SeedAsync(suggestion, spoken, due, unanchored, plain, done)) { }

        await using (var db = Open())
        {
            // Four memories lack facets and are structured, and two of them get occurrence rows.
            // The second run returns None, and the settings key checked at the end has been
            // written.
            Assert.Equal(new StructuredMemoryBackfillResult(4, 2, 1, true), await StructuredMemoryBackfill.RunAsync(db, new MemoryFacetExtractionService(), Zone));
            Assert.Equal(StructuredMemoryBackfillResult.None, await StructuredMemoryBackfill.RunAsync(db, new MemoryFacetExtractionService(), Zone));
        }

        await using var check = Open();
        var rows = await check.MemoryOccurrences.ToDictionaryAsync(x => x.ViewerMemoryId);
        Assert.Equal(2, rows.Count);
        // "Next Friday" from Said is again 7 March, read as a yearly birthday at 0.8.
        Assert.Equal((new DateOnly(2025, 3, 7), OccurrenceRecurrence.Annual, 0.8), (rows[spoken.Id].StartsOn, rows[spoken.Id].Recurrence, rows[spoken.Id].Confidence));
        Assert.Equal((new DateOnly(2025, 5, 10), OccurrencePrecision.Day, OccurrenceRecurrence.Annual, 0.6),
            (rows[due.Id].StartsOn, rows[due.Id].Precision, rows[due.Id].Recurrence, rows[due.Id].Confidence));
        var memories = await check.ViewerMemories.ToDictionaryAsync(x => x.Id);
        Assert.Null(memories[spoken.Id].ExpiresAt);
        // A memory with nothing to read still gets empty facets, so it counts as done.
        Assert.Equal("{}", memories[plain.Id].Facets);
        Assert.Contains("birthday", memories[spoken.Id].Facets);
        Assert.True(await check.AppSettings.AnyAsync(x => x.Key == "memory.structure.backfilled"));
    }

    [Fact]
    public async Task OccurrenceRepairFixesTheRowsItDescribesOnce()
    {
        // Noon in the zone on 10 May is the anchor day for the two memories that carry it as a
        // follow-up.
        var anchor = new DateTimeOffset(2025, 5, 10, 12, 0, 0, TimeSpan.FromHours(-5));
        var countdown = Memory("婚禮倒數40天");
        var period = Memory("2025年下半年搬家");
        var dayAfter = Memory("Her wedding", anchor);
        var dayBefore = Memory("Her wedding", anchor);
        var unanchored = Memory("Her wedding");
        var resolved = Memory("婚禮倒數40天");
        resolved.TemporalSource = MemoryTemporalSource.Resolved;
        var memories = new[] { countdown, period, dayAfter, dayBefore, unanchored, resolved };
        // Paired by index with memories, all in May 2025: countdown 6, period 5, dayAfter 11,
        // dayBefore 9, unanchored 11, resolved 6. Every row starts exact at 0.6.
        var days = new[] { 6, 5, 11, 9, 11, 6 };
        var occurrences = memories.Select((m, i) => new MemoryOccurrence
        {
            CreatorAccountId = _creator, ViewerMemoryId = m.Id, StartsOn = new DateOnly(2025, 5, days[i]),
            EndsOn = new DateOnly(2025, 5, days[i]), Precision = OccurrencePrecision.Exact, Confidence = 0.6, ResolvedFrom = Said,
        });
        // Both arrays are spread into the params object array, so the memories and their rows are
        // saved together.
        await using (var db = await SeedAsync([.. memories, .. occurrences])) { }

        await using (var db = Open())
        {
            var result = await OccurrenceRepair.RunAsync(db, Zone);
            // The repair removes the countdown row, widens the half-year row, moves one row and
            // keeps one for review. It skips one row and gives one reason for that.
            Assert.Equal((1, 1, 1, 1, true), (result.MetaRemoved, result.PrecisionWidened, result.DaysCorrected, result.LeftForManualReview, result.Applied));
            Assert.Contains("no anchor day", Assert.Single(result.IgnoredReasons));
            // Running the pass again finds nothing left to change.
            Assert.Equal(OccurrenceRepairResult.None, await OccurrenceRepair.RunAsync(db, Zone));
        }

        await using var check = Open();
        var rows = await check.MemoryOccurrences.ToDictionaryAsync(x => x.ViewerMemoryId);
        Assert.False(rows.ContainsKey(countdown.Id));
        Assert.Equal((new DateOnly(2025, 7, 1), new DateOnly(2025, 12, 31), OccurrencePrecision.Range, 0.7),
            (rows[period.Id].StartsOn, rows[period.Id].EndsOn, rows[period.Id].Precision, rows[period.Id].Confidence));
        // The row on 11 May, a day after its anchor, is moved onto the anchor day, 10 May.
        Assert.Equal(new DateOnly(2025, 5, 10), rows[dayAfter.Id].StartsOn);
        // A row a day before its anchor is left as it was.
        Assert.Equal(new DateOnly(2025, 5, 9), rows[dayBefore.Id].StartsOn);
        // Without a follow-up there is no anchor, so 11 May stays.
        Assert.Equal(new DateOnly(2025, 5, 11), rows[unanchored.Id].StartsOn);
        // The text is the same as the removed countdown's, but its Resolved source keeps this row
        // untouched.
        Assert.Equal(new DateOnly(2025, 5, 6), rows[resolved.Id].StartsOn);
    }

    /// <summary>
    /// The temporal source defaults to RecurrenceOccurrence, which only the resolved memory in the
    /// repair test overrides; due becomes FollowUpAt, the anchor day.
    /// </summary>
    private ViewerMemory Memory(string summary, DateTimeOffset? due = null) => new()
    {
        CreatorAccountId = _creator, ViewerProfileId = _viewer, Summary = summary, FollowUpAt = due,
        ApprovedAt = Said, TemporalSource = MemoryTemporalSource.RecurrenceOccurrence,
    };

    /// <summary>
    /// Pooling is off so that no pooled connection holds the file open when Dispose deletes it.
    /// </summary>
    private BeaconDbContext Open() =>
        new(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={_path};Pooling=False").Options);

    /// <summary>
    /// EnsureCreatedAsync builds the schema from the model. The creator and viewer rows go in first
    /// because the seeded rows refer to them, and the caller owns and disposes the returned
    /// context.
    /// </summary>
    private async Task<BeaconDbContext> SeedAsync(params object[] rows)
    {
        var db = Open();
        await db.Database.EnsureCreatedAsync();
        db.CreatorAccounts.Add(new CreatorAccount { Id = _creator, DisplayName = "Creator" });
        db.ViewerProfiles.Add(new ViewerProfile { Id = _viewer, CreatorAccountId = _creator, StablePlatformViewerId = "v1", Username = "v1", DisplayName = "V" });
        db.AddRange(rows);
        await db.SaveChangesAsync();
        return db;
    }

    /// <summary>
    /// xUnit makes one instance per test, so this runs after each test.
    /// </summary>
    public void Dispose() => File.Delete(_path);
}
