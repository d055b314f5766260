/*
 * Drives the memory calendar, the pre-LIVE briefing, check-ins, recent memories and question
 * answering. Viewers and memories are written through the repository from RepositoryFixture, and
 * every test runs against one fixed clock. The constructor fetches or creates a single TikTok
 * creator, blocking on the task because a constructor can't await, and every helper writes rows
 * under that creator. Each test reads viewers back from the repository, passes them to a Core
 * builder, and checks where memories land, which follow-ups show and how a free-text question is
 * matched.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

/// <summary>Calendar, follow-ups, the Home briefing and Ask WelriTia, through the Core rules and the repository their pages call.</summary>
public sealed class CalendarAndHomeTests : RepositoryFixture
{
    // Wednesday 5 March 2025, noon UTC.
    private static readonly DateTimeOffset Now = new(2025, 3, 5, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The current day handed to MemoryCalendar.Build; it is Now's date in UTC.
    /// </summary>
    private static readonly DateOnly Today = new(2025, 3, 5);

    private readonly CreatorAccount _creator;

    public CalendarAndHomeTests() =>
        _creator = _repo.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "creator-1", "Creator").GetAwaiter().GetResult();

    /// <summary>
    /// seen sets both the first-seen and last-seen times and defaults to Now. The check-in test
    /// uses it to make viewers look absent.
    /// </summary>
    private async Task<ViewerProfile> ViewerAsync(string stableId, string username, DateTimeOffset? seen = null) =>
        await _repo.CreateViewerAsync(new ViewerProfile
        {
            CreatorAccountId = _creator.Id, Platform = Platform.TikTok, StablePlatformViewerId = stableId,
            Username = username, DisplayName = username, FirstSeenAt = seen ?? Now, LastSeenAt = seen ?? Now
        });

    /// <summary>
    /// said becomes ApprovedAt and defaults to Now. The briefing test shows that relative phrases
    /// in the summary count from this time.
    /// </summary>
    private async Task<ViewerMemory> RememberAsync(ViewerProfile viewer, string summary, MemoryCategory category = MemoryCategory.Other, DateTimeOffset? said = null)
    {
        var memory = new ViewerMemory { CreatorAccountId = _creator.Id, ViewerProfileId = viewer.Id, Summary = summary, Category = category, ApprovedAt = said ?? Now };
        await _repo.AddMemoryAsync(memory);
        return memory;
    }

    private async Task<IReadOnlyList<ViewerProfile>> ViewersAsync() => await _repo.GetViewersAsync(_creator.Id);

    [Fact]
    public async Task MemoryDatedNextFridayLandsOnThatDayAndMovesWhenDatedAgain()
    {
        var alice = await ViewerAsync("1001", "alice");
        var exam = await RememberAsync(alice, "Exam next Friday");
        // The grid for March 2025 runs from Monday, February 24 to Sunday, April 6: six full
        // weeks, 42 days, surrounding the month.
        var grid = MemoryCalendar.GridRange(2025, 3);
        Assert.Equal((new DateOnly(2025, 2, 24), new DateOnly(2025, 4, 6)), grid);

        // Rebuilds the month from stored entries on each call, so the second check sees the
        // occurrence date saved in between.
        async Task<DateOnly> DayOfExam()
        {
            var month = MemoryCalendar.Build(2025, 3, await _repo.GetCalendarEntriesAsync(_creator.Id, grid.From, grid.To), Today);
            return month.Days.Single(day => day.Entries.Any(x => x.MemoryId == exam.Id)).Date;
        }

        // The memory was said on Wednesday, March 5, so "next Friday" lands on March 7.
        // SetMemoryOccurrenceAsync then pins it to March 12, overriding the phrase.
        Assert.Equal(new DateOnly(2025, 3, 7), await DayOfExam());
        await _repo.SetMemoryOccurrenceAsync(_creator.Id, exam.Id, new DateOnly(2025, 3, 12));
        Assert.Equal(new DateOnly(2025, 3, 12), await DayOfExam());
    }

    [Fact]
    public async Task BriefingAsksAboutWhatJustHappenedUntilTheFollowUpIsResolved()
    {
        var alice = await ViewerAsync("1001", "alice");
        var interview = await RememberAsync(alice, "Job interview tomorrow", said: Now.AddDays(-2));
        var trip = await RememberAsync(alice, "Trip in 3 days");
        await RememberAsync(alice, "Moving in 20 days");
        await _repo.AddReminderAsync(new ViewerReminder { CreatorAccountId = _creator.Id, ViewerProfileId = alice.Id, Text = "Send the playlist", DueAt = Now.AddDays(1) });

        // Uses a 5-day window in UTC. The reminder due March 6 shows as "Tomorrow" with no memory
        // id. "Trip in 3 days", said March 5, falls on Saturday, March 8. "Moving in 20 days" lies
        // past the window and is absent. "Job interview tomorrow", said March 3, fell on March 4,
        // which is already past, so it is the only follow-up, headed by the viewer's name.
        var (comingUp, worthAsking) = PreLiveBriefing.BeforeYouGoLive(await ViewersAsync(), Now, 5, TimeZoneInfo.Utc);
        Assert.Equal(new (Guid?, string?)[] { (null, "Tomorrow"), (trip.Id, "Sat, Mar 8") }, comingUp.Select(x => (x.MemoryId, x.When)));
        var line = Assert.Single(worthAsking);
        Assert.Equal((interview.Id, "Follow up", "alice"), (line.MemoryId, line.When, line.Headline));

        // Resolving the follow-up as Done removes it from the next briefing built from fresh
        // reads.
        await _repo.ResolveFollowUpAsync(_creator.Id, interview.Id, FollowUpDecision.Done, Now, TimeZoneInfo.Utc);
        Assert.Empty(PreLiveBriefing.BeforeYouGoLive(await ViewersAsync(), Now, 5, TimeZoneInfo.Utc).WorthAsking);
    }

    [Fact]
    public async Task CheckInsAreAbsentPeopleWithSavedContextAndRecentMemoriesAreTheLastTwoWeeks()
    {
        // alice was last seen 20 days ago and has a memory; bob was seen yesterday; carol was seen
        // 30 days ago and has no memory.
        var away = await ViewerAsync("1001", "alice", seen: Now.AddDays(-20));
        var present = await ViewerAsync("1002", "bob", seen: Now.AddDays(-1));
        var unknown = await ViewerAsync("1003", "carol", seen: Now.AddDays(-30));
        await RememberAsync(away, "Plays chess", said: Now.AddDays(-20));
        var fresh = await RememberAsync(present, "Adopted a cat", said: Now.AddDays(-2));
        var viewers = await ViewersAsync();

        // With an empty set and a limit of 3, only alice qualifies. Her detail is her memory's
        // summary, and When counts the days since she was last seen.
        var checkIn = Assert.Single(PreLiveBriefing.CheckInWith(viewers, new HashSet<Guid>(), Now, 3, TimeZoneInfo.Utc));
        Assert.Equal((away.Id, "Plays chess", "Last seen 20 days ago"), (checkIn.ViewerId, checkIn.Detail, checkIn.When));
        // Putting carol's id in the second argument adds her even though she has no memory; the
        // expected order is alice, then carol.
        Assert.Equal([away.Id, unknown.Id], PreLiveBriefing.CheckInWith(viewers, new HashSet<Guid> { unknown.Id }, Now, 3, TimeZoneInfo.Utc).Select(x => x.ViewerId));
        // The window is 14 days: the chess memory from 20 days ago falls outside it, and the cat
        // memory from 2 days ago falls inside.
        Assert.Equal(fresh.Id, Assert.Single(RecentMemories.Recent(viewers, Now, TimeSpan.FromDays(14), limit: 4)).MemoryId);
    }

    [Fact]
    public async Task AQuestionNamingARememberedHobbyFindsThatViewer()
    {
        var alice = await ViewerAsync("1001", "alice");
        var bob = await ViewerAsync("1002", "bob");
        var cello = await RememberAsync(alice, "Plays the cello in a youth orchestra", MemoryCategory.Hobby);
        await RememberAsync(alice, "Has a dog called Biscuit", MemoryCategory.Pet);
        var pizza = await RememberAsync(bob, "Loves pineapple pizza", MemoryCategory.Food);
        var viewers = (await ViewersAsync()).ToArray();
        var search = new AskWelriTiaSearchService();

        // The question says "playing" while the memory says "Plays". Only the cello memory must
        // match, not alice's dog memory.
        var found = Assert.Single(search.Search(_creator.Id, viewers, "Who is playing cello these days?", false, 100));
        Assert.Equal((alice.Id, cello.Id), (found.ViewerId, found.MemoryId));
        // Naming @bob returns his single memory, and a hobby nobody has returns nothing. The last
        // two arguments are the same in every call.
        Assert.Equal(pizza.Id, Assert.Single(search.Search(_creator.Id, viewers, "What do I know about @bob?", false, 100)).MemoryId);
        Assert.Empty(search.Search(_creator.Id, viewers, "Who collects stamps?", false, 100));
        // The cello question is not treated as a community question.
        Assert.False(AskCommunity.IsCommunityQuestion("Who is playing cello these days?"));
    }

    [Fact]
    public void CommunityQuestionsCountTheNamedPeriodAndRegularsTheLastMonth()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        // Builds a one-hour LIVE recap that starts daysAgo before Now. Every person's times are
        // set to its start, and all counts except the people count are zero.
        LiveRecap Live(int daysAgo, params Guid[] people)
        {
            var at = Now.AddDays(-daysAgo);
            var persons = people.Select(id => new LiveRecapPerson(id, id == alice ? "alice" : "bob", "@x", at, null, null, at)).ToArray();
            return new LiveRecap(Guid.NewGuid(), at, at.AddHours(1), persons.Length, 0, 0, 0, 0, 0, 0, [], [], []) { People = persons };
        }
        // The LIVEs are 1, 3, 10 and 40 days ago. alice is in the first three; bob is in the
        // first, third and fourth. Comment counts exist only for the 1-day LIVE (alice 5, bob 3)
        // and the 40-day LIVE (bob 50).
        var lives = new[] { Live(1, alice, bob), Live(3, alice), Live(10, alice, bob), Live(40, bob) };
        var history = new CommunityHistory(lives, [], [])
        {
            ActivityCounts =
            [
                new(lives[0].SessionId, alice, ChatEventType.Chat, 5), new(lives[0].SessionId, bob, ChatEventType.Chat, 3),
                new(lives[3].SessionId, bob, ChatEventType.Chat, 50)
            ]
        };

        Assert.True(AskCommunity.IsCommunityQuestion("Who commented the most this month?"));
        // On March 5, "this month" holds only the LIVEs on March 4 and March 2. That gives 2 LIVEs
        // and 5 + 3 = 8 comments; bob's 50 comments from 40 days ago are left out, and alice
        // leads.
        var comments = AskCommunity.Answer("Who commented the most this month?", history, Now);
        Assert.Equal([alice, bob], comments.People.Select(x => x.ViewerId));
        Assert.Equal(("2", "8"), (comments.Metrics["LIVEs"], comments.Metrics["Comments"]));
        // Within the last month alice was at three LIVEs and bob at two, and only alice is
        // expected as a regular. An empty history gets the fixed summary instead.
        Assert.Equal(alice, Assert.Single(AskCommunity.Answer("Who are my regulars?", history, Now).People).ViewerId);
        Assert.Equal("Nobody is a regular yet.", AskCommunity.Answer("Who are my regulars?", new CommunityHistory([], [], []), Now).Summary);
    }
}
