namespace Beacon.Core;

public interface ICreatorFeatureStore
{
    Task<CreatorFeaturePreferences> LoadPreferencesAsync(Guid creatorId, CancellationToken ct = default);
    Task SavePreferencesAsync(CreatorFeaturePreferences preferences, CancellationToken ct = default);
    Task<IReadOnlyList<CreatorConversationIdea>> LoadIdeasAsync(Guid creatorId, CancellationToken ct = default);
    Task SaveIdeaAsync(CreatorConversationIdea idea, CancellationToken ct = default);
    Task DeleteIdeaAsync(Guid creatorId, Guid ideaId, CancellationToken ct = default);
    Task<IReadOnlyList<CreatorLearnedTopic>> LoadTopicsAsync(Guid creatorId, CancellationToken ct = default);
    Task UpsertTopicsAsync(Guid creatorId, Guid? sessionId, IReadOnlyList<ExtractedTopic> topics, DateTimeOffset at, CancellationToken ct = default);
    Task SaveTopicAsync(CreatorLearnedTopic topic, CancellationToken ct = default);
    Task DeleteTopicAsync(Guid creatorId, Guid topicId, CancellationToken ct = default);
    Task ClearTopicsAsync(Guid creatorId, CancellationToken ct = default);
    Task<IReadOnlyList<CreatorCommunityGoal>> LoadGoalsAsync(Guid creatorId, CancellationToken ct = default);
    Task SaveGoalAsync(CreatorCommunityGoal goal, CancellationToken ct = default);
    Task<IReadOnlyList<ViewerMemory>> LoadMemoriesForTimelineAsync(Guid creatorId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default);
}

public sealed record ExtractedTopic(string Label, string NormalizedLabel, int Mentions);

public static class LocalTopicExtractor
{
    public static string Normalize(string label) =>
        string.Join(' ', label.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
