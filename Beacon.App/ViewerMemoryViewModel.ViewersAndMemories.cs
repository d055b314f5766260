/*
 * Runs the viewer detail page: the memory colour pickers, the people filter, creating and deleting
 * viewers, editing memories and reminders, and a delayed memory delete with Undo. Most commands
 * capture what they need from the current selection, then make their store call, reload and set
 * Status inside RunAsync. Changes are announced through _viewerContext, and this view model
 * listens to the same context to reload its own lists. LoadAsync must run first: it sets
 * _creatorId, which the filter reload and the external refresh check, and it wires the event and
 * timer handlers. Both deletes need two clicks, and a deleted memory waits in _pendingDeleteMemory
 * until the timer tick or Undo.
 */
using System.Windows;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace Beacon.App;

public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    /// Lays the memory colour pickers out for the everyday kinds, or for
    /// every kind while the checkbox asks for all of them.
    private void FillMemoryColors(IReadOnlyDictionary<MemoryCategory, string> chosen)
    {
        // With the checkbox off, only subjects in EverydaySubjects are kept. In both cases the
        // order follows MemorySubjects.Choices, and a subject with no stored colour gets the
        // string default, null.
        var shown = ShowAllMemoryColors
            ? MemorySubjects.Choices.Select(static x => x.Subject)
            : MemorySubjects.Choices
                .Where(x => EverydaySubjects.Contains(x.Subject))
                .Select(static x => x.Subject);
        // Clearing first makes a checkbox toggle replace the rows rather than append a second set.
        MemoryTypeColors.Clear();
        foreach (var subject in shown)
        {
            MemoryTypeColors.Add(
                new MemorySubjectColorRow(subject, chosen.GetValueOrDefault(subject)));
        }
    }

    [RelayCommand]
    private async Task PickSubjectColorAsync(MemorySubjectColorRow? row)
    {
        // Without the colour store the colour cannot be saved, so the dialog is not even
        // opened.
        if (row is null || _subjectColorStore is null)
        {
            return;
        }

        // The current swatch is passed in as the starting colour. A null result means the picker
        // was dismissed. The owner window is null when there is no running application.
        var hex = ColorPickerWindow.Show(row.Swatch, Application.Current?.MainWindow);
        if (hex is null)
        {
            return; // put away without picking, so nothing changes
        }

        // Only the in-memory map changes here. ApplySubjectColorsAsync is what writes it to the
        // store.
        _storedSubjectColors[row.Subject] = hex;
        await ApplySubjectColorsAsync($"{row.Label} memories are now {hex}.");
    }

    [RelayCommand]
    private async Task ResetSubjectColorsAsync()
    {
        // Saving an empty map drops every custom colour, so every row is rebuilt with a null
        // colour.
        _storedSubjectColors = new Dictionary<MemoryCategory, string>();
        await ApplySubjectColorsAsync("Memory colours are back to the ones WelriTia ships.");
    }

    private async Task ApplySubjectColorsAsync(string status)
    {
        // Reset reaches here without checking the store, so without one only the in-memory map is
        // cleared, and nothing is saved or repainted.
        if (_subjectColorStore is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The save runs first. If it throws, the rest of the lambda is skipped, so the pickers
            // are not refilled and other pages are not told.
            await _subjectColorStore.SaveAsync(_storedSubjectColors);
            FillMemoryColors(_storedSubjectColors);
            // Rebuilding the rows repaints the Approved memories list beside the
            // pickers instead of waiting for a page change.
            RefreshMemoryRows();
            // Lets other pages that paint memory colours know they must redraw.
            _viewerContext.NotifyMemoryColorsChanged();
            Status = status;
        });
    }

    /// <summary>Re-add the memory rows so their colours repaint, keeping the selection.</summary>
    private void RefreshMemoryRows()
    {
        // An empty list has nothing to repaint.
        if (ActiveMemories.Count == 0)
        {
            return;
        }

        // The selection is captured before Clear so it can be put back on the same object once the
        // rows are re-added.
        var selected = SelectedMemory;
        // ToList takes a copy because the collection itself is about to be emptied.
        var snapshot = ActiveMemories.ToList();
        ActiveMemories.Clear();
        foreach (var memory in snapshot)
        {
            ActiveMemories.Add(memory);
        }

        SelectedMemory = selected;
    }

    public bool HasFollowUps => FollowUpCount > 0;
    public bool HasBirthdays => BirthdayCount > 0;
    public bool HasReturningViewers => ReturningCount > 0;
    /// <summary>
    /// Blank filters and both "All" spellings are normalised to "Everyone" by ApplyFilterAsync, so
    /// any of them counts as no filter.
    /// </summary>
    public bool HasActiveFilter => ActiveFilter != "Everyone";

    private void QueueNewUiFilterReload()
    {
        // Constructor assignment can happen before LoadAsync gives us the
        // creator id. In that case LoadAsync owns the first real load.
        if (_creatorId == Guid.Empty)
        {
            return;
        }

        // The task is discarded, but ReloadForNewUiFilterAsync catches its own exceptions and
        // reports them in Status.
        _ = ReloadForNewUiFilterAsync();
    }

    private async Task ReloadForNewUiFilterAsync()
    {
        try
        {
            await LoadViewersAsync();
        }
        catch (Exception ex)
        {
            Status = $"People filters could not update: {ex.Message}";
        }
    }

    private void ApplyVisibleDetail(ViewerProfile? viewer)
    {
        // Both lists are emptied first, so a null viewer leaves the detail pane with no memories
        // and no reminders.
        ActiveMemories.Clear();
        OpenReminders.Clear();
        if (viewer is null)
        {
            return;
        }

        // Archived memories are left out, and so is the one waiting for Undo, which keeps it
        // hidden even if the person is reloaded. Memories sort by category name (ordinal), newest
        // approval first within a category. For example, two memories of one category approved at
        // 10:00 and 12:00 list as 12:00, then 10:00.
        foreach (var memory in viewer.Memories
                     .Where(x => !x.IsArchived && x.Id != _pendingDeleteMemory?.Id)
                     .OrderBy(x => MemorySubjects.Name(x.Category), StringComparer.Ordinal)
                     .ThenByDescending(x => x.ApprovedAt))
        {
            ActiveMemories.Add(memory);
        }

        foreach (var reminder in viewer.Reminders
                     .Where(x => !x.IsResolved)
                     .OrderBy(x => x.DueAt ?? DateTimeOffset.MaxValue))
        {
            OpenReminders.Add(reminder);
        }
        // Raised because the memory count may have changed.
        OnPropertyChanged(nameof(HasApprovedMemories));
    }

    // "When" wording and its provenance, for the selected memory.
    private void ApplyMemoryDate(ViewerMemory? memory)
    {
        var occurrence = memory?.Occurrence;
        HasSelectedMemoryDate = occurrence is not null;
        // A dismissal counts only while its end time is still ahead. If the end time was
        // yesterday, dismissed is false and the button offers "Turn off reminders" again.
        var dismissed = occurrence?.EmphasisDismissedUntil is { } until
            && until > _clock.UtcNow;
        MemoryEmphasisLabel = dismissed
            ? "Turn reminders back on"
            : "Turn off reminders";
        MemoryDateSummary = memory is null
            ? string.Empty
            : MemoryCalendar.WhenText(occurrence, MemoryTemporal.TodayIn(_clock.UtcNow));
        // With no date, the text explains a removed date only when the source is Cleared, and is
        // empty otherwise. With a date, Manual gives the "set by you" text, and any other source
        // gives "read from what they said".
        MemoryDateSource = memory is null || occurrence is null
            ? memory is { TemporalSource: MemoryTemporalSource.Cleared }
                ? "You removed the date from this memory."
                : ""
            : memory.TemporalSource == MemoryTemporalSource.Manual
                ? "Set by you. Editing the wording won't change it."
                : "Read from what they said.";
        // An undated memory offers to add it. A dated one gets "Place" at Day precision and
        // "Change" at any other precision.
        MemoryCalendarActionLabel = occurrence is null
            ? "Add to Calendar"
            : occurrence.Precision == OccurrencePrecision.Day
                ? "Place in Calendar"
                : "Change in Calendar";
    }

    /// <summary>
    /// Blank wording never warns. Any other wording warns when the classifier returns anything
    /// other than None. The warning is only text and does not block a save.
    /// </summary>
    private static string PrivacyWarningFor(string summary)
        => !string.IsNullOrWhiteSpace(summary) &&
           MemoryPrivacyClassifier.Classify(summary) != SensitivityLevel.None
            ? "This wording matches WelriTia's privacy rules, so it won't be recalled or shown live even though it saves. Reword it if you want it usable again."
            : "";

    public bool HasSelectedMemory => SelectedMemory is not null;
    public bool HasApprovedMemories => ActiveMemories.Count > 0;
    public bool HasLinkedAccounts => LinkedAccounts.Count > 0;
    /// <summary>
    /// True only with two or more linked accounts.
    /// </summary>
    public bool HasSeveralLinkedAccounts => LinkedAccounts.Count > 1;
    public bool HasSelectedLinkedAccount => SelectedLinkedAccount is not null;
    public bool HasLinkCandidates => LinkCandidates.Count > 0;
    public bool HasSelectedLinkCandidate => SelectedLinkCandidate is not null;
    public bool HasNotes => Notes.Count > 0;
    public bool HasTags => Tags.Count > 0;
    public bool HasSelectedReminder => SelectedReminder is not null;
    public bool HasSelectedNote => SelectedNote is not null;
    public bool HasSelectedTag => SelectedTag is not null;

    /// <summary>
    /// Switch an approved memory between usable-live and remembered-only, then
    /// announce the change.
    /// </summary>
    private async Task SetMemoryLiveVisibilityAsync(ViewerMemory memory, bool surfaceLive)
    {
        // The flag is set on the memory object itself before RunAsync, so the repository update
        // writes the new value.
        memory.SurfaceLive = surfaceLive;
        await RunAsync(async () =>
        {
            await _repository.UpdateMemoryAsync(memory);
            _viewerContext.NotifyMemoryChanged(memory.ViewerProfileId);
            Status = surfaceLive
                ? "This memory can appear on the HUD again."
                : "Kept on the profile. It won't appear on the HUD on its own.";
        });
    }

    public async Task LoadAsync()
    {
        // The creator id comes first because the preference load, the viewer loads and the refresh
        // guards all depend on it.
        _creatorId = (await _creatorContext.GetViewerDataCreatorAsync()).Id;
        // Remembered choices come back before the page draws.
        await Engagement.LoadPreferencesAsync(_creatorId);

        _identity = await _identityStore.LoadAsync();
        await LoadMemoryColorsAsync();

        // These flags make each subscription happen once, so later LoadAsync calls do not add
        // duplicate handlers that would reload twice per change.
        if (!_viewerContextWired)
        {
            _viewerContextWired = true;
            // Refresh the people list whenever a memory changes elsewhere.
            _viewerContext.ViewerMemoryChanged += changedViewerId =>
            {
                // The event may be raised off the UI thread. The refresh runs directly on the UI
                // thread or when there is no application dispatcher, and otherwise is queued with
                // BeginInvoke.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.CheckAccess())
                {
                    _ = RefreshAfterExternalChangeAsync();
                }
                else
                {
                    dispatcher.BeginInvoke(() => RefreshAfterExternalChangeAsync());
                }
            };
        }
        if (!_pendingDeleteTimerWired)
        {
            _pendingDeleteTimerWired = true;
            // The tick stops the timer before finalizing, so each delete is finalized once rather
            // than on every interval.
            _pendingDeleteTimer.Tick += (_, _) =>
            {
                _pendingDeleteTimer.Stop();
                _ = FinalizePendingDeleteAsync();
            };
        }
        // Each load starts unfiltered with review closed, whatever was chosen before.
        _viewerFilter = "Everyone";
        ActiveFilter = "Everyone";
        IsReviewOpen = false;
        await LoadViewersAsync();
        await LoadSuggestionsAsync();
        var intelligence = await _memorySettingsStore.LoadAsync();
        ReviewSensitiveSuggestions = intelligence.SensitiveSuggestionHandling == SensitiveSuggestionHandling.SaveForReview;
        SuggestDateFollowUps = intelligence.AutoCreateFollowUpSuggestions;
        MemorySuggestionCategories.Clear();
        // One toggle is added per enum value, allowed or not, so the save can rebuild the allowed
        // set from the toggles alone.
        foreach (var category in Enum.GetValues<MemoryCategory>())
        {
            MemorySuggestionCategories.Add(new MemoryCategoryToggle(category, intelligence.IsAllowed(category)));
        }
    }

    private async Task RefreshAfterExternalChangeAsync()
    {
        // Skipped until LoadAsync has set the creator id.
        if (_creatorId == Guid.Empty)
        {
            return;
        }

        await LoadViewersAsync();
        await LoadSuggestionsAsync();
    }

    [RelayCommand]
    private async Task SaveMemoryPreferencesAsync()
    {
        // The stored settings are loaded first, so fields not edited on this page keep their
        // stored values when saved.
        var intelligence = await _memorySettingsStore.LoadAsync();
        intelligence.SensitiveSuggestionHandling = ReviewSensitiveSuggestions
            ? SensitiveSuggestionHandling.SaveForReview
            : SensitiveSuggestionHandling.DoNotSave;
        intelligence.AutoCreateFollowUpSuggestions = SuggestDateFollowUps;
        // The allowed set becomes exactly the ticked toggles. Unticking all of them saves an empty
        // set.
        intelligence.AllowedCategories = MemorySuggestionCategories
            .Where(x => x.IsAllowed)
            .Select(x => x.Category)
            .ToHashSet();
        await _memorySettingsStore.SaveAsync(intelligence);
        MemoryPreferenceStatus = "Memory suggestion preferences saved.";
    }

    public async Task ShowViewerAsync(Guid viewerId)
    {
        if (viewerId == Guid.Empty)
        {
            return;
        }
        _viewerFilter = "Everyone";
        ActiveFilter = "Everyone";
        // Another page intentionally asked for this person, so make sure the
        // list includes them before focusing the detail pane.
        await LoadViewersAsync(viewerId);
    }

    [RelayCommand]
    private async Task ApplyFilterAsync(string filter)
    {
        // Blank, "All" and "All viewers" all become "Everyone", and any other string passes
        // through as is. For example, "All viewers" gives "Everyone", so HasActiveFilter is false.
        _viewerFilter = string.IsNullOrWhiteSpace(filter) || filter == "All" || filter == "All viewers"
            ? "Everyone"
            : filter;
        ActiveFilter = _viewerFilter;
        await LoadViewersAsync();
    }

    [RelayCommand]
    private async Task CreateViewerAsync()
    {
        if (string.IsNullOrWhiteSpace(NewUsername))
        {
            Status = "Enter a username first.";
            return;
        }
        await RunAsync(async () =>
        {
            // A locally created person gets a platform id of "local:" plus a new Guid in N format
            // (32 hex digits, no dashes). The display name falls back to the trimmed username when
            // left blank.
            var viewer = new ViewerProfile { CreatorAccountId = _creatorId, Platform = Platform.Twitch, StablePlatformViewerId = $"local:{Guid.NewGuid():N}", Username = NewUsername.Trim(), DisplayName = string.IsNullOrWhiteSpace(NewDisplayName) ? NewUsername.Trim() : NewDisplayName.Trim() };
            await _repository.CreateViewerAsync(viewer);
            // Keep the dialog's values until the person is safely saved.
            NewUsername = NewDisplayName = string.Empty;
            // The new id is passed so the list loads with this person in it, as ShowViewerAsync
            // does.
            await LoadViewersAsync(viewer.Id);
            Status = "Viewer created and saved locally.";
        });
    }

    [RelayCommand]
    private async Task SaveViewerAsync()
    {
        if (SelectedViewer is null)
        {
            Status = "Select a person on the Profile tab first.";
            return;
        }
        await RunAsync(async () =>
        {
            await _repository.UpdateViewerAsync(SelectedViewer);
            await ReloadSelectedAsync();
            Status = "Viewer changes saved.";
        });
    }

    [RelayCommand]
    private async Task DeleteViewerAsync()
    {
        if (SelectedViewer is null)
        {
            Status = "Select a person on the Profile tab first.";
            return;
        }

        // The first click, or a click after choosing a different person, only arms the delete for
        // that id. Only a second click while the same id is armed deletes.
        if (_armedDeleteViewerId != SelectedViewer.Id)
        {
            _armedDeleteViewerId = SelectedViewer.Id;
            DeleteViewerLabel = "Confirm delete";
            Status = $"Click again to permanently delete {SelectedViewer.DisplayName} and everything remembered about them.";
            return;
        }

        // Captured so the final message can still name the person after SelectedViewer is cleared.
        var target = SelectedViewer;
        await RunAsync(async () =>
        {
            await _repository.DeleteViewerAsync(_creatorId, target.Id);
            // Disarming runs only after the repository delete returns, so a failed delete leaves
            // the button armed.
            DisarmDeleteViewer();
            SelectedViewer = null;
            await LoadViewersAsync();
            await LoadSuggestionsAsync();
            Status = $"{target.DisplayName} and all related local data were deleted.";
        });
    }

    private void DisarmDeleteViewer()
    {
        _armedDeleteViewerId = null;
        DeleteViewerLabel = "Delete viewer";
    }

    [RelayCommand]
    private async Task AddMemoryAsync()
    {
        if (SelectedViewer is null) { Status = "Select a person first."; return; }
        // Everything the save needs, captured now so reselecting a person
        // mid-save cannot send this memory to anyone else.
        var personId = SelectedViewer.Id;
        var text = ManualMemorySummary;
        var chosenCategory = ManualMemoryCategory;
        await RunAsync(async () =>
        {
            // The service gets the values captured above, not the live properties. The summary box
            // is cleared only after the save returns, so a failed save keeps the typed text.
            await new ManualMemoryService(_repository, _viewerContext).SaveAsync(
                _creatorId,
                personId,
                text,
                chosenCategory);
            ManualMemorySummary = string.Empty;
            await ReloadSelectedAsync();
            Status = "Memory saved.";
        });
    }

    [RelayCommand]
    private async Task UpdateMemoryAsync()
    {
        // Whitespace-only wording is ignored, so an edit cannot blank a memory.
        if (SelectedMemory is null || string.IsNullOrWhiteSpace(EditingMemorySummary)) return;
        var viewerId = SelectedMemory.ViewerProfileId;
        await RunAsync(async () =>
        {
            // The edits are written onto the selected object before the repository update saves
            // it.
            SelectedMemory.Summary = EditingMemorySummary.Trim();
            SelectedMemory.Category = EditingMemoryCategory;
            await _repository.UpdateMemoryAsync(SelectedMemory);
            // A changed sentence or colour should reach other pages without
            // waiting for the person list to refresh.
            _viewerContext.NotifyMemoryChanged(viewerId);
            await ReloadSelectedAsync(SelectedMemory.Id, DataSelection.Memory);
            Status = "Memory updated.";
        });
    }

    [RelayCommand]
    private void OpenMemoryInCalendar()
    {
        var memory = SelectedMemory;
        if (memory is null)
        {
            return;
        }
        // Open the calendar on the day the memory next falls on, if it has a date.
        var day = memory.Occurrence is { } occurrence
            ? MemoryCalendar.ProjectedSpan(occurrence, MemoryTemporal.TodayIn(_clock.UtcNow)).Start
            : (DateOnly?)null;
        CalendarRequested?.Invoke(memory.Id, memory.ViewerProfileId, day);
    }

    /// <summary>
    /// Asks the Calendar page to edit a memory: the memory, its person, and the
    /// day to show.
    /// </summary>
    public event Action<Guid, Guid, DateOnly?>? CalendarRequested;

    /// <summary>
    /// Turn reminders off (or back on) for the selected memory's date, and say
    /// what happened.
    /// </summary>
    [RelayCommand]
    private async Task ToggleMemoryEmphasisAsync()
    {
        var occurrence = SelectedMemory?.Occurrence;
        if (occurrence is null)
        {
            return;
        }
        var memoryId = SelectedMemory!.Id;
        var viewerId = SelectedMemory.ViewerProfileId;
        // The same dismissal test as ApplyMemoryDate, so the command does what the button label
        // says. A dismissed date is cleared by passing null. Otherwise reminders are paused until
        // resumeAt.
        var dismissed = occurrence.EmphasisDismissedUntil is { } until && until > _clock.UtcNow;
        var resumeAt = FollowUpLifecycle.EmphasisUntil(FollowUpDecision.Create, occurrence, _clock.UtcNow);
        await RunAsync(async () =>
        {
            await _repository.DismissMemoryEmphasisAsync(
                _creatorId,
                memoryId,
                dismissed ? null : resumeAt);
            _viewerContext.NotifyMemoryChanged(viewerId);
            await ReloadSelectedAsync(memoryId, DataSelection.Memory);
            Status = dismissed
                ? "Reminders for this date are back on."
                : "Reminders off for this date. The memory and its calendar entry stay.";
        });
    }

    [RelayCommand]
    private async Task DeleteMemoryAsync()
    {
        if (SelectedMemory is null)
        {
            return;
        }

        // Same two-click arming as deleting a viewer, keyed on the memory id.
        if (_armedDeleteMemoryId != SelectedMemory.Id)
        {
            _armedDeleteMemoryId = SelectedMemory.Id;
            DeleteMemoryLabel = "Confirm delete";
            Status = "Click again to delete this memory.";
            return;
        }

        var target = SelectedMemory;
        var viewerId = target.ViewerProfileId;
        DisarmDeleteMemory();
        // Only one memory waits for Undo at a time. Finish any earlier one
        // first instead of stacking several Undo opportunities.
        await FinalizePendingDeleteAsync();
        // Only the visible list changes here. The repository is untouched until the pending delete
        // is finalized.
        ActiveMemories.Remove(target);
        OnPropertyChanged(nameof(HasApprovedMemories));
        // Hidden right away; it stays a pending delete until the Undo window
        // closes.
        SelectedMemory = null;
        // Storing the target is what lets ApplyVisibleDetail keep it hidden if the person's detail
        // is rebuilt.
        _pendingDeleteMemory = target;
        _pendingDeleteViewerId = viewerId;
        HasPendingMemoryDelete = true;
        Status = "Memory deleted.";
        // Stop followed by Start restarts the Undo countdown for this delete.
        _pendingDeleteTimer.Stop();
        _pendingDeleteTimer.Start();
    }

    [RelayCommand]
    private void UndoDeleteMemory()
    {
        // Nothing to undo unless a delete is waiting.
        if (_pendingDeleteMemory is null)
        {
            return;
        }
        // The timer stops first so its tick cannot finalize the memory being restored.
        _pendingDeleteTimer.Stop();
        var viewerId = _pendingDeleteViewerId;
        _pendingDeleteMemory = null;
        HasPendingMemoryDelete = false;
        // The list is rebuilt only if the same person is still shown. With _pendingDeleteMemory
        // now null, the memory passes the filter again.
        if (SelectedViewer?.Id == viewerId)
        {
            ApplyVisibleDetail(SelectedViewer);
        }
        Status = "Memory restored.";
    }

    private void DisarmDeleteMemory()
    {
        _armedDeleteMemoryId = null;
        DeleteMemoryLabel = "Delete";
    }

    [RelayCommand]
    private async Task AddReminderAsync()
    {
        if (SelectedViewer is null || string.IsNullOrWhiteSpace(NewReminderText)) return;
        // The text is trimmed before saving. Change listeners get Guid.Empty if the selection was
        // cleared during the reload.
        await RunAsync(async () => { await _repository.AddReminderAsync(new ViewerReminder { CreatorAccountId = _creatorId, ViewerProfileId = SelectedViewer!.Id, Text = NewReminderText.Trim() }); NewReminderText = string.Empty; await ReloadSelectedAsync(); _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty); Status = "Reminder added."; });
    }

    [RelayCommand]
    private async Task UpdateReminderAsync()
    {
        if (SelectedReminder is null || string.IsNullOrWhiteSpace(EditingReminderText)) return;
        await RunAsync(async () => { SelectedReminder.Text = EditingReminderText.Trim(); await _repository.UpdateReminderAsync(SelectedReminder); await ReloadSelectedAsync(SelectedReminder.Id, DataSelection.Reminder); _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty); Status = "Reminder updated."; });
    }

    [RelayCommand]
    private async Task ToggleReminderResolvedAsync()
    {
        if (SelectedReminder is null) return;
        // Status reads IsResolved after the reload, so it reports the toggled state.
        await RunAsync(async () => { SelectedReminder.IsResolved = !SelectedReminder.IsResolved; await _repository.UpdateReminderAsync(SelectedReminder); await ReloadSelectedAsync(SelectedReminder.Id, DataSelection.Reminder); _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty); Status = SelectedReminder?.IsResolved == true ? "Reminder completed." : "Reminder reopened."; });
    }

    [RelayCommand]
    private async Task DeleteReminderAsync()
    {
        if (SelectedReminder is null) return;
        await RunAsync(async () => { await _repository.DeleteReminderAsync(_creatorId, SelectedReminder.Id); await ReloadSelectedAsync(); _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty); Status = "Reminder deleted."; });
    }
}
