namespace Beacon.Core;

public interface IViewerCardRelevanceRanker
{
    ViewerCardPresentation Build(ViewerProfile viewer, DateTimeOffset now);
}

/// <summary>What one viewer card shows, already ranked and worded.</summary>
public sealed record ViewerCardPresentation(string DisplayName, string Username, string LastSeen, string BestContext, string? Reminder,
    IReadOnlyList<string> Notes, string TimelineSummary, string SessionSummary, IReadOnlyList<string> Milestones, IReadOnlyList<string> RelevantMemories);
