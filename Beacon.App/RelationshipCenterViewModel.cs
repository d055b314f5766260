/*
 * Loads the viewer profiles for the creator that the context service supplies and turns them into
 * five bound lists for a relationship screen. Nothing is filled until LoadAsync runs, and each
 * call clears and refills every list. Four briefing lists pass through Fill, which keeps five
 * entries or a placeholder. The strongest list ranks viewers by a weighted score and keeps twelve.
 */
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace Beacon.App;

public sealed class RelationshipCenterViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly CreatorContextService _creatorContext;
    private Guid _creatorId;
    public RelationshipCenterViewModel(IBeaconRepository repository, CreatorContextService creatorContext)
    {
        _repository = repository; _creatorContext = creatorContext;
    }
    public ObservableCollection<BriefingItem> Birthdays { get; } = []; public ObservableCollection<BriefingItem> FollowUps { get; } = [];
    public ObservableCollection<BriefingItem> ReturningViewers { get; } = []; public ObservableCollection<BriefingItem> OngoingStories { get; } = [];
    public ObservableCollection<RelationshipEntry> StrongestRelationships { get; } = [];
    public async Task LoadAsync()
    {
        _creatorId = (await _creatorContext.GetViewerDataCreatorAsync()).Id;
        var viewers = await _repository.GetViewersAsync(_creatorId);
        // A memory counts as a birthday when its category says so or its summary contains
        // "birthday" in any letter case; archived memories are skipped.
        Fill(Birthdays, viewers.SelectMany(v => v.Memories.Where(m => !m.IsArchived && (m.Category == MemoryCategory.BirthdayDate || m.Summary.Contains("birthday", StringComparison.OrdinalIgnoreCase))).Select(m => new BriefingItem(v.DisplayName, m.Summary))));
        Fill(FollowUps, viewers.SelectMany(v => v.Reminders.Where(r => !r.IsResolved).Select(r => new BriefingItem(v.DisplayName, r.Text))));
        // Only viewers seen in more than one session count as returning, most recently seen first;
        // ongoing stories take every unarchived memory, birthday ones included.
        Fill(ReturningViewers, viewers.Where(v => v.TotalSessionsSeen > 1).OrderByDescending(v => v.LastSeenAt).Select(v => new BriefingItem(v.DisplayName, "previously seen " + Relative(v.LastSeenAt)))); Fill(OngoingStories, viewers.SelectMany(v => v.Memories.Where(m => !m.IsArchived).Select(m => new BriefingItem(v.DisplayName, m.Summary))));
        StrongestRelationships.Clear();
        foreach (var v in viewers.OrderByDescending(Score).Take(12)) StrongestRelationships.Add(new(v.Id, Initial(v.DisplayName), v.DisplayName, $"{v.TotalSessionsSeen} streams · {v.TotalCommentsObserved} messages · {v.Memories.Count(m => !m.IsArchived)} memories · {v.Reminders.Count(m => !m.IsResolved)} follow-ups", Score(v)));
    }
    /// <summary>
    /// Example: 3 sessions, 20 messages, 2 unarchived memories and 1 unresolved reminder score 24 +
    /// 20 + 24 + 10 = 78.
    /// </summary>
    private static int Score(ViewerProfile v) => v.TotalSessionsSeen * 8 + v.TotalCommentsObserved + v.Memories.Count(x => !x.IsArchived) * 12 + v.Reminders.Count(x => !x.IsResolved) * 10;
    /// <summary>
    /// Blank or whitespace names show "?".
    /// </summary>
    private static string Initial(string name) => string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[0].ToString().ToUpperInvariant();
    /// <summary>
    /// Under an hour shows whole minutes but never below 1, so 30 seconds reads "1m ago"; under a
    /// day shows whole hours, otherwise whole days.
    /// </summary>
    private static string Relative(DateTimeOffset value) { var age = DateTimeOffset.UtcNow - value; return age.TotalHours < 1 ? $"{Math.Max(1, (int)age.TotalMinutes)}m ago" : age.TotalDays < 1 ? $"{(int)age.TotalHours}h ago" : $"{(int)age.TotalDays}d ago"; }
    /// <summary>
    /// An empty source leaves one placeholder item, so the list never shows blank.
    /// </summary>
    private static void Fill(ObservableCollection<BriefingItem> target, IEnumerable<BriefingItem> values) { target.Clear(); foreach (var item in values.Take(5)) target.Add(item); if (target.Count == 0) target.Add(new("Nothing waiting", "Saved local context will appear here.", true)); }
}

public sealed record RelationshipEntry(Guid ViewerId, string Initial, string DisplayName, string Detail, int Score);
