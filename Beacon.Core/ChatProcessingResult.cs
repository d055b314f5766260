namespace Beacon.Core;

/// <summary>
/// What processing one live event gave: the viewer, the card decision and its reason, the memory
/// suggestion and the stored activity. Ignored events and the creator's own account are marked.
/// </summary>
public sealed record ChatProcessingResult(
    ChatEvent Event,
    bool IsNewViewer,
    ViewerProfile? Viewer,
    bool ViewerCardShown,
    bool MemorySuggestionCreated,
    string CardReason,
    string Details,
    Guid? MemorySuggestionId,
    Guid? ActivityId,
    ViewerCardDiagnostics? CardDiagnostics,
    HudDockRecall? Recall,
    bool WasIgnored)
{
    public bool IsCreatorAccount { get; init; }
    public OverlayDecision? Decision { get; init; }
    public ProcessedLiveActivity? Activity { get; init; }
    public MemorySuggestion? Suggestion { get; init; }
    /// <summary>Memory statements found in the message.</summary>
    public int ExtractedCount { get; init; }
    /// <summary>Statements that repeated a memory or suggestion the viewer already has.</summary>
    public int MergedCount { get; init; }
    /// <summary>Suggestions stored for review.</summary>
    public int SuggestionCount { get; init; }
}
