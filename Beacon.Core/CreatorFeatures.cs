/*
 * Holds a creator's stored settings and content: feature preferences, conversation ideas, learned
 * topics and community goals. Preferences keep the enabled cue and prompt categories as
 * comma-separated name lists. The query methods re-split those lists on every call. Ids and
 * timestamps get defaults at construction.
 */
namespace Beacon.Core;

public sealed class CreatorFeaturePreferences
{
    public Guid CreatorAccountId { get; set; }
    public string? MicrophoneDeviceId { get; set; }
    public string? MicrophoneDeviceName { get; set; }
    public string HandsFreeHotkey { get; set; } = string.Empty;
    /// <summary>Comma-separated category names; every category starts on.</summary>
    public string EnabledCueCategories { get; set; } = "Test,ViewerStatus,CommunityActivity,GoalCelebration,ConversationRescue,SystemConnection";
    /// <summary>
    /// Defaults to every enum name except Learned and Suggestion, joined by commas.
    /// PromptCategoryEnabled therefore returns false for those two until their names are added.
    /// </summary>
    public string EnabledPromptCategories { get; set; } = string.Join(',', Enum.GetValues<ConversationIdeaCategory>()
        .Where(x => x is not (ConversationIdeaCategory.Learned or ConversationIdeaCategory.Suggestion)));
    /// <summary>
    /// The dead-air threshold defaults to 60 seconds and the cue length to 8 seconds; neither is
    /// range-checked here.
    /// </summary>
    public int DeadAirSeconds { get; set; } = 60;
    public int CueDurationSeconds { get; set; } = 8;
    public bool DesktopCuesEnabled { get; set; } = true;
    public bool CompanionCuesEnabled { get; set; } = true;
    public LiveCoachSensitivity CoachSensitivity { get; set; } = LiveCoachSensitivity.Balanced;
    /// <summary>
    /// Hands-free, dead air and topic learning start off, while desktop and companion cues start
    /// on.
    /// </summary>
    public bool HandsFreeEnabled { get; set; }
    public bool DeadAirEnabled { get; set; }
    public bool TopicLearningEnabled { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Cue Settings switch ViewerStatus, CommunityActivity, GoalCelebration, ConversationRescue and
    /// SystemConnection, each on while EnabledCueCategories lists its name; the other categories
    /// are always on.
    /// </summary>
    public bool CueCategoryEnabled(CreatorCueCategory category) =>
        category is not (CreatorCueCategory.ViewerStatus or CreatorCueCategory.CommunityActivity
            or CreatorCueCategory.GoalCelebration or CreatorCueCategory.ConversationRescue
            or CreatorCueCategory.SystemConnection)
        || Listed(EnabledCueCategories, category.ToString());

    /// <summary>
    /// Unlike CueCategoryEnabled, every prompt category, General included, must be listed to count
    /// as on.
    /// </summary>
    public bool PromptCategoryEnabled(ConversationIdeaCategory category) =>
        Listed(EnabledPromptCategories, category.ToString());

    /// <summary>
    /// Matches whole entries, trimmed and ignoring case. With "Food, hottakes", Food and HotTakes
    /// are on but "Foo" matches nothing. An empty list splits into one empty entry, so every name
    /// is off.
    /// </summary>
    private static bool Listed(string list, string name) =>
        list.Split(',', StringSplitOptions.TrimEntries).Contains(name, StringComparer.OrdinalIgnoreCase);
}

public sealed class CreatorConversationIdea
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public string Text { get; set; } = string.Empty;
    public ConversationIdeaCategory Category { get; set; }
    public bool IsEnabled { get; set; } = true;
    public int SortOrder { get; set; }
    public bool IsFavorite { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CreatorLearnedTopic
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public string Label { get; set; } = string.Empty;
    public string NormalizedLabel { get; set; } = string.Empty;
    public int MentionCount { get; set; }
    public int SessionsDiscussed { get; set; }
    public Guid? LastStreamSessionId { get; set; }
    public DateTimeOffset LastDiscussedAt { get; set; }
    /// <summary>
    /// On by default; ForTopics skips topics with this off or with a blank label.
    /// </summary>
    public bool UseForPrompts { get; set; } = true;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public enum CommunityGoalState
{
    Active,
    Completed,
    Ended
}

public sealed class CreatorCommunityGoal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public CommunityGoalType Type { get; set; }
    /// <summary>
    /// Defaults to Active, the enum's first value.
    /// </summary>
    public CommunityGoalState State { get; set; }
    public int Target { get; set; }
    /// <summary>The progress frozen when the goal completed or ended.</summary>
    public int FinalProgress { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public DateTimeOffset PeriodStart { get; set; }
    public DateTimeOffset PeriodEnd { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
