namespace Beacon.App;

/// <summary>
/// Kinds of outcome a hands-free utterance can produce.
/// </summary>
public enum HandsFreeOutcomeKind
{
    /// <summary>
    /// Answer is 0, so an unset outcome reads as Answer.
    /// </summary>
    Answer,
    Navigate,
    ConversationIdea,
    PendingMemory,
    Failure,
    DismissCue,
}
