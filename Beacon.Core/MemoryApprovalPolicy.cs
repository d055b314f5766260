namespace Beacon.Core;

/// <summary>
/// Which new memory suggestions are offered to the creator during the LIVE: confident ones whose
/// wording needs no privacy review. Offered or not, a suggestion stays pending until the creator
/// accepts, edits or denies it.
/// </summary>
public sealed class MemoryApprovalPolicy
{
    public const decimal PromptConfidence = 0.8m;

    public bool ShouldPromptCreator(MemorySuggestion suggestion) =>
        suggestion.Status == SuggestionStatus.Pending && suggestion.Confidence >= PromptConfidence
        && suggestion.SensitivityLevel == SensitivityLevel.None;
}
