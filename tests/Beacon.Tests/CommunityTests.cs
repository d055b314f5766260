/*
 * Checks the Community builders on one seeded history evaluated at a fixed Now. Most tests call
 * HistoryAsync, which seeds through StreamAsync and then reads the history and leaves out "me".
 * The live-type test seeds and reads without that filter. Each test passes the sessions to one
 * Core piece (overview, journey, insights, wrapped, goals or timeline) and pins its counts.
 * StreamAsync sets _creator and fills _viewers, so Id and the helpers only work after it has run.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

/// <summary>
/// The Community pages' rules on a history stored in the test: four LIVEs (May 2, June 10, 20 and 27),
/// six viewers and the creator's own account, chats, gifts, a follow, memories and a connection gap
/// that never closed in the last LIVE.
/// </summary>
public sealed class CommunityTests : RepositoryFixture
{
    /// <summary>
    /// Now is June 30 at 20:00 UTC, three days after the last LIVE.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 30, 20, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Assigned in StreamAsync; null! only silences the compiler until then.
    /// </summary>
    private CreatorAccount _creator = null!;
    private readonly Dictionary<string, ViewerProfile> _viewers = [];
    /// <summary>
    /// Indexed in plan order: May 2, June 10, June 20, June 27. The loaded history lists sessions
    /// newest first, so history.Sessions[0] is _lives[3].
    /// </summary>
    private readonly StreamSession[] _lives = new StreamSession[4];

    /// <summary>
    /// Every time is in 2025, in UTC.
    /// </summary>
    private static DateTimeOffset At(int month, int day, int hour, int minute = 0) => new(2025, month, day, hour, minute, 0, TimeSpan.Zero);

    private async Task StreamAsync()
    {
        _creator = await _repo.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "creator-1", "Creator");
        // Every viewer, including the creator's own "me" account, is first and last seen on May 1,
        // before any LIVE.
        foreach (var name in new[] { "ana", "ben", "cat", "dan", "eve", "fay", "me" })
            _viewers[name] = await _repo.CreateViewerAsync(new ViewerProfile
            {
                CreatorAccountId = _creator.Id, Platform = Platform.TikTok, StablePlatformViewerId = name,
                Username = name, DisplayName = name, FirstSeenAt = At(5, 1, 0), LastSeenAt = At(5, 1, 0)
            });
        (DateTimeOffset Start, DateTimeOffset End, string[] People)[] plan =
        [
            (At(5, 2, 18), At(5, 2, 19), ["ana", "ben"]),
            (At(6, 10, 18), At(6, 10, 19), ["ana", "cat", "dan"]),
            (At(6, 20, 18), At(6, 20, 19), ["ana", "cat", "eve"]),
            (At(6, 27, 18), At(6, 27, 19, 30), ["ana", "cat", "dan", "fay", "me"])
        ];
        // Each planned person chats once, 5 minutes after the start plus their position in the
        // list. On June 27 that gives ana 18:05, cat 18:06, dan 18:07, fay 18:08 and me 18:09.
        for (var i = 0; i < plan.Length; i++)
        {
            var live = _lives[i] = new StreamSession { CreatorAccountId = _creator.Id, StartedAt = plan[i].Start };
            await _repo.AddStreamSessionAsync(live);
            for (var p = 0; p < plan[i].People.Length; p++)
                await ActAsync(live, plan[i].People[p], ChatEventType.Chat, plan[i].Start.AddMinutes(5 + p));
        }
        await ActAsync(_lives[1], "ana", ChatEventType.Gift, At(6, 10, 18, 20));
        await ActAsync(_lives[3], "ana", ChatEventType.Gift, At(6, 27, 18, 20));
        await ActAsync(_lives[3], "fay", ChatEventType.Follow, At(6, 27, 18, 21));
        await RememberAsync("cat", "Got a new puppy", At(6, 20, 18, 30));
        await RememberAsync("me", "My own note", At(6, 27, 18, 40));
        await RememberAsync("fay", "Paints landscapes", At(6, 27, 18, 45));
        // The gap opens at 19:00 on June 27 and is never closed; that LIVE is then completed at
        // 19:30.
        await _repo.OpenSessionCoverageGapAsync(_creator.Id, _lives[3].Id, Platform.TikTok, At(6, 27, 19));
        // Sessions are completed only after all activity, memories and the gap have been saved.
        for (var i = 0; i < plan.Length; i++)
            await _repo.CompleteStreamSessionAsync(_creator.Id, _lives[i].Id, plan[i].End);
    }

    private Task ActAsync(StreamSession live, string viewer, ChatEventType type, DateTimeOffset at) =>
        _repo.SaveActivityAsync(new ViewerSessionActivity
        {
            CreatorAccountId = _creator.Id, StreamSessionId = live.Id, ViewerProfileId = _viewers[viewer].Id, EventType = type, OccurredAt = at
        });

    private Task RememberAsync(string viewer, string summary, DateTimeOffset at) =>
        _repo.AddMemoryAsync(new ViewerMemory { CreatorAccountId = _creator.Id, ViewerProfileId = _viewers[viewer].Id, Summary = summary, ApprovedAt = at });

    /// <summary>The history as the Community page loads it: read, then the creator's own account left out.</summary>
    private async Task<CommunityHistory> HistoryAsync()
    {
        await StreamAsync();
        return CommunityHistoryPrivacy.WithoutPeople(await _repo.LoadAsync(_creator.Id), new HashSet<Guid> { _viewers["me"].Id });
    }

    private Guid Id(string viewer) => _viewers[viewer].Id;

    [Fact]
    public async Task PrivacyLeavesTheCreatorsOwnAccountOutOfEveryLiveAndItsCounts()
    {
        var history = await HistoryAsync();
        // Without "me", June 27 has ana, cat, dan and fay, so 4 people observed. fay is the only
        // first-timer. One memory was saved (fay's, since "me"'s note is gone), by one person.
        var last = history.Sessions[0];
        Assert.Equal(_lives[3].Id, last.SessionId);
        Assert.DoesNotContain(Id("me"), last.People.Select(x => x.ViewerId));
        Assert.Equal((4, 1, 1, 1), (last.PeopleObserved, last.NewPeople, last.MemoriesSaved, last.PeopleWithMemories));
        // Unclassified people are whatever remains of those observed after the returning and new
        // people are counted.
        Assert.Equal(last.PeopleObserved - last.ReturningPeople - last.NewPeople, last.UnclassifiedPeople);
        Assert.Equal([Id("fay")], last.Newcomers.Select(x => x.ViewerId));
        Assert.DoesNotContain(history.ActivityCounts, x => x.ViewerId == Id("me"));
        // A LIVE the account never came to is kept as it was.
        var unread = await _repo.LoadAsync(_creator.Id);
        // Newest first, Sessions[1] is June 20. Assert.Same requires the very instance from the
        // unfiltered history, not an equal copy.
        Assert.Same(unread.Sessions[1], CommunityHistoryPrivacy.WithoutPeople(unread, new HashSet<Guid> { Id("me") }).Sessions[1]);
    }

    [Fact]
    public async Task OverviewOfTheLast30DaysCountsItsLivesPeopleAndTrend()
    {
        var history = await HistoryAsync();
        // The last 30 days before June 30 at 20:00 begin May 31 at 20:00, so the period holds the
        // three June LIVEs newest first. The trend lists them oldest first: June 10 has 3 people,
        // 2 of them new (cat, dan); June 20 has 3 people, 1 new (eve); June 27 has 4 people, 1 new
        // (fay).
        var snapshot = CommunityBuilder.Build(history.Sessions, CommunityRange.Last30Days, Now);

        Assert.Equal([_lives[3].Id, _lives[2].Id, _lives[1].Id], snapshot.Sessions.Select(x => x.SessionId));
        Assert.Equal(_lives[3].Id, snapshot.LatestSession!.SessionId);
        Assert.Equal([At(6, 10, 18), At(6, 20, 18), At(6, 27, 18)], snapshot.Trend.Select(x => x.At));
        Assert.Equal([(3, 2), (3, 1), (4, 1)], snapshot.Trend.Select(x => (x.UniquePeople, x.NewPeople)));
        // Against May: 5 people for 2 (ana and ben), 4 new for 2; nothing returned in May, so no line for it.
        Assert.Equal([new("Unique people", 150), new("New people", 100)], snapshot.Comparisons);
        // Most LIVEs first, then the latest seen.
        Assert.Equal([Id("cat"), Id("ana")], snapshot.RegularPeople.Select(x => x.ViewerId));
        // dan, at two LIVEs, is becoming a regular; eve and fay, at one LIVE each, are neither.
        Assert.Equal([Id("dan")], snapshot.BecomingRegularPeople.Select(x => x.ViewerId));
        var back = Assert.Single(snapshot.CameBackRecently);
        // ana is the only recent comeback: from May 2 to June 10 is 39 days.
        Assert.Equal((Id("ana"), 39), (back.ViewerId, back.DaysSincePreviousActivity));
        // cat and dan were both new on June 10 and both came back; eve and fay each came once.
        Assert.Equal(2, snapshot.NewcomersWhoCameBack);
        Assert.Equal(2, CommunityBuilder.BuildRegulars(history.Sessions, Now).Count);

        // All time keeps all four LIVEs and has no earlier period to compare with, so there are no
        // comparison lines.
        var allTime = CommunityBuilder.Build(history.Sessions, CommunityRange.AllTime, Now);
        Assert.Equal(4, allTime.Sessions.Count);
        Assert.Empty(allTime.Comparisons);
        // Evaluated 30 days later, on July 30, the last 7 days hold no LIVE.
        Assert.False(CommunityBuilder.Build(history.Sessions, CommunityRange.Last7Days, Now.AddDays(30)).HasSessions);
    }

    [Fact]
    public async Task JourneyMovesANewcomerFromNewToBackToRegular()
    {
        var history = await HistoryAsync();
        // Builds the journey as of the given time over all time, then reads one viewer's stage.
        string StageOf(string viewer, DateTimeOffset now) => new CommunityJourney(history.Sessions, now)
            .Cohort(CommunityPeriod.Rolling(CommunityRange.AllTime, now)).People.Single(x => x.ViewerId == Id(viewer)).Stage;

        // cat's stage after each of her LIVEs: her first (June 10) makes her New, her second (June
        // 20) Back, and by Now, after three, she is Regular.
        Assert.Equal("New", StageOf("cat", At(6, 10, 19)));
        Assert.Equal("Back", StageOf("cat", At(6, 20, 19)));
        Assert.Equal("Regular", StageOf("cat", Now));
        // dan's two LIVEs are 17 days apart; a third would make him a regular.
        Assert.Equal("Back", StageOf("dan", Now));

        var june = new CommunityJourney(history.Sessions, Now).Cohort(CommunityPeriod.CalendarMonth(2025, 6, TimeZoneInfo.Utc));
        // June's cohort is the four people whose first LIVE falls in June, listed newest first:
        // fay (June 27), eve (June 20), then dan and cat (June 10, with dan's chat at 18:07 after
        // cat's at 18:06).
        Assert.Equal([Id("fay"), Id("eve"), Id("dan"), Id("cat")], june.People.Select(x => x.ViewerId));
        // June's newcomers' follow-up windows are still open or hold the last LIVE's connection gap.
        Assert.Equal((0, null), (june.Eligible, june.ComebackRate));
        var may = new CommunityJourney(history.Sessions, Now).Cohort(CommunityPeriod.CalendarMonth(2025, 5, TimeZoneInfo.Utc));
        // ana and ben had their 30 days after May 2 and neither came back inside them.
        Assert.Equal((2, 0), (may.Eligible, may.ComebackRate));
    }

    [Fact]
    public async Task LiveTypesGroupInsightsAndLeaveOutLivesWithAGapInTheirWindow()
    {
        // Seeds and reads without the privacy filter, so "me" is still part of the June 27 LIVE.
        await StreamAsync();
        await _repo.SetLiveTypeAsync(_creator.Id, _lives[0].Id, "Games");
        // " games " groups with "Games" despite the spaces and the case, and the group's label
        // comes out without the spaces; June 10 gets no type.
        await _repo.SetLiveTypeAsync(_creator.Id, _lives[2].Id, " games ");
        await _repo.SetLiveTypeAsync(_creator.Id, _lives[3].Id, "Just chatting");
        var history = await _repo.LoadAsync(_creator.Id);

        var insights = LiveInsights.Build(history, new CommunityJourney(history.Sessions, Now));
        // A type takes the spelling of its newest LIVE.
        Assert.Equal(["games", "Just chatting"], insights.Select(x => x.Label));
        var games = insights[0];
        // June 20's follow-up window holds June 27's gap; May 2's window has none.
        Assert.Equal([(_lives[2].Id, true), (_lives[0].Id, false)], games.Sessions.Select(x => (x.SessionId, x.Excluded)));
        // Only May 2 counts toward games. ana and ben give an average of 2 people, both new, and
        // neither came back inside the window, so the comeback rate is 0.
        Assert.Equal((1, 2, 2, 0), (games.Lives, games.AveragePeople, games.AverageNewPeople, games.ComebackRate));
        // The June 27 type gets no counted LIVE.
        Assert.Equal(0, insights[1].Lives);
    }

    [Fact]
    public async Task WrappedTotalsAMonthAndNeedsEnoughHistory()
    {
        var history = await HistoryAsync();
        // June, without "me": 3 LIVEs; 5 people (ana, cat, dan, eve, fay); 4 new; ana seen before;
        // 10 comments (3 + 3 + 4); 2 gifts, both ana's; fay's follow; 2 memories (cat's and
        // fay's); one long-time return, ana after 39 days.
        var june = CommunityWrapped.Build(history, CommunityPeriod.CalendarMonth(2025, 6, TimeZoneInfo.Utc), Now);
        Assert.True(june.IsReady);
        Assert.Equal((3, 5, 4, 1, 2, 2), (june.Lives, june.UniquePeople, june.NewPeople, june.SeenBefore, june.Regulars, june.CameBack));
        Assert.Equal((1, 2, 10, 2, 1), (june.LongTimeReturns, june.MemoriesSaved, june.Comments, june.GiftEvents, june.Follows));
        Assert.Equal("June 2025", june.PeriodLabel);

        // May holds one LIVE and is not ready; the whole year, with four, is.
        var may = CommunityWrapped.Build(history, CommunityPeriod.CalendarMonth(2025, 5, TimeZoneInfo.Utc), Now);
        Assert.False(may.IsReady);
        Assert.True(CommunityWrapped.Build(history, CommunityPeriod.CalendarYear(2025, TimeZoneInfo.Utc), Now).IsReady);
    }

    [Fact]
    public async Task GoalOfReturningViewersReportsProgressAndReachesItsTarget()
    {
        var history = await HistoryAsync();
        // The store opens its contexts through the fixture's _factory.
        var store = new CreatorFeatureStore(_factory);
        var period = CommunityPeriod.CalendarMonth(2025, 6, TimeZoneInfo.Utc);
        await store.SaveGoalAsync(new CreatorCommunityGoal
        {
            CreatorAccountId = _creator.Id, Type = CommunityGoalType.ReturningPeople, Target = 3, PeriodStart = period.Start, PeriodEnd = period.End
        });
        var goal = Assert.Single(await store.LoadGoalsAsync(_creator.Id));
        Assert.Equal(CommunityGoalType.ReturningPeople, goal.Type);

        // Before June 27 only ana and cat had come back; dan's return on June 27 reaches the target.
        var before = new CommunityGoalProgress(goal, CommunityGoalCalculator.Calculate(goal, history, At(6, 21, 0)), CommunityGoalCalculator.Name(goal.Type));
        Assert.Equal((2, 1, "2 / 3"), (before.Current, before.Remaining, before.ProgressLabel));
        var after = new CommunityGoalProgress(goal, CommunityGoalCalculator.Calculate(goal, history, Now), CommunityGoalCalculator.Name(goal.Type));
        Assert.Equal((3, 0), (after.Current, after.Remaining));
        // The done state is stored with its frozen progress, as the goal service saves it.
        (goal.State, goal.FinalProgress, goal.CompletedAt) = (CommunityGoalState.Completed, after.Current, Now);
        await store.SaveGoalAsync(goal);
        var done = Assert.Single(await store.LoadGoalsAsync(_creator.Id));
        Assert.Equal((CommunityGoalState.Completed, 3, Now), (done.State, done.FinalProgress, done.CompletedAt));
        // A target of 250000 is stored as 100000. A period whose end comes before its start is
        // refused with ArgumentException.
        var big = new CreatorCommunityGoal { CreatorAccountId = _creator.Id, Target = 250000, PeriodStart = period.Start, PeriodEnd = period.End };
        await store.SaveGoalAsync(big);
        Assert.Equal(100000, (await store.LoadGoalsAsync(_creator.Id)).Single(x => x.Id == big.Id).Target);
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveGoalAsync(new CreatorCommunityGoal { CreatorAccountId = _creator.Id, PeriodStart = period.End, PeriodEnd = period.Start }));

        // Calculate takes only the goal, the history and a time, so changing Type in memory
        // without saving is enough to test the other kinds.
        goal.Type = CommunityGoalType.EndowSeedlings;
        Assert.Equal(2, CommunityGoalCalculator.Calculate(goal, history, Now));
        goal.Type = CommunityGoalType.GardenElements;
        Assert.Equal(1, CommunityGoalCalculator.Calculate(goal, history, Now));
    }

    [Fact]
    public async Task TimelineOrdersALivesEventsAndMarksItsCoverageGap()
    {
        var history = await HistoryAsync();
        var store = new CreatorFeatureStore(_factory);
        var period = CommunityPeriod.CalendarMonth(2025, 6, TimeZoneInfo.Utc);
        var goal = new CreatorCommunityGoal { CreatorAccountId = _creator.Id, Type = CommunityGoalType.ReturningPeople, Target = 3, PeriodStart = period.Start, PeriodEnd = period.End };
        await store.SaveGoalAsync(goal);
        // The June 27 LIVE, with "me" already removed.
        var live = history.Sessions[0];

        // Memories come from the store for the LIVE's start-to-end span, and goals come from the
        // store. They are passed in alongside the filtered sessions and live types.
        var timeline = LiveTimelineBuilder.Build(live, history.Sessions, history.LiveTypes,
            await store.LoadMemoriesForTimelineAsync(_creator.Id, live.StartedAt, live.EndedAt), await store.LoadGoalsAsync(_creator.Id));

        var events = timeline.Events;
        // OrderBy is stable, so events with equal times must also keep their order.
        Assert.Equal(events.OrderBy(x => x.At), events);
        Assert.Equal(LiveTimelineEventKind.Started, events[0].Kind);
        Assert.Equal(LiveTimelineEventKind.Ended, events[^1].Kind);
        // People appear in chat order: ana 18:05, cat 18:06, dan 18:07, fay 18:08; "me" at 18:09
        // is not there.
        Assert.Equal([Id("ana"), Id("cat"), Id("dan"), Id("fay")], events.Where(x => x.Kind == LiveTimelineEventKind.Person).Select(x => x.ViewerId!.Value));
        // The creator's own memory is left out with the account; fay's is kept.
        Assert.Equal([Id("fay")], events.Where(x => x.Kind == LiveTimelineEventKind.Memory).Select(x => x.ViewerId!.Value));
        var gap = Assert.Single(events, x => x.Kind == LiveTimelineEventKind.CoverageGap);
        // The gap is placed at 19:00, when it opened, half an hour before the LIVE ended.
        Assert.Equal(At(6, 27, 19), gap.At);
        Assert.StartsWith("Observation ended before it returned", gap.Detail);
        var moment = Assert.Single(events, x => x.Kind == LiveTimelineEventKind.Goal);
        // The June goal of 3 returning people is reached within this LIVE, when dan returns as the
        // third.
        Assert.Equal((goal.Id, "Goal reached"), (moment.GoalId, moment.Title));
    }
}
