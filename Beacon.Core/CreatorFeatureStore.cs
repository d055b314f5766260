/*
 * Declares the per-creator storage contract for preferences, ideas, learned topics, goals and
 * timeline memories. It also supplies the extractor whose ExtractedTopic results UpsertTopicsAsync
 * accepts. Extraction trims punctuation from whitespace-separated words and filters them. It then
 * groups the words by Normalize and keeps the groups said at least twice.
 */
namespace Beacon.Core;

public interface ICreatorFeatureStore
{
    Task<CreatorFeaturePreferences> LoadPreferencesAsync(Guid creatorId, CancellationToken ct = default);
    Task SavePreferencesAsync(CreatorFeaturePreferences preferences, CancellationToken ct = default);
    Task<IReadOnlyList<CreatorConversationIdea>> LoadIdeasAsync(Guid creatorId, CancellationToken ct = default);
    Task SaveIdeaAsync(CreatorConversationIdea idea, CancellationToken ct = default);
    Task DeleteIdeaAsync(Guid creatorId, Guid ideaId, CancellationToken ct = default);
    Task<IReadOnlyList<CreatorLearnedTopic>> LoadTopicsAsync(Guid creatorId, CancellationToken ct = default);
    /// <summary>
    /// Takes a batch of extracted topics with an optional session id and one timestamp for the
    /// whole batch.
    /// </summary>
    Task UpsertTopicsAsync(Guid creatorId, Guid? sessionId, IReadOnlyList<ExtractedTopic> topics, DateTimeOffset at, CancellationToken ct = default);
    Task SaveTopicAsync(CreatorLearnedTopic topic, CancellationToken ct = default);
    Task DeleteTopicAsync(Guid creatorId, Guid topicId, CancellationToken ct = default);
    Task ClearTopicsAsync(Guid creatorId, CancellationToken ct = default);
    Task<IReadOnlyList<CreatorCommunityGoal>> LoadGoalsAsync(Guid creatorId, CancellationToken ct = default);
    Task SaveGoalAsync(CreatorCommunityGoal goal, CancellationToken ct = default);
    Task<IReadOnlyList<ViewerMemory>> LoadMemoriesForTimelineAsync(Guid creatorId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default);
}

public sealed record ExtractedTopic(string Label, string NormalizedLabel, int Mentions);

/// <summary>
/// Finds what a stretch of the creator's own speech was about, on this machine: the content words
/// said at least twice (fillers and common words aside), most mentioned first, five at most.
/// </summary>
public static class LocalTopicExtractor
{
    /// <summary>
    /// Checked against the lower-cased word with ordinal comparison, so every entry must be written
    /// in lower case.
    /// </summary>
    private static readonly HashSet<string> CommonWords = new(StringComparer.Ordinal)
    {
        "about", "actually", "after", "again", "also", "anyway", "back", "basically", "because", "been",
        "before", "being", "cause", "come", "could", "does", "doing", "don't", "down", "even", "every",
        "from", "getting", "going", "gonna", "good", "guys", "have", "here", "into", "it's", "just", "know",
        "like", "literally", "look", "make", "maybe", "more", "much", "need", "okay", "only", "other",
        "over", "people", "pretty", "really", "right", "said", "should", "some", "something", "still",
        "stuff", "sure", "take", "than", "that", "that's", "their", "them", "then", "there", "these",
        "they", "thing", "things", "think", "this", "those", "time", "very", "want", "wanna", "well",
        "were", "what", "when", "where", "which", "will", "with", "would", "yeah", "you're", "your",
    };

    public static IReadOnlyList<ExtractedTopic> Extract(string? text)
    {
        // Null, empty or whitespace-only input yields an empty list.
        if (string.IsNullOrWhiteSpace(text)) return [];
        // A null separator array splits on any whitespace. Trim strips only leading and trailing
        // marks, so "Minecraft!" becomes "Minecraft" while the apostrophe inside "creeper's"
        // stays.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim('.', ',', '!', '?', ':', ';', '"', '(', ')', '[', ']'))
            .Where(x => x.Length >= 4 && x.All(c => char.IsLetterOrDigit(c) || c is '\'' or '-')
                && x.Any(char.IsLetter) && !CommonWords.Contains(x.ToLowerInvariant()));
        // Grouping by the normalised form merges case variants, and the first spelling met becomes
        // the label. For "Minecraft minecraft. pizza", Minecraft gives 2 mentions and is kept,
        // while pizza with 1 is dropped. Ties on mentions sort by normalised label ordinally.
        return words.GroupBy(Normalize)
            .Select(x => new ExtractedTopic(x.First(), x.Key, x.Count()))
            .Where(x => x.Mentions >= 2)
            .OrderByDescending(x => x.Mentions).ThenBy(x => x.NormalizedLabel, StringComparer.Ordinal)
            .Take(5)
            .ToArray();
    }

    /// <summary>
    /// Lower-cases with the invariant culture and collapses whitespace runs to single spaces, so "
    /// Dark  Souls " becomes "dark souls".
    /// </summary>
    public static string Normalize(string label) =>
        string.Join(' ', label.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
