/*
 * Handles the "linking" side of the viewer memory screen: the selected viewer's pending
 * suggestions, the creator's private nickname for that viewer, and merging or splitting platform
 * accounts between people. Commands that change data run their repository calls inside RunAsync,
 * which turns exceptions into Status text. After a change, they reload viewers by the affected
 * person's id. Linking and unlinking share a two-click pattern. The first click stores the chosen
 * id in an armed field and relabels the button. A second click with the same id does the work.
 * DisarmLink and DisarmUnlink reset that state.
 */
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    /// <summary>
    /// Fetches every pending suggestion for the creator and keeps only those for the selected
    /// viewer. With no viewer, the list is simply emptied. The previous selection survives if its
    /// id is still pending; otherwise the first suggestion is selected, or null when none remain.
    /// </summary>
    private async Task LoadSuggestionsAsync()
    {
        Guid? selectedId = SelectedSuggestion?.Id;
        Guid? viewerId = SelectedViewer?.Id;
        IReadOnlyList<MemorySuggestion> suggestions = viewerId is null
            ? []
            : (await _repository.GetPendingSuggestionsAsync(_creatorId)).Where(x => x.ViewerProfileId == viewerId).ToList();
        PendingSuggestions.Clear();
        foreach (MemorySuggestion suggestion in suggestions) PendingSuggestions.Add(suggestion);
        SelectedSuggestion = PendingSuggestions.FirstOrDefault(x => x.Id == selectedId) ?? PendingSuggestions.FirstOrDefault();
        HasPendingSuggestions = PendingSuggestions.Count > 0;
    }

    /// <summary>
    /// Reloads the viewers while keeping the current one, then selects the child named by childId
    /// in the single collection chosen by selection. The other three selections are set to null.
    /// For example, selection Memory with childId X selects memory X and clears the reminder, note
    /// and tag.
    /// </summary>
    private async Task ReloadSelectedAsync(Guid? childId = null, DataSelection selection = DataSelection.None)
    {
        if (SelectedViewer is null) return;
        Guid id = SelectedViewer.Id;
        await LoadViewersAsync(id);
        // A null childId returns here, so the four child selections stay as the reload left them.
        if (SelectedViewer is null || childId is null) return;
        // The list (and any open editor) must show the record the operator actually chose.
        SelectedMemory = selection == DataSelection.Memory
            ? SelectedViewer.Memories.FirstOrDefault(x => x.Id == childId) : null;
        SelectedReminder = selection == DataSelection.Reminder
            ? SelectedViewer.Reminders.FirstOrDefault(x => x.Id == childId) : null;
        SelectedNote = selection == DataSelection.Note
            ? Notes.FirstOrDefault(x => x.Id == childId) : null;
        SelectedTag = selection == DataSelection.Tag
            ? Tags.FirstOrDefault(x => x.Id == childId) : null;
    }

    /// <summary>
    /// A nickname that is not blank wins and is trimmed, so "  Sam " gives "Sam". A nickname of
    /// only spaces falls back to DisplayName.
    /// </summary>
    private static string NameOf(ViewerProfile viewer) => string.IsNullOrWhiteSpace(viewer.Nickname) ? viewer.DisplayName : viewer.Nickname.Trim();

    /// <summary>
    /// Sets, changes or removes the creator's private nickname for this person.
    /// </summary>
    [RelayCommand]
    private async Task SaveNicknameAsync()
    {
        if (SelectedViewer is null) return;
        // The person is captured before any await, so the save still targets this viewer even if
        // the selection changes while it runs.
        ViewerProfile person = SelectedViewer;
        string nickname = EditingNickname.Trim();
        await RunAsync(async () =>
        {
            // Blank input is stored as null, so this same path both sets and removes a nickname.
            person.Nickname = string.IsNullOrWhiteSpace(nickname) ? null : nickname;
            await _repository.UpdateViewerAsync(person);
            _viewerContext.NotifyMemoryChanged(person.Id);
            await LoadViewersAsync(person.Id);
            Status = string.IsNullOrWhiteSpace(nickname)
                ? $"Nickname removed. {person.DisplayName} is shown by their platform name again."
                : $"You now call this person {nickname}.";
        });
    }

    /// <summary>
    /// Deletes the nickname so the person is identified by their platform name again.
    /// </summary>
    [RelayCommand]
    private async Task RemoveNicknameAsync()
    {
        // Removal reuses the save path; the empty text is what makes SaveNicknameAsync clear the
        // nickname.
        EditingNickname = string.Empty;
        await SaveNicknameAsync();
    }

    /// <summary>
    /// Waits 200 ms before searching. If the token is cancelled during the wait or the load, the
    /// search ends quietly; any other error is reported in LinkStatus instead of propagating.
    /// </summary>
    private async Task DebouncedLinkSearchAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(200, cancellationToken);
            await LoadLinkCandidatesAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LinkStatus = $"Search failed safely: {exception.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenLinkPickerAsync()
    {
        if (SelectedViewer is null)
        {
            LinkStatus = Status = "Select a person on the Profile tab before linking accounts.";
            return;
        }

        IsLinkPickerOpen = true;
        LinkSearch = string.Empty;
        LinkStatus = $"Search for the other account, then confirm. {SelectedViewer.DisplayName} is the person who will be kept.";
        await LoadLinkCandidatesAsync();
    }

    [RelayCommand]
    private void CloseLinkPicker()
    {
        // Cancelling any pending debounced search stops it from refilling the candidate list after
        // the picker has closed.
        _linkSearchCancellation?.Cancel();
        IsLinkPickerOpen = false;
        LinkSearch = string.Empty;
        LinkCandidates.Clear();
        SelectedLinkCandidate = null;
        LinkStatus = string.Empty;
        // Disarming means that reopening the picker always needs two clicks again.
        // HasLinkCandidates is raised by hand because the list was cleared directly.
        DisarmLink();
        OnPropertyChanged(nameof(HasLinkCandidates));
    }

    /// <summary>
    /// True when any of the candidate's accounts matches the creator's own platform identity.
    /// </summary>
    private bool IsCreatorSelf(LinkCandidate candidate)
        => candidate.Accounts.Any(x => _identity.Matches(x.Platform, x.StablePlatformViewerId, x.Username));

    [RelayCommand]
    private async Task ConfirmLinkAsync()
    {
        if (SelectedViewer is null || SelectedLinkCandidate is null) return;
        ViewerProfile survivor = SelectedViewer;
        LinkCandidate candidate = SelectedLinkCandidate;

        // A candidate that is already the selected person is rejected before any arming happens.
        if (candidate.PersonId == survivor.Id)
        {
            LinkStatus = "That is already the same person.";
            return;
        }

        // Merging is irreversible, so confirming it is deliberate: the first click only
        // arms the button, and the operator has to choose the same person again.
        if (_armedLinkCandidateId != candidate.PersonId)
        {
            // Arming is keyed by PersonId. If the operator arms candidate A and then clicks B, B
            // is armed and nothing is merged; a merge needs two clicks in a row on B.
            _armedLinkCandidateId = candidate.PersonId;
            LinkAccountLabel = "Confirm link";
            LinkStatus = $"Click again to keep {survivor.DisplayName} and move {candidate.Name}'s accounts and history onto them. This cannot be undone from here.";
            return;
        }

        await RunAsync(async () =>
        {
            // The selected viewer is passed as the person to keep and the candidate as the one
            // merged into it.
            LinkPeopleResult result = await _repository.LinkPeopleAsync(_creatorId, survivor.Id, candidate.PersonId);
            if (!result.IsSuccess)
            {
                // A failed link is disarmed, so a retry again needs two clicks.
                DisarmLink();
                LinkStatus = Explain(result, candidate);
                Status = LinkStatus;
                return;
            }

            // CloseLinkPicker also disarms and clears the search before the survivor is reloaded.
            CloseLinkPicker();
            await LoadViewersAsync(survivor.Id);
            Status = $"{candidate.Name}'s accounts and history now belong to {survivor.DisplayName}.";
        });
    }

    /// <summary>
    /// Outcomes not listed here fall through to the generic "nothing was changed" message.
    /// </summary>
    private static string Explain(LinkPeopleResult result, LinkCandidate candidate) => result.Outcome switch
    {
        LinkPeopleOutcome.SamePerson => "That is already the same person.",
        LinkPeopleOutcome.UnknownDuplicate => $"{candidate.Name} is no longer on file, so nothing was changed.",
        LinkPeopleOutcome.UnknownPrimary => "The person to keep is no longer on file, so nothing was changed.",
        LinkPeopleOutcome.CreatorMismatch => "Those people belong to different communities and cannot be linked.",
        LinkPeopleOutcome.IdentityConflict => "Both people already hold the same platform account, so nothing was changed.",
        _ => "The link could not be completed. Nothing was changed.",
    };

    [RelayCommand]
    private async Task UnlinkAccountAsync()
    {
        if (SelectedViewer is null || SelectedLinkedAccount is null) return;
        ViewerPlatformIdentity account = SelectedLinkedAccount;
        ViewerProfile person = SelectedViewer;

        // With fewer than two accounts, unlinking would leave nothing behind, so it is refused
        // before arming.
        if (LinkedAccounts.Count < 2)
        {
            Status = "That is the only account this person has, so there is no link to undo.";
            return;
        }

        // Unlinking takes the same two-step confirmation as merging people does.
        if (_armedUnlinkIdentityId != account.Id)
        {
            // Keyed by the account's id, so choosing a different account re-arms for that account
            // instead of unlinking.
            _armedUnlinkIdentityId = account.Id;
            UnlinkAccountLabel = "Confirm unlink";
            Status = $"Click again to move {account.Platform} · {account.Username} onto a person of its own. {person.DisplayName} keeps every memory, note and follow-up already recorded.";
            return;
        }

        await RunAsync(async () =>
        {
            UnlinkIdentityResult result = await _repository.UnlinkIdentityAsync(_creatorId, account.Id);
            // Disarmed before the result is checked, so the next unlink needs two clicks whether
            // this one succeeded or not.
            DisarmUnlink();

            if (!result.IsSuccess)
            {
                // The repository's own message is preferred; the fixed text is used only when it
                // supplies none.
                Status = result.Message ?? "The account could not be unlinked. Nothing was changed.";
                return;
            }

            await LoadViewersAsync(person.Id);
            Status = $"{account.Platform} · {account.Username} is now a separate person. Nothing was deleted.";
        });
    }

    private void DisarmUnlink()
    {
        _armedUnlinkIdentityId = null;
        UnlinkAccountLabel = "Unlink account";
    }

    private void DisarmLink()
    {
        _armedLinkCandidateId = null;
        LinkAccountLabel = "Link this account";
    }

    /// <summary>
    /// Messages from ArgumentException and InvalidOperationException are shown as they are. Any
    /// other exception is prefixed with a database-failure sentence. No exception reaches the
    /// calling command.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    { try { await operation(); } catch (ArgumentException exception) { Status = exception.Message; } catch (InvalidOperationException exception) { Status = exception.Message; } catch (Exception exception) { Status = $"The local database operation failed safely: {exception.Message}"; } }

    /// <summary>
    /// Case-insensitive substring match against a fixed list of terms, so "Call her Phone Number
    /// later" returns true. A term inside a longer word also matches.
    /// </summary>
    private static bool LooksSensitive(string value) => new[] { "password", "ssn", "social security", "credit card", "diagnosed", "street address", "phone number", "email address" }.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
