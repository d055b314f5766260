using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>Finds the viewer's approved memory that a chat message asks about.</summary>
public interface IMemoryRecallService
{
    /// <summary>The best matching shareable memory as a question and its answer, or null when none matches.</summary>
    HudDockRecall? Recall(ViewerProfile viewer, string question, DateTimeOffset now);
}

/// <summary>
/// Local recall without AI: a memory matches by the words it shares with the question, its facets
/// (the family member, pet or occasion it is about) counting as words too.
/// </summary>
public sealed partial class MemoryRecallService : IMemoryRecallService
{
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "you", "your", "how", "was", "were", "what", "when", "where", "who", "did", "does", "are",
        "with", "for", "that", "this", "have", "has", "had", "about", "from", "she", "her", "his", "him", "they",
        "them", "their", "its", "our", "going", "went", "doing", "still", "again", "hey", "hello", "remember"
    };

    public HudDockRecall? Recall(ViewerProfile viewer, string question, DateTimeOffset now)
    {
        var asked = Words(question);
        if (asked.Count == 0) return null;
        var best = MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now)
            .Where(x => x.SurfaceLive)
            .Select(memory => (memory, score: Words($"{memory.Summary} {memory.Details} {memory.Facets}").Count(asked.Contains)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenByDescending(x => x.memory.LastUpdatedAt)
            .FirstOrDefault();
        return best.memory is null ? null
            : new HudDockRecall(question.Trim(), best.memory.Summary, $"Approved memory · {best.memory.ApprovedAt:MMM d, yyyy}");
    }

    private static HashSet<string> Words(string? text) =>
        WordPattern().Matches(text ?? string.Empty).Select(x => x.Value.ToLowerInvariant())
            .Where(x => !Ignored.Contains(x)).ToHashSet();

    [GeneratedRegex(@"\p{L}{3,}")]
    private static partial Regex WordPattern();
}
