/*
 * Plays short synthesized beeps for live effects through NAudio, mapping each sound key to a
 * frequency, waveform and length and giving each call its own output device. The player list is
 * guarded by one lock, which the playback-stopped handler also takes, so finished players leave
 * the list and are disposed without racing new calls.
 */
using Beacon.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Beacon.App;

public sealed class GeneratedToneSoundEngine : ILiveEffectSoundEngine, IDisposable
{
    private readonly object _gate = new();
    private readonly List<WaveOutEvent> _players = new();
    private bool _disposed;
    public bool IsMuted { get; set; }
    public double MasterVolume { get; set; } = 0.8;
    public void Play(string soundKey, double volume = 1.0)
    {
        lock (_gate)
        {
            if (_disposed || IsMuted) return;
            CleanupFinished();
            // Caps concurrent tones at four by stopping and disposing the oldest, which sits first
            // because players are appended.
            if (_players.Count >= 4)
            {
                var oldest = _players[0];
                _players.RemoveAt(0);
                try { oldest.Stop(); } catch { /* already stopped */ }
                oldest.Dispose();
            }
            // Each tuple is frequency in Hz, waveform and duration in milliseconds; unknown keys
            // fall back to a 440 Hz, 120 ms sine.
            var profile = soundKey switch
            {
                "lightning" => (125, SignalGeneratorType.Square, 220),
                "alert" => (175, SignalGeneratorType.Triangle, 150),
                "hearts" or "love" => (660, SignalGeneratorType.Sin, 145),
                "milestone" or "golden" or "regular" => (880, SignalGeneratorType.Sin, 190),
                "dance" => (520, SignalGeneratorType.Triangle, 125),
                "disco" => (740, SignalGeneratorType.Square, 115),
                "sparkle" or "welcome" => (1040, SignalGeneratorType.Sin, 105),
                "money" or "firework" => (580, SignalGeneratorType.Square, 135),
                _ => (440, SignalGeneratorType.Sin, 120)
            };
            var player = new WaveOutEvent();
            // Gain is a tenth of master times volume, capped at 0.16: master 0.8 with volume 1.0
            // gives 0.08.
            var generator = new SignalGenerator(44100, 2)
            {
                Gain = (float)Math.Clamp(MasterVolume * volume * 0.1, 0, 0.16),
                Frequency = profile.Item1,
                Type = profile.Item2
            }.Take(TimeSpan.FromMilliseconds(profile.Item3));
            player.Init(generator);
            player.PlaybackStopped += (_, _) =>
            {
                lock (_gate)
                {
                    _players.Remove(player);
                    player.Dispose();
                }
            };
            _players.Add(player);
            player.Play();
        }
    }
    public void StopAll() { lock (_gate) { foreach (var p in _players.ToArray()) { try { p.Stop(); } catch { } p.Dispose(); } _players.Clear(); } }
    private void CleanupFinished() { foreach (var p in _players.Where(p => p.PlaybackState == PlaybackState.Stopped).ToArray()) { _players.Remove(p); p.Dispose(); } }
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; foreach (var player in _players) player.Dispose(); _players.Clear(); } }
}
