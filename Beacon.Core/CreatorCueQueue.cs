namespace Beacon.Core;

/// <summary>
/// Cues waiting for the creator. Current is the highest priority cue, oldest first within a
/// priority. A cue whose key was accepted less than its cooldown ago, or was dismissed during this
/// LIVE, is held back. Changed is raised after every change, outside the lock.
/// </summary>
public sealed class CreatorCueQueue
{
    private readonly IClock _clock;
    private readonly object _gate = new();
    private readonly List<CreatorCue> _items = [];
    private readonly Dictionary<string, DateTimeOffset> _heldUntil = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dismissedThisLive = new(StringComparer.Ordinal);

    public CreatorCueQueue(IClock? clock = null) => _clock = clock ?? SystemClock.Instance;

    public event Action? Changed;

    public CreatorCue? Current
    {
        get
        {
            lock (_gate)
            {
                // Stable sort: within a priority the earlier enqueued cue stays first.
                return _items.OrderByDescending(x => x.Priority).FirstOrDefault();
            }
        }
    }

    public bool Enqueue(CreatorCue cue, TimeSpan cooldown)
    {
        lock (_gate)
        {
            var now = _clock.UtcNow;
            if (_dismissedThisLive.Contains(cue.Key)
                || (_heldUntil.TryGetValue(cue.Key, out var until) && now < until))
            {
                return false;
            }
            _heldUntil[cue.Key] = now + cooldown;
            _items.Add(cue);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Removes the cue. A dismissal for the LIVE also holds its key back until the LIVE begins
    /// or ends.
    /// </summary>
    public void Dismiss(Guid id, bool forLive)
    {
        lock (_gate)
        {
            var cue = _items.FirstOrDefault(x => x.Id == id);
            if (cue is null) return;
            _items.Remove(cue);
            if (forLive) _dismissedThisLive.Add(cue.Key);
        }
        Changed?.Invoke();
    }

    /// <summary>The cue has been shown for its duration.</summary>
    public void Complete(Guid id)
    {
        lock (_gate)
        {
            if (_items.RemoveAll(x => x.Id == id) == 0) return;
        }
        Changed?.Invoke();
    }

    public void BeginLive() { lock (_gate) _dismissedThisLive.Clear(); }

    public void EndLive() { lock (_gate) _dismissedThisLive.Clear(); }
}
