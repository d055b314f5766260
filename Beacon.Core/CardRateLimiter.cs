/*
 * Keeps the display times of the last minute and returns the longest of three waits: the pause
 * left, the gap after the latest display, and the time until a per-minute slot frees.
 */
namespace Beacon.Core;

/// <summary>Spaces displayed cards by a minimum gap and a per-minute cap, and holds them all while paused.</summary>
public sealed class CardRateLimiter
{
    private readonly List<DateTimeOffset> _displays = [];
    private DateTimeOffset? _pausedUntil;

    public void Pause(DateTimeOffset now, TimeSpan duration) => _pausedUntil = now + duration;
    public void Resume() => _pausedUntil = null;
    public void RecordDisplay(DateTimeOffset now) => _displays.Add(now);

    public TimeSpan GetDelay(DateTimeOffset now, int maximumPerMinute, TimeSpan minimumGap)
    {
        _displays.RemoveAll(x => now - x >= TimeSpan.FromMinutes(1));
        var delay = _pausedUntil is { } until && until > now ? until - now : TimeSpan.Zero;
        if (_displays.Count > 0 && _displays[^1] + minimumGap - now > delay) delay = _displays[^1] + minimumGap - now;
        // A maximum of zero or less means no per-minute cap.
        if (maximumPerMinute > 0 && _displays.Count >= maximumPerMinute)
        {
            // Example: cap 3, displays at 0s, 10s and 20s, now 25s; the third from last is 0s, so
            // 0 + 60 − 25 gives a 35s wait.
            var freed = _displays[^maximumPerMinute] + TimeSpan.FromMinutes(1) - now;
            if (freed > delay) delay = freed;
        }
        return delay;
    }
}
