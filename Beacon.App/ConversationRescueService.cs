/*
 * Picks the next conversation prompt for the current creator from their own enabled ideas, the
 * curated library filtered by their category preferences, and prompts for their learned topics.
 * Each public Next method loads the creator, gathers one source or a mix of sources, and passes
 * the candidates to Select with a lane name. Select removes duplicate texts and returns the prompt
 * at that lane's position, then moves the position on, so repeated calls cycle through the list.
 * The per-lane positions are shared across all callers and guarded by a lock. SavePromptAsync
 * stores a prompt as a new idea placed after the existing ones.
 */
using Beacon.Core;

namespace Beacon.App;

/// <summary>Gives the creator a useful thing to say when they don't know what to say.
/// Rotates through the category they ask for, so tapping the button again gives a new
/// idea rather than the same one.</summary>
public sealed class ConversationRescueService
{
    private readonly ICreatorFeatureStore _store;
    private readonly CreatorContextService _context;
    private readonly object _gate = new();
    /// <summary>
    /// Next index to use for each lane, with case-insensitive keys. A lane with no entry starts at
    /// 0.
    /// </summary>
    private readonly Dictionary<string, int> _nextByLane = new(StringComparer.OrdinalIgnoreCase);

    public ConversationRescueService(ICreatorFeatureStore store, CreatorContextService context)
    {
        _store = store;
        _context = context;
    }

    /// <summary>A prompt that suits everything enabled right now: this creator's own ideas,
    /// the curated library, and whatever lines up with recently learned topics.</summary>
    public async Task<ConversationPrompt?> NextAsync(CancellationToken ct = default)
    {
        var creator = await _context.GetViewerDataCreatorAsync(ct);
        var preferences = await _store.LoadPreferencesAsync(creator.Id, ct);
        var ideas = await _store.LoadIdeasAsync(creator.Id, ct);
        var topics = await _store.LoadTopicsAsync(creator.Id, ct);
        // Mixes all three sources in one list. Texts that appear in more than one source are
        // collapsed later in Select.
        var candidates = ideas.Where(x => x.IsEnabled).Select(x =>
                new ConversationPrompt(x.Text, ConversationIdeaCategory.General, "My idea", x.Id))
            .Concat(ConversationPromptLibrary.All.Where(x => preferences.PromptCategoryEnabled(x.Category)))
            .Concat(ConversationPromptLibrary.ForTopics(topics))
            .ToArray();
        return Select(candidates, "all");
    }

    public async Task<ConversationPrompt?> NextMyIdeaAsync(CancellationToken ct = default)
    {
        var creator = await _context.GetViewerDataCreatorAsync(ct);
        var ideas = await _store.LoadIdeasAsync(creator.Id, ct);
        // Favorites come first because true sorts above false in descending order, then ideas
        // follow by SortOrder.
        var candidates = ideas.Where(x => x.IsEnabled)
            .OrderByDescending(x => x.IsFavorite)
            .ThenBy(x => x.SortOrder)
            .Select(x => new ConversationPrompt(x.Text, ConversationIdeaCategory.General, "My idea", x.Id))
            .ToArray();
        return Select(candidates, "my ideas");
    }

    public async Task<ConversationPrompt?> NextCuratedAsync(CancellationToken ct = default)
    {
        var creator = await _context.GetViewerDataCreatorAsync(ct);
        var preferences = await _store.LoadPreferencesAsync(creator.Id, ct);
        var candidates = ConversationPromptLibrary.All.Where(x => preferences.PromptCategoryEnabled(x.Category)).ToArray();
        return Select(candidates, "curated");
    }

    public async Task<ConversationPrompt?> NextLearnedAsync(CancellationToken ct = default)
    {
        var creator = await _context.GetViewerDataCreatorAsync(ct);
        var topics = await _store.LoadTopicsAsync(creator.Id, ct);
        return Select(ConversationPromptLibrary.ForTopics(topics).ToArray(), "learned topics");
    }

    /// <summary>Turns an on-air request into a prompt by ranking the enabled curated prompts
    /// against the words in the request; a request with no usable words rotates through them all.</summary>
    public async Task<ConversationPrompt?> NextForRequestAsync(string request, CancellationToken ct = default)
    {
        var creator = await _context.GetViewerDataCreatorAsync(ct);
        var preferences = await _store.LoadPreferencesAsync(creator.Id, ct);
        var curated = ConversationPromptLibrary.All.Where(x => preferences.PromptCategoryEnabled(x.Category)).ToArray();
        if (curated.Length == 0) return null;

        // Splits on spaces and punctuation and drops words shorter than three characters. For
        // example, "play a game!" gives {"play", "game"}.
        var words = (request ?? string.Empty).ToLowerInvariant()
            .Split(new[] { ' ', ',', '.', '!', '?', ':', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length >= 3).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The lane is keyed by the request, so asking the same thing again gives the next match
        // instead of repeating the first one.
        var lane = "request:" + LocalTopicExtractor.Normalize(request ?? string.Empty);
        if (words.Count == 0) return Select(curated, lane);

        // A prompt's score is the number of request words found as a substring of its text or of
        // its category's keywords. With {"play", "game"}, a GameChat prompt scores 2 through its
        // keywords alone.
        var ranked = curated.Select(prompt =>
                (prompt, score: words.Count(word => prompt.Text.Contains(word, StringComparison.OrdinalIgnoreCase)
                    || CategoryWords(prompt.Category).Contains(word, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(x => x.score).ThenBy(x => x.prompt.Text, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var best = ranked.Max(x => x.score);
        // If nothing matched, every enabled curated prompt is used. Otherwise only prompts scoring
        // within one of the best are kept, with a floor of 1, and at most 8. With best = 3,
        // prompts scoring 2 or 3 are kept.
        var candidates = best == 0 ? curated
            : ranked.Where(x => x.score >= Math.Max(1, best - 1)).Select(x => x.prompt).Take(8).ToArray();
        // Too few matches are padded with the next-ranked prompts, without duplicate texts, up to
        // 6.
        if (candidates.Length < 3)
            candidates = candidates.Concat(ranked.Select(x => x.prompt))
                .DistinctBy(x => x.Text, StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
        return Select(candidates, lane);
    }

    private ConversationPrompt? Select(ConversationPrompt[] candidates, string lane)
    {
        // Removing duplicates here makes the index count distinct texts.
        var unique = candidates.DistinctBy(x => x.Text, StringComparer.OrdinalIgnoreCase).ToArray();
        if (unique.Length == 0) return null;
        lock (_gate)
        {
            // The list can shrink between calls, so the stored index is wrapped again when read.
            // For example, a stored 4 with 3 unique prompts picks index 1 and stores 2.
            var next = _nextByLane.GetValueOrDefault(lane);
            var prompt = unique[next % unique.Length];
            _nextByLane[lane] = (next + 1) % unique.Length;
            return prompt;
        }
    }

    public async Task SavePromptAsync(ConversationPrompt prompt, CancellationToken ct = default)
    {
        var creator = await _context.GetViewerDataCreatorAsync(ct);
        await _store.SaveIdeaAsync(new CreatorConversationIdea
        {
            CreatorAccountId = creator.Id,
            Text = prompt.Text,
            Category = ConversationIdeaCategory.General,
            SortOrder = (await _store.LoadIdeasAsync(creator.Id, ct)).Count
        }, ct);
    }

    /// <summary>
    /// Keywords are matched by substring against each request word. The default branch covers
    /// General and any category not listed.
    /// </summary>
    internal static string CategoryWords(ConversationIdeaCategory category) => category switch
    {
        ConversationIdeaCategory.GameChat => "game gaming play boss stream",
        ConversationIdeaCategory.StreamChat => "stream live viewers chat follow new end raid",
        ConversationIdeaCategory.Technology => "technology tech computer pc phone setup",
        ConversationIdeaCategory.Food => "food eat meal snack cooking",
        ConversationIdeaCategory.Entertainment => "movie music show book entertainment",
        ConversationIdeaCategory.PersonalStories => "story stories personal happened",
        ConversationIdeaCategory.Opinions => "opinion hot take debate",
        ConversationIdeaCategory.NostalgicMemories => "old childhood remember nostalgia",
        ConversationIdeaCategory.WouldYouRather => "would rather either or",
        _ => "chat quiet talk question icebreaker"
    };
}
