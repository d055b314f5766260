namespace Beacon.Core;

/// <summary>
/// Tells when the creator has been silent long enough to offer something to talk about. Time
/// spent muted or talking to Hands Free is not silence. After a cue, the next one waits at least
/// the given interval. Safe to call from the audio thread and a timer at once.
/// </summary>
public sealed class DeadAirDetector
{
    private readonly IClock _clock;
    private readonly object _gate = new();
    private bool _running;
    private DateTimeOffset _lastSpeech;
    private DateTimeOffset? _lastCue;

    public DeadAirDetector(IClock? clock = null) => _clock = clock ?? SystemClock.Instance;

    public void Start()
    {
        lock (_gate) { _running = true; _lastSpeech = _clock.UtcNow; _lastCue = null; }
    }

    public void Speech()
    {
        lock (_gate) _lastSpeech = _clock.UtcNow;
    }

    public void Stop()
    {
        lock (_gate) _running = false;
    }

    public bool ShouldCue(TimeSpan silence, TimeSpan minimumInterval, bool muted, bool handsFreeCapturing)
    {
        lock (_gate)
        {
            var now = _clock.UtcNow;
            if (!_running) return false;
            if (muted || handsFreeCapturing)
            {
                _lastSpeech = now;
                return false;
            }
            if (now - _lastSpeech < silence || now - _lastCue < minimumInterval) return false;
            _lastCue = now;
            return true;
        }
    }
}
