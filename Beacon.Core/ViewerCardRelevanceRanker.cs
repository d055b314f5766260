/*
 * Turns a viewer profile into the text of one card. Build filters memories through
 * MemoryVisibility and the SurfaceLive flag, then ranks them. The first becomes the best context
 * and the rest become relevant memories. It also picks the first open reminder, collects notes,
 * adds milestones and formats the name, username, last-seen wording and summaries.
 */
namespace Beacon.Core;

public interface IViewerCardRelevanceRanker
{
    ViewerCardPresentation Build(ViewerProfile viewer, DateTimeOffset now);
}

/// <summary>What one viewer card shows, already ranked and worded.</summary>
public sealed record ViewerCardPresentation(string DisplayName, string Username, string LastSeen, string BestContext, string? Reminder,
    IReadOnlyList<string> Notes, string TimelineSummary, string SessionSummary, IReadOnlyList<string> Milestones, IReadOnlyList<string> RelevantMemories);

/// <summary>
/// Builds a card from what may be shown live: memories hidden from live are left out, due
/// follow-ups come first, then important memories, then the most recently updated.
/// </summary>
public sealed class ViewerCardRelevanceRanker : IViewerCardRelevanceRanker
{
    public const int MaximumPendingCards = 6;

    public ViewerCardPresentation Build(ViewerProfile viewer, DateTimeOffset now)
    {
        // Boolean sort keys put true before false. Memories whose FollowUpAt is within seven days
        // of now, overdue ones included, lead, then Important ones, then the most recently
        // updated.
        var memories = MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now)
            .Where(x => x.SurfaceLive)
            .OrderByDescending(x => x.FollowUpAt <= now.AddDays(7))
            .ThenByDescending(x => x.Category == MemoryCategory.Important)
            .ThenByDescending(x => x.LastUpdatedAt)
            .Select(x => x.Summary).ToArray();
        // Undated reminders sort after dated ones via MaxValue, and ties go to the earliest
        // created. The result is null when every reminder is resolved.
        var reminder = viewer.Reminders.Where(x => !x.IsResolved).OrderBy(x => x.DueAt ?? DateTimeOffset.MaxValue).ThenBy(x => x.CreatedAt).FirstOrDefault()?.Text;
        // ManualNotes goes first, ahead of the other notes newest first, and blank entries are
        // dropped, including a blank ManualNotes.
        var notes = viewer.Notes.OrderByDescending(x => x.UpdatedAt).Select(x => x.Text).Prepend(viewer.ManualNotes)
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToArray();
        var milestones = new List<string>();
        if (viewer.IsFavorite) milestones.Add("Favorite");
        // Exactly one session gives "First session", and multiples of ten such as 20 give "20th
        // session". Other counts add nothing, and 10 also reads "10th".
        if (viewer.TotalSessionsSeen == 1) milestones.Add("First session");
        else if (viewer.TotalSessionsSeen > 0 && viewer.TotalSessionsSeen % 10 == 0) milestones.Add($"{viewer.TotalSessionsSeen}th session");
        return new ViewerCardPresentation(
            string.IsNullOrWhiteSpace(viewer.Nickname) ? viewer.DisplayName : viewer.Nickname,
            string.IsNullOrWhiteSpace(viewer.Username) ? string.Empty : "@" + viewer.Username.TrimStart('@'),
            LastSeen(viewer.LastSeenAt, now),
            memories.Length == 0 ? "No approved context yet" : memories[0],
            reminder, notes,
            $"First seen {viewer.FirstSeenAt:MMM d, yyyy}",
            $"{viewer.TotalSessionsSeen} sessions · {viewer.TotalCommentsObserved} comments",
            milestones, memories.Skip(1).ToArray());
    }

    /// <summary>
    /// Under a minute gives "Just now", 59 minutes gives "59 min ago", 26 hours gives "Yesterday",
    /// and 45 days shows the date of seen. A seen time in the future makes a negative gap, which
    /// also reads "Just now".
    /// </summary>
    private static string LastSeen(DateTimeOffset seen, DateTimeOffset now) => (now - seen) switch
    {
        var x when x < TimeSpan.FromMinutes(1) => "Just now",
        var x when x < TimeSpan.FromHours(1) => $"{(int)x.TotalMinutes} min ago",
        var x when x < TimeSpan.FromDays(1) => $"{(int)x.TotalHours} h ago",
        var x when x < TimeSpan.FromDays(2) => "Yesterday",
        var x when x < TimeSpan.FromDays(30) => $"{(int)x.TotalDays} days ago",
        _ => seen.ToString("MMM d, yyyy"),
    };
}
