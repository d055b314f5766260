namespace Beacon.Core;

/// <summary>
/// One live event as the HUD weighs it. IsLaterComment is a comment after the viewer's first of
/// the session; IsEligible says the event may bring a card at all (not ignored, not the creator).
/// </summary>
public sealed record ViewerHudEventContext(
    ViewerProfile Viewer, ChatEventType EventType, bool IsFirstComment, bool ViewerCreated, bool HasSavedContext,
    bool HasUnresolvedReminder, bool IsLaterComment, DateTimeOffset OccurredAt, HudDockRecall? Recall,
    bool IsReferencedViewer, bool IsEligible);

/// <summary>What the HUD card shows for one viewer, already chosen and worded.</summary>
public sealed record ViewerHudPresentation(Guid ViewerId)
{
    public string DisplayName { get; init; } = "";
    public string Username { get; init; } = "";
    public string Initials { get; init; } = "";
    public string ViewerState { get; init; } = "";
    public string LastSeen { get; init; } = "";
    public string SessionCount { get; init; } = "";
    public string? VipBadge { get; init; }
    public HudDockRecall? Recall { get; init; }
    public IReadOnlyList<ViewerHudBlockContent> Blocks { get; init; } = [];
    /// <summary>Memories the active preset leaves out; they still count as saved.</summary>
    public int HiddenMemoryCount { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<string> FollowUpNotes { get; init; } = [];
    public IReadOnlyList<string> PrivateNotes { get; init; } = [];
}

/// <summary>Decides which viewer the HUD shows: following chat, holding a pinned viewer, or browsing back through recent ones.</summary>
public interface IViewerHudController
{
    Guid? PinnedViewerId { get; }
    bool IsFollowingChat { get; }
    int HistoryCount { get; }
    /// <summary>1-based place of the shown viewer in the history; 0 when it is empty.</summary>
    int HistoryPosition { get; }
    ViewerHudPresentation? Handle(ViewerHudEventContext context, ViewerHudSettings settings);
    ViewerHudPresentation? ShowManual(ViewerProfile viewer, ViewerHudSettings settings);
    ViewerHudPresentation? PinCurrent(ViewerHudSettings settings);
    ViewerHudPresentation? Unpin(ViewerHudSettings settings);
    ViewerHudPresentation? Previous(ViewerHudSettings settings);
    ViewerHudPresentation? Next(ViewerHudSettings settings);
}

public sealed class ViewerHudController(IViewerCardRelevanceRanker ranker, IClock? clock = null) : IViewerHudController
{
    private const int HistoryLimit = 20;
    private readonly IClock _clock = clock ?? SystemClock.Instance;
    private readonly List<Entry> _history = [];
    private int _position = -1;
    private Entry? _current;

    public Guid? PinnedViewerId { get; private set; }
    public bool IsFollowingChat { get; private set; } = true;
    public int HistoryCount => _history.Count;
    public int HistoryPosition => _position + 1;

    /// <summary>
    /// A triggered event joins the history. The card moves to it only while following chat, or when
    /// it is the pinned viewer's own event; while pinned or browsing the card stays and null is returned.
    /// </summary>
    public ViewerHudPresentation? Handle(ViewerHudEventContext context, ViewerHudSettings settings)
    {
        if (!settings.IsEnabled || settings.ManualOnly || !Triggers(context, settings)) return null;
        var entry = new Entry(context.Viewer, context.Recall);
        // A viewer who speaks again straight after themselves replaces their entry instead of filling the history.
        if (_history.Count > 0 && _history[^1].Viewer.Id == entry.Viewer.Id) _history[^1] = entry;
        else _history.Add(entry);
        if (_history.Count > HistoryLimit) { _history.RemoveAt(0); _position = Math.Max(0, _position - 1); }
        if (PinnedViewerId is { } pinned ? pinned != entry.Viewer.Id : !IsFollowingChat) return null;
        if (PinnedViewerId is null) _position = _history.Count - 1;
        _current = entry;
        return Present(entry, settings, context.OccurredAt);
    }

    /// <summary>Shows a viewer asked for by name; the history stays as it is. Null while the HUD is turned off.</summary>
    public ViewerHudPresentation? ShowManual(ViewerProfile viewer, ViewerHudSettings settings)
    {
        if (!settings.IsEnabled) return null;
        // Redrawing the viewer already shown keeps the recall answer they brought.
        _current = new Entry(viewer, _current?.Viewer.Id == viewer.Id ? _current.Recall : null);
        return Present(_current, settings, _clock.UtcNow);
    }

    public ViewerHudPresentation? PinCurrent(ViewerHudSettings settings)
    {
        if (_current is null) return null;
        PinnedViewerId = _current.Viewer.Id;
        return Present(_current, settings, _clock.UtcNow);
    }

    /// <summary>
    /// Goes back to following chat. A pinned viewer stays on the card until the next event; when
    /// browsing, the card returns to the newest viewer.
    /// </summary>
    public ViewerHudPresentation? Unpin(ViewerHudSettings settings)
    {
        var wasPinned = PinnedViewerId is not null;
        PinnedViewerId = null;
        IsFollowingChat = true;
        _position = _history.Count - 1;
        if (!wasPinned && _history.Count > 0) _current = _history[^1];
        return _current is null ? null : Present(_current, settings, _clock.UtcNow);
    }

    public ViewerHudPresentation? Previous(ViewerHudSettings settings) => MoveTo(_position - 1, settings);

    /// <summary>Reaching the newest viewer again means following chat again.</summary>
    public ViewerHudPresentation? Next(ViewerHudSettings settings) => MoveTo(_position + 1, settings);

    private ViewerHudPresentation? MoveTo(int position, ViewerHudSettings settings)
    {
        if (position < 0 || position >= _history.Count) return null;
        _position = position;
        IsFollowingChat = position == _history.Count - 1;
        _current = _history[position];
        return Present(_current, settings, _clock.UtcNow);
    }

    /// <summary>
    /// A recall answer or a viewer named in chat always shows. Otherwise the settings' triggers
    /// decide: comments (every one, a first one of the session, a new viewer's, a returning
    /// viewer's first), joins (any, with saved context, with an open reminder); other events show
    /// when they bring saved context or a reminder.
    /// </summary>
    private static bool Triggers(ViewerHudEventContext context, ViewerHudSettings settings)
    {
        if (context.Recall is not null || context.IsReferencedViewer) return true;
        if (!context.IsEligible) return false;
        return context.EventType switch
        {
            ChatEventType.Chat => (settings.EveryNewCommenter && (context.IsFirstComment || context.IsLaterComment))
                || (settings.FirstCommentOfSession && context.IsFirstComment)
                || (settings.NewViewerComment && context.ViewerCreated)
                || (settings.ReturningViewerComment && !context.ViewerCreated && context.IsFirstComment),
            ChatEventType.JoinGalaxy => settings.ViewerJoin
                || (settings.JoinWithSavedContext && context.HasSavedContext)
                || (settings.JoinWithUnresolvedReminder && context.HasUnresolvedReminder),
            _ => context.HasSavedContext || context.HasUnresolvedReminder
        };
    }

    /// <summary>
    /// Rows: follow-ups (dated memories due this week whose reminder was not acted on), then other
    /// approved memories, then the sessions line. A category set Off is left out, one set Priority
    /// goes first and is emphasised; without the follow-ups category its memories show as ordinary
    /// ones. The active preset decides the VIP badge, the top reminder, the sessions line and whether
    /// memories past the best one show.
    /// </summary>
    private ViewerHudPresentation Present(Entry entry, ViewerHudSettings settings, DateTimeOffset now)
    {
        var viewer = entry.Viewer;
        var card = ranker.Build(viewer, now);
        var info = settings.LiveInformation ?? new LiveInformationPreferences();
        var preset = settings.Presets?.FirstOrDefault(x => x.Id == settings.ActivePresetId) ?? settings.Presets?.FirstOrDefault();
        bool Shows(ViewerHudBlock block) => preset is null || preset.Blocks.Contains(block);

        var memories = MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now)
            .Where(x => x.SurfaceLive)
            .OrderByDescending(x => x.FollowUpAt <= now.AddDays(7))
            .ThenByDescending(x => x.Category == MemoryCategory.Important)
            .ThenByDescending(x => x.LastUpdatedAt)
            .ToList();
        var followUpsOn = info.For(LiveInformationCategory.FollowUps) != LivePreference.Off;
        var followUps = followUpsOn ? memories.Where(x => IsDue(x, now)).ToList() : [];
        var others = info.For(LiveInformationCategory.Memories) == LivePreference.Off ? [] : memories.Except(followUps).ToList();
        var hidden = Shows(ViewerHudBlock.ApprovedMemories) ? 0 : Math.Max(0, others.Count - 1);
        if (hidden > 0) others = others.Take(1).ToList();

        var followUpRows = followUps.Select(x => Row(x, info.For(LiveInformationCategory.FollowUps), followUp: true));
        var memoryRows = others.Select(x => Row(x, info.For(LiveInformationCategory.Memories), followUp: false));
        var rows = (info.For(LiveInformationCategory.Memories) > info.For(LiveInformationCategory.FollowUps) ? memoryRows.Concat(followUpRows) : followUpRows.Concat(memoryRows)).ToList();
        if (rows.Count > 0) rows[0].IsPrimary = true;
        if (Shows(ViewerHudBlock.SessionsSeen))
            rows.Add(new ViewerHudBlockContent { Eyebrow = "SESSIONS", Value = card.SessionSummary, IsSecondary = true });

        return new ViewerHudPresentation(viewer.Id)
        {
            DisplayName = card.DisplayName,
            Username = card.Username,
            Initials = Initials(card.DisplayName),
            ViewerState = viewer.TotalSessionsSeen >= 5 ? "Loyal viewer" : viewer.TotalSessionsSeen >= 2 ? "Returning viewer" : "New community member",
            LastSeen = card.LastSeen,
            SessionCount = card.SessionSummary,
            VipBadge = Shows(ViewerHudBlock.FavoriteVipBadge) && viewer.IsFavorite ? "Favorite" : null,
            Recall = entry.Recall,
            Blocks = rows,
            HiddenMemoryCount = hidden,
            Tags = viewer.Tags.Select(x => x.Name).ToArray(),
            FollowUpNotes = Shows(ViewerHudBlock.MostImportantReminder) && card.Reminder is { } reminder
                && info.For(LiveInformationCategory.Reminders) != LivePreference.Off ? [reminder] : [],
            PrivateNotes = info.For(LiveInformationCategory.Notes) == LivePreference.Off ? [] : card.Notes
        };
    }

    private static ViewerHudBlockContent Row(ViewerMemory memory, LivePreference preference, bool followUp) => new()
    {
        Eyebrow = Label(memory.Category),
        Value = memory.Summary,
        IsMemory = true,
        IsFollowUp = followUp,
        IsPrimary = preference == LivePreference.Priority,
        MemoryId = memory.Id,
        TemporalLabel = followUp ? "FOLLOW UP" : null,
        Accent = memory.CustomColor ?? MemorySubjects.Color(memory.Category) ?? ""
    };

    /// <summary>
    /// A dated memory is due from a week before its day to its last day (a yearly one in this year,
    /// or next year once passed), unless its reminder was dismissed or snoozed past now.
    /// </summary>
    internal static bool IsDue(ViewerMemory memory, DateTimeOffset now)
    {
        if (memory.Occurrence is not { } occurrence || occurrence.EmphasisDismissedUntil > now) return false;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime);
        var (starts, ends) = (occurrence.StartsOn, occurrence.EndsOn);
        if (occurrence.Recurrence == OccurrenceRecurrence.Annual)
        {
            var shift = today.Year - ends.Year;
            if (InYear(ends, ends.Year + shift) < today) shift++;
            (starts, ends) = (InYear(starts, starts.Year + shift), InYear(ends, ends.Year + shift));
        }
        return starts <= today.AddDays(7) && ends >= today;
    }

    private static DateOnly InYear(DateOnly day, int year) => new(year, day.Month, Math.Min(day.Day, DateTime.DaysInMonth(year, day.Month)));

    private static string Label(MemoryCategory category) =>
        string.Concat(category.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString())).ToUpperInvariant();

    private static string Initials(string name)
    {
        var letters = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(x => char.ToUpperInvariant(x[0])).ToArray();
        return letters.Length == 0 ? "?" : new string(letters);
    }

    private sealed record Entry(ViewerProfile Viewer, HudDockRecall? Recall);
}
