/*
 * Turns live-room activity and creator cues into a rolling list of coach observations for the UI,
 * and fills the same list with a summary of past sessions while not live. InitializeAsync resolves
 * the creator and preferences, subscribes to live-room and cue events, then either begins a
 * session or loads history. BeginAsync builds per-viewer lookups from past sessions, and
 * ProcessAsync reads them for each first activity of a viewer. ProcessAsync publishes viewer, rule
 * and goal observations through the cue service and adds each one to Recent. BeginAsync,
 * LoadHistoricalContextAsync and ProcessAsync take the same semaphore.
 */
using System.Windows;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Beacon.Core;

namespace Beacon.App;

public sealed class LiveCoachCoordinator
{
    private readonly LiveRoomViewModel _liveRoom;
    private readonly IBeaconRepository _repository;
    private readonly ICreatorFeatureStore _featureStore;
    private readonly CreatorContextService _context;
    private readonly CreatorCueService _cues;
    private readonly CommunityGoalService _goals;
    /// <summary>
    /// A single permit lets BeginAsync, LoadHistoricalContextAsync and ProcessAsync run one at a
    /// time, and the permit is held across their awaits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Viewers already handled in this session. A false result from Add makes ProcessAsync ignore
    /// later activity from the same viewer.
    /// </summary>
    private readonly HashSet<Guid> _active = [];
    /// <summary>
    /// Latest profile per active viewer, which RefreshGoalsAsync reads for display names.
    /// </summary>
    private readonly Dictionary<Guid, ViewerProfile> _activeViewers = new();
    private readonly HashSet<Guid> _activeRegulars = [];
    /// <summary>
    /// Viewers seen this session who had exactly one earlier appearance, so tonight is their second
    /// LIVE.
    /// </summary>
    private readonly HashSet<Guid> _newcomerReturns = [];
    /// <summary>
    /// Event times of first-time viewers. ProcessAsync drops entries more than 5 minutes older than
    /// the current event, so Count is a sliding-window newcomer count.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recentNewcomers = new();
    private CommunityHistory _history = new(Array.Empty<LiveRecap>(), new Dictionary<Guid,string>(), new Dictionary<Guid,string[]>());
    /// <summary>
    /// Number of past session entries per viewer, built in BeginAsync. A missing key means the
    /// viewer is a newcomer.
    /// </summary>
    private Dictionary<Guid, int> _priorAppearances = [];
    /// <summary>
    /// Latest time each viewer was seen in history. A session's end time stands in when that
    /// session has no first activity for them.
    /// </summary>
    private Dictionary<Guid, DateTimeOffset> _priorLastSeen = [];
    private HashSet<Guid> _regulars = [];
    private Guid _sessionId;
    private Guid _creatorId;
    private CreatorFeaturePreferences _preferences = new();
    private bool _initialized;

    public ObservableCollection<LiveCoachObservation> Recent { get; } = [];
    public event Action? Changed;

    public LiveCoachCoordinator(LiveRoomViewModel liveRoom, IBeaconRepository repository, ICreatorFeatureStore featureStore, CreatorContextService context, CreatorCueService cues, CommunityGoalService goals) =>
        (_liveRoom, _repository, _featureStore, _context, _cues, _goals) = (liveRoom, repository, featureStore, context, cues, goals);

    public async Task InitializeAsync()
    {
        if (_initialized) return;
        _initialized = true;
        // The creator id must be set first, because preferences, history and goals are all loaded
        // by it.
        _creatorId = (await _context.GetViewerDataCreatorAsync()).Id;
        _preferences = await _featureStore.LoadPreferencesAsync(_creatorId);
        _liveRoom.LiveStateChanged += OnLiveStateChanged;
        _liveRoom.ActivityProcessed += OnActivityProcessed;
        _cues.CueObserved += OnCueObserved;
        // A session that is already running starts with Guid.Empty. ProcessAsync later replaces it
        // with the session id carried by the activity.
        if (_liveRoom.IsSessionActive) await BeginAsync(Guid.Empty);
        else await LoadHistoricalContextAsync();
    }
    /// <summary>
    /// After the first call, history is reloaded only while not live, so a running session's state
    /// and list are left alone.
    /// </summary>
    public async Task RefreshAsync() { if (!_initialized) await InitializeAsync(); else if (!_liveRoom.IsSessionActive) await LoadHistoricalContextAsync(); }
    public async Task ReloadPreferencesAsync() => _preferences = await _featureStore.LoadPreferencesAsync(_creatorId);

    /// <summary>
    /// Fills Recent with fixed sample entries that are not drawn from any stored data.
    /// </summary>
    internal void PreviewGroundedObservations()
    {
        Recent.Clear();
        var now = DateTimeOffset.UtcNow;
        Recent.Add(new LiveCoachObservation(Guid.NewGuid(), "preview-comeback", "Strong comeback night", "6 previous newcomers returned tonight.", now.AddMinutes(-2), CreatorCueCategory.CommunityActivity));
        Recent.Add(new LiveCoachObservation(Guid.NewGuid(), "preview-familiar", "Familiar room tonight", "12 regulars have been active.", now.AddMinutes(-8), CreatorCueCategory.CommunityActivity));
        Recent.Add(new LiveCoachObservation(Guid.NewGuid(), "preview-goal", "Community Goal", "2 more newcomer returns needed: 18 / 20", now.AddMinutes(-14), CreatorCueCategory.GoalCelebration));
        Changed?.Invoke();
    }

    public bool IsLive => _liveRoom.IsSessionActive;
    /// <summary>
    /// The returned tasks are discarded so the event handler returns at once while the work
    /// continues asynchronously.
    /// </summary>
    private void OnLiveStateChanged(bool active, Guid sessionId) { if (active) _ = BeginAsync(sessionId); else _ = EndAsync(); }
    private void OnActivityProcessed(ProcessedLiveActivity activity) => _ = ProcessAsync(activity);
    private void OnCueObserved(CreatorCue cue)
    {
        // Moderation cues are never shown. Cues published here carry the observation's id, so the
        // id check keeps a single copy if the cue service echoes them back.
        if (cue.Category == CreatorCueCategory.Moderation || Recent.Any(x => x.Id == cue.Id)) return;
        AddObservation(new LiveCoachObservation(cue.Id, cue.Key, cue.Title, cue.Message, cue.CreatedAt, cue.Category, cue.ViewerId, cue.GoalId));
    }

    private void AddObservation(LiveCoachObservation observation)
    {
        // With no application dispatcher the add runs inline. Otherwise it is queued
        // asynchronously, which is why AddCore repeats the duplicate check when it finally runs.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) AddCore();
        else dispatcher.BeginInvoke(AddCore);
        void AddCore()
        {
            if (Recent.Any(x => x.Id == observation.Id)) return;
            Recent.Insert(0, observation);
            while (Recent.Count > 50) Recent.RemoveAt(Recent.Count - 1);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Resets all per-session state and tells the cue service a session started. Then it rebuilds
    /// the history lookups. If the repository is not a history source, the previously loaded
    /// history is reused.
    /// </summary>
    private async Task BeginAsync(Guid sessionId)
    {
        await _gate.WaitAsync();
        try
        {
            _sessionId = sessionId;
            _active.Clear();
            _activeViewers.Clear();
            _activeRegulars.Clear();
            _newcomerReturns.Clear();
            _recentNewcomers.Clear();
            Recent.Clear();
            _cues.BeginLive();
            if (_repository is ICommunityHistorySource history) _history = await history.LoadAsync(_creatorId);
            // Counts entries per viewer across sessions. For example, viewer A listed in sessions
            // S1 and S2 maps to 2.
            _priorAppearances = _history.Sessions.SelectMany(x => x.People.Select(p => p.ViewerId)).GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
            // For each viewer this keeps the latest of their per-session times. Example: first
            // activity at 10:00 in S1, and a null first activity in S2, which ended at 21:00 a day
            // later, gives the S2 end time.
            _priorLastSeen = _history.Sessions.SelectMany(x => x.People.Select(p => (p.ViewerId, At: p.FirstActivityAt ?? x.EndedAt))).GroupBy(x => x.ViewerId).ToDictionary(x => x.Key, x => x.Max(y => y.At));
            _regulars = CommunityBuilder.BuildRegulars(_history.Sessions).Select(x => x.ViewerId).ToHashSet();
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Clears the per-session sets and tells the cue service the session ended.
    /// LoadHistoricalContextAsync then replaces Recent with the history summary.
    /// </summary>
    private async Task EndAsync() { _active.Clear(); _activeViewers.Clear(); _activeRegulars.Clear(); _newcomerReturns.Clear(); _recentNewcomers.Clear(); _cues.EndLive(); await LoadHistoricalContextAsync(); }
    private async Task LoadHistoricalContextAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Without a history source, an empty history is used, so only goals can produce
            // entries.
            _history = _repository is ICommunityHistorySource source
                ? await source.LoadAsync(_creatorId)
                : new CommunityHistory(Array.Empty<LiveRecap>(), new Dictionary<Guid, string>(), new Dictionary<Guid, string[]>());
            var now = DateTimeOffset.UtcNow;
            var snapshot = CommunityBuilder.Build(_history.Sessions, CommunityRange.Last7Days, now);
            var observations = new List<LiveCoachObservation>();
            var latest = snapshot.LatestSession;
            if (latest is not null) observations.Add(new(Guid.NewGuid(), $"history:{latest.SessionId}", "Your latest LIVE", $"{latest.PeopleObserved} people · {latest.ReturningPeople} returning · {latest.NewPeople} new · {latest.MemoriesSaved} memories saved", latest.EndedAt, CreatorCueCategory.CommunityActivity));
            // At most three entries each come from returning people, regulars and active goals,
            // all keyed with a "history:" prefix.
            observations.AddRange(snapshot.CameBackRecently.Take(3).Select(person => new LiveCoachObservation(Guid.NewGuid(), $"history:return:{person.ViewerId}", $"{person.DisplayName} came back", person.DaysSincePreviousActivity is { } days ? $"Returned after {days} days away." : "Returned after time away.", person.LastObservedAt, CreatorCueCategory.ViewerStatus, person.ViewerId)));
            observations.AddRange(snapshot.RegularPeople.Take(3).Select(person => new LiveCoachObservation(Guid.NewGuid(), $"history:regular:{person.ViewerId}", person.DisplayName, $"Regular · seen in {person.SessionsSeen} LIVEs in the last 30 days.", person.LastObservedAt, CreatorCueCategory.ViewerStatus, person.ViewerId)));
            var goals = await _featureStore.LoadGoalsAsync(_creatorId);
            observations.AddRange(goals.Where(x => x.State == CommunityGoalState.Active).Take(3).Select(goal =>
            {
                // Progress shown is capped at the target. For example, 23 toward a target of 20
                // shows "20 / 20".
                var current = CommunityGoalCalculator.Calculate(goal, _history, now);
                return new LiveCoachObservation(Guid.NewGuid(), $"history:goal:{goal.Id}", "Community goal", $"{CommunityGoalCalculator.Name(goal.Type)} · {Math.Min(current, goal.Target)} / {goal.Target}", goal.UpdatedAt, CreatorCueCategory.GoalCelebration, GoalId: goal.Id);
            }));
            // Keeps the 12 newest entries across all kinds by OccurredAt.
            ReplaceRecent(observations.OrderByDescending(x => x.OccurredAt).Take(12));
        }
        finally { _gate.Release(); }
    }
    private void ReplaceRecent(IEnumerable<LiveCoachObservation> observations)
    {
        // The query is evaluated here on the calling thread, and Invoke is synchronous, so the
        // caller's semaphore stays held until the UI list is replaced.
        var values = observations.ToArray();
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Update(); else dispatcher.Invoke(Update);
        void Update()
        {
            Recent.Clear();
            foreach (var value in values) Recent.Add(value);
            Changed?.Invoke();
        }
    }

    private async Task ProcessAsync(ProcessedLiveActivity activity)
    {
        await _gate.WaitAsync();
        try
        {
            // Only the first activity of each viewer per live session goes past this point.
            if (!_liveRoom.IsSessionActive || !_active.Add(activity.Viewer.Id)) return;
            _activeViewers[activity.Viewer.Id] = activity.Viewer;
            // Taking the session id from the activity gives the rule keys below a real session id
            // even when BeginAsync got Guid.Empty.
            _sessionId = activity.SessionId;
            var now = activity.Event.OccurredAt;
            // A value of 0 marks a newcomer, and 1 marks a second LIVE.
            var priorAppearances = _priorAppearances.GetValueOrDefault(activity.Viewer.Id);
            if (priorAppearances == 0) _recentNewcomers.Enqueue(now);
            if (priorAppearances == 1) _newcomerReturns.Add(activity.Viewer.Id);
            if (_regulars.Contains(activity.Viewer.Id)) _activeRegulars.Add(activity.Viewer.Id);

            while (_recentNewcomers.TryPeek(out var startedAt) && now - startedAt > TimeSpan.FromMinutes(5)) _recentNewcomers.Dequeue();
            // Only one viewer entry is published per activity, in this order: a long return, then
            // a second LIVE, then a regular. Example: last seen 40 days before this event gives
            // "First appearance in 40 days." with a one-day cooldown.
            if (_priorLastSeen.TryGetValue(activity.Viewer.Id, out var lastSeen) && (now - lastSeen).TotalDays >= 30)
                await PublishObservationAsync($"long-return:{activity.Viewer.Id}", activity.Viewer.DisplayName + " returned", $"First appearance in {(int)(now - lastSeen).TotalDays} days.", CreatorCueCategory.ViewerStatus, activity.Viewer.Id, cooldown: TimeSpan.FromDays(1));
            else if (priorAppearances == 1) await PublishObservationAsync($"second-live:{activity.Viewer.Id}", activity.Viewer.DisplayName + " came back", "Second LIVE", CreatorCueCategory.ViewerStatus, activity.Viewer.Id, cooldown: TimeSpan.FromHours(12));
            else if (_regulars.Contains(activity.Viewer.Id)) await PublishObservationAsync($"regular:{activity.Viewer.Id}", activity.Viewer.DisplayName, $"Regular, LIVE #{priorAppearances + 1}", CreatorCueCategory.ViewerStatus, activity.Viewer.Id, cooldown: TimeSpan.FromHours(12));

            // Rule keys include the session id, so a rule can fire again in a new session. Within
            // one session its 20-minute cooldown applies.
            var thresholds = LiveCoachThresholds.For(_preferences.CoachSensitivity);
            foreach (var rule in LiveCoachRules.Evaluate(thresholds, _recentNewcomers.Count, _activeRegulars.Count, _newcomerReturns.Count))
                await PublishObservationAsync($"{_sessionId}:{rule.Key}", rule.Title, rule.Message, rule.Category, cooldown: TimeSpan.FromMinutes(20));
            await RefreshGoalsAsync(now);
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds a one-minute recap of the current session from active viewers and appends it to
    /// history. Goals are then synced against that combined history. Comparing goal states before
    /// and after the sync finds goals completed by this activity.
    /// </summary>
    private async Task RefreshGoalsAsync(DateTimeOffset now)
    {
        var activePeople = _active.Select(id =>
        {
            var viewer = _activeViewers.GetValueOrDefault(id); var lastSeen = _priorLastSeen.GetValueOrDefault(id);
            // Takes the earliest non-null first activity in history. Min yields null when there is
            // none, and the recap then falls back to now.
            var previousFirstActivity = _history.Sessions.SelectMany(x => x.People).Where(x => x.ViewerId == id).Select(x => x.FirstActivityAt).Where(x => x is not null).Min();
            // A default lastSeen means the viewer has no history, so days-away and the
            // previous-seen time stay null.
            return new LiveRecapPerson(id, viewer?.DisplayName ?? viewer?.Username ?? "Viewer", viewer?.Username ?? "", now, lastSeen == default ? null : (int)Math.Floor((now - lastSeen).TotalDays), lastSeen == default ? null : lastSeen, previousFirstActivity ?? now);
        }).ToArray();
        var comebacks = activePeople.Where(x => x.DaysSincePreviousActivity is >= 30).ToArray();
        // Viewers with prior appearances count as returning and the rest as new. Comebacks are
        // viewers away 30 or more days.
        var session = new LiveRecap(_sessionId, now.AddMinutes(-1), now, activePeople.Length, activePeople.Count(x => _priorAppearances.ContainsKey(x.ViewerId)), activePeople.Count(x => !_priorAppearances.ContainsKey(x.ViewerId)), 0, comebacks.Length, 0, 0, Array.Empty<LiveRecapPerson>(), comebacks, Array.Empty<LiveRecapMemory>()) { People = activePeople };
        var combined = _history with { Sessions = _history.Sessions.Append(session).ToArray() };
        var goals = await _featureStore.LoadGoalsAsync(_creatorId);
        // States are captured before the sync so only goals that move from Active to Completed in
        // this sync are announced.
        var before = goals.ToDictionary(x => x.Id, x => x.State);
        var progress = await _goals.SyncAsync(_creatorId, combined, now);
        // The 365-day cooldown keeps a completed goal's announcement to one per key in practice.
        foreach (var item in progress.Where(x => x.Goal.State == CommunityGoalState.Completed && before.GetValueOrDefault(x.Goal.Id) == CommunityGoalState.Active))
            await PublishObservationAsync($"goal-complete:{item.Goal.Id}", "Goal complete", $"{item.Name}: {item.Goal.Target} / {item.Goal.Target}", CreatorCueCategory.GoalCelebration, goalId: item.Goal.Id, priority: CreatorCuePriority.Important, cooldown: TimeSpan.FromDays(365));
        // Goals one or two steps from their target get a nudge, repeated at most every 20 minutes.
        foreach (var item in progress.Where(x => x.Goal.State == CommunityGoalState.Active && x.Remaining is > 0 and <= 2))
            await PublishObservationAsync($"goal-near:{item.Goal.Id}", "Community Goal", $"{item.Remaining} more needed: {item.ProgressLabel}", CreatorCueCategory.GoalCelebration, goalId: item.Goal.Id, cooldown: TimeSpan.FromMinutes(20));
    }

    /// <summary>
    /// The cue and the observation share one id, key and timestamp. After PublishAsync returns, the
    /// observation is added to Recent whatever cooldown the cue service applies, and the default
    /// cooldown is 10 minutes.
    /// </summary>
    private async Task PublishObservationAsync(string key, string title, string detail, CreatorCueCategory category, Guid? viewerId = null, Guid? goalId = null, CreatorCuePriority priority = CreatorCuePriority.StyleObservation, TimeSpan? cooldown = null)
    {
        var observation = new LiveCoachObservation(Guid.NewGuid(), key, title, detail, DateTimeOffset.UtcNow, category, viewerId, goalId);
        await _cues.PublishAsync(new CreatorCue(observation.Id, key, category, priority, title, detail, observation.OccurredAt, TimeSpan.Zero, viewerId, goalId, IsTtsEligible: true), cooldown ?? TimeSpan.FromMinutes(10));
        AddObservation(observation);
    }
}
