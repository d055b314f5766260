/*
 * Fills the text an overlay card displays, either for one viewer or as a plain summary line. Show
 * asks the injected ranker for a presentation built at the current UTC time, copies its fields
 * into observable properties and trims the notes and memory lists. ShowSummary blanks every
 * per-viewer field and switches to compact mode. Both methods overwrite the same set of
 * properties, so no value from an earlier call stays on the card.
 */
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beacon.Overlay;

public sealed partial class ViewerCardViewModel(IViewerCardRelevanceRanker ranker) : ObservableObject
{
    [ObservableProperty] private string _displayName = "Viewer";
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _lastSeen = "Just now";
    [ObservableProperty] private string _bestContext = "No approved context yet";
    [ObservableProperty] private string _reminder = string.Empty;
    [ObservableProperty] private string _notes = "No private notes";
    [ObservableProperty] private string _timelineSummary = string.Empty;
    [ObservableProperty] private string _sessionSummary = string.Empty;
    [ObservableProperty] private string _milestones = string.Empty;
    [ObservableProperty] private OverlayCardMode _mode = OverlayCardMode.Standard;
    public ObservableCollection<string> RelevantMemories { get; } = [];

    public void Show(ViewerProfile viewer, OverlayCardMode mode)
    {
        var presentation = ranker.Build(viewer, DateTimeOffset.UtcNow);
        DisplayName = presentation.DisplayName;
        Username = presentation.Username;
        LastSeen = presentation.LastSeen;
        BestContext = presentation.BestContext;
        // A null reminder becomes an empty string, so bindings never receive null.
        Reminder = presentation.Reminder ?? string.Empty;
        // Only the first three notes are joined; five notes a, b, c, d, e display as "a · b · c".
        Notes = presentation.Notes.Count == 0 ? "No private notes" : string.Join(" · ", presentation.Notes.Take(3));
        TimelineSummary = presentation.TimelineSummary;
        SessionSummary = presentation.SessionSummary;
        Milestones = presentation.Milestones.Count == 0 ? string.Empty : string.Join(" · ", presentation.Milestones);
        RelevantMemories.Clear();
        // ExtendedReview keeps up to six memories and every other mode up to three. The collection
        // is cleared first, so entries from the previous viewer are not mixed in.
        foreach (var memory in presentation.RelevantMemories.Take(mode == OverlayCardMode.ExtendedReview ? 6 : 3)) RelevantMemories.Add(memory);
        Mode = mode;
    }

    public void ShowSummary(string summary)
    {
        DisplayName = summary;
        Username = string.Empty;
        LastSeen = "";
        BestContext = "Open WelriTia when you're ready to review.";
        Reminder = string.Empty;
        Notes = string.Empty;
        TimelineSummary = string.Empty;
        SessionSummary = string.Empty;
        Milestones = string.Empty;
        RelevantMemories.Clear();
        Mode = OverlayCardMode.Compact;
    }
}
