using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>
/// Ask WelriTia's search over what is saved about viewers: a question's words are matched against
/// each viewer's shareable memories (their wording and subject) and against the viewer's names, so
/// "Who plays the cello?" finds the cellist and "What do I know about @sam?" lists Sam's memories.
/// </summary>
public sealed class AskWelriTiaSearchService
{
    private const int WordScore = 10;
    private const int SubjectScore = 5;
    private const int NameScore = 20;

    private static readonly Regex Word = new(@"@?[\p{L}\p{N}_.']+", RegexOptions.CultureInvariant);

    // Question words and filler that say nothing about what to look for.
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "who", "whom", "whose", "what", "when", "where", "which", "why", "how", "is", "are", "was", "were", "be", "been",
        "do", "does", "did", "can", "could", "will", "would", "i", "me", "my", "mine", "we", "our", "you", "your", "he", "she",
        "his", "her", "him", "it", "its", "they", "them", "their", "the", "a", "an", "of", "to", "in", "on", "at", "for", "from",
        "about", "with", "and", "or", "that", "this", "these", "those", "there", "any", "anyone", "anybody", "someone", "somebody",
        "people", "person", "viewer", "viewers", "know", "knows", "tell", "show", "find", "said", "say", "says", "saved", "remember",
        "has", "have", "had", "like", "likes", "love", "loves", "into", "enjoy", "enjoys", "coming", "up", "soon", "much", "many",
        "all", "some", "else", "also", "just", "so", "not", "no", "yes", "get", "got"
    };

    /// <summary>
    /// The creator's viewers' memories that match the question, best first and then newest, at most
    /// <paramref name="limit"/>. Live-only searches keep to memories that may be shown live.
    /// </summary>
    public IReadOnlyList<AskWelriTiaResult> Search(Guid creatorId, IEnumerable<ViewerProfile> viewers, string question, bool liveOnly, int limit)
    {
        var terms = Words(question).Where(x => !Ignored.Contains(x.TrimStart('@'))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (terms.Count == 0 || limit <= 0) return [];
        var now = DateTimeOffset.UtcNow;
        var results = new List<AskWelriTiaResult>();
        foreach (var viewer in viewers.Where(x => x.CreatorAccountId == creatorId))
        {
            var names = new[] { viewer.Username, viewer.DisplayName, viewer.Nickname ?? string.Empty }
                .Concat(viewer.Identities.SelectMany(x => new[] { x.Username, x.DisplayName }))
                .SelectMany(Words).Select(x => x.TrimStart('@')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var named = terms.Any(term => names.Contains(term.TrimStart('@')));
            var memories = MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), now)
                .Where(x => !liveOnly || x.SurfaceLive);
            foreach (var memory in memories)
            {
                var words = Words(memory.Summary + " " + memory.Details).Select(Stem).ToList();
                var subject = Stem(Regex.Match(memory.Category.ToString(), "^[A-Z][a-z]*").Value);
                var score = named ? NameScore : 0;
                foreach (var term in terms.Where(x => !x.StartsWith('@')).Select(Stem))
                {
                    if (words.Any(word => Same(word, term))) score += WordScore;
                    else if (term == subject) score += SubjectScore;
                }
                if (score == 0) continue;
                results.Add(new AskWelriTiaResult(viewer.Id, memory.Id, ViewerDisplayText.NameOf(viewer), viewer.Username,
                    memory.Summary, memory.Category, memory.ApprovedAt, memory.Occurrence, score));
            }
        }
        return results.OrderByDescending(x => x.Score).ThenByDescending(x => x.RememberedAt).Take(limit).ToList();
    }

    private static IEnumerable<string> Words(string? text) =>
        Word.Matches(text ?? string.Empty).Select(x => x.Value.Trim('.', '\'').ToLowerInvariant()).Where(x => x.Length > 0);

    // Plural, past and -ing endings are cut so "skates", "skated" and "skating" meet "skate".
    private static string Stem(string word)
    {
        word = word.ToLowerInvariant();
        if (word.EndsWith("'s")) word = word[..^2];
        if (word.Length > 4 && word.EndsWith("ies")) return word[..^3] + "y";
        if (word.Length > 5 && word.EndsWith("ing")) return word[..^3];
        if (word.Length > 4 && word.EndsWith("ed")) return word[..^2];
        if (word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss")) return word[..^1];
        return word;
    }

    // Equal stems match; so does a word that starts with a stem of four letters or more ("skateboard" for "skate").
    private static bool Same(string word, string term) =>
        word == term || (term.Length >= 4 && word.StartsWith(term, StringComparison.Ordinal))
        || (word.Length >= 4 && term.StartsWith(word, StringComparison.Ordinal));
}
