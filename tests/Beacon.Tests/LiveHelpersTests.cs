/*
 * Tests the helpers that run beside the chat pipeline: coach rules and their sensitivity
 * thresholds, the cue queue with priorities, cooldowns and per-live dismissals, the dead-air
 * detector, and stored creator preferences, topics and ideas. A settable TestClock replaces real
 * time, so cooldowns and windows are reached by moving UtcNow forward by exact amounts. The store
 * tests use the database factory from RepositoryFixture and a new creator id each time, so rows
 * from other tests do not match.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

public sealed class LiveHelpersTests : RepositoryFixture
{
    /// <summary>
    /// Starts at the Unix epoch and changes only when a test adds to UtcNow.
    /// </summary>
    private sealed class TestClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UnixEpoch;
    }

    /// <summary>
    /// Each call gets a new Guid, so two cues with the same key are still distinct cues. The queue
    /// tests show that cooldowns and per-live dismissals follow the key, not the id.
    /// </summary>
    private static CreatorCue Cue(string key, CreatorCuePriority priority) =>
        new(Guid.NewGuid(), key, CreatorCueCategory.ViewerStatus, priority, "Title", "Message", DateTimeOffset.UnixEpoch, TimeSpan.FromSeconds(8));

    [Theory]
    [InlineData(LiveCoachSensitivity.Low)]
    [InlineData(LiveCoachSensitivity.Balanced)]
    [InlineData(LiveCoachSensitivity.High)]
    public void CoachRulesSpeakAtTheThresholdsOfASensitivityAndNotBelow(LiveCoachSensitivity sensitivity)
    {
        var t = LiveCoachThresholds.For(sensitivity);
        var rules = LiveCoachRules.Evaluate(t, t.NewcomerBurst, t.RegularsActive, t.NewcomerReturns).ToArray();
        Assert.Equal(["newcomer-burst", "regulars-active", "newcomer-returns"], rules.Select(x => x.Key));
        // The message embeds the count that was passed in.
        Assert.Equal($"{t.RegularsActive} regulars have been active.", rules[1].Message);
        Assert.Empty(LiveCoachRules.Evaluate(t, t.NewcomerBurst - 1, t.RegularsActive - 1, t.NewcomerReturns - 1));
    }

    [Fact]
    public void CueQueueShowsTheHigherPriorityFirstAndDropsADismissedOrCompletedCue()
    {
        var queue = new CreatorCueQueue(new TestClock());
        var changes = 0;
        queue.Changed += () => changes++;
        var regular = Cue("regular:1", CreatorCuePriority.StyleObservation);
        var deadAir = Cue("dead-air:1", CreatorCuePriority.Normal);
        var goal = Cue("goal-complete:1", CreatorCuePriority.Important);
        // Cues arrive as regular, goal, dead air; Current is still the goal because Important
        // outranks Normal and StyleObservation whatever the arrival order.
        Assert.True(queue.Enqueue(regular, TimeSpan.FromMinutes(10)));
        Assert.True(queue.Enqueue(goal, TimeSpan.FromMinutes(10)));
        Assert.True(queue.Enqueue(deadAir, TimeSpan.FromMinutes(10)));
        Assert.Equal(goal.Id, queue.Current?.Id);

        queue.Dismiss(goal.Id, forLive: true);
        Assert.Equal(deadAir.Id, queue.Current?.Id);
        queue.Complete(deadAir.Id);
        Assert.Equal(regular.Id, queue.Current?.Id);
        queue.Complete(regular.Id);
        Assert.Null(queue.Current);
        // Three enqueues, one dismiss and two completes give six changes, so each of these calls
        // raised Changed exactly once.
        Assert.Equal(6, changes);
    }

    [Fact]
    public void CueQueueHoldsBackARepeatWithinItsCooldownAndAKeyDismissedForTheLive()
    {
        var clock = new TestClock();
        var queue = new CreatorCueQueue(clock);
        // Between BeginLive and EndLive, a key dismissed for the live is refused regardless of its
        // cooldown.
        queue.BeginLive();
        var first = Cue("dead-air:1", CreatorCuePriority.Normal);
        Assert.True(queue.Enqueue(first, TimeSpan.FromMinutes(5)));
        clock.UtcNow += TimeSpan.FromMinutes(1);
        // One minute after the first cue, a new cue with the same key is refused because the
        // five-minute cooldown runs per key.
        Assert.False(queue.Enqueue(Cue("dead-air:1", CreatorCuePriority.Normal), TimeSpan.FromMinutes(5)));

        // A swap ("Another") is not a dismissal for the LIVE: the key comes back after its cooldown.
        queue.Dismiss(first.Id, forLive: false);
        // Six minutes after the first enqueue the cooldown has passed, and the earlier dismissal
        // with forLive false does not block the key.
        clock.UtcNow += TimeSpan.FromMinutes(5);
        var second = Cue("dead-air:1", CreatorCuePriority.Normal);
        Assert.True(queue.Enqueue(second, TimeSpan.FromMinutes(5)));

        queue.Dismiss(second.Id, forLive: true);
        clock.UtcNow += TimeSpan.FromMinutes(30);
        // Thirty minutes is far past the cooldown, yet the key stays refused because it was
        // dismissed for the live.
        Assert.False(queue.Enqueue(Cue("dead-air:1", CreatorCuePriority.Normal), TimeSpan.FromMinutes(5)));
        queue.EndLive();
        // EndLive clears the per-live dismissals, so the key is accepted again.
        Assert.True(queue.Enqueue(Cue("dead-air:1", CreatorCuePriority.Normal), TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public void DeadAirIsReportedOnlyAfterItsWindowOncePerIntervalAndNotWhileMuted()
    {
        var clock = new TestClock();
        var detector = new DeadAirDetector(clock);
        TimeSpan window = TimeSpan.FromSeconds(60), interval = TimeSpan.FromMinutes(5);
        clock.UtcNow += TimeSpan.FromMinutes(10);
        // Before Start nothing is reported, however much time has passed.
        Assert.False(detector.ShouldCue(window, interval, muted: false, handsFreeCapturing: false));

        detector.Start();
        clock.UtcNow += TimeSpan.FromSeconds(59);
        Assert.False(detector.ShouldCue(window, interval, false, false));
        // Speech restarts the silence window. The cue fires at 59 plus 1 seconds, so a silence
        // exactly equal to the window counts.
        detector.Speech();
        clock.UtcNow += TimeSpan.FromSeconds(59);
        Assert.False(detector.ShouldCue(window, interval, false, false));
        clock.UtcNow += TimeSpan.FromSeconds(1);
        Assert.True(detector.ShouldCue(window, interval, false, false));
        clock.UtcNow += TimeSpan.FromMinutes(4);
        // Four minutes after a cue is inside the five-minute interval, so there is no repeat; at
        // five minutes it repeats.
        Assert.False(detector.ShouldCue(window, interval, false, false));
        clock.UtcNow += TimeSpan.FromMinutes(1);
        Assert.True(detector.ShouldCue(window, interval, false, false));

        // Time spent muted is not dead air: the window starts again once the microphone is back.
        clock.UtcNow += TimeSpan.FromMinutes(10);
        // A muted check returns false and restarts the window. Thirty seconds after unmuting there
        // is still no cue, despite over ten minutes without speech.
        Assert.False(detector.ShouldCue(window, interval, muted: true, handsFreeCapturing: false));
        clock.UtcNow += TimeSpan.FromSeconds(30);
        Assert.False(detector.ShouldCue(window, interval, false, false));
        // After Stop the detector stays quiet however long the silence lasts.
        detector.Stop();
        clock.UtcNow += TimeSpan.FromMinutes(10);
        Assert.False(detector.ShouldCue(window, interval, false, false));
    }

    [Fact]
    public async Task SavedCueAndPromptSettingsDecideWhichCuesPassAndWhichCuratedPromptsAreOffered()
    {
        var store = new CreatorFeatureStore(_factory);
        var creator = Guid.NewGuid();
        var preferences = await store.LoadPreferencesAsync(creator);
        // A creator with no saved preferences has every prompt category enabled, so every library
        // prompt passes.
        Assert.Equal(ConversationPromptLibrary.Count, ConversationPromptLibrary.All.Count(x => preferences.PromptCategoryEnabled(x.Category)));

        // Categories are saved as comma-separated enum names.
        preferences.EnabledPromptCategories = "Food,WouldYouRather";
        preferences.EnabledCueCategories = "Test,ViewerStatus";
        preferences.DesktopCuesEnabled = false;
        preferences.CoachSensitivity = LiveCoachSensitivity.High;
        await store.SavePreferencesAsync(preferences);
        var saved = await store.LoadPreferencesAsync(creator);
        Assert.Equal([ConversationIdeaCategory.Food, ConversationIdeaCategory.WouldYouRather],
            ConversationPromptLibrary.All.Where(x => saved.PromptCategoryEnabled(x.Category)).Select(x => x.Category).Distinct());
        Assert.True(saved.CueCategoryEnabled(CreatorCueCategory.ViewerStatus));
        Assert.False(saved.CueCategoryEnabled(CreatorCueCategory.CommunityActivity));
        // HandsFree passes even though the saved list names only Test and ViewerStatus.
        Assert.True(saved.CueCategoryEnabled(CreatorCueCategory.HandsFree));
        Assert.Equal((false, LiveCoachSensitivity.High), (saved.DesktopCuesEnabled, saved.CoachSensitivity));

        // A saved empty list enables no prompt category, unlike the unsaved default, which enables
        // them all.
        saved.EnabledPromptCategories = "";
        await store.SavePreferencesAsync(saved);
        var none = await store.LoadPreferencesAsync(creator);
        Assert.DoesNotContain(ConversationPromptLibrary.All, x => none.PromptCategoryEnabled(x.Category));
    }

    [Fact]
    public async Task TopicsLearnedFromSpeechGivePromptsUnlessTurnedOffAndIdeasKeepTheirSwitch()
    {
        var store = new CreatorFeatureStore(_factory);
        var creator = Guid.NewGuid();
        var topics = LocalTopicExtractor.Extract("Okay so Minecraft, really, the new Minecraft update. Really. I think the sourdough came out great, my sourdough starter is alive.");
        // Filler words and repeats are dropped, leaving exactly two lowercase labels in this
        // order.
        Assert.Equal(["minecraft", "sourdough"], topics.Select(x => x.NormalizedLabel));
        await store.UpsertTopicsAsync(creator, Guid.NewGuid(), topics, DateTimeOffset.UtcNow);

        var learned = await store.LoadTopicsAsync(creator);
        var sourdough = learned.Single(x => x.NormalizedLabel == "sourdough");
        // Turning UseForPrompts off and saving leaves only the Minecraft topic for prompts. The
        // prompt text uses the capitalized form, while the normalized label is lowercase.
        sourdough.UseForPrompts = false;
        await store.SaveTopicAsync(sourdough);
        var prompt = Assert.Single(ConversationPromptLibrary.ForTopics(await store.LoadTopicsAsync(creator)));
        Assert.Contains("Minecraft", prompt.Text);

        // An idea saved as disabled reloads as disabled.
        await store.SaveIdeaAsync(new CreatorConversationIdea { CreatorAccountId = creator, Text = "Talk about the trip", IsEnabled = false });
        Assert.False(Assert.Single(await store.LoadIdeasAsync(creator)).IsEnabled);
    }
}
