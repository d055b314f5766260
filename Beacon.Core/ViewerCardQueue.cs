/*
 * Holds pending viewer cards in a plain list, keyed by a caller-supplied function so each key
 * appears at most once. Enqueue stamps each card with a rising sequence number, a ready time after
 * an optional delay, and a stale time counted from that. Dequeue picks only among cards that are
 * ready and not yet stale. DrainStale is the only way expired cards leave the list.
 */
namespace Beacon.Core;

/// <summary>Ordered: a higher value outranks a lower one in the queue and in the overlay's threshold.</summary>
public enum ViewerCardPriority { Join, New, Medium, Returning, Follow, Donation, NewVerifiedViewer, Reminder, ApprovalReminder, Sidebar }

public sealed class QueuedViewerCard<T>(T value, ViewerCardPriority priority, string key, long sequence, DateTimeOffset readyAt, DateTimeOffset staleAt)
{
    public T Value { get; } = value;
    public ViewerCardPriority Priority { get; } = priority;
    public string Key { get; } = key;
    public long Sequence { get; } = sequence;
    public DateTimeOffset ReadyAt { get; } = readyAt;
    public DateTimeOffset StaleAt { get; } = staleAt;
}

/// <summary>
/// Pending cards, one per dedupe key. Dequeue gives the highest priority card whose delay has passed,
/// oldest first within a priority; a full queue makes room only for a higher-priority card.
/// </summary>
public sealed class ViewerCardQueue<T>
{
    private readonly List<QueuedViewerCard<T>> _items = [];
    private readonly Func<T, string> _key;
    private readonly int _capacity;
    private readonly TimeSpan _staleAfter = TimeSpan.FromMinutes(2);
    private long _sequence;

    public ViewerCardQueue(Func<T, string> key, int capacity) { _key = key; _capacity = capacity; }
    public ViewerCardQueue(int capacity, TimeSpan staleAfter, Func<T, string> key) : this(key, capacity) => _staleAfter = staleAfter;

    public int Count => _items.Count;

    public bool Enqueue(T value, ViewerCardPriority priority, DateTimeOffset now, TimeSpan? delay = null, int? maximumLength = null, TimeSpan? staleAfter = null)
    {
        var key = _key(value);
        // A duplicate key is refused even when the new card has higher priority, and the existing
        // card keeps its place and timings.
        if (_items.Any(x => x.Key == key)) return false;
        // The limit is the smaller of capacity and maximumLength: capacity 6 with maximumLength 3
        // counts as full at 3.
        if (_items.Count >= Math.Min(_capacity, maximumLength ?? _capacity))
        {
            // The weakest card is the lowest priority and, within that priority, the newest. It is
            // evicted only when strictly lower than the incoming priority, so a Join never
            // displaces another Join.
            var weakest = _items.OrderBy(x => x.Priority).ThenByDescending(x => x.Sequence).FirstOrDefault();
            if (weakest is null || weakest.Priority >= priority) return false;
            _items.Remove(weakest);
        }
        var readyAt = now + (delay ?? TimeSpan.Zero);
        // The stale time counts from readyAt, not now: a 30-second delay with the two-minute
        // default goes stale 2.5 minutes after enqueue.
        _items.Add(new QueuedViewerCard<T>(value, priority, key, _sequence++, readyAt, readyAt + (staleAfter ?? _staleAfter)));
        return true;
    }

    public QueuedViewerCard<T>? Dequeue(DateTimeOffset now)
    {
        // Delayed and stale cards are skipped but stay in the list. Among the rest, the highest
        // priority wins and the lowest sequence breaks ties.
        var next = _items.Where(x => x.ReadyAt <= now && x.StaleAt > now).OrderByDescending(x => x.Priority).ThenBy(x => x.Sequence).FirstOrDefault();
        if (next is not null) _items.Remove(next);
        return next;
    }

    public IReadOnlyList<QueuedViewerCard<T>> DrainStale(DateTimeOffset now)
    {
        // A card is stale exactly at StaleAt, matching Dequeue's StaleAt > now test, so no card is
        // both dequeueable and drained at the same moment.
        var stale = _items.Where(x => x.StaleAt <= now).ToArray();
        foreach (var item in stale) _items.Remove(item);
        return stale;
    }
}
