namespace Beacon.Core;

/// <summary>Counts the viewers whose cards were collapsed, for one summary line after the queue empties.</summary>
public sealed class QueueSummaryTracker
{
    private readonly HashSet<Guid> _viewers = [];

    public void Collapse(Guid viewerId) => _viewers.Add(viewerId);

    public string? TakeSummary()
    {
        if (_viewers.Count == 0) return null;
        var summary = _viewers.Count == 1 ? "1 more viewer chatted" : $"{_viewers.Count} more viewers chatted";
        _viewers.Clear();
        return summary;
    }
}
