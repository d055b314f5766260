using System.Collections.Concurrent;

namespace Beacon.Core;

/// <summary>Drops EventSub messages whose id was already seen; Twitch may send a message more than once.</summary>
public sealed class TwitchMessageDeduplicator
{
    /// <summary>Twitch treats messages older than ten minutes as replays, so ids are kept that long.</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);

    /// <summary>The session hands its clock; the time of each message comes with TryAccept.</summary>
    public TwitchMessageDeduplicator(TimeProvider clock) { }

    /// <summary>A message without an id is always accepted.</summary>
    public bool TryAccept(string? messageId, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(messageId)) return true;
        foreach (var entry in _seen)
            if (now - entry.Value > Retention) _seen.TryRemove(entry.Key, out _);
        return _seen.TryAdd(messageId, now);
    }
}
