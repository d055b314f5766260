/*
 * Exercises the live viewer-card pipeline at fixed times. ViewerCardQueue orders and bounds
 * pending cards, CardRateLimiter spaces their display, and QueueSummaryTracker reports viewers
 * whose repeat was refused. OverlayPlacementService picks where a card sits on screen, and
 * ViewerCardRelevanceRanker chooses what it says. The first test drives the queue and the limiter
 * together as a display loop would, putting a card back whenever the limiter asks for a delay.
 */
using Beacon.Core;

namespace Beacon.Tests;

public class ViewerCardQueueTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 20, 0, 0, TimeSpan.Zero);
    private sealed record Request(Guid ViewerId, string Reason);

    /// <summary>
    /// The key joins the viewer id and the reason, so a second card for the same viewer and reason
    /// matches a queued one and is refused.
    /// </summary>
    private static ViewerCardQueue<Request> NewQueue() => new(x => $"{x.ViewerId:N}:{x.Reason}", 6);

    [Fact]
    public void ThreeViewersAreShownOneAfterAnotherInPriorityOrderAndSkipsAreSummarized()
    {
        var queue = NewQueue();
        var limiter = new CardRateLimiter();
        var summary = new QueueSummaryTracker();
        Request newcomer = new(Guid.NewGuid(), "Chat"), regular = new(Guid.NewGuid(), "Chat"), withReminder = new(Guid.NewGuid(), "Chat");
        // After the priority come the time, an optional delay, the queue limit for this call and
        // how long a card may wait before it goes stale.
        Assert.True(queue.Enqueue(newcomer, ViewerCardPriority.New, T0, null, 6, TimeSpan.FromSeconds(45)));
        Assert.True(queue.Enqueue(regular, ViewerCardPriority.Returning, T0, null, 6, TimeSpan.FromSeconds(45)));
        Assert.True(queue.Enqueue(withReminder, ViewerCardPriority.Reminder, T0, null, 6, TimeSpan.FromSeconds(45)));
        // The same viewer chatting again while queued is refused and counted, as the window does.
        Assert.False(queue.Enqueue(newcomer with { }, ViewerCardPriority.New, T0, null, 6, TimeSpan.FromSeconds(45)));
        // The refused repeat is reported to the tracker, which turns it into the summary line
        // asserted at the end.
        summary.Collapse(newcomer.ViewerId);

        var shown = new List<(Request Request, DateTimeOffset At)>();
        var now = T0;
        // A null from Dequeue means no card is ready yet, so time moves on 250 ms. When the
        // limiter asks for a delay, the card goes back with its own priority and time moves on 500
        // ms.
        while (queue.Count > 0)
        {
            var item = queue.Dequeue(now);
            if (item is null) { now += TimeSpan.FromMilliseconds(250); continue; }
            // At most 6 cards a minute, with at least 4 s between any two.
            var delay = limiter.GetDelay(now, 6, TimeSpan.FromSeconds(4));
            if (delay > TimeSpan.Zero) { Assert.True(queue.Enqueue(item.Value, item.Priority, now, delay, 6, TimeSpan.FromSeconds(45))); now += TimeSpan.FromMilliseconds(500); continue; }
            shown.Add((item.Value, now));
            limiter.RecordDisplay(now);
        }

        // Reminder comes before Returning and Returning before New, whatever order they arrived
        // in.
        Assert.Equal([withReminder, regular, newcomer], shown.Select(x => x.Request));
        Assert.All(shown.Zip(shown.Skip(1)), pair => Assert.True(pair.Second.At - pair.First.At >= TimeSpan.FromSeconds(4)));
        // The summary is handed out once and then reset.
        Assert.Equal("1 more viewer chatted", summary.TakeSummary());
        Assert.Null(summary.TakeSummary());
    }

    [Fact]
    public void FullQueueMakesRoomOnlyForHigherPriorityAndStaleCardsAreDrainedNotShown()
    {
        var queue = NewQueue();
        Request join = new(Guid.NewGuid(), "Join"), returning = new(Guid.NewGuid(), "Chat"), reminder = new(Guid.NewGuid(), "Chat");
        // With a limit of 2, a second Join is refused once the queue is full. A Reminder is still
        // admitted and the count stays at 2; the drain below shows the Join was the card dropped.
        Assert.True(queue.Enqueue(join, ViewerCardPriority.Join, T0, null, 2, TimeSpan.FromSeconds(45)));
        Assert.True(queue.Enqueue(returning, ViewerCardPriority.Returning, T0, null, 2, TimeSpan.FromSeconds(45)));
        Assert.False(queue.Enqueue(new Request(Guid.NewGuid(), "Join"), ViewerCardPriority.Join, T0, null, 2, TimeSpan.FromSeconds(45)));
        Assert.True(queue.Enqueue(reminder, ViewerCardPriority.Reminder, T0, null, 2, TimeSpan.FromSeconds(45)));
        Assert.Equal(2, queue.Count);

        // 46 s is over the 45 s wait limit, so nothing is shown, and the stale cards come out of
        // DrainStale in priority order instead.
        var later = T0.AddSeconds(46);
        Assert.Null(queue.Dequeue(later));
        Assert.Equal([returning, reminder], queue.DrainStale(later).Select(x => x.Value));
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void RateLimiterCapsCardsPerMinuteAndHoldsThemWhilePaused()
    {
        var limiter = new CardRateLimiter();
        limiter.RecordDisplay(T0);
        limiter.RecordDisplay(T0.AddSeconds(5));
        // Displays at T0 and T0+5 s fill a limit of 2. The one at T0 leaves the one-minute window
        // at T0+60 s, which is 50 s after T0+10 s.
        Assert.Equal(TimeSpan.FromSeconds(50), limiter.GetDelay(T0.AddSeconds(10), 2, TimeSpan.FromSeconds(4)));
        Assert.Equal(TimeSpan.Zero, limiter.GetDelay(T0.AddSeconds(60), 2, TimeSpan.FromSeconds(4)));

        // A pause holds cards for its whole length, whatever the per-minute limit, and Resume
        // lifts it at once.
        limiter.Pause(T0.AddSeconds(70), TimeSpan.FromMinutes(5));
        Assert.Equal(TimeSpan.FromMinutes(5), limiter.GetDelay(T0.AddSeconds(70), 6, TimeSpan.FromSeconds(4)));
        limiter.Resume();
        Assert.Equal(TimeSpan.Zero, limiter.GetDelay(T0.AddSeconds(70), 6, TimeSpan.FromSeconds(4)));
    }
}

public class OverlayPlacementTests
{
    /// <summary>
    /// Two monitors in physical pixels; the second sits to the right of the primary, starting at x
    /// = 1920.
    /// </summary>
    private static readonly MonitorWorkArea[] Pixels =
    [
        new("\\\\.\\DISPLAY1", 0, 0, 1920, 1040, true),
        new("\\\\.\\DISPLAY2", 1920, 0, 2560, 1400, false),
    ];

    [Fact]
    public void CardLandsAtTheSavedPositionForItsMonitorInsideTheWorkArea()
    {
        // At a scale of 1.25, DISPLAY2 starts at left 1536 and measures 2048 by 1120. Saved
        // positions are keyed by the monitor id plus that size.
        var monitors = HudCoordinateSpace.ToDipSpace(Pixels, 1.25);
        var settings = new OverlaySettings { MonitorId = "\\\\.\\DISPLAY2" };
        settings.Positions["\\\\.\\DISPLAY2:2048x1120"] = new OverlayPosition(1700, 200, 2048, 1120);
        var placement = new OverlayPlacementService().Resolve(settings, monitors, 380, 300);
        // A saved position that fits is used as it is.
        Assert.Equal((1700d, 200d, "\\\\.\\DISPLAY2"), (placement.Left, placement.Top, placement.MonitorId));

        settings.Positions["\\\\.\\DISPLAY2:2048x1120"] = new OverlayPosition(3500, 1000, 2048, 1120);
        placement = new OverlayPlacementService().Resolve(settings, monitors, 380, 300);
        // A position off the screen is clamped so the 380 by 300 card touches the right and bottom
        // edges: 1536 + 2048 − 380 = 3204 and 1120 − 300 = 820.
        Assert.Equal((1536 + 2048 - 380d, 1120 - 300d), (placement.Left, placement.Top));
    }

    [Fact]
    public void MissingMonitorFallsBackToThePrimaryAtTheAnchorCorner()
    {
        var settings = new OverlaySettings { MonitorId = "\\\\.\\DISPLAY3", Anchor = OverlayAnchor.BottomRight };
        settings.Positions["\\\\.\\DISPLAY3:1920x1040"] = new OverlayPosition(10, 10, 1920, 1040);
        var placement = new OverlayPlacementService().Resolve(settings, Pixels, 380, 300);
        // DISPLAY3 is absent, so its saved spot is ignored and the card goes to the primary's
        // bottom-right corner with a 24 margin: 1920 − 380 − 24 = 1516 and 1040 − 300 − 24 = 716.
        Assert.Equal((1920 - 380 - 24d, 1040 - 300 - 24d, "\\\\.\\DISPLAY1"), (placement.Left, placement.Top, placement.MonitorId));
    }
}

public class ViewerCardRelevanceTests
{
    /// <summary>
    /// The Family memory is suppressed, and the memories that are not live or are archived are left
    /// out. The memory with a follow-up tomorrow becomes the best context, and the Important memory
    /// comes before the newer Hobby one. The resolved reminder is skipped, and ten sessions make a
    /// milestone.
    /// </summary>
    [Fact]
    public void RankerBuildsTheCardFromLiveSafeMemoriesNoteAndOpenReminder()
    {
        var now = new DateTimeOffset(2025, 3, 1, 20, 0, 0, TimeSpan.Zero);
        var viewer = new ViewerProfile { DisplayName = "Sarah", Username = "sarah_k", LastSeenAt = now.AddHours(-2), TotalSessionsSeen = 10, SuppressedMemoryCategories = "Family" };
        viewer.Memories.AddRange([
            new ViewerMemory { Summary = "Plays guitar", Category = MemoryCategory.Hobby, LastUpdatedAt = now.AddDays(-30) },
            new ViewerMemory { Summary = "Started nursing school", Category = MemoryCategory.Important, LastUpdatedAt = now.AddDays(-60) },
            new ViewerMemory { Summary = "Dog Cooper had surgery", Category = MemoryCategory.Pet, LastUpdatedAt = now.AddDays(-90), FollowUpAt = now.AddDays(1) },
            new ViewerMemory { Summary = "Private health detail", Category = MemoryCategory.Other, SurfaceLive = false },
            new ViewerMemory { Summary = "Sister's wedding", Category = MemoryCategory.Family },
            new ViewerMemory { Summary = "Old archived story", Category = MemoryCategory.Story, IsArchived = true }]);
        viewer.Notes.Add(new ViewerNote { Text = "Prefers English" });
        viewer.Reminders.AddRange([new ViewerReminder { Text = "Done already", IsResolved = true }, new ViewerReminder { Text = "Ask how Cooper is recovering" }]);

        var card = new ViewerCardRelevanceRanker().Build(viewer, now);

        Assert.Equal(("Sarah", "@sarah_k", "2 h ago"), (card.DisplayName, card.Username, card.LastSeen));
        Assert.Equal("Dog Cooper had surgery", card.BestContext);
        Assert.Equal(["Started nursing school", "Plays guitar"], card.RelevantMemories);
        Assert.Equal("Ask how Cooper is recovering", card.Reminder);
        Assert.Equal(["Prefers English"], card.Notes);
        Assert.Equal(["10th session"], card.Milestones);
    }
}
