/*
 * Keeps the viewer-memory screen consistent with whatever the user has selected, through
 * CommunityToolkit change hooks that run after each generated selection property changes. Choosing
 * a viewer clears the child selections, cancels or finishes delete actions that belonged to a
 * different viewer, and rebuilds the profile header, status text and timeline from the viewer
 * record. It then starts loading more detail. Choosing a suggestion, memory or reminder only
 * refreshes that item's editing fields and warnings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;
using Beacon.Infrastructure;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Win32;

namespace Beacon.App;
public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    partial void OnSelectedViewerChanged(ViewerProfile? value)
    {
        // Setting these to null runs their own change hooks, so the memory hook below also drops
        // any armed memory delete before the new viewer loads.
        SelectedMemory = null;
        SelectedReminder = null;
        SelectedNote = null;
        SelectedTag = null;

        // A null selection has a null id, so deselecting always disarms an armed viewer delete;
        // reselecting the same viewer keeps it armed.
        if (_armedDeleteViewerId is { } a && a != value?.Id) DisarmDeleteViewer();
        // A pending memory delete for another viewer is completed in the background; the returned
        // task is discarded rather than awaited.
        if (_pendingDeleteMemory is not null && _pendingDeleteViewerId != value?.Id)
            _ = FinalizePendingDeleteAsync();

        Timeline.Clear();
        Engagement.GiftSearch = string.Empty;
        Engagement.Apply(value?.Activities ?? new List<ViewerSessionActivity>());
        ApplyVisibleDetail(value);
        EditingNickname = value?.Nickname ?? string.Empty;
        ProfileName = value is null ? string.Empty : NameOf(value);
        ProfileHandles = value?.Username ?? string.Empty;
        LoadSelectedDetailAsync(value?.Id);

        if (value is null)
        {
            SelectedInitial = "?";
            RelationshipSummary = "Select a viewer to see relationship context.";
            FirstSeenText = LastSeenText = "—";
            AverageMessages = "0";
            ViewerStatus = string.Empty;
            IsViewerSelected = false;
            return;
        }

        IsViewerSelected = true;
        // For a profile name of " alice", the name is trimmed and its first letter upper-cased,
        // giving "A".
        SelectedInitial = string.IsNullOrWhiteSpace(ProfileName) ? "?" : ProfileName.Trim()[0].ToString().ToUpperInvariant();
        // Five or more sessions gives loyal, two to four returning, and zero or one new.
        ViewerStatus = value.TotalSessionsSeen >= 5 ? "Loyal viewer" : value.TotalSessionsSeen >= 2 ? "Returning viewer" : "New community member";
        RelationshipSummary = value.TotalSessionsSeen < 2
            ? $"{value.DisplayName} is new to the community. More context will appear as they chat and return."
            : $"{value.DisplayName} has returned across {value.TotalSessionsSeen} streams. {value.Memories.Count(x => !x.IsArchived)} approved memories and {value.Reminders.Count(x => !x.IsResolved)} open follow-ups shape this relationship.";
        FirstSeenText = value.FirstSeenAt.ToLocalTime().ToString("MMM d, yyyy");
        LastSeenText = value.LastSeenAt.ToLocalTime().ToString("MMM d, h:mm tt");
        // The zero check avoids dividing by zero; for example 18 comments over 4 sessions gives
        // "4.5".
        AverageMessages = value.TotalSessionsSeen == 0 ? "0" : ((double)value.TotalCommentsObserved / value.TotalSessionsSeen).ToString("0.0");
        // The timeline holds up to ten entries: the five newest unarchived memories, then the five
        // newest activities, grouped rather than merged by date.
        foreach (var memory in value.Memories.Where(x => !x.IsArchived).OrderByDescending(x => x.ApprovedAt).Take(5))
            Timeline.Add($"{memory.ApprovedAt.ToLocalTime():MMM d} · Approved memory · {memory.Summary}");
        foreach (var activity in value.Activities.OrderByDescending(x => x.OccurredAt).Take(5))
            Timeline.Add($"{activity.OccurredAt.ToLocalTime():MMM d} · {LiveProviderEventFeed.Label(activity.EventType)}");
        // A placeholder keeps the list from showing empty.
        if (Timeline.Count == 0) Timeline.Add("No relationship timeline entries yet.");

        // When the roster row arrived without its activities, load the
        // timeline for the selected viewer separately.
        if (value.Activities.Count == 0)
        {
            LoadSelectedTimelineAsync(value.Id);
        }
    }

    partial void OnSelectedSuggestionChanged(MemorySuggestion? value)
    {
        // Candidate only. Nothing here writes anything.
        EditedSuggestionSummary = value?.ProposedSummary ?? string.Empty;
        // Joins category and percent confidence, adds the follow-up date only when one is set, and
        // puts any extraction reason on its own line.
        SuggestionReviewDetails = value is null
            ? string.Empty
            : $"{value.Category} · {value.Confidence:P0} confidence{(value.FollowUpAt is { } followUp ? $" · follow up {followUp.ToLocalTime():MMM d}" : string.Empty)}{(string.IsNullOrWhiteSpace(value.ExtractionReason) ? string.Empty : $"\n{value.ExtractionReason}")}";
        SuggestionSource = value is null ? string.Empty : $"Source: {value.OriginalSourceMessage}";
        SuggestionWarning = value?.SensitivityLevel == SensitivityLevel.NeedsReview
            ? "Sensitive context: edit before accepting."
            : string.Empty;
    }

    partial void OnSelectedMemoryChanged(ViewerMemory? value)
    {
        // If the streamer clicked Delete for memory A, then switched to
        // memory B, the armed state must not survive the switch or it
        // could delete B on a second click.
        if (_armedDeleteMemoryId is { } a && a != value?.Id) DisarmDeleteMemory();
        EditingMemoryCategory = value?.Category ?? MemoryCategory.Other;
        EditingMemorySummary = value?.Summary ?? string.Empty;
        // The flag is true only while the hidden-from-live value is copied from the selected
        // memory, so code that reads it during that setter sees a selection-driven change.
        _applyingSelection = true;
        SelectedMemoryHiddenFromLive = value is not null && !value.SurfaceLive;
        _applyingSelection = false;
        ApplyMemoryDate(value);
        // This property is raised by hand so bindings that depend on the memory selection refresh.
        OnPropertyChanged(nameof(HasSelectedMemory));
    }

    partial void OnSelectedReminderChanged(ViewerReminder? value)
    {
        EditingReminderText = value?.Text ?? string.Empty;
        // Raised by hand, as for the memory selection, so bindings that depend on the reminder
        // selection refresh.
        OnPropertyChanged(nameof(HasSelectedReminder));
    }
}
