/*
 * Backs a creator's viewer memory screen. Notes and tags are added, edited and removed through the
 * repository, and pending suggestions are accepted, edited then accepted, denied, snoozed or
 * suppressed by category through the workflow. Most commands reload the selected viewer and, for
 * suggestions, the suggestion list, then call NotifyMemoryChanged with the affected viewer's id
 * and set Status. LoadViewersAsync rebuilds the viewer list from the current search, refreshes the
 * headline counts and tag filter options, then narrows the list by filter, platform, time window
 * and tag. SearchAsync delays that load by 200 ms, and OpenReview and CloseReview switch the
 * filter through ApplyFilterCommand.
 */
using Beacon.Core;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>Creator-only viewer memory and consent-gated suggestion review.</summary>
public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    /// <summary>
    /// Does nothing when no viewer is selected or the text is blank, and trims the text before
    /// saving. The reload passes no id, so the new note is not reselected. NewNoteText is cleared
    /// only after the repository call returns.
    /// </summary>
    [RelayCommand]
    private async Task AddNoteAsync()
    {
        if (SelectedViewer == null || string.IsNullOrWhiteSpace(NewNoteText)) return;
        await RunAsync(async () =>
        {
            await _repository.AddNoteAsync(new ViewerNote { CreatorAccountId = _creatorId, ViewerProfileId = SelectedViewer.Id, Text = NewNoteText.Trim() });
            NewNoteText = string.Empty;
            await ReloadSelectedAsync(null, DataSelection.None);
            // Passes Guid.Empty if the reload left no viewer selected.
            _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty);
            Status = "Note saved.";
        });
    }

    /// <summary>
    /// The selected note is changed in memory before the save, so it already holds the trimmed text
    /// even if UpdateNoteAsync throws. Reloading with the note id and DataSelection.Note asks for
    /// that note to be selected again.
    /// </summary>
    [RelayCommand]
    private async Task UpdateNoteAsync()
    {
        if (SelectedNote == null || string.IsNullOrWhiteSpace(EditingNoteText)) return;
        await RunAsync(async () =>
        {
            SelectedNote.Text = EditingNoteText.Trim();
            await _repository.UpdateNoteAsync(SelectedNote);
            await ReloadSelectedAsync(SelectedNote.Id, DataSelection.Note);
            _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty);
            Status = "Note updated.";
        });
    }

    [RelayCommand]
    private async Task DeleteNoteAsync()
    {
        // Deletion is scoped by creator id as well as note id.
        if (SelectedNote == null) return;
        await RunAsync(async () =>
        {
            await _repository.DeleteNoteAsync(_creatorId, SelectedNote.Id);
            await ReloadSelectedAsync(null, DataSelection.None);
            _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty);
            Status = "Note deleted.";
        });
    }

    /// <summary>
    /// Unlike the note commands, this command sets Status to explain why nothing was added.
    /// </summary>
    [RelayCommand]
    private async Task AddTagAsync()
    {
        if (SelectedViewer == null)
        {
            Status = "Select a person first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(NewTagName))
        {
            Status = "Enter a tag first.";
            return;
        }

        // The viewer id and trimmed name are captured before RunAsync, so the tag is written for
        // the viewer selected when the command started.
        var personId = SelectedViewer.Id;
        var tagName = NewTagName.Trim();

        await RunAsync(async () =>
        {
            await _repository.AddTagAsync(new ViewerTag
            {
                CreatorAccountId = _creatorId,
                ViewerProfileId = personId,
                Name = tagName
            });

            NewTagName = string.Empty;
            await ReloadSelectedAsync(null, DataSelection.None);
            _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty);
            Status = "Tag added.";
        });
    }

    /// <summary>
    /// Follows UpdateNoteAsync: it changes the selected tag in place, saves it, then reloads with
    /// that tag selected again.
    /// </summary>
    [RelayCommand]
    private async Task UpdateTagAsync()
    {
        if (SelectedTag == null || string.IsNullOrWhiteSpace(EditingTagName)) return;
        await RunAsync(async () =>
        {
            SelectedTag.Name = EditingTagName.Trim();
            await _repository.UpdateTagAsync(SelectedTag);
            await ReloadSelectedAsync(SelectedTag.Id, DataSelection.Tag);
            _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty);
            Status = "Tag updated.";
        });
    }

    [RelayCommand]
    private async Task DeleteTagAsync()
    {
        if (SelectedTag == null) return;
        await RunAsync(async () =>
        {
            await _repository.DeleteTagAsync(_creatorId, SelectedTag.Id);
            await ReloadSelectedAsync(null, DataSelection.None);
            _viewerContext.NotifyMemoryChanged(SelectedViewer?.Id ?? Guid.Empty);
            Status = "Tag removed.";
        });
    }

    [RelayCommand]
    private async Task AcceptSelectedAsync()
    {
        if (SelectedSuggestion == null) return;
        // The viewer id is captured before the workflow call, so the notification goes to the
        // suggestion's viewer whatever the reloads select afterwards.
        var viewerId = SelectedSuggestion.ViewerProfileId;
        await RunAsync(async () =>
        {
            // A null result means the suggestion was already resolved, and then no memory-changed
            // notification is sent.
            var accepted = await _workflow.AcceptAsync(_creatorId, SelectedSuggestion.Id);
            Status = accepted == null ? "This suggestion was already resolved." : "Suggestion accepted as a private memory.";
            if (accepted != null)
            {
                _viewerContext.NotifyMemoryChanged(viewerId);
            }
            await LoadSuggestionsAsync();
            await ReloadSelectedAsync();
        });
    }

    [RelayCommand]
    private async Task EditAndAcceptAsync()
    {
        // Works like AcceptSelectedAsync but passes the edited summary. A blank edit is ignored.
        if (SelectedSuggestion == null || string.IsNullOrWhiteSpace(EditedSuggestionSummary)) return;
        var viewerId = SelectedSuggestion.ViewerProfileId;
        await RunAsync(async () =>
        {
            var accepted = await _workflow.AcceptAsync(_creatorId, SelectedSuggestion.Id, EditedSuggestionSummary);
            Status = accepted == null ? "This suggestion was already resolved." : "Edited suggestion accepted.";
            if (accepted != null)
            {
                _viewerContext.NotifyMemoryChanged(viewerId);
            }
            await LoadSuggestionsAsync();
            await ReloadSelectedAsync();
        });
    }

    [RelayCommand]
    private async Task DenySelectedAsync()
    {
        if (SelectedSuggestion == null) return;
        var deniedFor = SelectedSuggestion.ViewerProfileId;
        await RunAsync(async () =>
        {
            // Unlike accept, the notification is sent without checking any result from DenyAsync.
            await _workflow.DenyAsync(_creatorId, SelectedSuggestion.Id);
            Status = "Suggestion denied. No memory was created.";
            _viewerContext.NotifyMemoryChanged(deniedFor);
            await LoadSuggestionsAsync();
            await ReloadSelectedAsync();
        });
    }

    [RelayCommand]
    private async Task SnoozeSelectedAsync()
    {
        if (SelectedSuggestion == null) return;
        var snoozedFor = SelectedSuggestion.ViewerProfileId;
        // The snooze ends one day after the current UTC time from DateTimeOffset.UtcNow.
        // Afterwards only the suggestion list is reloaded, not the selected viewer.
        await _workflow.SnoozeAsync(_creatorId, SelectedSuggestion.Id, DateTimeOffset.UtcNow.AddDays(1));
        Status = "Suggestion snoozed until tomorrow.";
        _viewerContext.NotifyMemoryChanged(snoozedFor);
        await LoadSuggestionsAsync();
    }

    [RelayCommand]
    private async Task SuppressSelectedCategoryAsync()
    {
        if (SelectedSuggestion == null) return;
        var category = SelectedSuggestion.Category;
        var suppressedFor = SelectedSuggestion.ViewerProfileId;
        // The category is suppressed for this viewer first, and then the suggestion on screen is
        // denied so it is resolved as well. The category is captured first so the status message
        // can name it.
        await _workflow.SuppressCategoryAsync(_creatorId, suppressedFor, category);
        await _workflow.DenyAsync(_creatorId, SelectedSuggestion.Id);
        Status = $"{category} suggestions disabled for this viewer.";
        _viewerContext.NotifyMemoryChanged(suppressedFor);
        await LoadSuggestionsAsync();
        await ReloadSelectedAsync();
    }

    [RelayCommand]
    private async Task ExportViewerAsync()
    {
        if (SelectedViewer == null) return;
        await RunAsync(async () =>
        {
            // CreateDirectory does nothing if the directory already exists. The file name uses the
            // username and a local-time yyyyMMdd-HHmmss stamp, so two exports for the same
            // username in the same second share a path, and WriteAllTextAsync overwrites the
            // first.
            var dir = WelriTiaPaths.DocumentsExports;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{SelectedViewer.Username}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            var json = await _repository.ExportViewerAsync(_creatorId, SelectedViewer.Id);
            await File.WriteAllTextAsync(path, json);
            Status = "Exported to " + path;
        });
    }

    /// <summary>
    /// If the token is cancelled during the 200 ms delay, Task.Delay throws, the exception is
    /// swallowed and no load happens. Any other exception becomes a Status message instead of
    /// propagating.
    /// </summary>
    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(200, cancellationToken);
            await LoadViewersAsync(cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Status = "Search failed safely: " + ex.Message;
        }
    }

    private async Task LoadViewersAsync(Guid? selectId = null, CancellationToken cancellationToken = default)
    {
        // With no creator id, nothing loads and the current list stays unchanged.
        if (_creatorId == Guid.Empty) return;
        // An explicit selectId takes precedence. Otherwise the current selection's id is carried
        // across the reload.
        var selectedId = selectId ?? SelectedViewer?.Id;
        var viewers = await _repository.GetViewersAsync(_creatorId, Search, cancellationToken);
        var everyone = CreatorOwnershipRules.ExcludeCreatorSelf(viewers, _identity).ToList();
        var pendingByViewer = await _repository.CountPendingSuggestionsByViewerAsync(_creatorId, cancellationToken);
        var allTags = await _repository.GetTagsAsync(_creatorId, cancellationToken);
        RefreshTagFilterOptions(allTags);
        var selectedTagFilter = SelectedTagFilter;
        var all = everyone;
        var now = _clock.UtcNow;
        // These counts are taken over the unfiltered list, so they do not change when a filter,
        // platform, time window or tag is chosen.
        FollowUpCount = all.Count(x => x.Reminders.Any(r => !r.IsResolved));
        // A birthday is any unarchived memory whose summary contains "birthday", ignoring case.
        // HasBirthday uses the same test.
        BirthdayCount = all.Count(x => x.Memories.Any(m => !m.IsArchived && m.Summary.Contains("birthday", StringComparison.OrdinalIgnoreCase)));
        ReturningCount = all.Count(x => x.TotalSessionsSeen > 1);
        PendingSuggestionCount = await _repository.CountPendingSuggestionsAsync(_creatorId, cancellationToken);
        // Both counts come from ViewerActivity, so the subtitle count and the
        // "Inactive" filter agree about who is inactive.
        ActiveCount = ViewerActivity.Active(all, now).Count;
        InactiveCount = ViewerActivity.Inactive(all, now).Count;
        // This is true only when the list is empty and no search is active.
        HasNoViewersAtAll = all.Count == 0 && string.IsNullOrWhiteSpace(Search);
        var transientCount = 0;
        // Filter names that are not listed fall back to everyone. "Birthdays" puts the soonest
        // NextBirthday first. "New viewers" keeps viewers seen in at most one session, the
        // complement of "Returning".
        var filtered = _viewerFilter switch
        {
            "Follow-ups" => all.Where(x => x.Reminders.Any(r => !r.IsResolved)).ToList(),
            "Birthdays" => all.Where(HasBirthday).OrderBy(NextBirthday).ToList(),
            "Has memories" => all.Where(x => x.Memories.Any(memory => memory.LifecycleState == MemoryLifecycleState.Active && !memory.IsArchived)).ToList(),
            "Returning" => all.Where(x => x.TotalSessionsSeen > 1).ToList(),
            "Favorites" => all.Where(x => x.IsFavorite).ToList(),
            "New viewers" => all.Where(x => x.TotalSessionsSeen <= 1).ToList(),
            "Pending suggestions" => all.Where(x => pendingByViewer.ContainsKey(x.Id)).ToList(),
            "Inactive" => ViewerActivity.Inactive(all, now).ToList(),
            "Everyone" => all,
            _ => all
        };
        // A search looks at everybody, not at a filtered view of the library.
        if (!string.IsNullOrWhiteSpace(Search))
        {
            // A search replaces the chosen filter, but the platform, time and tag filters below
            // still narrow the search results.
            filtered = everyone;
        }
        // A viewer matches on their main platform or on any linked identity. A filter string that
        // does not parse as a Platform narrows nothing.
        if (SelectedPlatformFilter != "All platforms" && Enum.TryParse<Platform>(SelectedPlatformFilter, true, out var selectedPlatform))
        {
            filtered = filtered.Where(x => x.Platform == selectedPlatform ||
                x.Identities.Any(identity => identity.Platform == selectedPlatform)).ToList();
        }
        var recentDays = SelectedTimeFilter switch
        {
            "Last 7 days" => 7,
            "Last 30 days" => 30,
            "Last 90 days" => 90,
            _ => 0
        };
        if (recentDays > 0)
        {
            // For example, "Last 7 days" keeps viewers whose LastSeenAt is no earlier than seven
            // days before now. Any other value sets recentDays to 0, which skips this step.
            filtered = filtered.Where(x => x.LastSeenAt >= now.AddDays(-recentDays)).ToList();
        }
        if (selectedTagFilter != "All tags")
        {
            // Tag names are compared ignoring case, so a viewer tagged "vip" matches the filter
            // "VIP".
            var matching = allTags.Where(x => string.Equals(x.Name, selectedTagFilter, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.ViewerProfileId)
                .ToHashSet();
            filtered = filtered.Where(x => matching.Contains(x.Id)).ToList();
        }

        var isSearch = !string.IsNullOrWhiteSpace(Search);
        var isGeneric = string.IsNullOrWhiteSpace(Search) && _viewerFilter is "All" or "All viewers" or "Everyone";
        if (isSearch == false && isGeneric && selectedId is { } keep)
        {
            var keptViewerMissing = all.All(x => x.Id != keep);
            if (keptViewerMissing)
            {
                var keptViewer = everyone.FirstOrDefault(x => x.Id == keep);
                if (keptViewer is not null) filtered = [.. filtered, keptViewer];
            }
        }

        EmptyStateMessage = ResolveEmptyState(all.Count, filtered.Count, transientCount, now);
        HasEmptyList = filtered.Count == 0;
        HasMemoriesToReview = PendingSuggestionCount > 0;
        // Stays empty when nobody is inactive. For example, 12 active and 3 inactive viewers give
        // "12 recently seen · 3 not seen in 15+ days".
        ActivitySummary = InactiveCount == 0 ? string.Empty : $"{ActiveCount} recently seen · {InactiveCount} not seen in {15}+ days";
        Viewers.Clear();
        foreach (var viewer in filtered) Viewers.Add(viewer);
        // Selection is restored by id if that viewer is still listed. Otherwise the first viewer
        // is selected, or none if the list is empty.
        SelectedViewer = Viewers.FirstOrDefault(x => x.Id == selectedId) ?? Viewers.FirstOrDefault();
    }

    /// <summary>
    /// Builds the option list as "All tags" followed by distinct, non-blank tag names, compared and
    /// sorted ignoring case. It then updates TagFilterOptions in place to match that list.
    /// </summary>
    private void RefreshTagFilterOptions(IReadOnlyCollection<ViewerTag> allTags)
    {
        var currentSelection = SelectedTagFilter;
        var desired = new List<string> { "All tags" };
        desired.AddRange(allTags
            .Select(x => x.Name)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase));

        // The current selection is kept only if some option still matches it, ignoring case.
        var preserveSelection = !string.IsNullOrWhiteSpace(currentSelection) &&
            desired.Contains(currentSelection, StringComparer.OrdinalIgnoreCase);

        // The flag stays true while the options and selection change, and the finally block clears
        // it even if something throws.
        _loadingTagFilters = true;
        try
        {
            if (!preserveSelection)
            {
                SelectedTagFilter = "All tags";
            }

            // Reconcile in place instead of Clear()+Insert: recreating the tag
            // list (even with identical contents) makes the ComboBox reset its
            // selection internally and drop SelectedItem on every load.
            for (var i = TagFilterOptions.Count - 1; i >= 0; i--)
            {
                if (!desired.Contains(TagFilterOptions[i], StringComparer.OrdinalIgnoreCase))
                {
                    TagFilterOptions.RemoveAt(i);
                }
            }

            // For each target position, the loop finds a case-insensitive match and either inserts
            // it, fixes its casing, or moves it into place. For example, options [All tags, vip]
            // and desired [All tags, Mod, VIP] first become [All tags, Mod, vip], and then "vip"
            // is replaced by "VIP".
            for (var target = 0; target < desired.Count; target++)
            {
                var existing = -1;
                for (var scan = 0; scan < TagFilterOptions.Count; scan++)
                {
                    if (string.Equals(TagFilterOptions[scan], desired[target], StringComparison.OrdinalIgnoreCase))
                    {
                        existing = scan;
                        break;
                    }
                }

                if (existing < 0)
                {
                    // Math.Min keeps the insert index within the collection's current bounds.
                    TagFilterOptions.Insert(Math.Min(target, TagFilterOptions.Count), desired[target]);
                }
                else
                {
                    if (!string.Equals(TagFilterOptions[existing], desired[target], StringComparison.Ordinal))
                    {
                        TagFilterOptions[existing] = desired[target];
                    }

                    if (existing != target)
                    {
                        TagFilterOptions.Move(existing, target);
                    }
                }
            }

            var requested = preserveSelection ? currentSelection : "All tags";
            // The selection is set from desired, so its casing matches the list entry. First
            // cannot fail, because "All tags" is always present and a kept selection was checked
            // above.
            SelectedTagFilter = desired.First(x =>
                string.Equals(x, requested, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _loadingTagFilters = false;
        }
    }

    private static bool HasBirthday(ViewerProfile viewer) => viewer.Memories.Any(m =>
        !m.IsArchived && m.Summary.Contains("birthday", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For each birthday memory, an annual occurrence gives its next date from today's local date,
    /// and any other occurrence gives its StartsOn. Both are set at midnight with a zero offset. A
    /// memory without an occurrence uses ExpiresAt, and null values are skipped. A viewer with no
    /// usable date gets DateTimeOffset.MaxValue and sorts last.
    /// </summary>
    private DateTimeOffset NextBirthday(ViewerProfile viewer)
    {
        var now = _clock.UtcNow;
        var today = DateOnly.FromDateTime(now.ToLocalTime().DateTime);
        return viewer.Memories
            .Where(m => !m.IsArchived && m.Summary.Contains("birthday", StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Occurrence is { } occurrence
                ? new DateTimeOffset((occurrence.Recurrence == OccurrenceRecurrence.Annual
                    ? TemporalResolver.NextAnnual(occurrence.StartsOn, today)
                    : occurrence.StartsOn).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                : m.ExpiresAt)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .DefaultIfEmpty(DateTimeOffset.MaxValue)
            .Min();
    }

    /// <summary>
    /// The checks run in order: any shown viewer means no message, then the search message, then
    /// the two cases for an empty library, and finally the generic filter message.
    /// </summary>
    private string ResolveEmptyState(int total, int shown, int transientCount, DateTimeOffset now)
    {
        if (shown > 0) return string.Empty;
        if (!string.IsNullOrWhiteSpace(Search)) return $"Nobody matches “{Search.Trim()}”.";
        if (total == 0 && transientCount > 0)
        {
            var people = transientCount == 1 ? "person" : "people";
            return $"Nothing saved about anybody yet. WelriTia has seen {transientCount} {people} in your chat - approve a memory, or search for somebody by name, and they will appear here.";
        }
        if (total == 0) return "No people yet. WelriTia adds them as it sees them in your chat while you're live.";
        return "Nobody matches this filter.";
    }

    /// <summary>
    /// Opening review switches the list to the "Pending suggestions" filter, and CloseReview
    /// returns it to "Everyone".
    /// </summary>
    [RelayCommand]
    private void OpenReview()
    {
        IsReviewOpen = true;
        ApplyFilterCommand.Execute("Pending suggestions");
    }

    [RelayCommand]
    private void CloseReview()
    {
        IsReviewOpen = false;
        ApplyFilterCommand.Execute("Everyone");
    }
}
