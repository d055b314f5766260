/*
 * Drives the People page and the approval window through the same Core and Infrastructure services
 * the view models use, over the fixture's migrated SQLite repository. Suggestions come from
 * AddSuggestionAsync or from ChatEventProcessor reading chat events. MemoryWorkflowService then
 * accepts, snoozes or denies them, or blocks a subject for a viewer. The other tests cover subject
 * colours, sensitivity, engagement totals, calendar text and when a second interpretation is asked
 * for.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

/// <summary>The People page and the approval window, through the Core and Infrastructure code their view models call.</summary>
public sealed class PeopleTests : RepositoryFixture
{
    /// <summary>
    /// Built for each test instance over the fixture's repository and the settings stored in it.
    /// </summary>
    private readonly MemoryWorkflowService _workflow;

    public PeopleTests() => _workflow = new MemoryWorkflowService(_repo, new MemoryIntelligenceSettingsStore(_repo));

    /// <summary>
    /// Creates one viewer under the creator found or made for this identity, and returns the
    /// creator id with the stored viewer.
    /// </summary>
    private async Task<(Guid Creator, ViewerProfile Viewer)> PersonAsync()
    {
        var creator = await _repo.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "creator-1", "Creator");
        var viewer = await _repo.CreateViewerAsync(new ViewerProfile
        {
            CreatorAccountId = creator.Id, Platform = Platform.TikTok, StablePlatformViewerId = "1001",
            Username = "alice", DisplayName = "Alice", FirstSeenAt = DateTimeOffset.UtcNow, LastSeenAt = DateTimeOffset.UtcNow
        });
        return (creator.Id, viewer);
    }

    private async Task<MemorySuggestion> SuggestAsync(Guid creator, Guid viewer, string summary, MemoryCategory category = MemoryCategory.Hobby)
    {
        // The source message is made from the summary, so each suggestion carries a chat line.
        var suggestion = new MemorySuggestion
        {
            CreatorAccountId = creator, ViewerProfileId = viewer, ProposedSummary = summary, Category = category,
            ExtractionReason = "chat", OriginalSourceMessage = $"fyi {summary.ToLowerInvariant()}"
        };
        await _repo.AddSuggestionAsync(suggestion);
        return suggestion;
    }

    [Fact]
    public async Task SnoozingPutsASuggestionAwayUntilItIsDueButLeavesADecidedOneDecided()
    {
        var (creator, alice) = await PersonAsync();
        var later = await SuggestAsync(creator, alice.Id, "Learning piano");
        var due = await SuggestAsync(creator, alice.Id, "Runs marathons");
        var accepted = await SuggestAsync(creator, alice.Id, "Has a dog");
        // The built-in policy keeps no source messages, so the chat line is not stored with the memory.
        Assert.Null((await _workflow.AcceptAsync(creator, accepted.Id))!.SourceMessage);

        // Snoozing a day ahead hides a suggestion, and snoozing to a minute ago makes it due again
        // at once. Snoozing the accepted one keeps its status.
        await _workflow.SnoozeAsync(creator, later.Id, DateTimeOffset.UtcNow.AddDays(1));
        await _workflow.SnoozeAsync(creator, due.Id, DateTimeOffset.UtcNow.AddMinutes(-1));
        await _workflow.SnoozeAsync(creator, accepted.Id, DateTimeOffset.UtcNow.AddDays(1));

        // Of the three, only the one whose snooze has ended is pending.
        Assert.Equal(due.Id, Assert.Single(await _repo.GetPendingSuggestionsAsync(creator)).Id);
        Assert.Equal(SuggestionStatus.Accepted, (await _repo.GetSuggestionAsync(creator, accepted.Id))!.Status);
    }

    /// <summary>
    /// Always reports a live stream, so the processor handles events as live chat.
    /// </summary>
    private sealed class Live : ILiveSessionGate
    {
        public bool IsLive => true;
    }

    [Fact]
    public async Task ASubjectTurnedOffForAViewerGetsNoNewSuggestionsAndGiftsAreRecordedForTheirTotals()
    {
        var creator = (await _repo.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "creator-1", "Creator")).Id;
        var sessions = new LiveSessionCoordinator(_repo);
        var processor = new ChatEventProcessor(_repo, sessions, new Live(), new OverlaySettingsStore(_repo), new TikFinitySettingsStore(_repo),
            new MemoryIntelligenceSettingsStore(_repo), new CreatorIdentityStore(_repo), new MemoryApprovalPolicy(), TimeZoneInfo.Utc);
        // A session is opened before any event arrives.
        await sessions.EnsureAsync(creator, Guid.NewGuid(), false, DateTimeOffset.UtcNow);
        // Every event comes from the same account, tt-1, and gets a fresh event id.
        ChatEvent Said(string text) => new("tt-1", "amy", "Amy", ChatEventType.Chat, text, DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"));

        var dog = await processor.ProcessAsync(creator, Said("My dog Rex is two years old"));
        // Blocking the same subject twice stores it once, as the "Pet" check below shows.
        await _workflow.SuppressCategoryAsync(creator, dog.Viewer!.Id, MemoryCategory.Pet);
        await _workflow.SuppressCategoryAsync(creator, dog.Viewer.Id, MemoryCategory.Pet);
        // Denying the dog suggestion clears the pending list for what follows.
        await _workflow.DenyAsync(creator, dog.MemorySuggestionId!.Value);
        // Pet is now blocked, so the cat line raises no suggestion.
        await processor.ProcessAsync(creator, Said("My cat Tom sleeps all day"));
        var hobby = await processor.ProcessAsync(creator, Said("I am learning to play the guitar"));
        // This gift's metadata is expected to add 5 gifts worth 5 diamonds to the totals below.
        var rose = new ChatEventMetadata("5655", "Rose", 1, 5, true, null, null, null, null, "{}", 0, null, 1);
        await processor.ProcessAsync(creator, new ChatEvent("tt-1", "amy", "Amy", ChatEventType.Gift, null, DateTimeOffset.UtcNow, "gift-1", Metadata: rose));

        // Only the guitar suggestion is left pending.
        Assert.Equal(hobby.MemorySuggestionId, Assert.Single(await _repo.GetPendingSuggestionsAsync(creator)).Id);
        var amy = (await _repo.GetViewerAsync(creator, dog.Viewer.Id))!;
        Assert.Equal("Pet", amy.SuppressedMemoryCategories);
        var totals = ViewerEngagement.Summarize(amy.Activities);
        Assert.Equal((5L, 5L, 0L), (totals.Gifts, totals.Diamonds, totals.UnvaluedGifts));
    }

    [Fact]
    public async Task SubjectColourStoreKeepsAUsableColourAndRefusesOneThatIsNot()
    {
        var store = new MemorySubjectColorStore(_repo);
        // A colour given without '#' is stored as "#30A46C", in upper case with the sign.
        await store.SaveAsync(new() { [MemoryCategory.Pet] = "30a46c" });

        // The batch fails on the short form, and its valid Food entry is not kept either, as the
        // single loaded entry shows.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new() { [MemoryCategory.Pet] = "#0F0", [MemoryCategory.Food] = "#AD7F58" }));

        var loaded = await store.LoadAsync();
        Assert.Equal("#30A46C", Assert.Single(loaded, x => x.Key == MemoryCategory.Pet).Value);
        Assert.Single(loaded);
    }

    [Fact]
    public async Task ChosenSubjectColourPaintsMemoriesAndTheHudUntilReset()
    {
        var store = new MemorySubjectColorStore(_repo);
        await store.SaveAsync(new() { [MemoryCategory.Food] = "#123456" });
        var viewer = new ViewerProfile { DisplayName = "Amy", Username = "amy" };
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Food, Summary = "Loves ramen" });
        // The saved colour reaches both the static label colour and the accent of the memory block
        // on a card shown by hand.
        var card = new ViewerHudController(new ViewerCardRelevanceRanker(), SystemClock.Instance).ShowManual(viewer, new ViewerHudSettings())!;
        Assert.Equal(("#123456", "#123456"), (MemorySubjects.LabelColor(MemoryCategory.Food), Assert.Single(card.Blocks, x => x.IsMemory).Accent));

        // Saving an empty map puts Food back to its default colour.
        await store.SaveAsync(new());
        Assert.Equal("#AD7F58", MemorySubjects.Color(MemoryCategory.Food));
    }

    [Theory]
    [InlineData("Runs the chess Assn in town", SensitivityLevel.None)]
    public void PrivacyRulesDecideHowCarefullyASuggestionIsReviewed(string summary, SensitivityLevel expected)
    {
        // A summary with no sensitive subject is rated None.
        Assert.Equal(expected, new MemorySuggestion { ProposedSummary = summary }.SensitivityLevel);
    }

    [Fact]
    public void EngagementTotalsCountGiftsByNameAndTheirDiamondsWithinTheWindow()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds one activity a given number of days before now.
        ViewerSessionActivity Did(ChatEventType type, int daysAgo, string? message = null) =>
            new() { EventType = type, OccurredAt = now.AddDays(-daysAgo), Message = message };
        var rose = new ChatEventMetadata("5655", "Rose", 1, 5, true, null, null, null, null, "{}", 0, null, 1);
        var activities = new[]
        {
            Did(ChatEventType.Gift, 1, ViewerEngagement.GiftMessage(rose)),
            Did(ChatEventType.Gift, 2, "rose ×2"),
            Did(ChatEventType.Gift, 3, "Galaxy ×1 · 1000 diamonds"),
            Did(ChatEventType.Like, 1), Did(ChatEventType.JoinStarrySky, 1), Did(ChatEventType.Follow, 1),
            Did(ChatEventType.Gift, 60, "Lion ×1 · 29999 diamonds"),
        };

        // Within 30 days, the two Rose entries merge to 7 (5 from the metadata, 2 from "rose ×2")
        // and Galaxy adds 1, for 8 gifts. Diamonds come to 5 + 1000, and the text with no diamond
        // figure counts as 2 unvalued gifts. The JoinStarrySky event is the one counted under
        // Shares, and the Lion gift 60 days back falls outside.
        var month = ViewerEngagement.SummarizeInWindow(activities, now, 30);

        Assert.Equal((1L, 8L, 1005L, 1L, 1L, 2L), (month.Likes, month.Gifts, month.Diamonds, month.Follows, month.Shares, month.UnvaluedGifts));
        Assert.Equal(new[] { new ViewerGiftTotal("Rose", 7), new ViewerGiftTotal("Galaxy", 1) }, month.GiftTypes);
        // "gal" matches Galaxy with case ignored.
        Assert.Equal("Galaxy", Assert.Single(ViewerEngagement.Filter(month.GiftTypes, "gal")).Name);
        // With no window every gift counts: 5 + 1000 + 29999 = 31004.
        Assert.Equal(31004L, ViewerEngagement.SummarizeInWindow(activities, now, null).Diamonds);
    }

    [Fact]
    public void AYearlyDateIsShownWhereItNextFalls()
    {
        var birthday = new MemoryOccurrence
        {
            StartsOn = new DateOnly(1990, 3, 5), EndsOn = new DateOnly(1990, 3, 5), Recurrence = OccurrenceRecurrence.Annual
        };
        var today = new DateOnly(2025, 12, 1);

        // From 1 December 2025, 5 March has passed, so the date projects to 2026. The 30 days left
        // in December plus 31 + 28 + 5 give 94.
        Assert.Equal(new DateOnly(2026, 3, 5), MemoryCalendar.ProjectedSpan(birthday, today).Start);
        Assert.Equal("Every year · Mar 5, 2026 (in 94 days)", MemoryCalendar.WhenText(birthday, today));
        var trip = new MemoryOccurrence { StartsOn = new DateOnly(2025, 11, 28), EndsOn = new DateOnly(2025, 12, 3) };
        // A one-off range that covers today shows no year and ends with "(today)".
        Assert.Equal("Nov 28 – Dec 3 (today)", MemoryCalendar.WhenText(trip, today));
        // A yearly range that runs into the new year is still today on its last days.
        var holidays = new MemoryOccurrence { StartsOn = new DateOnly(2020, 12, 30), EndsOn = new DateOnly(2021, 1, 2), Recurrence = OccurrenceRecurrence.Annual };
        // On 1 January 2026, the span that started on 30 December 2025 is still running.
        Assert.Equal("Every year · Dec 30, 2025 – Jan 2, 2026 (today)", MemoryCalendar.WhenText(holidays, new DateOnly(2026, 1, 1)));
    }

    [Fact]
    public void ASecondReadingIsAskedForOnlyWhenProcessingMayLeaveThisPc()
    {
        var related = new MemoryUpdateMatch(Guid.NewGuid(), MemoryUpdateKind.Corrects, "Has a cat", string.Empty);
        // LocalOnlyMode is left at its default here, and the first assert shows that this blocks
        // escalation.
        var localOnly = new MemoryIntelligenceSettings { AiInterpretationEnabled = true };
        var allowed = new MemoryIntelligenceSettings { AiInterpretationEnabled = true, LocalOnlyMode = false };

        // Escalation needs interpretation turned on, local-only mode off and the third argument
        // true; a Corrects match then asks for a Contradiction reading.
        Assert.False(MemoryInterpretationEscalation.Evaluate("actually two cats", localOnly, true, null, null, related).Escalate);
        Assert.False(MemoryInterpretationEscalation.Evaluate("actually two cats", allowed, false, null, null, related).Escalate);
        Assert.Equal(new InterpretationEscalation(true, MemoryInterpretationTask.Contradiction),
            MemoryInterpretationEscalation.Evaluate("actually two cats", allowed, true, null, null, related));
    }
}
