namespace Beacon.Core;

/// <summary>The review of one LIVE session shown when it ends.</summary>
public sealed record SessionSummary(
    Guid SessionId,
    TimeSpan Duration,
    int UniqueCommenters,
    int NewViewers,
    int ReturningViewers,
    int CardsQueued,
    int CardsDisplayed,
    int SuggestionsCreated,
    int SuggestionsAccepted,
    int SuggestionsDenied,
    int FollowUpsCreated);

/// <summary>Counts what happens in one session, from its processed events and the creator's actions.</summary>
public sealed class SessionSummaryAccumulator(Guid sessionId, DateTimeOffset startedAt)
{
    private readonly HashSet<Guid> _commenters = [];
    private readonly HashSet<Guid> _newViewers = [];
    private readonly HashSet<Guid> _returningViewers = [];
    private readonly HashSet<Guid> _followUps = [];
    private int _cardsQueued, _cardsDisplayed, _suggestionsCreated, _accepted, _denied;

    /// <summary>
    /// A viewer counts as new when the event created their profile and as returning otherwise;
    /// ignored events and the creator's own account are not counted.
    /// </summary>
    public void Processed(ChatProcessingResult result)
    {
        if (result.WasIgnored || result.IsCreatorAccount || result.Viewer is not { } viewer) return;
        if (result.Event.Type == ChatEventType.Chat) _commenters.Add(viewer.Id);
        if (result.IsNewViewer) _newViewers.Add(viewer.Id);
        else if (!_newViewers.Contains(viewer.Id)) _returningViewers.Add(viewer.Id);
        if (result.ViewerCardShown) _cardsQueued++;
        _suggestionsCreated += result.SuggestionCount;
    }

    public void CardDisplayed() => _cardsDisplayed++;
    public void SuggestionAccepted() => _accepted++;
    public void SuggestionDenied() => _denied++;
    /// <summary>Follow-ups are counted once per viewer.</summary>
    public void FollowUpCreated(Guid viewerId) => _followUps.Add(viewerId);

    public SessionSummary Build(DateTimeOffset endedAt) => new(
        sessionId, endedAt > startedAt ? endedAt - startedAt : TimeSpan.Zero,
        _commenters.Count, _newViewers.Count, _returningViewers.Count,
        _cardsQueued, _cardsDisplayed, _suggestionsCreated, _accepted, _denied, _followUps.Count);
}
