/*
 * Reacts to changes in the view model's observable properties. It keeps the edit boxes in step
 * with the selected note and tag, restarts cancellable searches and refreshes privacy warnings and
 * the derived Has* flags. Moving the selection off an armed link or unlink candidate disarms it.
 * It also keeps the two activity-filter properties in step and queues list reloads when the other
 * filters change.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Media;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;

namespace Beacon.App;

public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    private static readonly MemoryCategory[] EverydaySubjects =
    [
        MemoryCategory.Pet, MemoryCategory.Hobby, MemoryCategory.Food, MemoryCategory.Family,
        MemoryCategory.Partner, MemoryCategory.Work, MemoryCategory.Goal, MemoryCategory.Story,
        MemoryCategory.Other
    ];

    partial void OnSelectedNoteChanged(ViewerNote? value)
    {
        // Clearing the selection empties the editor. HasSelectedNote is raised here because it is
        // derived from SelectedNote.
        EditingNoteText = value?.Text ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedNote));
    }

    partial void OnSelectedTagChanged(ViewerTag? value)
    {
        EditingTagName = value?.Name ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedTag));
    }

    partial void OnSearchChanged(string value)
    {
        // Every keystroke cancels the previous search's token and starts a new search with a fresh
        // source. The returned task is discarded.
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        _ = SearchAsync(_searchCancellation.Token);
    }

    /// <summary>
    /// The warning text is set when LooksSensitive matches and reset to empty otherwise.
    /// </summary>
    partial void OnManualMemorySummaryChanged(string value) => SensitiveWarning = LooksSensitive(value) ? "This may contain sensitive information. Save only with the viewer's privacy in mind." : string.Empty;

    partial void OnEditingMemorySummaryChanged(string value)
    {
        EditingMemoryPrivacyWarning = PrivacyWarningFor(value);
    }

    // MARK: - Link account

    partial void OnLinkSearchChanged(string value)
    {
        _linkSearchCancellation?.Cancel();
        // Same pattern as the main search: the old token is cancelled and a new one is handed to
        // the link search.
        _linkSearchCancellation = new CancellationTokenSource();
        _ = DebouncedLinkSearchAsync(_linkSearchCancellation.Token);
    }

    partial void OnSelectedLinkCandidateChanged(LinkCandidate? value)
    {
        // Moving to another candidate (or none at all) abandons a pending tap-to-confirm.
        if (_armedLinkCandidateId != null && value?.PersonId != _armedLinkCandidateId)
        {
            DisarmLink();
        }

        OnPropertyChanged(nameof(HasSelectedLinkCandidate));
    }

    partial void OnSelectedLinkedAccountChanged(ViewerPlatformIdentity? value)
    {
        // Same shape as the candidate guard above: a click on a *different*
        // account row (or no account at all) abandons a pending unlink.
        if (_armedUnlinkIdentityId != null && value?.Id != _armedUnlinkIdentityId)
        {
            DisarmUnlink();
        }

        OnPropertyChanged(nameof(HasSelectedLinkedAccount));
    }

    /// <summary>
    /// Each count backs a boolean flag, so a change in the count must also refresh that flag.
    /// </summary>
    partial void OnFollowUpCountChanged(int value) => OnPropertyChanged(nameof(HasFollowUps));
    partial void OnBirthdayCountChanged(int value) => OnPropertyChanged(nameof(HasBirthdays));
    partial void OnReturningCountChanged(int value) => OnPropertyChanged(nameof(HasReturningViewers));
    partial void OnActiveFilterChanged(string value)
    {
        OnPropertyChanged(nameof(HasActiveFilter));
        // ActiveFilter and SelectedActivityFilter mirror each other, and the inequality checks
        // stop them from feeding back forever. For example, setting ActiveFilter to "A" copies "A"
        // into SelectedActivityFilter. Its hook then sees that the value equals ActiveFilter and
        // skips ApplyFilterAsync.
        if (SelectedActivityFilter != value) SelectedActivityFilter = value;
    }

    partial void OnSelectedActivityFilterChanged(string value)
    {
        if (value != ActiveFilter) _ = ApplyFilterAsync(value);
    }
    partial void OnSelectedPlatformFilterChanged(string value) => QueueNewUiFilterReload();
    partial void OnSelectedTimeFilterChanged(string value) => QueueNewUiFilterReload();
    /// <summary>
    /// Reloads are suppressed while _loadingTagFilters is true, so filling the tag list doesn't
    /// trigger one.
    /// </summary>
    partial void OnSelectedTagFilterChanged(string value) { if (!_loadingTagFilters) QueueNewUiFilterReload(); }

    partial void OnSelectedMemoryHiddenFromLiveChanged(bool value)
    {
        // Only act on a real user toggle of the checkbox.
        if (_applyingSelection || SelectedMemory == null) return;
        _ = SetMemoryLiveVisibilityAsync(SelectedMemory, !value);
    }

    partial void OnShowAllMemoryColorsChanged(bool value)
    {
        ShowAllMemoryColorsLabel = value ? "Show fewer" : "Show all subjects";
        // Recolours from the cached subject colors instead of loading them again.
        FillMemoryColors(_storedSubjectColors);
    }

    /// <summary>
    /// Negated form of IsCreatorSelf, for use where a predicate is expected.
    /// </summary>
    private bool IsNotCreatorSelf(LinkCandidate candidate) => !IsCreatorSelf(candidate);
}
