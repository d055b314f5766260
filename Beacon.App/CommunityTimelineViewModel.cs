/*
 * Drives a screen that shows the timeline of one completed LIVE. LoadAsync resolves the creator
 * and takes the passed history, or loads it when the repository implements
 * ICommunityHistorySource. It then fills Sessions with the most recently ended first and selects
 * the first one. Each selection change rebuilds Events from the store's memories and goals through
 * LiveTimelineBuilder, which runs on the thread pool. Open raises ViewerRequested or GoalRequested
 * for the clicked item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

public sealed partial class CommunityTimelineViewModel : ObservableObject
{
    private readonly ICreatorFeatureStore _store;
    private readonly IBeaconRepository _repository;
    private readonly CreatorContextService _context;
    private readonly ILogger<CommunityTimelineViewModel> _logger;
    /// <summary>
    /// Starts as an empty history so a build has non-null collections before any load. It is kept
    /// when no history is passed and the repository is not a history source.
    /// </summary>
    private CommunityHistory _history;
    private Guid _creatorId;
    private bool _loading;
    /// <summary>
    /// Each build takes the next number, so a build whose number is no longer current drops its
    /// result.
    /// </summary>
    private int _buildVersion;

    public CommunityTimelineViewModel(
        ICreatorFeatureStore store,
        IBeaconRepository repository,
        CreatorContextService context,
        ILogger<CommunityTimelineViewModel> logger)
    {
        _store = store;
        _repository = repository;
        _context = context;
        _logger = logger;
        _history = new CommunityHistory(
            Array.Empty<LiveRecap>(),
            new Dictionary<Guid, string>(),
            new Dictionary<Guid, string[]>());
    }

    public ObservableCollection<TimelineSessionOption> Sessions { get; } = [];
    public ObservableCollection<LiveTimelineEvent> Events { get; } = [];

    [ObservableProperty] private TimelineSessionOption? _selectedSession;
    [ObservableProperty] private string _status = string.Empty;

    public event Action<Guid>? ViewerRequested;
    public event Action<Guid>? GoalRequested;

    public async Task LoadAsync(CommunityHistory? history = null, CancellationToken ct = default)
    {
        _creatorId = (await _context.GetViewerDataCreatorAsync(ct)).Id;
        _history = history
            ?? (_repository is ICommunityHistorySource source
                ? await source.LoadAsync(_creatorId, ct)
                : _history);

        Sessions.Clear();
        foreach (var recap in _history.Sessions.OrderByDescending(x => x.EndedAt))
        {
            var type = _history.LiveTypes.GetValueOrDefault(recap.SessionId);
            Sessions.Add(new TimelineSessionOption(
                recap.SessionId,
                $"{recap.StartedAt.LocalDateTime:MMM d, yyyy · h:mm tt}{(string.IsNullOrWhiteSpace(type) ? "" : " · " + type)}",
                recap));
        }
        // Without this flag the setter would run OnSelectedSessionChanged and start a second,
        // unawaited build alongside the awaited one below.
        _loading = true;
        SelectedSession = Sessions.FirstOrDefault();
        _loading = false;
        await BuildSelectedSafelyAsync();
        // Set after the build, because a successful build clears Status.
        if (Sessions.Count is 0) Status = "Completed LIVEs will appear here.";
    }

    partial void OnSelectedSessionChanged(TimelineSessionOption? value)
    {
        // Not awaited; exceptions are caught inside BuildSelectedSafelyAsync and shown through
        // Status.
        if (!_loading) _ = BuildSelectedSafelyAsync();
    }

    [RelayCommand]
    private void Open(LiveTimelineEvent? item)
    {
        // A viewer id wins when an item carries both ids; a null item or one with neither id
        // raises nothing.
        if (item?.ViewerId is { } viewerId) ViewerRequested?.Invoke(viewerId);
        else if (item?.GoalId is { } goalId) GoalRequested?.Invoke(goalId);
    }

    private async Task BuildSelectedSafelyAsync()
    {
        try
        {
            await BuildSelectedAsync();
            Status = string.Empty;
        }
        catch (Exception ex)
        {
            // Removes any events already added before the failure, so a failed build shows an
            // empty list rather than a partial one.
            Events.Clear();
            _logger.LogWarning(ex, "The LIVE timeline could not be derived for session {SessionId}.", SelectedSession?.SessionId);
            Status = "This LIVE’s timeline couldn’t load. Try another LIVE.";
        }
    }

    private async Task BuildSelectedAsync()
    {
        var selected = SelectedSession;
        var version = ++_buildVersion;
        Events.Clear();
        // Guid.Empty means LoadAsync has not yet resolved a creator, so nothing is loaded.
        if (selected is null || _creatorId == Guid.Empty) return;
        var memories = await _store.LoadMemoriesForTimelineAsync(
            _creatorId,
            selected.Recap.StartedAt,
            selected.Recap.EndedAt);
        var goals = await _store.LoadGoalsAsync(_creatorId);
        var session = await Task.Run(() => LiveTimelineBuilder.Build(
            selected.Recap,
            _history.Sessions,
            _history.LiveTypes,
            memories,
            goals));
        // The selection may have changed or a newer build may have started during the awaits; a
        // stale build is dropped so Events only ever shows the latest build of the current session.
        if (version != _buildVersion || SelectedSession?.SessionId != selected.SessionId) return;
        foreach (var item in session.Events) Events.Add(item);
    }
}
