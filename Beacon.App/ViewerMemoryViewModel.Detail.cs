/*
 * Loads the selected person's notes, tags, linked accounts and timeline, fills the account-linking
 * picker, and completes a deferred memory deletion. After each repository await, the code checks
 * that SelectedViewer still has the same id, so a reply for an earlier selection is dropped. The
 * Has* properties are refreshed by hand with OnPropertyChanged after the collections change.
 */
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;

namespace Beacon.App;

/// <summary>
/// What Memory knows about one selected person: their notes, tags, linked
/// accounts and recent activity, and the removal of a memory once its undo
/// window has passed.
/// </summary>
public sealed partial class ViewerMemoryViewModel
{
    [RelayCommand]
    private async Task FinalizePendingDeleteAsync()
    {
        // Pending state is taken and cleared, and the timer stopped, before any await, so a second
        // call returns early and the delete runs only once.
        var memory = _pendingDeleteMemory;
        if (memory is null) return;
        _pendingDeleteTimer.Stop();
        _pendingDeleteMemory = null;
        HasPendingMemoryDelete = false;
        var viewerIdToDelete = _pendingDeleteViewerId;

        try
        {
            await _repository.DeleteMemoryAsync(_creatorId, memory.Id);
            // The in-memory list is trimmed only after the repository delete succeeds.
            memory.Viewer?.Memories.Remove(memory);
            _viewerContext.NotifyMemoryChanged(viewerIdToDelete);
        }
        catch (Exception ex)
        {
            // On failure, the detail is reapplied only if that person is still selected.
            if (SelectedViewer?.Id == viewerIdToDelete)
                ApplyVisibleDetail(SelectedViewer);
            Status = $"That memory could not be deleted: {ex.Message}";
        }
    }

    private async Task LoadLinkCandidatesAsync(CancellationToken cancellationToken = default)
    {
        // Needs an open picker, a selected person and a creator id.
        if (!IsLinkPickerOpen || SelectedViewer is null || _creatorId == Guid.Empty) return;
        var viewerId = SelectedViewer.Id;

        var candidates = await _repository.SearchLinkCandidatesAsync(_creatorId, LinkSearch, viewerId, 25, cancellationToken);
        // Late results, arriving after cancellation or a change of selection, are discarded.
        if (SelectedViewer?.Id != viewerId || cancellationToken.IsCancellationRequested) return;

        LinkCandidates.Clear();
        // The creator's own account is removed, so fewer than 25 may show.
        foreach (var candidate in candidates.Where(x => !IsCreatorSelf(x))) LinkCandidates.Add(candidate);
        SelectedLinkCandidate = null;
        // For example, a search of " ana " with no matches shows “ana” trimmed, while an empty
        // search gets the no-people message.
        LinkStatus = LinkCandidates.Count == 0
            ? string.IsNullOrWhiteSpace(LinkSearch)
                ? "There are no other saved people available to link."
                : $"No other saved person matches “{LinkSearch.Trim()}”."
            : $"Choose the other account that belongs to {SelectedViewer!.DisplayName}.";
        OnPropertyChanged(nameof(HasLinkCandidates));
    }

    private async Task LoadSelectedDetailAsync(Guid? viewerId)
    {
        // Clearing and notifying first empties the panel at once, even when no person is selected.
        Notes.Clear(); Tags.Clear();
        CloseLinkPicker();
        LinkedAccounts.Clear();
        SelectedLinkedAccount = null;
        DisarmUnlink();
        LinkedAccountsSummary = string.Empty;
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(HasTags));
        OnPropertyChanged(nameof(HasLinkedAccounts));
        OnPropertyChanged(nameof(HasSeveralLinkedAccounts));
        if (viewerId is not Guid id || _creatorId == Guid.Empty)
        {
            await LoadSuggestionsAsync();
            return;
        }
        var notes = await _repository.GetNotesAsync(_creatorId, id);
        var tags = await _repository.GetTagsAsync(_creatorId, id);
        // Checked after each await so a late reply for an earlier person fills nothing.
        if (SelectedViewer?.Id != id) return;
        // These are the accounts the creator has already decided belong together.
        var accounts = await _repository.GetIdentitiesAsync(_creatorId, id);
        if (SelectedViewer?.Id != id) return;
        foreach (var note in notes) Notes.Add(note);
        foreach (var tag in tags) Tags.Add(tag);
        foreach (var account in accounts) LinkedAccounts.Add(account);
        // With no accounts, ProfileHandles keeps its earlier value.
        if (accounts.Count > 0) ProfileHandles = string.Join("   ", accounts.Select(x => $"{x.Platform} · {x.Username}"));
        // Three accounts give “3 accounts are linked as one person.”, while exactly one leaves the
        // summary empty.
        LinkedAccountsSummary = accounts.Count switch
        {
            0 => "No platform account on file for this person.",
            1 => string.Empty,
            _ => $"{accounts.Count} accounts are linked as one person."
        };
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(HasTags));
        OnPropertyChanged(nameof(HasLinkedAccounts));
        OnPropertyChanged(nameof(HasSeveralLinkedAccounts));
        await LoadSuggestionsAsync();
    }

    /// <summary>
    /// Shows one person and then selects one of their active memories, unless
    /// the selection moved to someone else while the person was loading.
    /// </summary>
    public async Task ShowMemoryAsync(Guid memoryId, Guid viewerId)
    {
        await ShowViewerAsync(viewerId);
        if (SelectedViewer?.Id != viewerId) return; // user navigated away
        // Null when the id is not among the active memories.
        SelectedMemory = ActiveMemories.FirstOrDefault(m => m.Id == memoryId);
    }

    /// <summary>
    /// Reloads one person and rebuilds the relationship timeline from their
    /// latest approved memories and activity, unless the selection moved on
    /// while the person was loading.
    /// </summary>
    private async Task LoadSelectedTimelineAsync(Guid viewerId)
    {
        var viewer = await _repository.GetViewerAsync(_creatorId, viewerId);
        if (viewer is null || SelectedViewer?.Id != viewerId) return;

        Engagement.Apply(viewer.Activities);
        Timeline.Clear();
        // Up to five newest unarchived memories come first, then up to five newest activities,
        // giving at most ten lines grouped by kind rather than merged by date.
        foreach (var memory in viewer.Memories.Where(x => !x.IsArchived).OrderByDescending(x => x.ApprovedAt).Take(5)) Timeline.Add($"{memory.ApprovedAt.ToLocalTime():MMM d} · Approved memory · {memory.Summary}");
        foreach (var activity in viewer.Activities.OrderByDescending(x => x.OccurredAt).Take(5)) Timeline.Add($"{activity.OccurredAt.ToLocalTime():MMM d} · {LiveProviderEventFeed.Label(activity.EventType)}");
        // The placeholder appears only when both sources gave nothing.
        if (Timeline.Count == 0) Timeline.Add("No relationship timeline entries yet.");
    }

    private enum DataSelection
    {
        None,
        Memory,
        Reminder,
        Note,
        Tag
    }
}
