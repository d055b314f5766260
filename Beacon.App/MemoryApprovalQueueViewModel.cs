/*
 * Drives a review queue of pending memory suggestions for the creator's viewers. LoadAsync fetches
 * the suggestions and the existing memories they may update, then shows the front one. Approve,
 * edit-approve, deny and snooze first take the card off the in-memory list, then save through a
 * one-permit semaphore; a failed save puts the suggestion back at the front. Whenever the shown
 * card changes, an optional interpretation pass runs without being awaited, and a generation
 * counter keeps only the newest result. A denial can be undone until any other action clears it.
 */
using System.Threading;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class MemoryApprovalQueueViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly IMemoryWorkflowService _workflow;
    private readonly CreatorContextService _creatorContext;
    private readonly ViewerContextNotifier _viewerContext;
    private readonly IMemoryInterpretationProvider? _interpretation;
    private readonly IMemoryIntelligenceSettingsStore? _memorySettings;
    /// <summary>
    /// Set by LoadAsync and passed to every repository and workflow call; UndoDenyAsync also
    /// refuses a suggestion whose CreatorAccountId differs from it.
    /// </summary>
    private Guid _creatorId;

    /// <summary>The active reading for the current suggestion; nothing surfaces without one.</summary>
    private ArbitratedInterpretation? _reading;

    /// <summary>
    /// Reset from Current.Category by ShowCurrent and editable on the card; approvals snapshot it
    /// at the click and AcceptAsync writes it to the new memory if it differs.
    /// </summary>
    [ObservableProperty]
    private MemoryCategory _approvalCategory = MemoryCategory.Unknown;

    /// <summary>Stale results are ignored so a slow reading never lands
    /// on the wrong card and the queue stays responsive.</summary>
    private int _readingGeneration;
    /// <summary>
    /// Token source for the reading in flight; the next InterpretCurrentAsync call cancels it
    /// before starting another.
    /// </summary>
    private CancellationTokenSource? _readingCancellation;
    /// <summary>
    /// Working queue. Index 0 is the shown card, Next rotates the list, and Advance and Reinsert
    /// remove and restore entries.
    /// </summary>
    private List<MemorySuggestion> _items = [];
    /// <summary>
    /// Existing memories keyed by Id, loaded only for viewer profiles that have a suggestion with a
    /// RelatedMemoryId; ShowUpdate and InterpretCurrentAsync look related memories up here.
    /// </summary>
    private Dictionary<Guid, ViewerMemory> _updateTargets = [];
    /// <summary>
    /// One permit, so saves and undo restores run one after another even when clicks arrive faster
    /// than the saves finish.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    public IReadOnlyList<MemorySubjectChoice> MemoryCategories => MemorySubjects.Choices;
    [ObservableProperty] private MemorySuggestion? _current;
    [ObservableProperty] private bool _hasCurrent;
    [ObservableProperty] private string _viewerName = "No memory selected";
    [ObservableProperty] private string _viewerUsername = string.Empty;
    [ObservableProperty] private string _viewerInitial = "?";
    [ObservableProperty] private string _progress = "0 of 0";
    [ObservableProperty] private string _editedSummary = string.Empty;
    [ObservableProperty] private string _confirmation = string.Empty;
    [ObservableProperty] private bool _hasUndoableDenial;
    /// <summary>
    /// The most recently denied suggestion, kept so Undo can restore it; ForgetUndoableDenial
    /// clears it at the start of every other action.
    /// </summary>
    private MemorySuggestion? _undoableDenial;

    [ObservableProperty] private bool _isUpdate;
    [ObservableProperty] private string _updateKindLabel = string.Empty;
    [ObservableProperty] private string _updateExistingSummary = string.Empty;
    [ObservableProperty] private string _updateExistingDate = string.Empty;
    [ObservableProperty] private string _updateChangeLine = string.Empty;
    [ObservableProperty] private string _primaryActionLabel = "Approve";
    [ObservableProperty] private string _interpretationAdvisory = string.Empty;

    /// <summary>
    /// With no interpretation provider or no settings store, no reading is ever produced and the
    /// advisory stays empty.
    /// </summary>
    public MemoryApprovalQueueViewModel(IBeaconRepository repository, IMemoryWorkflowService workflow, CreatorContextService creatorContext, ViewerContextNotifier viewerContext, IMemoryInterpretationProvider? interpretation = null, IMemoryIntelligenceSettingsStore? memorySettings = null)
    {
        _repository = repository;
        _workflow = workflow;
        _creatorContext = creatorContext;
        _viewerContext = viewerContext;
        _interpretation = interpretation;
        _memorySettings = memorySettings;
    }

    public event Action? CloseRequested;
    public event Action<Guid>? ViewerRequested;

    /// <summary>
    /// Order matters here: _creatorId must be set before the repository call, and _updateTargets
    /// must be filled before ShowCurrent so ShowUpdate can find related memories.
    /// </summary>
    public async Task LoadAsync()
    {
        ForgetUndoableDenial();
        CreatorAccount creator = await _creatorContext.GetViewerDataCreatorAsync();
        _creatorId = creator.Id;
        IReadOnlyList<MemorySuggestion> pendingSuggestions = await _repository.GetPendingSuggestionsAsync(_creatorId);
        _items = [.. pendingSuggestions];
        _updateTargets = await LoadUpdateTargetsAsync();
        ShowCurrent();
        await InterpretCurrentAsync();
    }

    /// <summary>Re-reads the front suggestion and surfaces its reading only
    /// when it earns it; the default path spends no model call.</summary>
    private async Task InterpretCurrentAsync()
    {
        // The counter is bumped before any await, so a call still awaiting its model result sees a
        // mismatch and drops that result.
        int generation = ++_readingGeneration;
        _readingCancellation?.Cancel();
        _reading = null;
        InterpretationAdvisory = string.Empty;
        if (_interpretation is null || _memorySettings is null || Current is not { } suggestion)
        {
            _readingCancellation = null;
            return;
        }

        CancellationTokenSource cancellation = new();
        _readingCancellation = cancellation;
        try
        {
            MemoryIntelligenceSettings settings = await _memorySettings.LoadAsync();
            string text = $"{suggestion.ProposedSummary} {suggestion.Details}".Trim();
            MemoryFacets facets = MemoryFacetExtractor.Extract(
                suggestion.ProposedSummary, suggestion.Details, suggestion.Category);
            // Dates are resolved only when the classifier says the text earns an occurrence;
            // otherwise the escalation check gets null.
            TemporalReading? dates = MemoryEventContextClassifier.EarnsAnOccurrence(text)
                ? TemporalResolver.Resolve(text, suggestion.DetectedAt, TimeZoneInfo.Local)
                : null;
            // A related match exists only when the related memory was actually loaded into
            // _updateTargets; it is always passed as a correction with an empty fourth value.
            MemoryUpdateMatch? relatedMatch = suggestion.RelatedMemoryId is { } relatedId
                && _updateTargets.TryGetValue(relatedId, out ViewerMemory? related)
                ? new MemoryUpdateMatch(related.Id, MemoryUpdateKind.Corrects, related.Summary, string.Empty)
                : null;
            InterpretationEscalation escalation = MemoryInterpretationEscalation.Evaluate(
                suggestion.OriginalSourceMessage, settings, _interpretation.IsConfigured, facets, dates, relatedMatch);
            // When escalation is not warranted, no model call is made and _reading stays null,
            // which leaves the card on its plain reading.
            if (!escalation.Escalate) return;
            // Only a contradiction check gets candidates: up to five loaded memories of the same
            // viewer profile, taken in dictionary order.
            List<InterpretationCandidate> candidates = escalation.Task == MemoryInterpretationTask.Contradiction
                ? _updateTargets.Values.Where(x => x.ViewerProfileId == suggestion.ViewerProfileId).Take(5)
                    .Select(x => new InterpretationCandidate(x.Id, x.Summary)).ToList()
                : [];
            MemoryInterpretation model = await _interpretation.InterpretAsync(new MemoryInterpretationRequest(
                escalation.Task, suggestion.OriginalSourceMessage, suggestion.DetectedAt,
                TimeZoneInfo.Local.Id, candidates), cancellation.Token);
            // Checked after the model call because the user may have moved to another card while
            // it ran.
            if (generation != _readingGeneration) return;
            _reading = MemoryInterpretationArbiter.Apply(
                MemoryEventContextClassifier.Classify(text), facets,
                suggestion.RelatedMemoryId, model, candidates);
            // The reading is kept even if the card changed, but the advisory text only shows while
            // this exact suggestion object is still current.
            if (ReferenceEquals(Current, suggestion)) InterpretationAdvisory = _reading.Advisory;
        }
        catch (Exception ex)
        {
            // The card falls back to the deterministic reading (no offer).
            System.Diagnostics.Debug.WriteLine($"Approval reading unavailable: {ex.Message}");
            // Cancellation from a newer call also lands here; the guard makes sure a stale failure
            // never clears the newer call's reading.
            if (generation == _readingGeneration) _reading = null;
        }
    }

    private async Task<Dictionary<Guid, ViewerMemory>> LoadUpdateTargetsAsync()
    {
        // Distinct profile ids, so each profile's memories load once; a failed profile is logged
        // and skipped, leaving its suggestions shown as plain approvals.
        List<Guid> relatedProfiles = [.. _items
            .Where(x => x.RelatedMemoryId is not null)
            .Select(x => x.ViewerProfileId).Distinct()];
        Dictionary<Guid, ViewerMemory> targets = [];
        foreach (Guid profileId in relatedProfiles)
        {
            try
            {
                foreach (ViewerMemory memory in await _repository.GetMemoriesAsync(_creatorId, profileId))
                    targets[memory.Id] = memory;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Update-target load failed for {profileId}: {ex.Message}");
            }
        }

        return targets;
    }

    [RelayCommand]
    private async Task ApproveAsync()
    {
        // The card leaves the queue before the save, so the next card appears at once; a failed
        // save reinserts it through PersistAsync. The viewer-changed notice fires whether or not
        // the save worked.
        MemorySuggestion? target = Current;
        if (target is null) return;
        // High-sensitivity suggestions cannot be approved plainly; they need an edit first. The edit
        // text itself is not saved here; only EditApprove saves it.
        if (target.SensitivityLevel == SensitivityLevel.High)
        {
            Confirmation = "This memory needs an edit before approval.";
            return;
        }

        ForgetUndoableDenial();
        // The reading and category are snapshotted at the click and applied
        // after the memory exists.
        ArbitratedInterpretation? reading = _reading;
        MemoryCategory category = ApprovalCategory;
        Advance(target, "Memory approved.");
        await PersistAsync(async () => await AcceptAsync(target, null, reading, category), target);
        _viewerContext.NotifyMemoryChanged(target.ViewerProfileId);
    }

    private async Task<bool> AcceptAsync(MemorySuggestion target, string? editedSummary, ArbitratedInterpretation? reading, MemoryCategory category = MemoryCategory.Unknown)
    {
        // A null memory returns false, which makes PersistAsync put the suggestion back at the
        // front.
        ViewerMemory? memory = await _workflow.AcceptAsync(_creatorId, target.Id, editedSummary);
        if (memory is null) return false;

        if (category != memory.Category)
        {
            memory.Category = category;
            await _repository.UpdateMemoryAsync(memory);
        }

        // Any event context in the snapshotted reading clears the memory's occurrence to empty
        // values with no recurrence.
        if (reading is not null && reading.EventContext != MemoryEventContext.None)
            await _repository.SetMemoryOccurrenceAsync(_creatorId, memory.Id, null, null, OccurrenceRecurrence.None);
        return true;
    }

    [RelayCommand]
    private async Task EditApproveAsync()
    {
        MemorySuggestion? target = Current;
        // A blank edit does nothing and shows no message.
        if (target is null || string.IsNullOrWhiteSpace(EditedSummary)) return;

        ForgetUndoableDenial();
        string edit = EditedSummary.Trim();
        ArbitratedInterpretation? reading = _reading;
        MemoryCategory category = ApprovalCategory;
        Advance(target, "Edited memory approved.");
        await PersistAsync(async () => await AcceptAsync(target, edit, reading, category), target);
        _viewerContext.NotifyMemoryChanged(target.ViewerProfileId);
    }

    [RelayCommand]
    private async Task DenyAsync()
    {
        MemorySuggestion? target = Current;
        if (target is null) return;

        ForgetUndoableDenial();
        // The undo slot is filled before Advance so the Undo control is available while the save
        // is still running.
        _undoableDenial = target;
        HasUndoableDenial = true;
        Advance(target, "Suggestion denied. Nothing was saved.");
        // If the save fails, the suggestion is back in the queue, so the undo slot is cleared, but
        // only if it still holds this suggestion and not a later denial.
        if (!await PersistAsync(async () =>
        {
            await _workflow.DenyAsync(_creatorId, target.Id);
            return true;
        }, target) && ReferenceEquals(_undoableDenial, target))
            ForgetUndoableDenial();
        _viewerContext.NotifyMemoryChanged(target.ViewerProfileId);
    }

    [RelayCommand]
    private async Task UndoDenyAsync()
    {
        MemorySuggestion? target = _undoableDenial;
        if (target is null || target.CreatorAccountId != _creatorId) return;

        ForgetUndoableDenial();
        // Taking the gate makes the restore wait for any save still running, including the denial
        // it undoes.
        await _persistGate.WaitAsync();
        try
        {
            await _repository.UpdateSuggestionAsync(target);
            // The restored suggestion goes to the front only if a failed save has not already put
            // it back, so it never appears twice.
            if (!_items.Contains(target)) _items.Insert(0, target);
            Confirmation = "Suggestion restored.";
            ShowCurrent();
            _ = InterpretCurrentAsync();
            _viewerContext.NotifyMemoryChanged(target.ViewerProfileId);
        }
        catch (Exception ex)
        {
            // On failure the undo slot is filled again so the user can retry.
            _undoableDenial = target;
            HasUndoableDenial = true;
            System.Diagnostics.Debug.WriteLine($"Restoring a denied suggestion failed: {ex.Message}");
            Confirmation = "That didn't restore just now. Try Undo again.";
        }
        finally
        {
            _persistGate.Release();
        }
    }

    [RelayCommand]
    private async Task SnoozeAsync()
    {
        MemorySuggestion? target = Current;
        if (target is null) return;

        ForgetUndoableDenial();
        Advance(target, "Suggestion snoozed until tomorrow.");
        await PersistAsync(async () =>
        {
            // A fixed 24 hours from now in UTC, not the next calendar day: a snooze at 22:00 UTC
            // ends at 22:00 UTC the next day.
            DateTimeOffset tomorrow = DateTimeOffset.UtcNow.AddDays(1);
            await _workflow.SnoozeAsync(_creatorId, target.Id, tomorrow);
            return true;
        }, target);
        _viewerContext.NotifyMemoryChanged(target.ViewerProfileId);
    }

    [RelayCommand]
    private void Next()
    {
        ForgetUndoableDenial();
        // Rotation moves the front card to the back: [A, B, C] becomes [B, C, A]. With zero or one
        // item nothing changes and no new reading starts.
        if (_items.Count > 1)
        {
            _items.Add(_items[0]);
            _items.RemoveAt(0);
            ShowCurrent();
            _ = InterpretCurrentAsync();
        }
    }

    [RelayCommand]
    private void ReviewLater()
    {
        ForgetUndoableDenial();
        CloseRequested?.Invoke();
    }

    private void ForgetUndoableDenial()
    {
        _undoableDenial = null;
        HasUndoableDenial = false;
    }

    private void Advance(MemorySuggestion target, string message)
    {
        // Removal uses List.Remove, so the list decides which entry matches target.
        _items.Remove(target);
        Confirmation = message;
        ShowCurrent();
        _ = InterpretCurrentAsync();
    }

    /// <summary>
    /// Returns true only when the callback returned true without throwing; either failure puts the
    /// target back in the queue.
    /// </summary>
    private async Task<bool> PersistAsync(Func<Task<bool>> persist, MemorySuggestion target)
    {
        // One decision persists at a time, so rapid approvals and a concurrent
        // refresh cannot race on the same graph (EF tracking isn't thread-safe).
        bool succeeded = false;
        await _persistGate.WaitAsync();
        try
        {
            succeeded = await persist();
            if (!succeeded) Reinsert(target);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Saving a memory decision failed: {ex.Message}");
            Reinsert(target);
        }
        finally
        {
            _persistGate.Release();
        }

        return succeeded;
    }

    /// <summary>
    /// Puts the failed suggestion back at the front so it becomes the shown card again. Unlike
    /// Advance, it starts no new reading.
    /// </summary>
    private void Reinsert(MemorySuggestion target)
    {
        if (!_items.Contains(target)) _items.Insert(0, target);
        Confirmation = "That didn't save just now - it's back in your queue. Try again.";
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        Current = _items.FirstOrDefault();
        HasCurrent = Current is not null;
        // The last decision resolved to nothing: say so plainly instead of
        // calling a finished queue "1 suggestions".
        Progress = Current is null
            ? "All caught up"
            : _items.Count == 1 ? "Last one" : $"{_items.Count} to review";
        // With no current card, the fallback name is also what ViewerInitial takes its first
        // letter from.
        ViewerName = Current?.Viewer?.DisplayName ?? "No pending memories";
        // A stored leading "@" is trimmed before one is added, so "@sam" and "sam" both show as
        // "@sam".
        ViewerUsername = string.IsNullOrWhiteSpace(Current?.Viewer?.Username) ? string.Empty : "@" + Current.Viewer.Username.TrimStart('@');
        ViewerInitial = string.IsNullOrWhiteSpace(ViewerName) ? "?" : ViewerName.Trim()[..1].ToUpperInvariant();
        EditedSummary = Current?.ProposedSummary ?? string.Empty;
        ApprovalCategory = Current?.Category ?? MemoryCategory.Unknown;
        ShowUpdate();
        // Raised on every display of a card, including reinserts and restores, so listeners may
        // receive the same profile again.
        if (Current is not null) ViewerRequested?.Invoke(Current.ViewerProfileId);
    }

    private void ShowUpdate()
    {
        // An update view is built only when the related memory is in _updateTargets; otherwise the
        // card falls back to a plain "Approve" action.
        MemoryUpdateReview? review = Current is { RelatedMemoryId: { } related }
            && _updateTargets.TryGetValue(related, out ViewerMemory? target)
            ? MemoryUpdateReviewBuilder.Build(Current, target, TimeZoneInfo.Local)
            : null;
        IsUpdate = review is not null;
        UpdateKindLabel = review?.KindLabel ?? string.Empty;
        UpdateExistingSummary = review?.ExistingSummary ?? string.Empty;
        UpdateExistingDate = review?.ExistingDate ?? string.Empty;
        UpdateChangeLine = review?.ChangeLine ?? string.Empty;
        PrimaryActionLabel = review?.ActionLabel ?? "Approve";
    }
}
