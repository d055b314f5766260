/*
 * Names the categories a conversation prompt can belong to and builds the prompt set. A fixed
 * curated catalogue is built once when the type loads, and prompts are generated on demand from
 * learned topics. Curated prompts carry the label "Curated" and no idea id. Topic prompts carry
 * the Learned category and the label "Learned topic", with no idea id either. Learned and
 * Suggestion have no curated entries.
 */
namespace Beacon.Core;

/// <summary>
/// What a conversation idea is about. General is the creator's own idea; Learned comes from the
/// topics learned on the microphone; Suggestion is not a prompt category the creator picks.
/// </summary>
public enum ConversationIdeaCategory
{
    General,
    GeneralChat,
    StreamChat,
    GameChat,
    Technology,
    Food,
    Entertainment,
    PersonalStories,
    Opinions,
    HotTakes,
    NostalgicMemories,
    WouldYouRather,
    Learned,
    Suggestion,
}

/// <summary>Something to say, where it came from, and the creator's idea it was made from, if any.</summary>
public sealed record ConversationPrompt(string Text, ConversationIdeaCategory Category, string SourceLabel, Guid? IdeaId = null);

/// <summary>The curated prompts that ship with the app, and prompts made from learned topics.</summary>
public static class ConversationPromptLibrary
{
    /// <summary>
    /// Spreads one Curated group per category, keeping the listed order. General has two prompts
    /// and each of the other eleven curated categories has three, so the list holds 35.
    /// </summary>
    public static IReadOnlyList<ConversationPrompt> All { get; } =
    [
        .. Curated(ConversationIdeaCategory.General, "What made you smile today? Tell chat, then ask them the same.", "What is one small thing you're looking forward to this week?"),
        .. Curated(ConversationIdeaCategory.GeneralChat, "Where is everyone watching from tonight?", "What is everyone drinking right now? Rate your drink out of ten.", "What's the best thing that happened to you this week, chat?"),
        .. Curated(ConversationIdeaCategory.StreamChat, "What should the next LIVE be about? Give chat three options to vote on.", "Who has been here since the early streams? Tell chat how the stream started.", "What is one thing you'd like to add to the stream this month?"),
        .. Curated(ConversationIdeaCategory.GameChat, "What game could you replay forever? Ask chat for theirs.", "Which boss fight gave you the most trouble ever?", "What game is everyone playing right now?"),
        .. Curated(ConversationIdeaCategory.Technology, "Phone or PC: where do you spend more time? Ask chat.", "What app could you not live without?", "Show or describe one piece of your setup and why you picked it."),
        .. Curated(ConversationIdeaCategory.Food, "What is the best snack for a long stream? Ask chat for votes.", "Pineapple on pizza: yes or no?", "What meal would you cook to impress someone?"),
        .. Curated(ConversationIdeaCategory.Entertainment, "What show or movie are you watching right now?", "What song has been stuck in your head this week?", "Which book or movie would you recommend to chat, and why?"),
        .. Curated(ConversationIdeaCategory.PersonalStories, "Tell the story of the funniest thing that happened to you this year.", "What is the worst job you've ever had?", "Tell chat about a time a plan went completely wrong."),
        .. Curated(ConversationIdeaCategory.Opinions, "What is something everyone loves that you don't get?", "Morning person or night owl? Which is better?", "What is the most overrated holiday?"),
        .. Curated(ConversationIdeaCategory.HotTakes, "Share one hot take and let chat debate it.", "Cereal is a soup: agree or disagree?", "What is a popular food you think is overrated?"),
        .. Curated(ConversationIdeaCategory.NostalgicMemories, "What was your favourite childhood TV show?", "What toy or game did you always want as a kid?", "What is a song that takes you straight back to school?"),
        .. Curated(ConversationIdeaCategory.WouldYouRather, "Would you rather be able to fly or be invisible?", "Would you rather live without music or without movies?", "Would you rather always be ten minutes early or twenty minutes late?"),
    ];

    /// <summary>
    /// Counts the curated catalogue only; prompts from ForTopics are not included.
    /// </summary>
    public static int Count => All.Count;

    /// <summary>One prompt for each learned topic the creator lets prompts use.</summary>
    public static IEnumerable<ConversationPrompt> ForTopics(IEnumerable<CreatorLearnedTopic> topics) =>
        topics.Where(x => x.UseForPrompts && !string.IsNullOrWhiteSpace(x.Label))
            .Select(x => new ConversationPrompt($"You've talked about {x.Label} before. What's new with it? Ask chat what they think.", ConversationIdeaCategory.Learned, "Learned topic"));

    /// <summary>
    /// Tags each text with the given category and the "Curated" label, leaving IdeaId null. The
    /// sequence is lazy, and All materialises it once.
    /// </summary>
    private static IEnumerable<ConversationPrompt> Curated(ConversationIdeaCategory category, params string[] texts) =>
        texts.Select(text => new ConversationPrompt(text, category, "Curated"));
}
