/*
 * Covers BeaconRepository on the fixture's migrated SQLite file: schema state, viewer identity
 * lookup and editing, memory and suggestion review, reminders, notes and tags. It also covers
 * linking and unlinking people, live session recaps and history, and the calendar. Most calls take
 * a creator id, and several tests seed a second creator to show that one creator's rows are
 * neither returned nor changed through the other. The helpers make a TikTok creator by identity
 * and a viewer with one platform identity, and each test then walks a workflow in the order the
 * app calls it.
 */
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Tests;

public sealed class RepositoryTests : RepositoryFixture
{
    /// <summary>
    /// The same identity returns the same creator, and a different id gives a second, separate
    /// creator.
    /// </summary>
    private async Task<CreatorAccount> CreatorAsync(string id = "creator-1") =>
        await _repo.GetOrCreateCreatorForIdentityAsync(Platform.TikTok, id, "Creator");

    /// <summary>
    /// The viewer is created with a matching identity row, which the lookup, link and unlink tests
    /// depend on; the seen time sets both first seen and last seen.
    /// </summary>
    private async Task<ViewerProfile> ViewerAsync(Guid creatorId, string stableId, string username, Platform platform = Platform.TikTok, DateTimeOffset? seen = null)
    {
        var at = seen ?? DateTimeOffset.UtcNow;
        var viewer = new ViewerProfile
        {
            CreatorAccountId = creatorId, Platform = platform, StablePlatformViewerId = stableId,
            Username = username, DisplayName = username, FirstSeenAt = at, LastSeenAt = at
        };
        viewer.Identities.Add(new ViewerPlatformIdentity
        {
            CreatorAccountId = creatorId, Platform = platform, StablePlatformViewerId = stableId,
            Username = username, DisplayName = username, FirstSeenAt = at, LastSeenAt = at
        });
        return await _repo.CreateViewerAsync(viewer);
    }

    [Fact]
    public async Task DatabaseIsMigratedToTheLatestMigrationWithTheCreatorIdentitySchema()
    {
        // A separate context on the file the fixture migrated, used to read the migration history
        // directly.
        await using var db = new BeaconDbContext(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={_path}").Options);
        Assert.Equal(BeaconDbContext.LatestMigrationId, (await db.Database.GetAppliedMigrationsAsync()).Last());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.True(await BeaconDbContext.HasOptionalCreatorIdentitySchemaAsync(_path));
        // A path with no database gives false rather than an error.
        Assert.False(await BeaconDbContext.HasOptionalCreatorIdentitySchemaAsync(_path + ".missing"));
    }

    [Fact]
    public async Task ViewerIsFoundByPlatformIdThenUsernameTouchedEditedAndDeleted()
    {
        var creator = await CreatorAsync();
        var alice = await ViewerAsync(creator.Id, "1001", "alice");
        // Creating a viewer with a stable id the creator already has returns the existing viewer
        // instead of adding one.
        Assert.Equal(alice.Id, (await _repo.CreateViewerAsync(new ViewerProfile { CreatorAccountId = creator.Id, StablePlatformViewerId = "1001", Username = "alice", DisplayName = "Alice" })).Id);

        var byId = await _repo.FindIdentityAsync(creator.Id, Platform.TikTok, "1001", null);
        // Username lookup ignores case.
        var byName = await _repo.FindIdentityAsync(creator.Id, Platform.TikTok, null, "ALICE");
        Assert.Equal((alice.Id, alice.Id), (byId!.ViewerProfileId, byName!.ViewerProfileId));
        // A username never joins two accounts that both carry a provider id.
        Assert.Null(await _repo.FindIdentityAsync(creator.Id, Platform.TikTok, "2002", "alice"));

        var later = DateTimeOffset.UtcNow.AddMinutes(5);
        // Touching the identity updates its display name and last-seen time in place.
        await _repo.TouchIdentityAsync(creator.Id, byId.IdentityId, "1001", "alice", "Alice B", null, later);
        var identity = Assert.Single(await _repo.GetIdentitiesAsync(creator.Id, alice.Id));
        Assert.Equal(("Alice B", later), (identity.DisplayName, identity.LastSeenAt));

        alice.Nickname = "Sunny";
        await _repo.UpdateViewerAsync(alice);
        // Viewer search matches part of the nickname, ignoring case.
        Assert.Equal(alice.Id, Assert.Single(await _repo.GetViewersAsync(creator.Id, "SUN")).Id);

        await _repo.DeleteViewerAsync(creator.Id, alice.Id);
        Assert.Null(await _repo.GetViewerAsync(creator.Id, alice.Id));
        // Deleting the viewer also removes it from the platform-id lookup.
        Assert.Null(await _repo.FindViewerByPlatformIdAsync(creator.Id, Platform.TikTok, "1001"));
    }

    [Fact]
    public async Task MemoriesAndSuggestionsFollowTheReviewQueue()
    {
        var creator = await CreatorAsync();
        var viewer = await ViewerAsync(creator.Id, "1001", "alice");
        // The padded summary is replaced before anything reads it back, so only the update is
        // checked.
        var memory = new ViewerMemory { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Category = MemoryCategory.Pet, Summary = " Has a cat " };
        await _repo.AddMemoryAsync(memory);
        memory.Summary = "Has two cats";
        memory.SurfaceLive = false;
        await _repo.UpdateMemoryAsync(memory);
        var stored = Assert.Single(await _repo.GetMemoriesAsync(creator.Id, viewer.Id));
        Assert.Equal(("Has two cats", false), (stored.Summary, stored.SurfaceLive));
        await _repo.DeleteMemoryAsync(creator.Id, memory.Id);
        Assert.Empty(await _repo.GetMemoriesAsync(creator.Id, viewer.Id));

        // Local builder for suggestions; its Confidence of 1.4 is above 1.
        MemorySuggestion Suggest(string summary, SuggestionStatus status = SuggestionStatus.Pending, DateTimeOffset? snoozedUntil = null) => new()
        {
            CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, ProposedSummary = summary, Status = status,
            SnoozedUntil = snoozedUntil, Category = MemoryCategory.Hobby, ExtractionReason = "chat", Confidence = 1.4m
        };
        var accepted = Suggest("Plays chess");
        var denied = Suggest("Likes rain");
        var snoozeOver = Suggest("Learning piano", SuggestionStatus.Snoozed, DateTimeOffset.UtcNow.AddMinutes(-1));
        var snoozed = Suggest("Runs marathons", SuggestionStatus.Snoozed, DateTimeOffset.UtcNow.AddDays(1));
        foreach (var suggestion in new[] { accepted, denied, snoozeOver, snoozed }) await _repo.AddSuggestionAsync(suggestion);
        // The stored confidence is capped at 1.
        Assert.Equal(1m, (await _repo.GetSuggestionAsync(creator.Id, accepted.Id))!.Confidence);

        // The edited summary replaces the proposed one, and the new memory points back to its
        // suggestion.
        var made = await _repo.AcceptSuggestionAsync(creator.Id, accepted.Id, "Plays chess on Sundays");
        Assert.Equal(("Plays chess on Sundays", accepted.Id), (made!.Summary, made.SourceSuggestionId));
        // A suggestion that is already accepted cannot be accepted again, and the call returns
        // null.
        Assert.Null(await _repo.AcceptSuggestionAsync(creator.Id, accepted.Id));
        await _repo.DenySuggestionAsync(creator.Id, denied.Id);

        // Accepted and denied suggestions leave the queue, a snooze that ended a minute ago
        // returns to it, and one ending tomorrow stays out. That leaves one pending, and the
        // overall and per-viewer counts agree.
        var pending = await _repo.GetPendingSuggestionsAsync(creator.Id);
        Assert.Equal(snoozeOver.Id, Assert.Single(pending).Id);
        Assert.Equal(1, await _repo.CountPendingSuggestionsAsync(creator.Id));
        Assert.Equal(1, (await _repo.CountPendingSuggestionsByViewerAsync(creator.Id))[viewer.Id]);
        Assert.Equal(SuggestionStatus.Denied, (await _repo.GetSuggestionAsync(creator.Id, denied.Id))!.Status);
    }

    [Fact]
    public async Task AcceptingARepeatOfAMemoryMergesItIntoANewOne()
    {
        var creator = await CreatorAsync();
        var viewer = await ViewerAsync(creator.Id, "1001", "alice");
        var old = new ViewerMemory { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Summary = "Training for a race" };
        await _repo.AddMemoryAsync(old);
        var repeat = new MemorySuggestion
        {
            CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, ProposedSummary = "Still training for a race",
            RelatedMemoryId = old.Id, OriginalSourceMessage = "still training for that race", ExtractionReason = "chat"
        };
        await _repo.AddSuggestionAsync(repeat);

        // The suggestion is tied by RelatedMemoryId to an existing memory, so accepting it creates
        // a new memory and marks the old one Merged instead of deleting it.
        var replacement = await _repo.AcceptSuggestionAsync(creator.Id, repeat.Id);

        var memories = await _repo.GetMemoriesAsync(creator.Id, viewer.Id);
        Assert.Equal(MemoryLifecycleState.Merged, memories.Single(x => x.Id == old.Id).LifecycleState);
        Assert.Equal(MemoryLifecycleState.Active, memories.Single(x => x.Id == replacement!.Id).LifecycleState);
    }

    [Fact]
    public async Task RemindersNotesTagsExportAndDeleteAllStayWithinOneCreator()
    {
        var creator = await CreatorAsync();
        // A second creator whose viewer has the same platform id and username, so each check below
        // shows that rows stay with their own creator.
        var other = await CreatorAsync("creator-2");
        var viewer = await ViewerAsync(creator.Id, "1001", "alice");
        var othersViewer = await ViewerAsync(other.Id, "1001", "alice");
        var reminder = new ViewerReminder { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Text = "Ask about the exam" };
        await _repo.AddReminderAsync(reminder);
        // The first reminder is resolved, which keeps it out of the active count and puts the open
        // one first in the list.
        reminder.IsResolved = true;
        await _repo.UpdateReminderAsync(reminder);
        await _repo.AddReminderAsync(new ViewerReminder { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Text = "Say happy birthday" });
        await _repo.AddNoteAsync(new ViewerNote { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Text = "Moderator since 2023" });
        await _repo.AddTagAsync(new ViewerTag { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Name = "VIP" });
        // " vip " matches "VIP" once trimmed with case ignored, so the duplicate tag is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repo.AddTagAsync(new ViewerTag { CreatorAccountId = creator.Id, ViewerProfileId = viewer.Id, Name = " vip " }));
        // A note for another creator's viewer is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repo.AddNoteAsync(new ViewerNote { CreatorAccountId = creator.Id, ViewerProfileId = othersViewer.Id, Text = "x" }));

        Assert.Equal("Say happy birthday", (await _repo.GetRemindersAsync(creator.Id, viewer.Id))[0].Text);
        Assert.Equal(1, await _repo.CountActiveRemindersAsync(creator.Id));
        Assert.Equal([viewer.Id], await _repo.GetViewerIdsWithCreatorContextAsync(creator.Id));
        Assert.Contains("Moderator since 2023", await _repo.ExportViewerAsync(creator.Id, viewer.Id));
        // The full export still holds the resolved reminder.
        Assert.Contains("Ask about the exam", await _repo.ExportAllViewerDataAsync(creator.Id));

        var tag = Assert.Single(await _repo.GetTagsAsync(creator.Id));
        // Deleting under the wrong creator id leaves the tag in place.
        await _repo.DeleteTagAsync(other.Id, tag.Id);
        Assert.Single(await _repo.GetTagsAsync(creator.Id, viewer.Id));
        await _repo.DeleteTagAsync(creator.Id, tag.Id);
        Assert.Empty(await _repo.GetTagsAsync(creator.Id, viewer.Id));

        // Deleting all data for one creator leaves the other creator's viewer.
        await _repo.DeleteAllViewerDataAsync(creator.Id);
        Assert.Empty(await _repo.GetViewersAsync(creator.Id));
        Assert.Equal(othersViewer.Id, Assert.Single(await _repo.GetViewersAsync(other.Id)).Id);
    }

    [Fact]
    public async Task LinkingTwoPeopleMovesEverythingAndUnlinkingSplitsAnAccountOff()
    {
        var creator = await CreatorAsync();
        var tikTok = await ViewerAsync(creator.Id, "1001", "alice");
        var twitch = await ViewerAsync(creator.Id, "2002", "alice_tv", Platform.Twitch);
        await _repo.AddMemoryAsync(new ViewerMemory { CreatorAccountId = creator.Id, ViewerProfileId = twitch.Id, Summary = "Has a cat" });
        await _repo.AddTagAsync(new ViewerTag { CreatorAccountId = creator.Id, ViewerProfileId = tikTok.Id, Name = "VIP" });
        await _repo.AddTagAsync(new ViewerTag { CreatorAccountId = creator.Id, ViewerProfileId = twitch.Id, Name = "vip" });
        // "TV" finds alice_tv by part of the username, ignoring case.
        Assert.Equal(twitch.Id, Assert.Single(await _repo.SearchLinkCandidatesAsync(creator.Id, "TV", tikTok.Id)).PersonId);

        // The Twitch person is folded into the TikTok one and afterwards no longer exists on its
        // own.
        var linked = await _repo.LinkPeopleAsync(creator.Id, tikTok.Id, twitch.Id);

        Assert.Equal(2, linked.MovedRows);
        Assert.Null(await _repo.GetViewerAsync(creator.Id, twitch.Id));
        var person = (await _repo.GetViewerAsync(creator.Id, tikTok.Id))!;
        // Both identities and the memory move over, and the VIP and vip tags end up as a single
        // tag.
        Assert.Equal((2, 1, 1), (person.Identities.Count, person.Memories.Count, person.Tags.Count));

        var twitchAccount = person.Identities.Single(x => x.Platform == Platform.Twitch);
        // Unlinking the Twitch account makes a new person whose id is that account's id and whose
        // username is restored; the TikTok person remains.
        var split = await _repo.UnlinkIdentityAsync(creator.Id, twitchAccount.Id);
        Assert.Equal((twitchAccount.Id, tikTok.Id, false), (split.NewPersonId, split.SourcePersonId, split.SourceRetired));
        Assert.Equal("alice_tv", (await _repo.GetViewerAsync(creator.Id, split.NewPersonId))!.Username);

        // The last account of a person carries the person's own id: the person is retired.
        var last = await _repo.UnlinkIdentityAsync(creator.Id, person.Identities.Single(x => x.Platform == Platform.TikTok).Id);
        Assert.True(last.SourceRetired);
        // After the person is retired, the TikTok platform id still finds a viewer.
        Assert.Equal("1001", (await _repo.FindViewerByPlatformIdAsync(creator.Id, Platform.TikTok, "1001"))!.StablePlatformViewerId);
    }

    [Fact]
    public async Task LinkingOrUnlinkingThatCannotBeDoneSaysWhyAndChangesNothing()
    {
        var creator = await CreatorAsync();
        var other = await CreatorAsync("creator-2");
        var alice = await ViewerAsync(creator.Id, "1001", "alice");
        var gone = await ViewerAsync(creator.Id, "2002", "gone");
        var elsewhere = await ViewerAsync(other.Id, "3003", "elsewhere");
        // The deleted viewer serves as an id the repository no longer knows.
        await _repo.DeleteViewerAsync(creator.Id, gone.Id);

        // Each case returns an outcome instead of throwing: the same id twice, a deleted second id
        // and a deleted first id.
        Assert.Equal(LinkPeopleOutcome.SamePerson, (await _repo.LinkPeopleAsync(creator.Id, alice.Id, alice.Id)).Outcome);
        Assert.Equal(LinkPeopleOutcome.UnknownDuplicate, (await _repo.LinkPeopleAsync(creator.Id, alice.Id, gone.Id)).Outcome);
        Assert.Equal(LinkPeopleOutcome.UnknownPrimary, (await _repo.LinkPeopleAsync(creator.Id, gone.Id, alice.Id)).Outcome);
        // A viewer of another creator gives CreatorMismatch and is left intact.
        var mismatch = await _repo.LinkPeopleAsync(creator.Id, alice.Id, elsewhere.Id);
        Assert.Equal((LinkPeopleOutcome.CreatorMismatch, false), (mismatch.Outcome, mismatch.IsSuccess));
        Assert.NotNull(await _repo.GetViewerAsync(other.Id, elsewhere.Id));

        // Unlinking another creator's account fails with a message.
        var unlink = await _repo.UnlinkIdentityAsync(creator.Id, Assert.Single(elsewhere.Identities).Id);
        Assert.Equal((false, "That account is no longer linked to you."), (unlink.IsSuccess, unlink.Message));
    }

    [Fact]
    public async Task LiveSessionsGiveRecapsAndCommunityHistory()
    {
        var creator = await CreatorAsync();
        var now = DateTimeOffset.UtcNow;
        // Alice was first and last seen 40 days ago, and bob is new today.
        var regular = await ViewerAsync(creator.Id, "1001", "alice", seen: now.AddDays(-40));
        var newcomer = await ViewerAsync(creator.Id, "1002", "bob");
        // Three sessions: one from 41 days ago that is completed, the current one, and one from
        // two days ago that is never completed.
        var earlier = new StreamSession { CreatorAccountId = creator.Id, StartedAt = now.AddDays(-41) };
        var live = new StreamSession { CreatorAccountId = creator.Id, StartedAt = now.AddHours(-1) };
        var crashed = new StreamSession { CreatorAccountId = creator.Id, StartedAt = now.AddDays(-2) };
        foreach (var session in new[] { earlier, live, crashed }) await _repo.AddStreamSessionAsync(session);
        // Records one chat activity for a viewer in a session at the given time.
        async Task Seen(StreamSession session, ViewerProfile viewer, DateTimeOffset at) => await _repo.SaveActivityAsync(new ViewerSessionActivity
        {
            CreatorAccountId = creator.Id, StreamSessionId = session.Id, ViewerProfileId = viewer.Id, EventType = ChatEventType.Chat, OccurredAt = at
        });
        await Seen(earlier, regular, now.AddDays(-41).AddMinutes(5));
        await _repo.CompleteStreamSessionAsync(creator.Id, earlier.Id, now.AddDays(-41).AddHours(1));
        await Seen(live, regular, now.AddMinutes(-50));
        await Seen(live, newcomer, now.AddMinutes(-40));
        // Approved during the live session, so the recap counts it as saved there.
        await _repo.AddMemoryAsync(new ViewerMemory { CreatorAccountId = creator.Id, ViewerProfileId = newcomer.Id, Summary = "First LIVE here", ApprovedAt = now.AddMinutes(-30) });
        await _repo.OpenSessionCoverageGapAsync(creator.Id, live.Id, Platform.TikTok, now.AddMinutes(-20));
        // The gap is closed at a time earlier than it was opened, and the recap then shows it with
        // the same start and end.
        await _repo.CloseSessionCoverageGapAsync(creator.Id, live.Id, Platform.TikTok, now.AddMinutes(-25));
        await _repo.CompleteStreamSessionAsync(creator.Id, live.Id, now);

        // The session left open is the only interrupted one until it is recovered with an end
        // time.
        Assert.Equal(crashed.Id, Assert.Single(await _repo.GetInterruptedSessionsAsync(creator.Id)).Id);
        await _repo.RecoverStreamSessionAsync(creator.Id, crashed.Id, now.AddDays(-2).AddHours(1));
        Assert.Empty(await _repo.GetInterruptedSessionsAsync(creator.Id));
        // The recovered session ended two days ago, so the live one, completed now, is the last.
        Assert.Equal(live.Id, (await _repo.GetLastCompletedSessionAsync(creator.Id))!.Id);

        var recap = (await _repo.GetCompletedLiveRecapsAsync(creator.Id))[0];
        // Alice and bob were observed, bob is new, alice returns after a long gap, and one memory
        // was saved.
        Assert.Equal((live.Id, 2, 1, 1, 1), (recap.SessionId, recap.PeopleObserved, recap.NewPeople, recap.LongTimeReturns, recap.MemoriesSaved));
        var gap = Assert.Single(recap.CoverageGaps);
        Assert.Equal(gap.StartedAt, gap.EndedAt);

        // The live type is stored trimmed.
        await _repo.SetLiveTypeAsync(creator.Id, live.Id, " Just chatting ");
        var history = await _repo.LoadAsync(creator.Id);
        // History lists live, then earlier, newest first; the recovered session, which has no
        // activity, is not among them.
        Assert.Equal([live.Id, earlier.Id], history.Sessions.Select(x => x.SessionId));
        var latest = history.Sessions[0];
        Assert.Equal((recap.PeopleObserved, recap.NewPeople, recap.LongTimeReturns, recap.MemoriesSaved),
            (latest.PeopleObserved, latest.NewPeople, latest.LongTimeReturns, latest.MemoriesSaved));
        // Alice's previous activity came 41 days minus 5 minutes ago and this one 50 minutes ago,
        // a gap of 40 days 23 hours 5 minutes that counts as 40 whole days.
        Assert.Equal(40, latest.People.Single(x => x.ViewerId == regular.Id).DaysSincePreviousActivity);
        Assert.Equal("Just chatting", history.LiveTypes[live.Id]);
        // Two chat activities were recorded in the live session.
        Assert.Equal(2, history.ActivityCounts.Where(x => x.SessionId == live.Id).Sum(x => x.Count));
        Assert.Equal(live.Id, (await _repo.LoadSessionAsync(creator.Id, live.Id))!.SessionId);
    }

    [Fact]
    public async Task CalendarPlacesDatedMemoriesAndListsUndatedOnes()
    {
        var creator = await CreatorAsync();
        var viewer = await ViewerAsync(creator.Id, "1001", "alice");
        // A viewer whose platform id matches the creator's own identity built below.
        var self = await ViewerAsync(creator.Id, "9999", "me");
        var quiet = await ViewerAsync(creator.Id, "1003", "carol");
        // Carol blocks the BirthdayDate subject.
        quiet.SuppressedMemoryCategories = "BirthdayDate";
        await _repo.UpdateViewerAsync(quiet);
        // Each memory is saved with a Resolved source and is dated only when a day is given.
        async Task<ViewerMemory> Remember(ViewerProfile who, string summary, MemoryCategory category, DateOnly? on = null, OccurrenceRecurrence recurrence = OccurrenceRecurrence.None)
        {
            var memory = new ViewerMemory { CreatorAccountId = creator.Id, ViewerProfileId = who.Id, Summary = summary, Category = category, TemporalSource = MemoryTemporalSource.Resolved };
            await _repo.AddMemoryAsync(memory);
            if (on is not null) await _repo.SetMemoryOccurrenceAsync(creator.Id, memory.Id, on, null, recurrence);
            return memory;
        }
        var exam = await Remember(viewer, "Has an exam", MemoryCategory.Event, new DateOnly(2025, 3, 10));
        var birthday = await Remember(viewer, "Birthday", MemoryCategory.BirthdayDate, new DateOnly(2001, 3, 15), OccurrenceRecurrence.Annual);
        await Remember(self, "My own show", MemoryCategory.Event, new DateOnly(2025, 3, 12));
        await Remember(quiet, "Birthday", MemoryCategory.BirthdayDate, new DateOnly(2001, 3, 20), OccurrenceRecurrence.Annual);
        var undated = await Remember(viewer, "Moving house", MemoryCategory.Important);
        // The creator's confirmed identity with platform id 9999; entries for the matching viewer
        // are left out.
        var me = new CreatorIdentity { Platform = Platform.TikTok, StablePlatformUserId = "9999", ConfirmedAt = DateTimeOffset.UtcNow };

        // March holds the exam and the yearly birthday, projected from 2001 to 15 March 2025. The
        // creator's own show and carol's blocked birthday are left out.
        var march = await _repo.GetCalendarEntriesAsync(creator.Id, new DateOnly(2025, 3, 1), new DateOnly(2025, 3, 31), me);
        Assert.Equal([(exam.Id, new DateOnly(2025, 3, 10)), (birthday.Id, new DateOnly(2025, 3, 15))], march.Select(x => (x.MemoryId, x.StartsOn)));
        // April holds nothing, since the yearly birthday falls in March.
        Assert.Empty(await _repo.GetCalendarEntriesAsync(creator.Id, new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 30), me));
        // Only the undated Important memory needs a date.
        Assert.Equal(undated.Id, Assert.Single(await _repo.GetMemoriesNeedingADateAsync(creator.Id, me)).MemoryId);

        var now = new DateTimeOffset(2025, 3, 9, 18, 0, 0, TimeSpan.Zero);
        // Snoozing at 18:00 on 9 March dismisses the emphasis until the start of the next day,
        // midnight on 10 March.
        await _repo.ResolveFollowUpAsync(creator.Id, exam.Id, FollowUpDecision.Snooze, now, TimeZoneInfo.Utc);
        Assert.Equal(new DateTimeOffset(2025, 3, 10, 0, 0, 0, TimeSpan.Zero), Dismissed(await _repo.GetViewerAsync(creator.Id, viewer.Id), exam.Id));
        // Marking the birthday done dismisses it until the day after its 15 March date.
        await _repo.ResolveFollowUpAsync(creator.Id, birthday.Id, FollowUpDecision.Done, now, TimeZoneInfo.Utc);
        Assert.Equal(new DateTimeOffset(2025, 3, 16, 0, 0, 0, TimeSpan.Zero), Dismissed(await _repo.GetViewerAsync(creator.Id, viewer.Id), birthday.Id));
    }


    /// <summary>
    /// Reads the dismissed-until time from the memory's occurrence; it expects both the viewer and
    /// the occurrence to exist.
    /// </summary>
    private static DateTimeOffset? Dismissed(ViewerProfile? viewer, Guid memoryId) =>
        viewer!.Memories.Single(x => x.Id == memoryId).Occurrence!.EmphasisDismissedUntil;
}
