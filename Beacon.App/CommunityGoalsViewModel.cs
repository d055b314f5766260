/*
 * Stored community goals are recalculated against the creator's history and shown as editable
 * rows. CommunityGoalService.SyncAsync loads a creator's goals, computes progress for active ones
 * and saves each goal that has just reached its target or passed its period end.
 * CommunityGoalsViewModel.LoadAsync resolves the creator and the history, runs the sync, and
 * splits the results into the Active and History collections by state. The create, save and end
 * commands each write a goal to the store and then reload with the cached history. LoadAsync must
 * run first, because the commands use the _creatorId and _history it sets.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>Goal period and target calculation. Persistence is delegated to <see cref="ICreatorFeatureStore"/>.</summary>
public sealed class CommunityGoalService
{
    private readonly ICreatorFeatureStore _store;
    /// <summary>Creates the community goal service.</summary>
    /// <param name="store">Creator community persistence.</param>
    public CommunityGoalService(ICreatorFeatureStore store) => _store = store;

    /// <summary>Recalculates active goals against the local model and retains visible history.</summary>
    /// <param name="creatorId">Current creator.</param>
    /// <param name="history">Local community history.</param>
    /// <param name="now">Calculation moment as a UTC value; callers should pass UTC.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<IReadOnlyList<CommunityGoalProgress>> SyncAsync(Guid creatorId, CommunityHistory history, DateTimeOffset now, CancellationToken ct = default)
    {
        // Goals are returned in the order the store gives them, and the output keeps that order.
        var goals = await _store.LoadGoalsAsync(creatorId, ct);
        var output = new List<CommunityGoalProgress>();
        // The journey is built at most once per sync and only when an active EndowSeedlings or
        // GardenElements goal exists; all other calls to the calculator receive null.
        CommunityJourney? journey = null;
        foreach (var goal in goals)
        {
            if (goal.State == CommunityGoalState.Active && goal.Type is CommunityGoalType.EndowSeedlings or CommunityGoalType.GardenElements)
                journey ??= new CommunityJourney(history.Sessions, now);
            // Only active goals are recalculated, so completed or ended goals keep showing the
            // FinalProgress frozen when they left the active state.
            var current = goal.State == CommunityGoalState.Active ? CommunityGoalCalculator.Calculate(goal, history, now, journey) : goal.FinalProgress;
            // Completion is checked before the period end, so a goal that has reached its target
            // after its period is over is recorded as Completed with CompletedAt set to now, not
            // as Ended. For example, target 20, current 20 and now past PeriodEnd gives Completed.
            if (goal.State == CommunityGoalState.Active && current >= goal.Target)
            {
                goal.State = CommunityGoalState.Completed;
                goal.FinalProgress = current;
                goal.CompletedAt = now;
                await _store.SaveGoalAsync(goal, ct);
            }
            else if (goal.State == CommunityGoalState.Active && now >= goal.PeriodEnd)
            {
                goal.State = CommunityGoalState.Ended;
                goal.FinalProgress = current;
                // The end time is the period boundary rather than now, so a sync that runs days
                // late still records when the period actually closed.
                goal.EndedAt = goal.PeriodEnd;
                await _store.SaveGoalAsync(goal, ct);
            }
            // Every goal is added whatever its state, and the state it carries already reflects
            // any change made in this pass.
            output.Add(new CommunityGoalProgress(goal, current, CommunityGoalCalculator.Name(goal.Type)));
        }
        return output;
    }
}

/// <summary>A goal-type choice.</summary>
/// <param name="Type">Goal.</param>
/// <param name="Label">Display label.</param>
public sealed record CommunityGoalTypeOption(CommunityGoalType Type, string Label);

/// <summary>Displays a goal whose values are computed by the pure calculator.</summary>
public sealed partial class CommunityGoalRow : ObservableObject
{
    /// <summary>
    /// This is an editable copy of the target, so edits in the UI leave Goal.Target unchanged until
    /// SaveAsync copies it back.
    /// </summary>
    [ObservableProperty] private int _target;

    /// <summary>Creates the row.</summary>
    /// <param name="progress">Calculated progress.</param>
    public CommunityGoalRow(CommunityGoalProgress progress)
    {
        Progress = progress;
        Goal = progress.Goal;
        _target = progress.Goal.Target;
    }

    private CommunityGoalProgress Progress { get; }

    /// <summary>Goal.</summary>
    public CreatorCommunityGoal Goal { get; }

    /// <summary>Display name.</summary>
    public string Name => Progress.Name;

    /// <summary>Current progress.</summary>
    public int Current => Progress.Current;

    /// <summary>Progress label.</summary>
    public string ProgressLabel => Goal.State switch
    {
        CommunityGoalState.Completed => $"Completed: {Goal.Target} / {Goal.Target}",
        CommunityGoalState.Ended => $"Ended at {Current} / {Goal.Target}",
        _ => $"{Current} / {Goal.Target}"
    };

    /// <summary>Goal period text.</summary>
    public string PeriodLabel => $"{Goal.PeriodStart.LocalDateTime:MMM d} to {Goal.PeriodEnd.AddTicks(-1).LocalDateTime:MMM d, yyyy}";

    /// <summary>True while the row can be edited or ended.</summary>
    public bool IsActive => Goal.State == CommunityGoalState.Active;
}

/// <summary>Progress tracking.</summary>
public sealed partial class CommunityGoalsViewModel : ObservableObject
{
    /// <summary>
    /// One option is built for each enum value in declaration order, and the first one becomes the
    /// default selection.
    /// </summary>
    private static readonly CommunityGoalTypeOption[] Options = Enum.GetValues<CommunityGoalType>()
        .Select(x => new CommunityGoalTypeOption(x, CommunityGoalCalculator.Name(x))).ToArray();
    private readonly ICreatorFeatureStore _store;
    private readonly IBeaconRepository _repository;
    private readonly CreatorContextService _context;
    private readonly CommunityGoalService _goalService;
    private Guid _creatorId;
    private CommunityHistory _history;
    [ObservableProperty] private CommunityGoalTypeOption _selectedGoalType;
    [ObservableProperty] private int _target;
    /// <summary>
    /// The month is a zero-based index into MonthNames; CreateAsync adds 1 to it.
    /// </summary>
    [ObservableProperty] private int _month;
    [ObservableProperty] private int _year;
    [ObservableProperty] private string _status;

    /// <summary>Creates the ViewModel.</summary>
    /// <param name="store">Creator feature persistence.</param>
    /// <param name="repository">Beacon repository.</param>
    /// <param name="context">Creator context.</param>
    /// <param name="goalService">Goal sync service.</param>
    public CommunityGoalsViewModel(ICreatorFeatureStore store, IBeaconRepository repository, CreatorContextService context, CommunityGoalService goalService)
    {
        _store = store;
        _repository = repository;
        _context = context;
        _goalService = goalService;
        // The empty history is what the sync uses when no history is passed and the repository
        // does not supply one.
        _history = new CommunityHistory(Array.Empty<LiveRecap>(), new Dictionary<Guid, string>(), new Dictionary<Guid, string[]>());
        _selectedGoalType = Options[0];
        _target = 20;
        // This gives a zero-based index, so March gives 2, which is the position of March in
        // MonthNames.
        _month = DateTime.Now.Month - 1;
        _year = DateTime.Now.Year;
        _status = string.Empty;
        Active = new ObservableCollection<CommunityGoalRow>();
        History = new ObservableCollection<CommunityGoalRow>();
        // The .NET MonthNames array has 13 entries, the last being empty for 13-month calendars,
        // so only the first 12 are kept.
        MonthNames = CultureInfo.CurrentCulture.DateTimeFormat.MonthNames.Take(12).ToArray();
    }

    /// <summary>Active goals.</summary>
    public ObservableCollection<CommunityGoalRow> Active { get; }
    /// <summary>Completed or ended goals.</summary>
    public ObservableCollection<CommunityGoalRow> History { get; }
    /// <summary>Available goal types.</summary>
    public IReadOnlyList<CommunityGoalTypeOption> GoalTypes => Options;
    /// <summary>Month names.</summary>
    public string[] MonthNames { get; }

    /// <summary>Loads and recalculates goals. Pass a history during startup aggregation to fetch it once.</summary>
    /// <param name="history">Optional preloaded history.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task LoadAsync(CommunityHistory? history = null, CancellationToken ct = default)
    {
        _creatorId = (await _context.GetViewerDataCreatorAsync(ct)).Id;
        // The history is taken from the argument if one is passed, then from the repository if it
        // implements ICommunityHistorySource, and otherwise the previous _history is kept.
        _history = history ?? (_repository as ICommunityHistorySource is { } source
            ? await source.LoadAsync(_creatorId, ct)
            : _history);
        var rows = await _goalService.SyncAsync(_creatorId, _history, DateTimeOffset.UtcNow, ct);
        Active.Clear();
        History.Clear();
        foreach (var row in rows)
            (row.Goal.State == CommunityGoalState.Active ? Active : History).Add(new CommunityGoalRow(row));
        Status = Active.Count == 0 ? "Create a goal around the community you want to build." : string.Empty;
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        try
        {
            // The zero-based month is converted to 1 to 12 and clamped, so an index of -1 becomes
            // 1 and an index of 12 becomes 12.
            var month = Math.Clamp(Month + 1, 1, 12);
            // The month boundaries are computed in the local time zone.
            var period = CommunityPeriod.CalendarMonth(Year, month, TimeZoneInfo.Local);
            // The target is clamped to the range 1 to 100000, so an entry of 0 is saved as 1.
            var goal = new CreatorCommunityGoal { CreatorAccountId = _creatorId, Type = SelectedGoalType.Type, Target = Math.Clamp(Target, 1, 100000), PeriodStart = period.Start, PeriodEnd = period.End };
            await _store.SaveGoalAsync(goal);
            // The reload passes the cached history so it is not fetched again, and the sync may
            // immediately complete the new goal if its target is already met.
            await LoadAsync(_history);
            // This is set after LoadAsync so it replaces the empty-state message that LoadAsync
            // may have written.
            Status = "Community goal created.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveAsync(CommunityGoalRow? row)
    {
        // Rows that are null or inactive are ignored, so finished goals cannot be edited.
        if (row is null || !row.IsActive) return;
        try
        {
            row.Goal.Target = Math.Clamp(row.Target, 1, 100000);
            await _store.SaveGoalAsync(row.Goal);
            // If the new target is at or below the current progress, this reload completes the
            // goal. For example, current 15 with the target lowered to 10 becomes Completed.
            await LoadAsync(_history);
            Status = "Goal updated.";
        }
        catch (Exception ex) { Status = "The goal couldn’t be updated. " + ex.Message; }
    }

    [RelayCommand]
    private async Task EndAsync(CommunityGoalRow? row)
    {
        if (row is null || !row.IsActive) return;
        try
        {
            // A manual end stamps EndedAt with the current time, unlike an automatic end, which
            // uses PeriodEnd. FinalProgress is frozen at the row's last calculated Current value.
            row.Goal.State = CommunityGoalState.Ended;
            row.Goal.FinalProgress = row.Current;
            row.Goal.EndedAt = DateTimeOffset.UtcNow;
            await _store.SaveGoalAsync(row.Goal);
            await LoadAsync(_history);
            Status = "Goal moved to history as Ended.";
        }
        catch (Exception ex) { Status = "The goal couldn’t be ended. " + ex.Message; }
    }
}
