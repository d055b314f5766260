/*
 * Checks where the viewer HUD window is placed, how its hotkeys are validated, which viewer cards
 * the controller decides to show, and how HUD settings are stored and reset. The placement tests
 * use two 1920 by 1040 work areas side by side; leaving the side one out forces recovery onto the
 * main one. The controller tests use a FixedClock, so the relative dates of memories and
 * follow-ups are all computed from one instant. Each controller call returns a card, or null when
 * it produces none.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.Tests;

public class HudPlacementTests
{
    /// <summary>
    /// Main covers x from 0 to 1920; Side begins where Main ends, at x 1920.
    /// </summary>
    private static readonly MonitorWorkArea Main = new("DISPLAY1", 0, 0, 1920, 1040, true);
    private static readonly MonitorWorkArea Side = new("DISPLAY2", 1920, 0, 1920, 1040, false);

    [Fact]
    public void HudSavedOnAMonitorThatIsGoneComesBackOntoAWorkArea()
    {
        // Saved as the window saves a move: on the side monitor, near its right edge.
        var settings = ViewerHudPlacementService.ApplyPlacement(new ViewerHudSettings(), ViewerHudPlacementService.Key(Side, 1),
            new HudWindowPlacement(3400, 200, 340, 500, 1920, 1040, 1), Side.Id);
        // With only Main present, Resolve must put the window inside Main: left between 0 and 1920
        // − 340 = 1580, and top between 0 and 1040 − 500 = 540.
        var placement = new ViewerHudPlacementService().Resolve(settings, [Main], 1);
        Assert.Equal(Main.Id, placement.MonitorId);
        Assert.InRange(placement.Left, Main.Left, Main.Left + Main.Width - 340);
        Assert.InRange(placement.Top, Main.Top, Main.Top + Main.Height - 500);

        // The display-change check moves a window left where the side monitor was.
        var recovered = HudPlacementRecovery.Resolve(new HudWindowRect(3400, 200, 340, 500), [Main], 48);
        Assert.True(recovered.WasRecovered);
        Assert.Equal((1920 - 340d, 200d, Main.Id), (recovered.Left, recovered.Top, recovered.MonitorId));
    }

    [Fact]
    public void ReachableWindowStaysAndOneWithItsHeaderOffTheScreenIsMoved()
    {
        // Left 1800 with width 340 runs 220 pixels past Main's right edge, yet the window stays
        // where it is because part of it remains on screen.
        var partly = HudPlacementRecovery.Resolve(new HudWindowRect(1800, 100, 340, 500), [Main], 48);
        Assert.False(partly.WasRecovered);
        Assert.Equal(1800, partly.Left);

        // Top −60 puts the window's top edge above the screen, so it is moved down to top 0, keeps
        // left 100, and is assigned to Main.
        var headerAbove = HudPlacementRecovery.Resolve(new HudWindowRect(100, -60, 340, 500), [Main, Side], 48);
        Assert.True(headerAbove.WasRecovered);
        Assert.Equal((100d, 0d, Main.Id), (headerAbove.Left, headerAbove.Top, headerAbove.MonitorId));
    }

    [Fact]
    public void PlaceKeepsItsProportionWhenTheResolutionChanges()
    {
        var settings = ViewerHudPlacementService.ApplyPlacement(new ViewerHudSettings(), ViewerHudPlacementService.Key(Main, 1),
            new HudWindowPlacement(960, 520, 340, 500, 1920, 1040, 1), Main.Id);
        // Worked example: the saved left of 960 out of 1920 and top of 520 out of 1040 are both
        // halves, so on a 2560 by 1400 area the window lands at 1280, 700 and does not count as
        // recovered.
        var larger = Main with { Width = 2560, Height = 1400 };
        var placement = new ViewerHudPlacementService().Resolve(settings, [larger], 1);
        Assert.Equal((1280d, 700d), (placement.Left, placement.Top));
        Assert.False(placement.WasRecovered);
    }

    [Fact]
    public void SavingAppearanceCarriesTheWindowsNewerPlacementForward()
    {
        // The placement stored under DISPLAY2@1 is newer than the appearance model being saved.
        // CarryPlacementForward copies the monitor id, the size and the Placements map into the
        // model and leaves its own AccentColor untouched.
        var stored = ViewerHudPlacementService.ApplyPlacement(new ViewerHudSettings(), "DISPLAY2@1",
            new HudWindowPlacement(2000, 10, 400, 600, 1920, 1040, 1), Side.Id);
        var model = new ViewerHudSettings { AccentColor = "#112233" };
        ViewerHudPlacementService.CarryPlacementForward(stored, model);
        Assert.Equal((Side.Id, 400d, 600d, "#112233"), (model.MonitorId, model.Width, model.Height, model.AccentColor));
        Assert.True(model.Placements!.ContainsKey("DISPLAY2@1"));
    }
}

public class HudHotkeyTests
{
    [Fact]
    public void ValidatorRefusesOneChordForTwoActionsHoweverItIsWritten()
    {
        // Chords match regardless of modifier order, letter case, or writing Ctrl as control, so
        // ShowHide and Lock clash. Blank and whitespace-only bindings raise no conflict. The
        // single conflict is reported as one string that names both actions and gives the chord as
        // Ctrl+Shift+H.
        var conflicts = ViewerHudHotkeyValidator.FindConflicts(new Dictionary<string, string>
        {
            ["ShowHide"] = "Ctrl+Shift+H", ["Lock"] = "shift+control+h", ["Pin"] = "Ctrl+Shift+P", ["Accept"] = " ", ["Deny"] = ""
        });
        Assert.Equal(["ShowHide and Lock (Ctrl+Shift+H)"], conflicts);
        // The default hotkeys must contain no conflicts.
        Assert.Empty(ViewerHudHotkeyValidator.FindConflicts(new ViewerHudSettings().Hotkeys));
    }
}

public class HudControllerTests
{
    /// <summary>
    /// The fixed instant serves both as the clock's UtcNow and as each test viewer's LastSeenAt.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 4, 18, 0, 0, TimeSpan.Zero);
    private sealed class FixedClock : IClock { public DateTimeOffset UtcNow => Now; }

    private static ViewerHudController Controller() => new(new ViewerCardRelevanceRanker(), new FixedClock());

    /// <summary>
    /// By default a viewer has three sessions, was first seen 90 days before Now, and was last seen
    /// at Now.
    /// </summary>
    private static ViewerProfile Viewer(string name, int sessions = 3) => new()
    {
        DisplayName = name, Username = name.ToLowerInvariant(), TotalSessionsSeen = sessions, LastSeenAt = Now, FirstSeenAt = Now.AddDays(-90)
    };

    // As ViewerHudViewModel builds it from a processed chat event.
    private static ViewerHudEventContext Chat(ViewerProfile viewer, bool first = true, bool created = false) =>
        new(viewer, ChatEventType.Chat, first, created, false, false, !first, Now, null, false, true);

    [Fact]
    public void CommentTriggersFollowTheSettings()
    {
        // With default settings, a card appears for a newly created viewer and for a chat with
        // first true. No card appears for a chat with first false or for an ineligible event.
        var settings = new ViewerHudSettings();
        var controller = Controller();
        Assert.NotNull(controller.Handle(Chat(Viewer("New"), created: true), settings));
        Assert.NotNull(controller.Handle(Chat(Viewer("Back")), settings));
        Assert.Null(controller.Handle(Chat(Viewer("Again"), first: false), settings));
        Assert.Null(controller.Handle(Chat(Viewer("Creator")) with { IsEligible = false }, settings));
        // A join event gets a card only when JoinWithSavedContext is turned on.
        var join = new ViewerHudEventContext(Viewer("Joiner"), ChatEventType.JoinGalaxy, false, false, true, false, false, Now, null, false, true);
        Assert.Null(controller.Handle(join, new ViewerHudSettings { JoinWithSavedContext = false }));
        Assert.NotNull(controller.Handle(join, new ViewerHudSettings { JoinWithSavedContext = true }));

        // EveryNewCommenter makes a chat with first false produce a card too.
        settings.EveryNewCommenter = true;
        Assert.NotNull(controller.Handle(Chat(Viewer("Again"), first: false), settings));
        // ManualOnly blocks automatic cards, even for a newly created viewer. ShowManual still
        // returns a card unless the HUD is disabled.
        settings.ManualOnly = true;
        Assert.Null(controller.Handle(Chat(Viewer("Other"), created: true), settings));
        Assert.NotNull(controller.ShowManual(Viewer("Asked"), settings));
        Assert.Null(controller.ShowManual(Viewer("Asked"), new ViewerHudSettings { IsEnabled = false }));
    }

    [Fact]
    public void PinHoldsTheViewerWhileChatMovesOn()
    {
        var settings = new ViewerHudSettings();
        var controller = Controller();
        var sam = Viewer("Sam");
        // Pinning holds Sam: another viewer's chat returns null, Sam's own chat still returns Sam,
        // and Unpin returns Sam's card and clears PinnedViewerId so that the next chat shows
        // again.
        controller.Handle(Chat(sam), settings);
        Assert.Equal(sam.Id, controller.PinCurrent(settings)!.ViewerId);
        Assert.Null(controller.Handle(Chat(Viewer("Tom")), settings));
        Assert.Equal(sam.Id, controller.Handle(Chat(sam), settings)!.ViewerId);
        Assert.Equal(sam.Id, controller.Unpin(settings)!.ViewerId);
        Assert.Null(controller.PinnedViewerId);
        var ana = Viewer("Ana");
        Assert.Equal(ana.Id, controller.Handle(Chat(ana), settings)!.ViewerId);
    }

    [Fact]
    public void BrowsingBackHoldsTheCardUntilItReachesTheNewestAgain()
    {
        var settings = new ViewerHudSettings();
        var controller = Controller();
        var (a, b, c) = (Viewer("Ann"), Viewer("Bo"), Viewer("Cy"));
        controller.Handle(Chat(a), settings);
        controller.Handle(Chat(b), settings);
        // At the newest entry Next has nothing further and returns null. Previous steps back to
        // Ann and stops following chat; Previous at the oldest entry returns null.
        Assert.Null(controller.Next(settings));
        Assert.Equal(a.Id, controller.Previous(settings)!.ViewerId);
        Assert.False(controller.IsFollowingChat);
        Assert.Null(controller.Previous(settings));
        // While the user is browsing, a new chat is added to history without taking over the card;
        // position 1 of 3 means Ann is still the current entry.
        Assert.Null(controller.Handle(Chat(c), settings));
        Assert.Equal((1, 3), (controller.HistoryPosition, controller.HistoryCount));
        // Stepping Next up to the newest entry resumes following chat. Unpin with nothing pinned
        // returns the current card.
        Assert.Equal(b.Id, controller.Next(settings)!.ViewerId);
        Assert.Equal(c.Id, controller.Next(settings)!.ViewerId);
        Assert.True(controller.IsFollowingChat);
        Assert.Equal(c.Id, controller.Unpin(settings)!.ViewerId);
    }

    /// <summary>
    /// Builds a favorite viewer with one note, one reminder and five memories: two plain memories
    /// updated one and two days ago, one hidden from live, a one-day event two days ahead, and an
    /// annual birthday whose emphasis is dismissed until one day after Now.
    /// </summary>
    private static ViewerProfile WithMemories()
    {
        var viewer = Viewer("Jordan");
        viewer.IsFavorite = true;
        viewer.Notes.Add(new ViewerNote { Text = "Prefers cozy games" });
        viewer.Reminders.Add(new ViewerReminder { Text = "Ask about the interview" });
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Pet, Summary = "Dog: Cooper", LastUpdatedAt = Now.AddDays(-1) });
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Hobby, Summary = "Plays chess", LastUpdatedAt = Now.AddDays(-2) });
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Hobby, Summary = "Hidden from live", SurfaceLive = false });
        // The event dates come from Now converted to the local time zone, so the event stays two
        // local days ahead on any machine.
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(Now, TimeZoneInfo.Local).DateTime);
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.Event, Summary = "Half marathon", LastUpdatedAt = Now.AddDays(-30),
            Occurrence = new MemoryOccurrence { StartsOn = day.AddDays(2), EndsOn = day.AddDays(2) } });
        viewer.Memories.Add(new ViewerMemory { Category = MemoryCategory.BirthdayDate, Summary = "Birthday", LastUpdatedAt = Now.AddDays(-40),
            Occurrence = new MemoryOccurrence { StartsOn = day.AddYears(-20), EndsOn = day.AddYears(-20), Recurrence = OccurrenceRecurrence.Annual, EmphasisDismissedUntil = Now.AddDays(1) } });
        return viewer;
    }

    [Fact]
    public void CardShowsDueFollowUpsFirstThenMemoriesAsTheChoicesSay()
    {
        var settings = new ViewerHudSettings { ActivePresetId = "detailed" };
        var card = Controller().ShowManual(WithMemories(), settings)!;
        // With the detailed preset, the order is the due event, then Dog: Cooper, then Plays
        // chess, then Birthday. The memory with SurfaceLive false appears nowhere, and
        // HiddenMemoryCount stays 0.
        Assert.Equal(["Half marathon", "Dog: Cooper", "Plays chess", "Birthday"], card.Blocks.Where(x => x.IsMemory).Select(x => x.Value));
        var followUp = Assert.Single(card.Blocks, x => x.IsFollowUp);
        // The due event is also the only follow-up block; it is labelled FOLLOW UP and linked to
        // its memory.
        Assert.Equal(("Half marathon", "FOLLOW UP", true), (followUp.Value, followUp.TemporalLabel, followUp.MemoryId is not null));
        Assert.Equal(("Favorite", 0), (card.VipBadge, card.HiddenMemoryCount));
        // Reminders appear as FollowUpNotes, and the favorite flag produces the Favorite badge.
        Assert.Equal(["Ask about the interview"], card.FollowUpNotes);
        Assert.Contains(card.Blocks, x => x.Eyebrow == "SESSIONS");

        // With Memories at Priority, Dog: Cooper comes first and every non-follow-up memory is
        // marked primary; with Notes Off, PrivateNotes is empty.
        settings.LiveInformation.Set(LiveInformationCategory.Memories, LivePreference.Priority);
        settings.LiveInformation.Set(LiveInformationCategory.Notes, LivePreference.Off);
        card = Controller().ShowManual(WithMemories(), settings)!;
        Assert.Equal("Dog: Cooper", card.Blocks[0].Value);
        Assert.True(card.Blocks.Where(x => x.IsMemory && !x.IsFollowUp).All(x => x.IsPrimary));
        Assert.Empty(card.PrivateNotes);

        // With both Memories and FollowUps Off, no memory block remains.
        settings.LiveInformation.Set(LiveInformationCategory.Memories, LivePreference.Off);
        settings.LiveInformation.Set(LiveInformationCategory.FollowUps, LivePreference.Off);
        Assert.DoesNotContain(Controller().ShowManual(WithMemories(), settings)!.Blocks, x => x.IsMemory);
    }

    [Fact]
    public void MinimalPresetKeepsTheBestMemoryAndCountsTheRestAsHidden()
    {
        var settings = new ViewerHudSettings { ActivePresetId = "minimal" };
        settings.LiveInformation.Set(LiveInformationCategory.FollowUps, LivePreference.Off);
        // The minimal preset with follow-ups off keeps only Dog: Cooper and no SESSIONS block. The
        // other three memories allowed to surface live are counted in HiddenMemoryCount; the one
        // hidden from live is not counted.
        var card = Controller().ShowManual(WithMemories(), settings)!;
        Assert.Equal(["Dog: Cooper"], card.Blocks.Select(x => x.Value));
        Assert.Equal(3, card.HiddenMemoryCount);
        Assert.DoesNotContain(card.Blocks, x => x.Eyebrow == "SESSIONS");
    }
}

public sealed class HudSettingsTests : RepositoryFixture
{
    [Fact]
    public async Task LiveInformationChoicesSurviveARestartAndBuiltInPresetsComeBack()
    {
        // _repo and StartAsync come from RepositoryFixture. The second store below is built over a
        // fresh StartAsync repository, so the assertions read what was persisted.
        var store = new ViewerHudSettingsStore(_repo);
        // As the onboarding and HUD rows save a choice: load, set, save.
        var settings = await store.LoadAsync();
        settings.LiveInformation.Set(LiveInformationCategory.Notes, LivePreference.Off);
        // The presets are cleared before saving, yet loading brings back the four built-in presets
        // in a fixed order.
        settings.Presets.Clear();
        await store.SaveAsync(settings);

        var loaded = await new ViewerHudSettingsStore(await StartAsync()).LoadAsync();
        // Only the category that was set changes; Memories still loads as Normal.
        Assert.Equal(LivePreference.Off, loaded.LiveInformation.For(LiveInformationCategory.Notes));
        Assert.Equal(LivePreference.Normal, loaded.LiveInformation.For(LiveInformationCategory.Memories));
        Assert.Equal(["minimal", "conversation", "detailed", "one-monitor-compact"], loaded.Presets.Select(x => x.Id));
    }

    [Fact]
    public void ResetHudBringsBackTheLookAndPlaceButKeepsHotkeysAndTriggers()
    {
        var settings = new ViewerHudSettings { BackgroundOpacity = 0.2, ContentOpacity = 0.2, IsLocked = true, IsClickThrough = true, Width = 900, MonitorId = "DISPLAY2", ViewerJoin = true };
        settings.Hotkeys!["ShowHide"] = "F8";
        settings.Placements!["DISPLAY2@1"] = "{}";
        // ResetPresentation returns opacity, width, lock and click-through to their defaults and
        // forgets the monitor and saved placements. Hotkeys and triggers such as ViewerJoin are
        // kept.
        ViewerHudRecovery.ResetPresentation(settings);
        var defaults = new ViewerHudSettings();
        Assert.Equal((defaults.BackgroundOpacity, defaults.ContentOpacity, defaults.Width, false, false), (settings.BackgroundOpacity, settings.ContentOpacity, settings.Width, settings.IsLocked, settings.IsClickThrough));
        Assert.Null(settings.MonitorId);
        Assert.Empty(settings.Placements!);
        Assert.Equal(("F8", true), (settings.Hotkeys["ShowHide"], settings.ViewerJoin));
    }
}
