/*
 * Remembers a key for each accepted chat event for two minutes so repeats are rejected, and sweeps
 * expired keys at the start of every call.
 */
using System.Collections.Concurrent;
using Beacon.Core;

namespace Beacon.Integrations.TikTok;

/// <summary>Bounded, lock-free deduplication for TikFinity duplicate and replayed frames.</summary>
public sealed class TikFinityEventDeduplicator
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    private static readonly TimeSpan Retention = TimeSpan.FromMinutes(2);

    public bool TryAccept(ChatEvent chatEvent)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in _seen)
            if (now - entry.Value > Retention) _seen.TryRemove(entry.Key, out _);

        // Without an event id, the event's content plus OccurredAt in 2,000 ms buckets forms the
        // key: 2,000 ms and 3,999 ms share bucket 1, while 4,000 ms starts bucket 2.
        var key = string.IsNullOrWhiteSpace(chatEvent.EventId)
            ? $"short:{chatEvent.RawEventType}|{chatEvent.StableViewerId}|{chatEvent.Username}|{chatEvent.Message}|{chatEvent.OccurredAt.ToUnixTimeMilliseconds() / 2_000}|{chatEvent.Metadata?.RepeatCount}"
            : $"id:{chatEvent.EventId}";
        return _seen.TryAdd(key, now);
    }
}
