using System.ComponentModel.DataAnnotations.Schema;

namespace Beacon.Core;

public enum SuggestionStatus
{
    Pending,
    HighConfidence,
    Snoozed,
    Accepted,
    Denied
}

public sealed class MemorySuggestion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CreatorAccountId { get; set; }
    public Guid ViewerProfileId { get; set; }
    public ViewerProfile? Viewer { get; set; }
    public SuggestionStatus Status { get; set; }
    public DateTimeOffset? SnoozedUntil { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public DateTimeOffset DetectedAt { get; set; } = DateTimeOffset.UtcNow;
    public string ProposedSummary { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string ExtractionReason { get; set; } = string.Empty;
    public Guid? RelatedMemoryId { get; set; }
    public string? OriginalSourceMessage { get; set; }
    public MemoryCategory Category { get; set; }
    public DateTimeOffset? FollowUpAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>What WelriTia's privacy rules make of the proposed wording and the message it came from.</summary>
    public SensitivityLevel SensitivityLevel => MemoryPrivacyClassifier.Classify($"{ProposedSummary} {OriginalSourceMessage}");

    /// <summary>Set by the live pipeline when the approval policy offers this new suggestion to the creator during the LIVE; not stored.</summary>
    [NotMapped]
    public bool ShouldPromptCreator { get; set; }

    private decimal _confidence;
    private decimal _relevanceScore;

    /// <summary>Clamped to 0..1.</summary>
    public decimal Confidence { get => _confidence; set => _confidence = Math.Clamp(value, 0m, 1m); }

    /// <summary>Clamped to 0..1.</summary>
    public decimal RelevanceScore { get => _relevanceScore; set => _relevanceScore = Math.Clamp(value, 0m, 1m); }
}
