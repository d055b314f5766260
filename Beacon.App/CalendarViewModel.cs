/*
 * Shows one creator's dated memories as a month grid, with lists for this week, the next thirty
 * days, and memories still waiting for a day, and lets the user place, move, clear or dismiss
 * those dates. LoadAsync sets the creator, hooks the viewer-memory notification and a five-minute
 * timer once, then draws. Every redraw goes through RefreshAsync, which chains onto the previous
 * drawing task so DrawAsync runs one at a time. The selection is a dated entry or a waiting
 * memory, not both, and each change re-raises every derived Selected property. Writes go through
 * the repository, leave a message in _lastAction for the next draw to show, redraw, then notify
 * the viewer context.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// Month grid, overdue/upcoming lists, “needs a date”, and drag-free placing (select memory → pick a day).
/// </summary>
public sealed partial class CalendarViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly CreatorContextService _creatorContext;
    private readonly ICreatorIdentityStore _creatorIdentity;
    private readonly IClock _clock;
    private readonly ViewerContextNotifier _viewerContext;

    /// <summary>
    /// Set by LoadAsync; while it is Guid.Empty, DrawAsync and every write method return without
    /// doing anything.
    /// </summary>
    private Guid _creatorId;
    /// <summary>
    /// Guards the ViewerMemoryChanged subscription so calling LoadAsync again does not attach a
    /// second handler.
    /// </summary>
    private bool _viewerContextWired;
    private int _year;
    private int _month;
    /// <summary>
    /// Passed with _year and _month to MemoryCalendar.MonthToShow on each draw; MoveAsync and
    /// ShowMemoryAsync clear it, GoToTodayAsync sets it again, and the rollover tick redraws only
    /// while it is set.
    /// </summary>
    private bool _followsToday = true;
    /// <summary>
    /// Memory id handed to GetMemoriesNeedingADateAsync on every draw; LoadAsync resets it, and it
    /// is dropped once that memory is placed, cleared or dismissed.
    /// </summary>
    private Guid? _handedOver;
    /// <summary>
    /// When set, the next draw shows it as Status instead of the month summary; most user actions
    /// reset it so an old message does not linger.
    /// </summary>
    private string? _lastAction;
    /// <summary>
    /// Tail of the redraw chain; each RefreshAsync replaces it with a task that waits for this one
    /// first.
    /// </summary>
    private Task _drawing = Task.CompletedTask;
    private readonly System.Windows.Threading.DispatcherTimer _rollover;

    public CalendarViewModel(IBeaconRepository repository, CreatorContextService creatorContext,
        ICreatorIdentityStore creatorIdentity, IClock clock, ViewerContextNotifier viewerContext)
    {
        _repository = repository;
        _creatorContext = creatorContext;
        _creatorIdentity = creatorIdentity;
        _clock = clock;
        _viewerContext = viewerContext;
        _rollover = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };

        // Offset 0 gives (1 + 0) % 7 = Monday and offset 6 gives 7 % 7 = Sunday, so the headings
        // run Monday to Sunday as three upper-case letters, e.g. "MON".
        WeekdayHeadings = Enumerable.Range(0, 7)
            .Select(offset => ((DayOfWeek)((1 + offset) % 7)).ToString()[..3].ToUpperInvariant())
            .ToArray();
    }

    // ------------------------------------------------------------------
    // What the screen shows
    // ------------------------------------------------------------------

    public ObservableCollection<CalendarDay> Days { get; } = new();
    public ObservableCollection<CalendarEntry> Entries { get; } = new();
    public ObservableCollection<CalendarEntry> ThisWeekEntries { get; } = new();
    public ObservableCollection<CalendarEntry> ComingUpEntries { get; } = new();
    public ObservableCollection<UnplacedMemory> NeedsADate { get; } = new();
    public IReadOnlyList<string> WeekdayHeadings { get; }

    public bool HasSelection => SelectedEntry is not null || SelectedUnplaced is not null;

    public bool HasSelectedDate => SelectedEntry is not null;

    /// <summary>
    /// A dated entry can always be cleared; a waiting memory only when it already carries a date.
    /// </summary>
    public bool CanClearDate => SelectedEntry is not null || (SelectedUnplaced?.IsDated ?? false);

    /// <summary>
    /// Dismissing is offered only for waiting memories with no date at all, matching the check in
    /// DismissFromCalendarAsync.
    /// </summary>
    public bool CanDismissFromCalendar => SelectedUnplaced is not null && !SelectedUnplaced.IsDated;

    public string SelectedViewerName => SelectedEntry?.ViewerName ?? SelectedUnplaced?.ViewerName ?? string.Empty;
    public string SelectedTitle => SelectedEntry?.Title ?? SelectedUnplaced?.Title ?? string.Empty;
    public string SelectedSummary => SelectedEntry?.Summary ?? SelectedUnplaced?.Summary ?? string.Empty;
    /// <summary>
    /// Joins the entry's date label, its precision note and "every year" for recurring dates with "
    /// · ", skipping any part that is blank.
    /// </summary>
    public string SelectedWhen => SelectedEntry is { } entry
        ? string.Join(" · ", new[] { entry.DateLabel, entry.PrecisionNote, entry.IsRecurring ? "every year" : null }
            .Where(text => !string.IsNullOrWhiteSpace(text)))
        : SelectedUnplaced?.When ?? string.Empty;
    /// <summary>
    /// For a waiting memory with a source expression, quotes what was said and notes that it is not
    /// a real day.
    /// </summary>
    public string SelectedSource => SelectedEntry is { } dated
        ? dated.SourceNote
        : SelectedUnplaced is { HasSourceExpression: true } unplaced
            ? $"They said “{unplaced.SourceExpression}”, which isn't a day that exists."
            : string.Empty;
    public bool HasSelectedSource => !string.IsNullOrWhiteSpace(SelectedSource);
    public string PlaceActionLabel => IsPlacing ? "Now click a day" : HasSelectedDate ? "Move" : "Place on a day";

    public Guid? SelectedMemoryId => SelectedEntry?.MemoryId ?? SelectedUnplaced?.MemoryId;

    /// <summary>Ask the memory viewer to open on this memory, with this person's form.</summary>
    public event Action<Guid, Guid>? MemoryRequested;

    /// <summary>
    /// These properties are computed from the two selections, so their change must be raised by
    /// hand; placing is also ended so a new selection does not inherit a pending placement.
    /// </summary>
    private void NotifySelectionChanged()
    {
        IsPlacing = false;
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSelectedDate));
        OnPropertyChanged(nameof(CanClearDate));
        OnPropertyChanged(nameof(CanDismissFromCalendar));
        OnPropertyChanged(nameof(SelectedViewerName));
        OnPropertyChanged(nameof(SelectedTitle));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(SelectedWhen));
        OnPropertyChanged(nameof(SelectedSource));
        OnPropertyChanged(nameof(HasSelectedSource));
        OnPropertyChanged(nameof(SelectedMemoryId));
        OnPropertyChanged(nameof(PlaceActionLabel));
    }

    // ------------------------------------------------------------------
    // Header / selection state
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private CalendarEntry? _selectedEntry;

    [ObservableProperty]
    private UnplacedMemory? _selectedUnplaced;

    [ObservableProperty]
    private bool _isPlacing;

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private bool _isCurrentMonth = true;

    [ObservableProperty]
    private bool _hasNeedsADate;

    [ObservableProperty]
    private string _needsADateNote = string.Empty;

    /// <summary>
    /// Selecting an entry clears the waiting memory; that clear re-enters the other handler with
    /// null, which only notifies again.
    /// </summary>
    partial void OnSelectedEntryChanged(CalendarEntry? value)
    {
        if (value is not null)
        {
            SelectedUnplaced = null;
        }

        NotifySelectionChanged();
    }

    partial void OnSelectedUnplacedChanged(UnplacedMemory? value)
    {
        if (value is not null)
        {
            SelectedEntry = null;
        }

        NotifySelectionChanged();
    }

    partial void OnIsPlacingChanged(bool value) => OnPropertyChanged(nameof(PlaceActionLabel));

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    public bool IsOnScreen { get; set; }

    /// <summary>Open the Calendar for the current creator and draw it.</summary>
    public async Task LoadAsync()
    {
        // The notification handler and the rollover tick both skip redraws while IsOnScreen is
        // false.
        IsOnScreen = true;
        _handedOver = null;
        _lastAction = null;
        var creator = await _creatorContext.GetViewerDataCreatorAsync();
        _creatorId = creator.Id;

        if (!_viewerContextWired)
        {
            _viewerContextWired = true;
            // Redraws change collections bound to the view, so when the event is raised off the UI
            // thread the refresh is sent to the dispatcher; with no dispatcher it runs in place.
            _viewerContext.ViewerMemoryChanged += changedViewerId =>
            {
                if (!IsOnScreen) return;
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.CheckAccess()) _ = RefreshAsync();
                else dispatcher.BeginInvoke(() => RefreshAsync());
            };
        }

        // Once started the timer stays enabled, so later loads neither attach a second Tick
        // handler nor restart it.
        if (!_rollover.IsEnabled)
        {
            _rollover.Tick += (_, _) =>
            {
                // Redrawing only while following today lets the grid roll to a new day or month
                // without dragging away a user who has navigated elsewhere.
                if (!_followsToday || !IsOnScreen) return;
                _ = RefreshAsync();
            };
            _rollover.Start();
        }
        await RefreshAsync();
    }

    /// <summary>
    /// This memory, on this person's calendar. `on` jumps to that month; the memory is then selected if it is
    /// dated, or put into placing if it still needs a day.
    /// </summary>
    public async Task ShowMemoryAsync(Guid memoryId, Guid viewerId, DateOnly? on = null)
    {
        if (memoryId == Guid.Empty) return;
        // Set before the refresh so the waiting-memory query can include this memory even if it
        // would otherwise be left out.
        _handedOver = memoryId;
        if (on is { } day)
        {
            _followsToday = false;
            _year = day.Year;
            _month = day.Month;
        }
        _lastAction = null;
        await RefreshAsync();

        // Entries holds only the shown grid, so a dated memory outside this month falls through to
        // the waiting list or the not-found message.
        var entry = Entries.FirstOrDefault(x => x.MemoryId == memoryId);
        if (entry is not null)
        {
            SelectedEntry = entry;
            Status = "Selected. Move it to another day, or clear the date.";
            return;
        }
        var waiting = NeedsADate.FirstOrDefault(x => x.MemoryId == memoryId);
        if (waiting is not null)
        {
            SelectedUnplaced = waiting;
            IsPlacing = true;
            Status = $"Pick a day for {waiting.Label}.";
            return;
        }
        Status = "That memory isn't on the Calendar. Check it hasn't been archived or hidden.";
    }

    // ------------------------------------------------------------------
    // Navigation & selection
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task PreviousMonthAsync() => await MoveAsync(-1);

    [RelayCommand]
    private async Task NextMonthAsync() => await MoveAsync(1);

    [RelayCommand]
    private async Task GoToTodayAsync()
    {
        _followsToday = true;
        _lastAction = null;
        await RefreshAsync();
    }

    [RelayCommand]
    private void SelectEntry(CalendarEntry? entry)
    {
        _lastAction = null;
        SelectedEntry = entry;
    }

    [RelayCommand]
    private void SelectUnplaced(UnplacedMemory? memory)
    {
        _lastAction = null;
        SelectedUnplaced = memory;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        _lastAction = null;
        SelectedEntry = null;
        SelectedUnplaced = null;
    }

    [RelayCommand]
    private void OpenSelectedViewer()
    {
        if (SelectedEntry is { } entry) MemoryRequested?.Invoke(entry.MemoryId, entry.ViewerProfileId);
        else if (SelectedUnplaced is { } waiting) MemoryRequested?.Invoke(waiting.MemoryId, waiting.ViewerProfileId);
    }

    [RelayCommand]
    private void TogglePlacing()
    {
        if (!HasSelection) return;
        _lastAction = null;
        IsPlacing = !IsPlacing;
        Status = IsPlacing ? "Click the day this belongs on." : "Placing cancelled.";
    }

    [RelayCommand]
    private async Task PlaceOnDayAsync(CalendarDay? day)
    {
        // Clicks on days do nothing unless placing is on and something is selected.
        if (!IsPlacing || day is null || SelectedMemoryId is not { } memoryId) return;
        await PlaceMemoryAsync(memoryId, day.Date);
    }

    /// <summary>
    /// Put this memory on this day. `day` is its START — a range keeps the same length and just moves, and a
    /// recurring date moves the same way and keeps yearly. The viewer's context is told about the change.
    /// </summary>
    public async Task PlaceMemoryAsync(Guid memoryId, DateOnly day)
    {
        if (_creatorId == Guid.Empty || memoryId == Guid.Empty) return;
        // The viewer is looked up before the write and redraw, while the memory is still in the
        // visible lists.
        var viewerId = ViewerOf(memoryId);
        // Entries with Unknown precision are ignored here, so their move starts as a single day
        // with no recurrence, as does a memory found only in the waiting list.
        var current = Entries.FirstOrDefault(x => x.MemoryId == memoryId && x.Precision != OccurrencePrecision.Unknown);
        var recurrence = current?.Recurrence ?? OccurrenceRecurrence.None;
        // Length of an existing range in days: a range from March 3 to March 5 gives 2, so placing
        // it on March 10 saves March 10 to March 12; a single day gives 0 and no end date.
        var days = current is { IsRange: true } ? current.EndsOn.DayNumber - current.StartsOn.DayNumber : 0;
        try
        {
            await _repository.SetMemoryOccurrenceAsync(
                _creatorId,
                memoryId,
                day,
                days <= 0 ? null : day.AddDays(days),
                recurrence);
            IsPlacing = false;
            if (_handedOver == memoryId) _handedOver = null;
            // Set before the redraw so DrawAsync shows this message rather than the month summary.
            _lastAction = $"Moved to {day:MMMM d}. WelriTia won't change this date on its own now.";
            await RefreshAsync();
            // Keep the edited date selected if it is still visible.
            SelectedEntry = Entries.FirstOrDefault(x => x.MemoryId == memoryId);
            if (viewerId != Guid.Empty) _viewerContext.NotifyMemoryChanged(viewerId);
        }
        catch (Exception ex)
        {
            // On failure placing stays on, so the user can pick another day straight away.
            _lastAction = null;
            Status = $"That date could not be saved: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ClearDateAsync()
    {
        if (!CanClearDate || _creatorId == Guid.Empty) return;
        // CanClearDate has already ensured that one of the two selections is set.
        var memoryId = SelectedEntry?.MemoryId ?? SelectedUnplaced!.MemoryId;
        var viewerId = SelectedEntry?.ViewerProfileId ?? SelectedUnplaced!.ViewerProfileId;
        try
        {
            // Writing no start, no end and no recurrence takes the date off the memory.
            await _repository.SetMemoryOccurrenceAsync(_creatorId, memoryId, null, null, OccurrenceRecurrence.None);
            _lastAction = "Date cleared. The memory itself is untouched.";
            if (_handedOver == memoryId) _handedOver = null;
            // Selection is dropped before the redraw so DrawAsync does not try to restore it.
            SelectedEntry = null;
            SelectedUnplaced = null;
            await RefreshAsync();
            _viewerContext.NotifyMemoryChanged(viewerId);
        }
        catch (Exception ex)
        {
            _lastAction = null;
            Status = $"That date could not be cleared: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DismissFromCalendarAsync()
    {
        // Only waiting memories without any date can be dismissed; the write is the same null
        // occurrence used for clearing.
        if (SelectedUnplaced is not { IsDated: false } waiting || _creatorId == Guid.Empty) return;
        try
        {
            await _repository.SetMemoryOccurrenceAsync(_creatorId, waiting.MemoryId, null, null, OccurrenceRecurrence.None);
            _lastAction = "Taken off the Calendar. It is still an approved memory on their profile.";
            if (_handedOver == waiting.MemoryId) _handedOver = null;
            SelectedUnplaced = null;
            SelectedEntry = null;
            await RefreshAsync();
            if (waiting.ViewerProfileId != Guid.Empty)
            {
                _viewerContext.NotifyMemoryChanged(waiting.ViewerProfileId);
            }
        }
        catch (Exception ex)
        {
            _lastAction = null;
            Status = $"That could not be saved: {ex.Message}";
        }
    }

    /// <summary>
    /// Looks in the shown entries first, then the waiting list; Guid.Empty means neither has it,
    /// and PlaceMemoryAsync then notifies no one.
    /// </summary>
    private Guid ViewerOf(Guid memoryId)
    {
        var dated = Entries.FirstOrDefault(x => x.MemoryId == memoryId);
        if (dated is not null)
        {
            return dated.ViewerProfileId;
        }
        return NeedsADate.FirstOrDefault(x => x.MemoryId == memoryId)?.ViewerProfileId ?? Guid.Empty;
    }

    // ------------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------------

    /// <summary>Today, as the calendar counts it.</summary>
    private DateOnly Today => MemoryTemporal.TodayIn(_clock.UtcNow, null);

    private async Task MoveAsync(int months)
    {
        // Starts from the month actually on screen, which is today's while following today.
        var (year, month) = MemoryCalendar.MonthToShow(_followsToday, _year, _month, Today);
        // Stepping from day 1 avoids end-of-month clamping; January with -1 becomes December of
        // the year before.
        var target = new DateOnly(year, month, 1).AddMonths(months);
        _year = target.Year;
        _month = target.Month;
        _followsToday = false;
        _lastAction = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Every one of these repaints the one calendar, so they take their turn, in order, rather than running at once.
    /// </summary>
    private Task RefreshAsync() => _drawing = Queue(_drawing);

    /// <summary>Wait until every queued redraw has finished.</summary>
    public Task WhenIdleAsync() => _drawing;

    private async Task Queue(Task previous)
    {
        // A failed earlier draw must not stop the queue, so its exception is swallowed and this
        // draw still runs.
        try { await previous; } catch { /* this turn stands on its own */ }
        await DrawAsync();
    }

    private async Task DrawAsync()
    {
        // Nothing is drawn before LoadAsync has set the creator; the resolved month is written
        // back so later navigation starts from it.
        if (_creatorId == Guid.Empty) return;
        (_year, _month) = MemoryCalendar.MonthToShow(_followsToday, _year, _month, Today);

        // So a redraw does not lose what is already on the screen.
        var selectedId = SelectedEntry?.MemoryId;
        // Ids rather than objects are kept, because the redraw replaces every entry and waiting
        // memory with new instances.
        var waitingId = SelectedUnplaced?.MemoryId;

        try
        {
            var (from, to) = MemoryCalendar.GridRange(_year, _month);
            var identity = await _creatorIdentity.LoadAsync();
            var entries = await _repository.GetCalendarEntriesAsync(_creatorId, from, to, identity);
            // Passing _handedOver lets a memory opened through ShowMemoryAsync appear in the
            // waiting list.
            var unplaced = await _repository.GetMemoriesNeedingADateAsync(_creatorId, identity, _handedOver);
            var month = MemoryCalendar.Build(_year, _month, entries, Today);

            Title = month.Title;
            IsEmpty = month.IsEmpty;
            // Compared with today on every draw, so the flag follows the rollover as well as
            // navigation.
            IsCurrentMonth = _year == Today.Year && _month == Today.Month;

            Days.Clear();
            foreach (var day in month.Days) Days.Add(day);

            Entries.Clear();
            foreach (var entry in month.Entries) Entries.Add(entry);

            ThisWeekEntries.Clear();
            ComingUpEntries.Clear();
            // With today March 10, this week takes entries ending on or after March 10 and
            // starting before March 17; coming up takes starts from March 17 up to April 8.
            var weekEnd = Today.AddDays(7);
            var comingEnd = Today.AddDays(30);
            // A range counts for this week if it is still reaching into it at all.
            foreach (var entry in month.Entries.Where(x => x.EndsOn >= Today && x.StartsOn < weekEnd))
                ThisWeekEntries.Add(entry);
            // Both lists draw only on the entries fetched for this grid, so later dates beyond it
            // are not shown.
            foreach (var entry in month.Entries.Where(x => x.StartsOn >= weekEnd && x.StartsOn < comingEnd))
                ComingUpEntries.Add(entry);

            NeedsADate.Clear();
            // Undated entries from the month come first, converted by AsUnplaced, followed by the
            // memories the repository says need a date.
            foreach (var entry in month.UnplacedEntries) NeedsADate.Add(MemoryCalendar.AsUnplaced(entry));
            foreach (var memory in unplaced) NeedsADate.Add(memory);
            HasNeedsADate = NeedsADate.Count > 0;
            NeedsADateNote = NeedsADate.Count == 1
                ? "1 memory is waiting for a day."
                : $"{NeedsADate.Count} memories are waiting for a day.";

            // If a selected memory is gone after the redraw, its selection becomes null; a
            // restored waiting memory also clears any restored entry.
            if (selectedId is { } id)
                SelectedEntry = month.Entries.FirstOrDefault(x => x.MemoryId == id);
            if (waitingId is { } stillWaiting)
                SelectedUnplaced = NeedsADate.FirstOrDefault(x => x.MemoryId == stillWaiting);

            Status = _lastAction ?? (month.IsEmpty
                ? "Nothing dated this month. Dates appear here as soon as you approve a memory that has one."
                : $"{month.Entries.Count} dated {(month.Entries.Count == 1 ? "memory" : "memories")} this month");
        }
        catch (Exception ex)
        {
            // The selection and the lists keep whatever they held when the read failed.
            Status = $"The calendar could not be read safely: {ex.Message}";
        }
    }
}
