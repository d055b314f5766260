/*
 * Feeds chat and join events through the chat processor against a real repository and checks both
 * the returned result and what was stored. Each test opens a session through the coordinator with
 * a new id, so the same viewer counts as returning in each later session. The gate and the
 * overlay, event and identity settings stores decide whether an event gives a viewer card, is
 * marked as the creator's own, or is ignored, and tests change them between sessions. The last
 * tests cover helpers that need no repository: platform live tracking, session id reuse, viewer
 * mentions, connection health and auto-connect policy.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

/// <summary>The Live Room's pipeline: the session coordinator, the event processor and the repository, called as the Live Room calls them.</summary>
public sealed class LiveRoomTests : RepositoryFixture
{
    /// <summary>
    /// Defaults to live; setting it false makes the processor return Suppressed decisions.
    /// </summary>
    private sealed class Gate : ILiveSessionGate
    {
        public bool IsLive { get; set; } = true;
    }

    private readonly LiveSessionCoordinator _sessions;
    private readonly Gate _gate = new();
    private readonly ChatEventProcessor _processor;
    private readonly Guid _creatorId;

    public LiveRoomTests()
    {
        // The coordinator and the processor share the fixture repository, so sessions the
        // coordinator opens are the ones the processor records activity against.
        _sessions = new LiveSessionCoordinator(_repo);
        // With a UTC time zone, dated follow-ups come out at midnight UTC, as the birthday test
        // checks.
        _processor = new ChatEventProcessor(_repo, _sessions, _gate, new OverlaySettingsStore(_repo), new TikFinitySettingsStore(_repo),
            new MemoryIntelligenceSettingsStore(_repo), new CreatorIdentityStore(_repo), new MemoryApprovalPolicy(), TimeZoneInfo.Utc);
        // Runs synchronously because a constructor cannot await. Every test then works under this
        // one creator id.
        _creatorId = _repo.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, "creator-1", "Creator").GetAwaiter().GetResult().Id;
    }

    /// <summary>
    /// The user name doubles as display name, and the last argument is a new Guid string, so no two
    /// events share it.
    /// </summary>
    private static ChatEvent Chat(string id, string user, string text, DateTimeOffset? at = null) =>
        new(id, user, user, ChatEventType.Chat, text, at ?? DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Uses a new session id on each call, so a later call opens a separate session.
    /// </summary>
    private async Task<Guid> GoLiveAsync()
    {
        var sessionId = Guid.NewGuid();
        await _sessions.EnsureAsync(_creatorId, sessionId, false, DateTimeOffset.UtcNow);
        return sessionId;
    }

    private Task<ChatProcessingResult> ProcessAsync(ChatEvent chatEvent) => _processor.ProcessAsync(_creatorId, chatEvent);

    [Fact]
    public async Task FirstChatFromANewViewerGivesAProfileItsIdentityAndOneActivity()
    {
        var sessionId = await GoLiveAsync();
        var first = await ProcessAsync(Chat("tt-1", "amy", "hi everyone"));
        Assert.True(first.IsNewViewer);
        Assert.Equal(OverlayDecisionType.QueueNewViewer, first.Decision!.Type);
        Assert.Equal(sessionId, first.Activity!.SessionId);
        var viewer = (await _repo.GetViewerAsync(_creatorId, first.Viewer!.Id))!;
        Assert.Equal((Platform.TikTok, "tt-1"), (viewer.Identities.Single().Platform, viewer.Identities.Single().StablePlatformViewerId));
        Assert.Equal(sessionId, viewer.Activities.Single().StreamSessionId);

        var second = await ProcessAsync(Chat("tt-1", "amy", "this song is fun"));
        Assert.False(second.IsNewViewer);
        Assert.Equal(first.Viewer.Id, second.Viewer!.Id);
        Assert.Equal(OverlayDecisionType.None, second.Decision!.Type);
        viewer = (await _repo.GetViewerAsync(_creatorId, viewer.Id))!;
        // Two chats in one session give two activities and two comments, but the session is
        // counted once.
        Assert.Equal((2, 1, 2), (viewer.Activities.Count, viewer.TotalSessionsSeen, viewer.TotalCommentsObserved));
    }

    [Fact]
    public async Task ChatStatingABirthdayGivesAPendingDatedSuggestionAndARepeatIsMerged()
    {
        await GoLiveAsync();
        await ProcessAsync(Chat("tt-1", "amy", "hello"));
        var said = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // The message comes from a second viewer, with a fixed send time that the follow-up date
        // is derived from.
        var result = await ProcessAsync(Chat("tt-2", "sarah_k", "Hi! My birthday is March 14 and I'm turning 30", said));

        Assert.True(result.MemorySuggestionCreated);
        var stored = (await _repo.GetPendingSuggestionsAsync(_creatorId)).Single();
        Assert.Equal((result.MemorySuggestionId, result.Viewer!.Id), (stored.Id, stored.ViewerProfileId));
        Assert.Equal((SuggestionStatus.Pending, MemoryCategory.BirthdayDate), (stored.Status, stored.Category));
        // The follow-up is the stated day in the same year as the message, at midnight UTC.
        Assert.Equal(new DateTimeOffset(2026, 3, 14, 0, 0, 0, TimeSpan.Zero), stored.FollowUpAt);
        // The greeting before the statement is dropped from the proposed summary.
        Assert.Equal("My birthday is March 14 and I'm turning 30", stored.ProposedSummary);

        var repeat = await ProcessAsync(Chat("tt-2", "sarah_k", "my birthday is March 14 and I'm turning 30!", said));
        // The repeat differs only in case and a trailing mark. It is extracted, merged into the
        // pending suggestion and adds none, so the pending count stays 1.
        Assert.Equal((1, 1, 0), (repeat.ExtractedCount, repeat.MergedCount, repeat.SuggestionCount));
        Assert.Equal(1, await _repo.CountPendingSuggestionsAsync(_creatorId));
    }

    [Fact]
    public async Task PrivateWordingWaitsForReviewWithoutAPromptAndSecretsAreNotKept()
    {
        await GoLiveAsync();
        // An ordinary pet fact gives a suggestion that prompts the creator.
        Assert.True((await ProcessAsync(Chat("tt-4", "kim", "My cat is called Miso"))).Suggestion!.ShouldPromptCreator);
        var privateContext = (await ProcessAsync(Chat("tt-4", "kim", "My mom was diagnosed last spring"))).Suggestion!;
        // Health wording still gives a suggestion, but it is marked NeedsReview and does not
        // prompt.
        Assert.Equal((SensitivityLevel.NeedsReview, false), (privateContext.SensitivityLevel, privateContext.ShouldPromptCreator));
        var secret = await ProcessAsync(Chat("tt-4", "kim", "My dog's name is my password"));
        // A mention of a password is extracted but gives no suggestion.
        Assert.Equal((1, 0), (secret.ExtractedCount, secret.SuggestionCount));
    }

    [Fact]
    public async Task ReturningViewerWithAnApprovedMemoryGetsQueueMemoriesUnlessTheGateOrOverlayHoldsItBack()
    {
        var firstLive = await GoLiveAsync();
        var told = await ProcessAsync(Chat("tt-3", "leo", "My dog is Cooper and we are training for agility"));
        // Accepting turns the pending suggestion into an approved memory. Completing the first
        // live means the next chat falls in a new session.
        var memory = (await _repo.AcceptSuggestionAsync(_creatorId, told.MemorySuggestionId!.Value))!;
        await _sessions.CompleteAsync(_creatorId, firstLive, DateTimeOffset.UtcNow);

        await GoLiveAsync();
        var back = await ProcessAsync(Chat("tt-3", "leo", "hello again"));
        Assert.Equal(OverlayDecisionType.QueueMemories, back.Decision!.Type);
        Assert.Equal(memory.Id, back.Decision.Memories.Single().Id);
        Assert.Equal(ViewerCardPriority.Returning, back.Decision.Priority);
        Assert.True(back.ViewerCardShown && back.CardDiagnostics!.HasApprovedMemories);
        // The viewer has now been seen in two sessions.
        Assert.Equal(2, back.Viewer!.TotalSessionsSeen);

        // With the gate closed, the same returning viewer with a memory gets Suppressed instead of
        // QueueMemories.
        _gate.IsLive = false;
        await GoLiveAsync();
        Assert.Equal(OverlayDecisionType.Suppressed, (await ProcessAsync(Chat("tt-3", "leo", "hi"))).Decision!.Type);
        _gate.IsLive = true;
        var overlay = new OverlaySettingsStore(_repo);
        var settings = await overlay.LoadAsync();
        settings.IsEnabled = false;
        await overlay.SaveAsync(settings);
        await GoLiveAsync();
        // With the overlay disabled, the result gives a reason instead of a card.
        Assert.Equal("The viewer card overlay is off.", (await ProcessAsync(Chat("tt-3", "leo", "hi"))).CardReason);
    }

    [Fact]
    public async Task AReturningViewersJoinWithoutMemoriesGetsACardOnlyWhenEveryReturningJoinIsShown()
    {
        var firstLive = await GoLiveAsync();
        await ProcessAsync(Chat("tt-5", "max", "hi"));
        await _sessions.CompleteAsync(_creatorId, firstLive, DateTimeOffset.UtcNow);
        // Join events carry no text.
        ChatEvent Join(string id, string user) => new(id, user, user, ChatEventType.JoinGalaxy, null, DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"));

        await GoLiveAsync();
        // By default, a join from a returning viewer without memories gives no card.
        Assert.Equal(OverlayDecisionType.None, (await ProcessAsync(Join("tt-5", "max"))).Decision!.Type);
        var settings = new TikFinitySettingsStore(_repo);
        var joins = await settings.LoadAsync();
        joins.ShowAllReturningJoins = true;
        await settings.SaveAsync(joins);
        await GoLiveAsync();
        var back = await ProcessAsync(Join("tt-5", "max"));
        // With ShowAllReturningJoins saved, the same join gives QueueMemories at Join priority,
        // although the viewer has no memories.
        Assert.Equal((OverlayDecisionType.QueueMemories, ViewerCardPriority.Join, true), (back.Decision!.Type, back.Decision.Priority, back.ViewerCardShown));
        // A viewer never seen before still gets no card from a join.
        Assert.Equal(OverlayDecisionType.None, (await ProcessAsync(Join("tt-6", "newcomer"))).Decision!.Type);
    }

    [Fact]
    public async Task EndingTheSessionStoresItsEndAndTheSummaryCountsAndThenNothingIsStored()
    {
        var startedAt = DateTimeOffset.UtcNow;
        var sessionId = await GoLiveAsync();
        var summary = new SessionSummaryAccumulator(sessionId, startedAt);
        summary.Processed(await ProcessAsync(Chat("tt-1", "amy", "hello")));
        summary.Processed(await ProcessAsync(Chat("tt-2", "tom", "My sister is getting married in June")));
        // Accepting is reported to the accumulator separately; it does not learn of acceptances
        // from processing results.
        summary.SuggestionAccepted();

        var endedAt = startedAt.AddMinutes(90);
        await _sessions.CompleteAsync(_creatorId, sessionId, endedAt);
        var session = (await _repo.GetStreamSessionAsync(_creatorId, sessionId))!;
        Assert.Equal((endedAt, SessionEndState.Normal, 2), (session.EndedAt, session.EndState, session.Activities.Count));
        var built = summary.Build(endedAt);
        // Ninety minutes, two commenters who are both new, none returning, one suggestion created
        // from the wedding message and one accepted.
        Assert.Equal((TimeSpan.FromMinutes(90), 2, 2, 0, 1, 1), (built.Duration, built.UniqueCommenters, built.NewViewers, built.ReturningViewers, built.SuggestionsCreated, built.SuggestionsAccepted));

        // After the session is completed, events are ignored and no new viewer is stored, so the
        // count stays at two.
        var late = await ProcessAsync(Chat("tt-3", "zoe", "am I late?"));
        Assert.True(late.WasIgnored);
        Assert.Equal(2, (await _repo.GetViewersAsync(_creatorId)).Count);
    }

    [Fact]
    public async Task TheCreatorsOwnAccountAndTurnedOffEventTypesAreMarkedAndNotStored()
    {
        var identities = new CreatorIdentityStore(_repo);
        var identity = await identities.LoadAsync();
        // Registers the creator's own account under the id "777".
        identity.SetAccount(Platform.TikTok, "777", "me_live", DateTimeOffset.UtcNow);
        await identities.SaveAsync(identity);
        var settings = new TikFinitySettingsStore(_repo);
        var eventSettings = await settings.LoadAsync();
        eventSettings.ProcessGifts = false;
        await settings.SaveAsync(eventSettings);
        await GoLiveAsync();

        // A chat from that id is marked as the creator's and gives no suggestion, despite
        // containing a pet fact.
        var own = await ProcessAsync(Chat("777", "me_live", "My dog is Cooper"));
        Assert.True(own.IsCreatorAccount);
        Assert.False(own.MemorySuggestionCreated);
        var gift = await ProcessAsync(new ChatEvent("tt-9", "tom", "Tom", ChatEventType.Gift, null, DateTimeOffset.UtcNow));
        Assert.True(gift.WasIgnored);
        // Neither the creator's chat nor the ignored gift created a viewer profile.
        Assert.Empty(await _repo.GetViewersAsync(_creatorId));
    }

    [Fact]
    public void TheSessionStaysLiveUntilTheLastPlatformEndsAndAnEarlierEndOrAnEndedIdIsNotReused()
    {
        var platforms = new PlatformLiveState();
        var before = DateTimeOffset.UtcNow.AddMinutes(-10);
        Assert.True(platforms.MarkLive(Platform.TikTok));
        Assert.True(platforms.MarkLive(Platform.Twitch));
        // Ending one of two live platforms returns false because the other is still live.
        Assert.False(platforms.MarkEnded(Platform.Twitch, DateTimeOffset.UtcNow));
        // An end time earlier than when the platform went live does not end it.
        Assert.False(platforms.MarkEnded(Platform.TikTok, before));
        Assert.True(platforms.IsAnyLive);
        Assert.True(platforms.Disconnected(Platform.TikTok));

        var live = new LiveSessionState();
        var connection = Guid.NewGuid();
        Assert.True(live.BeginOrResume(connection, DateTimeOffset.UtcNow));
        // While live, a different connection id resumes the existing session: it returns false and
        // the id is unchanged.
        Assert.False(live.BeginOrResume(Guid.NewGuid(), DateTimeOffset.UtcNow));
        Assert.Equal(connection, live.SessionId);
        live.End();
        // After End, even the same connection id begins a new session with a different id.
        Assert.True(live.BeginOrResume(connection, DateTimeOffset.UtcNow));
        Assert.NotEqual(connection, live.SessionId);
    }

    [Fact]
    public void AChatNamingAnotherViewerFocusesThemWithWhatIsRemembered()
    {
        var sender = new ViewerProfile { Username = "tom", DisplayName = "Tom" };
        var sarah = new ViewerProfile { Username = "sarah_k", DisplayName = "Sarah" };
        sarah.Memories.Add(new ViewerMemory { Category = MemoryCategory.Work, Summary = "Job interview on Friday" });
        sarah.Memories.Add(new ViewerMemory { Category = MemoryCategory.Pet, Summary = "Dog: Cooper" });
        var recall = new MemoryRecallService();

        // The @ mention matches a viewer by username, and the question about the interview picks
        // the work memory over the pet memory.
        var focus = ReferencedViewerFlow.Resolve(Chat("1", "tom", "@sarah_k how did the interview go?"), sender, [sender, sarah], recall);
        Assert.Same(sarah, focus.Viewer);
        Assert.Equal("Job interview on Friday", focus.Recall!.Answer);
        // Text without an @ mention, even one starting with the name, resolves to the shared None
        // value.
        Assert.Same(ReferencedViewerFocus.None, ReferencedViewerFlow.Resolve(Chat("1", "tom", "sarahs are great"), sender, [sender, sarah], recall));
    }

    [Fact]
    public void ConnectionHealthCountsReconnectsAndEventsAndAutoConnectNeedsADockUrl()
    {
        var health = new ConnectionHealthTracker();
        var now = DateTimeOffset.UtcNow;
        // Connected with no last-event time means the connection is still waiting for activity.
        Assert.Equal(ConnectionHealthState.Waiting_For_Activity, health.Evaluate(new(ConnectorState.Connected, "ok"), now, null).State);
        // The tracker keeps state between calls, so each Reconnecting evaluation adds to the
        // count.
        Assert.Equal(1, health.Evaluate(new(ConnectorState.Reconnecting, "again"), now, null).ReconnectCount);
        // Connected with an event time moves the state to actively receiving and keeps the earlier
        // reconnect count.
        var receiving = health.Evaluate(new(ConnectorState.Connected, "ok", now), now, null);
        Assert.Equal((ConnectionHealthState.Actively_Receiving, 1, 1), (receiving.State, receiving.ReconnectCount, receiving.EventTotal));

        var profile = new TikFinityConnectionProfile { AutoConnect = true, SourceCustomerId = "1", DockId = "1" };
        // Auto-connect needs both AutoConnect and the source and dock ids; with AutoConnect alone
        // it is refused.
        Assert.True(LiveConnectionPolicy.ShouldAutoConnect(LiveProviderCatalog.Default, profile, ConnectorState.Disconnected));
        Assert.False(LiveConnectionPolicy.ShouldAutoConnect(LiveProviderCatalog.Default, new TikFinityConnectionProfile { AutoConnect = true }, ConnectorState.Disconnected));
        // With the first argument true, Stopped blocks event processing while Offline allows it.
        Assert.False(LiveConnectionPolicy.CanProcessEvents(true, ConnectorState.Stopped));
        Assert.True(LiveConnectionPolicy.CanProcessEvents(true, ConnectorState.Offline));
    }
}
