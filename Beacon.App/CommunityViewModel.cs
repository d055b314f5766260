/*
 * Backs a community screen that loads a creator's completed LIVE recaps, turns them into a
 * snapshot for a chosen date range, and fills bound collections for recent LIVEs, trend bars and
 * comparison lines. LoadAsync fetches the recaps, preferring a history source when the repository
 * offers one. When the creator's identity is confirmed, it first strips the creator's own
 * accounts. It then passes that history to the features, goals and timeline child view models
 * before building the snapshot. Changing the range rebuilds the snapshot, while changing the trend
 * metric only redraws bars from the current one. Viewer requests from children and person taps all
 * leave through the single ViewerRequested event.
 */
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Beacon.App;

public sealed partial class CommunityViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly CreatorContextService _creatorContext;
    /// <summary>
    /// Optional, and when null the creator's own accounts are never filtered out of the history.
    /// </summary>
    private readonly ICreatorIdentityStore? _creatorIdentity;
    [ObservableProperty] private CommunitySnapshot? _snapshot;
    [ObservableProperty] private LiveRecapDisplay? _latestLive;
    [ObservableProperty] private CommunityRange _selectedRange = CommunityRange.Last30Days;
    [ObservableProperty] private CommunityTrendMetric _selectedTrendMetric = CommunityTrendMetric.UniquePeople;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isShowingDetails;
    /// <summary>
    /// Compared by exact string in the Is*Tab properties, so an unrecognised tab name leaves every
    /// flag false.
    /// </summary>
    [ObservableProperty] private string _tab = "Overview";
    public ObservableCollection<LiveRecapDisplay> RecentLives { get; } = new();
    public ObservableCollection<CommunityTrendBar> TrendBars { get; } = new();
    public ObservableCollection<CommunityComparisonDisplay> ComparisonLines { get; } = new();
    /// <summary>
    /// User-facing error text, cleared at the start of each load and set by the catch blocks.
    /// </summary>
    [ObservableProperty] private string _status = "";

    public CommunityViewModel(
        IBeaconRepository repository,
        CreatorContextService creatorContext,
        LiveRecapViewModel details,
        CommunityGoalsViewModel? goals = null,
        CommunityTimelineViewModel? timeline = null,
        ICreatorIdentityStore? creatorIdentity = null)
    {
        _repository = repository;
        _creatorContext = creatorContext;
        _creatorIdentity = creatorIdentity;
        Details = details;
        Goals = goals;
        Timeline = timeline;
        Features = new CommunityFeaturesViewModel(repository, creatorContext);
        // Child view models raise their own viewer requests, and this view model re-raises them
        // unchanged so the host subscribes in one place.
        Features.ViewerRequested += (viewerId, memoryId) => ViewerRequested?.Invoke(viewerId, memoryId);
        Details.ViewerRequested += (viewerId, memoryId) => ViewerRequested?.Invoke(viewerId, memoryId);
        if (Timeline is not null)
        {
            // The timeline supplies only a viewer id, so the memory id is forwarded as null, and a
            // goal request just switches to the Goals tab, ignoring its argument.
            Timeline.ViewerRequested += viewerId => ViewerRequested?.Invoke(viewerId, null);
            Timeline.GoalRequested += _ => SelectTab("Goals");
        }
    }
    public LiveRecapViewModel Details { get; }
    public CommunityFeaturesViewModel Features { get; }
    public CommunityGoalsViewModel? Goals { get; }
    public CommunityTimelineViewModel? Timeline { get; }
    public event Action<Guid, Guid?>? ViewerRequested;

    /// <summary>
    /// The Is*Tab flags are computed from Tab, so each needs a manual change notification here, and
    /// a new tab needs its flag added to this list.
    /// </summary>
    [RelayCommand]
    private void SelectTab(string tab)
    {
        Tab = tab;
        OnPropertyChanged(nameof(IsOverviewTab));
        OnPropertyChanged(nameof(IsJourneyTab));
        OnPropertyChanged(nameof(IsGoalsTab));
        OnPropertyChanged(nameof(IsInsightsTab));
        OnPropertyChanged(nameof(IsTimelineTab));
        OnPropertyChanged(nameof(IsWrappedTab));
    }

    public bool IsOverviewTab => Tab == "Overview";
    public bool IsJourneyTab => Tab == "Journey";
    public bool IsInsightsTab => Tab == "Live Insights";
    public bool IsGoalsTab => Tab == "Goals";
    public bool IsTimelineTab => Tab == "Timeline";
    public bool IsWrappedTab => Tab == "Wrapped";

    /// <summary>
    /// Recaps from the latest load after any privacy filtering; RebuildAsync compares this
    /// reference to spot a newer load finishing mid-build.
    /// </summary>
    private LiveRecap[] _allRecaps = Array.Empty<LiveRecap>();
    /// <summary>
    /// True only when the last load removed the creator's confirmed accounts, which makes
    /// ViewLiveAsync reuse the filtered recaps, because only LoadAsync applies that filtering.
    /// </summary>
    private bool _hidesCreatorAccounts;

    /// <summary>
    /// Raises the computed range flags and label before rebuilding, since a new range changes the
    /// sessions, trend points and comparisons.
    /// </summary>
    [RelayCommand]
    private async Task SelectRangeAsync(CommunityRange range)
    {
        SelectedRange = range;
        OnPropertyChanged(nameof(Is7Days));
        OnPropertyChanged(nameof(Is30Days));
        OnPropertyChanged(nameof(Is90Days));
        OnPropertyChanged(nameof(IsAllTime));
        OnPropertyChanged(nameof(RangeLabel));
        await RebuildAsync();
    }

    /// <summary>
    /// The metric only picks which field of each existing trend point is drawn, so the snapshot is
    /// reused and only the bars are rebuilt.
    /// </summary>
    [RelayCommand]
    private void SelectTrend(CommunityTrendMetric metric)
    {
        SelectedTrendMetric = metric;
        OnPropertyChanged(nameof(IsUniqueTrend));
        OnPropertyChanged(nameof(IsReturningTrend));
        OnPropertyChanged(nameof(IsNewTrend));
        OnPropertyChanged(nameof(IsMemoriesTrend));
        OnPropertyChanged(nameof(TrendTitle));
        RebuildTrend();
    }

    [RelayCommand]
    private void ViewPerson(CommunityPerson? person)
    {
        if (person is not null)
        {
            ViewerRequested?.Invoke(person.ViewerId, null);
        }
    }

    [RelayCommand]
    private async Task ViewLiveAsync(LiveRecapDisplay? recap)
    {
        if (recap is null) return;
        try
        {
            // With a history source, only the chosen session is reloaded (or, when the creator's
            // own accounts are hidden, taken from the filtered recaps), and the details view
            // gets that one recap. Otherwise it gets every loaded recap and opens at the chosen
            // one.
            if (_repository is ICommunityHistorySource source)
            {
                var selected = _hidesCreatorAccounts
                    ? _allRecaps.FirstOrDefault(x => x.SessionId == recap.Recap.SessionId)
                    : await source.LoadSessionAsync((await _creatorContext.GetViewerDataCreatorAsync()).Id, recap.Recap.SessionId);
                // A session missing from the filtered recaps or from the source ends the command
                // quietly, leaving details closed and Status unchanged.
                if (selected is null) return;
                Details.UseRecaps(new[] { selected }, selected.SessionId);
            }
            else Details.UseRecaps(_allRecaps, recap.Recap.SessionId);
            IsShowingDetails = true;
        }
        catch (Exception)
        {
            // Any failure, including the creator lookup, lands here and leaves IsShowingDetails as
            // it was.
            Status = "This LIVE couldn’t load. Try again.";
        }
    }

    [RelayCommand]
    private void BackToCommunity() => IsShowingDetails = false;

    /// <summary>
    /// Inverse of IsShowingDetails, refreshed by OnIsShowingDetailsChanged.
    /// </summary>
    public bool IsOverview => !IsShowingDetails;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        Status = string.Empty;
        try
        {
            // Reset on every load so an identity that is no longer confirmed stops the details
            // view from reusing filtered recaps.
            _hidesCreatorAccounts = false;
            var creator = await _creatorContext.GetViewerDataCreatorAsync(cancellationToken);
            var source = _repository as ICommunityHistorySource;
            var history = source is not null ? await source.LoadAsync(creator.Id, cancellationToken) : null;
            // Filtering needs both a history and an identity store; the repository fallback below
            // is never filtered.
            if (history is not null && _creatorIdentity is not null)
            {
                var identity = await _creatorIdentity.LoadAsync(cancellationToken);
                if (identity.IsConfirmed)
                {
                    // A viewer counts as the creator when the primary account or any linked
                    // identity matches, and the matching ids are collected into a set for removal.
                    var known = (await _repository.GetViewersAsync(creator.Id, cancellationToken: cancellationToken))
                        .Where(viewer => identity.Matches(viewer.Platform, viewer.StablePlatformViewerId, viewer.Username) || viewer.Identities.Any(account => identity.Matches(account.Platform, account.StablePlatformViewerId, account.Username)))
                        .Select(x => x.Id).ToHashSet();
                    history = CommunityHistoryPrivacy.WithoutPeople(history, known);
                    _hidesCreatorAccounts = true;
                }
            }
            // Without a history source, int.MaxValue is passed as the limit, asking the repository
            // for every completed recap.
            _allRecaps = history?.Sessions.ToArray() ?? (await _repository.GetCompletedLiveRecapsAsync(creator.Id, int.MaxValue, cancellationToken)).ToArray();
            // Children receive the same history, filtered or null, so they hide the same people
            // this view does.
            await Features.LoadAsync(history);
            if (Goals is not null)
                await Goals.LoadAsync(history, cancellationToken);
            if (Timeline is not null)
                await Timeline.LoadAsync(history, cancellationToken);
            // Fewer than two LIVEs ending in the last 30 days switches to all time. For example,
            // one recent LIVE plus older ones opens on all time, which also rebuilds.
            if (_allRecaps.Count(x => x.EndedAt >= DateTimeOffset.UtcNow.AddDays(-30)) < 2)
            {
                await SelectRangeAsync(CommunityRange.AllTime);
            }
            else
            {
                await RebuildAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Clearing the snapshot makes HasNoCommunity true once IsLoading drops back to false.
            Snapshot = null;
            Status = "Community couldn’t load right now.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds on the thread pool from captured range and recap values, then drops the result when
    /// the range or loaded recaps changed during the await. This stops an older, slower build from
    /// overwriting a newer one.
    /// </summary>
    private async Task RebuildAsync()
    {
        var range = SelectedRange;
        var recaps = _allRecaps;
        var snapshot = await Task.Run(() => CommunityBuilder.Build(recaps, range, DateTimeOffset.UtcNow));
        if (SelectedRange != range || recaps != _allRecaps) return;
        Snapshot = snapshot;
        RecentLives.Clear();
        // Shows at most six sessions in snapshot order, and the first of them becomes LatestLive.
        foreach (var recap in Snapshot.Sessions.Take(6))
            RecentLives.Add(new LiveRecapDisplay(recap));
        LatestLive = RecentLives.FirstOrDefault();
        // LatestInterpretation depends on LatestLive but is computed, so it needs its own
        // notification.
        OnPropertyChanged(nameof(LatestInterpretation));
        RebuildTrend();
        RebuildComparisons();
    }

    private void RebuildTrend()
    {
        TrendBars.Clear();
        if (Snapshot is null) return;
        var points = Snapshot.Trend.TakeLast(12).ToArray();
        var values = points.Select(ValueFor).ToArray();
        // The maximum is at least 1, so all-zero values avoid dividing by zero. Heights run from 8
        // to 72: values 3 and 6 give 40 and 72, and all zeros give 8 each.
        var maximum = Math.Max(1, values.DefaultIfEmpty(0).Max());
        for (var i = 0; i < points.Length; i++)
            TrendBars.Add(new CommunityTrendBar { Point = points[i], DateLabel = points[i].At.ToLocalTime().ToString("MMM d"), Value = values[i], Height = 8 + 64.0 * values[i] / maximum });
        OnPropertyChanged(nameof(HasTrend));
    }

    private void RebuildComparisons()
    {
        ComparisonLines.Clear();
        if (Snapshot is not null)
        foreach (var comparison in Snapshot.Comparisons)
        {
            // A zero change counts as up, and the sign is dropped for the text. For example, -12
            // with the 30-day range reads "<label> down 12% from the previous 30 days".
            var direction = comparison.PercentChange >= 0 ? "up" : "down";
            ComparisonLines.Add(new CommunityComparisonDisplay { Text = $"{comparison.Label} {direction} {Math.Abs(comparison.PercentChange)}% from the previous {ComparisonPeriodLabel}", IsPositive = comparison.PercentChange >= 0 });
        }
        OnPropertyChanged(nameof(HasComparisons));
    }

    /// <summary>
    /// Any metric not listed falls back to unique people.
    /// </summary>
    private int ValueFor(CommunityTrendPoint point) => SelectedTrendMetric switch { CommunityTrendMetric.ReturningPeople => point.ReturningPeople, CommunityTrendMetric.NewPeople => point.NewPeople, CommunityTrendMetric.MemoriesSaved => point.MemoriesSaved, _ => point.UniquePeople };
    /// <summary>
    /// All time has no fixed length, so comparisons name a generic "period".
    /// </summary>
    private string ComparisonPeriodLabel => SelectedRange switch { CommunityRange.Last7Days => "7 days", CommunityRange.Last30Days => "30 days", CommunityRange.Last90Days => "90 days", _ => "period" };

    /// <summary>
    /// While loading, HasCommunity and HasNoCommunity are both false; afterwards a null snapshot or
    /// one without sessions shows the empty state.
    /// </summary>
    public bool HasCommunity => !IsLoading && Snapshot?.HasSessions == true;
    public bool HasNoCommunity => !IsLoading && Snapshot?.HasSessions != true;
    /// <summary>
    /// A null snapshot makes the comparison null, which reads as false.
    /// </summary>
    public bool HasRegulars => Snapshot?.RegularPeople.Count > 0;
    public bool HasBecomingRegulars => Snapshot?.BecomingRegularPeople.Count > 0;
    public bool HasReturns => Snapshot?.CameBackRecently.Count > 0;
    public bool HasTrend => TrendBars.Count > 0;
    public bool HasComparisons => ComparisonLines.Count > 0;
    public int RegularCount => Snapshot?.RegularPeople.Count ?? 0;
    public int BecomingRegularCount => Snapshot?.BecomingRegularPeople.Count ?? 0;
    public int RecentReturnCount => Snapshot?.CameBackRecently.Count ?? 0;

    public string RangeLabel => SelectedRange switch
    {
        CommunityRange.Last7Days => "Last 7 days",
        CommunityRange.Last30Days => "Last 30 days",
        CommunityRange.Last90Days => "Last 90 days",
        _ => "All time",
    };

    public string TrendTitle => "Your community across recent LIVEs";

    /// <summary>
    /// Refreshed from OnSnapshotChanged since it reads only the snapshot.
    /// </summary>
    public string OverviewInterpretation => Snapshot is null ? string.Empty : $"{Snapshot.NewcomersWhoCameBack:N0} newcomers returned in this range, and {Snapshot.Regulars:N0} active people currently qualify as regulars.";

    /// <summary>
    /// Empty when there is no latest LIVE or it saw nobody. Otherwise it reports the new-people
    /// count, or says everyone had been seen before when that count is zero.
    /// </summary>
    public string LatestInterpretation => LatestLive is null ? string.Empty : LatestLive.Recap.PeopleObserved > 0 ? LatestLive.Recap.NewPeople > 0 ? $"{LatestLive.Recap.NewPeople:N0} of the {LatestLive.Recap.PeopleObserved:N0} people WelriTia saw were new." : "Everyone WelriTia saw in this LIVE had been here before." : string.Empty;

    /// <summary>
    /// Generated hook run on every Snapshot assignment; HasTrend and HasComparisons are instead
    /// raised by the rebuild methods after their collections change.
    /// </summary>
    partial void OnSnapshotChanged(CommunitySnapshot? value)
    {
        OnPropertyChanged(nameof(HasCommunity));
        OnPropertyChanged(nameof(HasNoCommunity));
        OnPropertyChanged(nameof(HasRegulars));
        OnPropertyChanged(nameof(HasBecomingRegulars));
        OnPropertyChanged(nameof(HasReturns));
        OnPropertyChanged(nameof(RegularCount));
        OnPropertyChanged(nameof(BecomingRegularCount));
        OnPropertyChanged(nameof(RecentReturnCount));
        OnPropertyChanged(nameof(OverviewInterpretation));
    }

    /// <summary>
    /// Both visibility flags include !IsLoading, so they must refresh whenever loading starts or
    /// ends.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasCommunity));
        OnPropertyChanged(nameof(HasNoCommunity));
    }
    /// <summary>
    /// These flags are notified only by SelectRangeAsync and SelectTrend, so assigning
    /// SelectedRange or SelectedTrendMetric elsewhere leaves them stale.
    /// </summary>
    public bool Is7Days => SelectedRange == CommunityRange.Last7Days;
    public bool Is30Days => SelectedRange == CommunityRange.Last30Days;
    public bool Is90Days => SelectedRange == CommunityRange.Last90Days;
    public bool IsAllTime => SelectedRange == CommunityRange.AllTime;
    public bool IsUniqueTrend => SelectedTrendMetric == CommunityTrendMetric.UniquePeople;
    public bool IsReturningTrend => SelectedTrendMetric == CommunityTrendMetric.ReturningPeople;
    public bool IsNewTrend => SelectedTrendMetric == CommunityTrendMetric.NewPeople;
    public bool IsMemoriesTrend => SelectedTrendMetric == CommunityTrendMetric.MemoriesSaved;
    partial void OnIsShowingDetailsChanged(bool value) => OnPropertyChanged(nameof(IsOverview));
}
