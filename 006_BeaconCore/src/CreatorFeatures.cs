namespace Beacon.Core;

public sealed class CreatorFeaturePreferences
{
    public Guid CreatorAccountId { get; set; }
    public string? MicrophoneDeviceId { get; set; }
    public string? MicrophoneDeviceName { get; set; }
    public string HandsFreeHotkey { get; set; } = string.Empty;
    public string EnabledCueCategories { get; set; } = string.Empty;
    public string EnabledPromptCategories { get; set; } = string.Empty;
    public int DeadAirSeconds { get; set; }
    public int CueDurationSeconds { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CreatorConversationIdea
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public string Text { get; set; } = string.Empty;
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
