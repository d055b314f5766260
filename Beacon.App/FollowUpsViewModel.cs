/*
 * Builds the follow-up queue from two sources: unresolved reminders stored on each viewer, and
 * memory-based prompts that HomeViewModel has already worked out. LoadAsync refreshes Home first.
 * It then sorts reminders into Today, Upcoming, RecentlyMissed or Unscheduled by local due date,
 * adds the memory prompts, orders each list and recomputes the counters and flags. Done and Snooze
 * either update the reminder through the repository or hand the memory line back to Home's own
 * commands, then drop the card. CheckIns is Home's own collection exposed directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;

namespace Beacon.App;

/// <summary>
/// The follow-up queue: open reminders and memory-derived prompts from
/// <see cref="HomeViewModel"/>, grouped by when they are due.
/// </summary>
public sealed partial class FollowUpsViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly CreatorContextService _creatorContext;
    private readonly ICreatorIdentityStore _creatorIdentity;
    private readonly HomeViewModel _home;
    private readonly IClock _clock;

    [ObservableProperty] private int _openCount;
    [ObservableProperty] private int _dueTodayCount;
    [ObservableProperty] private int _completedThisWeekCount;
    [ObservableProperty] private int _checkInCount;
    [ObservableProperty] private bool _hasToday;
    [ObservableProperty] private bool _hasUpcoming;
    [ObservableProperty] private bool _hasRecentlyMissed;
    [ObservableProperty] private bool _hasUnscheduled;
    [ObservableProperty] private bool _hasCheckIns;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _status;

    public FollowUpsViewModel(
        IBeaconRepository repository,
        CreatorContextService creatorContext,
        ICreatorIdentityStore creatorIdentity,
        HomeViewModel home,
        IClock clock)
    {
        _repository = repository;
        _creatorContext = creatorContext;
        _creatorIdentity = creatorIdentity;
        _home = home;
        _clock = clock;
        Today = [];
        Upcoming = [];
        RecentlyMissed = [];
        Unscheduled = [];
        _status = string.Empty;
    }

    public ObservableCollection<FollowUpCard> Today { get; }
    public ObservableCollection<FollowUpCard> Upcoming { get; }
    public ObservableCollection<FollowUpCard> RecentlyMissed { get; }
    public ObservableCollection<FollowUpCard> Unscheduled { get; }
    public ObservableCollection<BriefingLine> CheckIns => _home.CheckIns;

    public event Action<Guid>? ViewerRequested;

    public async Task LoadAsync()
    {
        // Must run first, because CheckIns, WorthAsking and ComingUp below are read from Home's
        // freshly loaded state.
        await _home.LoadAsync();
        var creator = await _creatorContext.GetViewerDataCreatorAsync();
        var viewers = await _repository.GetViewersAsync(creator.Id);
        var identity = await _creatorIdentity.LoadAsync();
        // Passes the viewers through CreatorOwnershipRules with the creator identity, and only the
        // returned list is bucketed and counted below.
        var scopedViewers = CreatorOwnershipRules
            .ExcludeCreatorSelf(viewers, identity)
            .ToList();
        var now = _clock.UtcNow;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime);
        var localNow = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local);
        // Shifts DayOfWeek so that Monday is 0: Sunday (0) gives (0+6)%7 = 6 and Wednesday (3)
        // gives 2, so subtracting it lands on the most recent Monday.
        var mondayOffset = ((int)localNow.DayOfWeek + 6) % 7;
        // This is midnight of that Monday at the current local offset, and it is the lower bound
        // for CompletedThisWeekCount.
        var startOfWeekLocal = new DateTimeOffset(localNow.Date.AddDays(-mondayOffset), localNow.Offset);
        // Clearing happens only after all the awaits, so the lists keep their old contents while
        // data is still loading.
        Clear();

        foreach (var viewer in scopedViewers)
        {
            foreach (var reminder in viewer.Reminders.Where(x => !x.IsResolved))
            {
                var card = FollowUpCard.FromReminder(viewer, reminder, now);
                // Reminders without a due date cannot be placed on a day and go to Unscheduled.
                if (!reminder.DueAt.HasValue)
                {
                    Unscheduled.Add(card);
                    continue;
                }

                // Due dates are compared as local calendar days, so which bucket a reminder lands
                // in depends on the machine's time zone, not on UTC.
                var due = DateOnly.FromDateTime(
                    TimeZoneInfo.ConvertTime(reminder.DueAt.Value, TimeZoneInfo.Local).DateTime);
                if (due < today)
                {
                    RecentlyMissed.Add(card);
                }
                else if (due == today)
                {
                    Today.Add(card);
                }
                else
                {
                    Upcoming.Add(card);
                }
            }
        }

        // Counts resolved reminders across all scoped viewers whose UpdatedAt falls between this
        // Monday's midnight and now.
        CompletedThisWeekCount = scopedViewers
            .SelectMany(x => x.Reminders)
            .Count(x => x.IsResolved && x.UpdatedAt >= startOfWeekLocal && x.UpdatedAt <= now);

        // Memory-derived follow-ups have no reminder record. Surface them once per
        // memory, preferring Today if Home considered them conversation-worthy and
        // Upcoming for lower-priority prompts.
        var surfaced = new System.Collections.Generic.HashSet<Guid>();
        foreach (var line in _home.WorthAsking.Concat(_home.ComingUp))
        {
            // Lines without a MemoryId are skipped, and HashSet.Add returning false drops a memory
            // already surfaced, so each memory yields at most one card.
            if (line.MemoryId is not { } id || !surfaced.Add(id))
            {
                continue;
            }
            var card = FollowUpCard.FromMemory(line);
            // WorthAsking is enumerated first, so a memory present in both lists is met there
            // first and lands in Today.
            if (_home.WorthAsking.Contains(line))
            {
                Today.Add(card);
            }
            else
            {
                Upcoming.Add(card);
            }
        }

        Sort(Today);
        Sort(Upcoming);
        Sort(RecentlyMissed);
        Sort(Unscheduled);
        RefreshState();
    }

    [RelayCommand]
    private async Task DoneAsync(FollowUpCard? card)
    {
        if (card is null)
        {
            return;
        }

        // Stored reminders are marked resolved and saved, while memory cards have no reminder and
        // are completed through Home's command.
        if (card.Reminder is { } reminder)
        {
            reminder.IsResolved = true;
            await _repository.UpdateReminderAsync(reminder);
        }
        else if (card.SourceLine is { } line)
        {
            await _home.FollowUpDoneCommand.ExecuteAsync(line);
        }
        // The card is removed locally instead of reloading, and from all four lists because the
        // card's bucket is not tracked.
        Remove(card);
        Status = "Follow-up completed.";
    }

    [RelayCommand]
    private async Task SnoozeAsync(FollowUpCard? card)
    {
        if (card is null)
        {
            return;
        }

        if (card.Reminder is { } reminder)
        {
            // Moves the due time 24 hours past the current clock reading, so a later load normally
            // places it in Upcoming.
            reminder.DueAt = _clock.UtcNow.AddDays(1);
            await _repository.UpdateReminderAsync(reminder);
        }
        else if (card.SourceLine is { } line)
        {
            await _home.FollowUpSnoozeCommand.ExecuteAsync(line);
        }
        Remove(card);
        Status = "Snoozed until tomorrow.";
    }

    [RelayCommand]
    private void OpenProfile(object? item)
    {
        // Accepts either a follow-up card or a check-in BriefingLine; anything else, or a missing
        // ViewerId, raises no event.
        var viewerId = item switch
        {
            FollowUpCard card => card.ViewerId,
            BriefingLine line => line.ViewerId,
            _ => null
        };
        if (viewerId is { } id)
        {
            ViewerRequested?.Invoke(id);
        }
    }

    private void Clear()
    {
        Today.Clear();
        Upcoming.Clear();
        RecentlyMissed.Clear();
        Unscheduled.Clear();
        Status = string.Empty;
    }

    /// <summary>
    /// Orders cards by due time with undated ones last, because null becomes
    /// DateTimeOffset.MaxValue, and breaks ties by viewer name. It then refills the same collection
    /// so that bound views keep their reference.
    /// </summary>
    private static void Sort(ObservableCollection<FollowUpCard> collection)
    {
        var sorted = collection.OrderBy(x => x.DueAt ?? DateTimeOffset.MaxValue)
            .ThenBy(x => x.ViewerName)
            .ToList();
        collection.Clear();
        foreach (var item in sorted)
        {
            collection.Add(item);
        }
    }

    private void Remove(FollowUpCard card)
    {
        Today.Remove(card);
        Upcoming.Remove(card);
        RecentlyMissed.Remove(card);
        Unscheduled.Remove(card);
        RefreshState();
    }

    private void RefreshState()
    {
        OpenCount = Today.Count + Upcoming.Count + RecentlyMissed.Count + Unscheduled.Count;
        DueTodayCount = Today.Count;
        CheckInCount = CheckIns.Count;
        HasToday = Today.Count > 0;
        HasUpcoming = Upcoming.Count > 0;
        HasRecentlyMissed = RecentlyMissed.Count > 0;
        HasUnscheduled = Unscheduled.Count > 0;
        HasCheckIns = CheckIns.Count > 0;
        // The screen counts as empty only when there are no open cards and no check-ins from Home.
        IsEmpty = OpenCount == 0 && CheckInCount == 0;
    }
}
