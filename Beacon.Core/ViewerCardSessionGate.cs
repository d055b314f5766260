namespace Beacon.Core;

/// <summary>
/// Gives each viewer one automatic card per session. It remembers the most recent people of each
/// session, up to a maximum; the oldest is forgotten when a new one arrives.
/// </summary>
public sealed class ViewerCardSessionGate(int maximumPeople)
{
    private readonly Dictionary<Guid, List<Guid>> _recent = [];

    public bool TryActivate(Guid sessionId, Guid viewerId)
    {
        if (!_recent.TryGetValue(sessionId, out var people)) _recent[sessionId] = people = [];
        if (people.Contains(viewerId)) return false;
        people.Add(viewerId);
        if (people.Count > maximumPeople) people.RemoveAt(0);
        return true;
    }

    public void Release(Guid sessionId, Guid viewerId)
    {
        if (_recent.TryGetValue(sessionId, out var people)) people.Remove(viewerId);
    }
}
