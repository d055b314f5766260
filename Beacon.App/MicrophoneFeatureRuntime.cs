/*
 * Runs local microphone capture during a LIVE session for two opt-in features, dead-air cues and
 * topic learning. InitializeAsync loads the creator's preferences and subscribes to live-state
 * changes, which start and stop a WASAPI capture on the chosen device. Each audio chunk feeds a
 * peak level into the dead-air detector and, when topic learning is on, is appended to an
 * in-memory WAV buffer that is periodically snapshotted for local speech recognition and topic
 * storage. A one-second timer asks the detector whether to publish a conversation-rescue cue.
 * Capture state is shared between audio callbacks, timer callbacks and the public methods, so it
 * is guarded by _gate.
 */
using Beacon.Core;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Beacon.App;

public sealed class MicrophoneFeatureRuntime : IMicrophoneFeatureRuntime, IDisposable
{
    private readonly LiveRoomViewModel _liveRoom;
    private readonly ICreatorFeatureStore _store;
    private readonly CreatorContextService _context;
    private readonly ConversationRescueService _rescue;
    private readonly CreatorCueService _cues;
    private readonly HandsFreeResultHub _handsFree;
    /// <summary>
    /// Guards _capture, _device, the topic buffer and writer, _timer and _recognizingTopic.
    /// </summary>
    private readonly object _gate = new();
    private readonly DeadAirDetector _deadAir = new();
    private WasapiCapture? _capture;
    private MMDevice? _device;
    private MemoryStream? _topicBuffer;
    private WaveFileWriter? _topicWriter;
    private DateTimeOffset _topicStarted;
    private Timer? _timer;
    private CreatorFeaturePreferences _preferences = new();
    private Guid _creatorId;
    private Guid? _sessionId;
    /// <summary>
    /// While true, no new snapshot is taken, so at most one recognition runs at a time and the
    /// buffer keeps filling up to its cap.
    /// </summary>
    private bool _recognizingTopic;
    private bool _initialized;

    public MicrophoneFeatureRuntime(LiveRoomViewModel liveRoom, ICreatorFeatureStore store, CreatorContextService context, ConversationRescueService rescue, CreatorCueService cues, HandsFreeResultHub handsFree)
    {
        _liveRoom = liveRoom;
        _store = store;
        _context = context;
        _rescue = rescue;
        _cues = cues;
        _handsFree = handsFree;
        Status = "Microphone features are off.";
    }

    public string Status { get; private set; }

    public async Task InitializeAsync()
    {
        if (_initialized) return;
        // Set before the awaits, so a second call made while the first is still loading returns at
        // once.
        _initialized = true;
        _creatorId = (await _context.GetViewerDataCreatorAsync()).Id;
        _preferences = await _store.LoadPreferencesAsync(_creatorId);
        _liveRoom.LiveStateChanged += LiveChanged;
        // If a LIVE is already running, capture starts with no session id because none is known
        // here.
        if (_liveRoom.IsSessionActive) await StartAsync(null);
    }

    public async Task ReloadAsync()
    {
        // Does nothing until InitializeAsync has resolved the creator id.
        if (_creatorId == Guid.Empty) return;
        _preferences = await _store.LoadPreferencesAsync(_creatorId);
        if (!_liveRoom.IsSessionActive) return;
        // StopCapture clears _sessionId, so the LIVE's session is kept across the restart.
        var sessionId = _sessionId;
        StopCapture();
        await StartAsync(sessionId);
    }

    private void LiveChanged(bool active, Guid sessionId)
    {
        if (active) _ = StartAsync(sessionId);
        else StopCapture();
    }

    private Task StartAsync(Guid? sessionId)
    {
        // The session id is stored even when the checks below return early without capturing.
        _sessionId = sessionId;
        if (!_preferences.DeadAirEnabled && !_preferences.TopicLearningEnabled)
        {
            Status = "Microphone features are off.";
            return Task.CompletedTask;
        }
        if (string.IsNullOrWhiteSpace(_preferences.MicrophoneDeviceId))
        {
            Status = "Choose a microphone before enabling microphone features.";
            return Task.CompletedTask;
        }
        lock (_gate)
        {
            // An existing capture makes this a no-op, so repeated live-start events do not open a
            // second device.
            if (_capture is not null) return Task.CompletedTask;
            try
            {
                // Only the enumerator is disposed here; the device is kept in _device and released
                // in StopCaptureLocked.
                using var enumerator = new MMDeviceEnumerator();
                _device = enumerator.GetDevice(_preferences.MicrophoneDeviceId);
                _capture = new WasapiCapture(_device);
                _capture.DataAvailable += AudioAvailable;
                _capture.RecordingStopped += RecordingStopped;
                if (_preferences.TopicLearningEnabled) BeginTopicBuffer(_capture.WaveFormat);
                _deadAir.Start();
                _capture.StartRecording();
                _timer = new Timer(_ => CheckDeadAir(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                Status = "Listening locally during this LIVE.";
            }
            catch
            {
                // Tears down whatever was built before the failure; the status set afterwards
                // replaces the one StopCaptureLocked writes.
                StopCaptureLocked();
                Status = "The selected microphone is unavailable.";
            }
        }
        return Task.CompletedTask;
    }

    private void AudioAvailable(object? sender, WaveInEventArgs e)
    {
        byte[]? wav = null;
        lock (_gate)
        {
            // Callbacks that arrive after capture is stopped see null and are dropped.
            if (_capture is null) return;
            // Peak above 0.012 of full scale counts as speech; a 16-bit sample of 400 gives
            // 400/32768 ≈ 0.0122 and counts, one of 390 gives ≈ 0.0119 and does not.
            if (Peak(e.Buffer.AsSpan(0, e.BytesRecorded), _capture.WaveFormat) > 0.012) _deadAir.Speech();
            if (_preferences.TopicLearningEnabled && _topicWriter is not null)
            {
                // Cap is 25 seconds of audio, e.g. 384,000 bytes per second times 25 = 9,600,000
                // bytes; the write is clipped to the remaining room and later chunks are dropped
                // once it is full.
                var maxBytes = _capture.WaveFormat.AverageBytesPerSecond * 25L;
                if (_topicBuffer is not null && _topicBuffer.Length < maxBytes)
                    _topicWriter.Write(e.Buffer, 0, (int)Math.Min(e.BytesRecorded, maxBytes - _topicBuffer.Length));
                // After 20 seconds the writer is disposed so the WAV data is complete, the bytes
                // are copied, the old buffer is zeroed and a fresh buffer starts at once; if
                // recognition is still running the swap waits, so a snapshot can hold up to 25
                // seconds.
                if (DateTimeOffset.UtcNow - _topicStarted >= TimeSpan.FromSeconds(20) && !_recognizingTopic)
                {
                    _topicWriter.Dispose();
                    wav = _topicBuffer?.ToArray();
                    ZeroAndDispose(_topicBuffer);
                    BeginTopicBuffer(_capture.WaveFormat);
                    _recognizingTopic = true;
                }
            }
        }
        // Recognition is started outside the lock, and snapshots of 128 bytes or less are skipped.
        if (wav is not null && wav.Length > 128) _ = RecognizeTopicAsync(wav);
    }

    private async Task RecognizeTopicAsync(byte[] wav)
    {
        try
        {
            var result = await Task.Run(() => WindowsLocalSpeechService.Recognize(wav));
            // The preference is checked again because it may have been switched off during
            // recognition.
            if (result.Success && _preferences.TopicLearningEnabled)
                await _store.UpsertTopicsAsync(_creatorId, _sessionId, LocalTopicExtractor.Extract(result.Text), DateTimeOffset.UtcNow);
        }
        catch { }
        finally { CryptographicOperations.ZeroMemory(wav); lock (_gate) _recognizingTopic = false; }
    }

    private void CheckDeadAir()
    {
        bool muted;
        lock (_gate)
        {
            if (_capture is null || !_preferences.DeadAirEnabled || !_liveRoom.IsSessionActive) return;
            // A failure reading the endpoint mute state is treated as not muted.
            try { muted = _device?.AudioEndpointVolume.Mute ?? false; } catch { muted = false; }
        }
        // The detector is queried outside the lock with the configured silence length, a
        // five-minute value, the mute state and whether hands-free capture is active.
        if (!_deadAir.ShouldCue(TimeSpan.FromSeconds(_preferences.DeadAirSeconds), TimeSpan.FromMinutes(5), muted, _handsFree.IsCapturing)) return;
        _ = PublishRescueCueAsync();
    }

    private async Task PublishRescueCueAsync()
    {
        var prompt = await _rescue.NextAsync();
        if (prompt is null) return;
        // The cue key embeds the session id; a null id interpolates as empty text.
        await _cues.PublishAsync(new CreatorCue(Guid.NewGuid(), $"dead-air:{_sessionId}", CreatorCueCategory.ConversationRescue, CreatorCuePriority.Normal, "Need something to talk about?", prompt.Text, DateTimeOffset.UtcNow, TimeSpan.Zero, null, null, false), TimeSpan.FromMinutes(5));
    }

    private void RecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Only the status is updated here; the capture objects stay until StopCapture runs.
        if (e.Exception is not null) Status = "Microphone monitoring stopped because the device became unavailable.";
    }

    private void BeginTopicBuffer(WaveFormat format)
    {
        _topicBuffer = new MemoryStream();
        _topicWriter = new WaveFileWriter(_topicBuffer, format);
        _topicStarted = DateTimeOffset.UtcNow;
    }

    private void StopCapture() { lock (_gate) StopCaptureLocked(); }
    /// <summary>
    /// Caller must hold _gate. Handlers are detached before stopping so no late chunk reaches a
    /// disposed writer, and every field is nulled, so repeated calls are harmless.
    /// </summary>
    private void StopCaptureLocked()
    {
        _timer?.Dispose(); _timer = null;
        _deadAir.Stop();
        if (_capture is not null)
        {
            _capture.DataAvailable -= AudioAvailable;
            _capture.RecordingStopped -= RecordingStopped;
            try { _capture.StopRecording(); } catch { }
            _capture.Dispose();
        }
        _capture = null; _topicWriter?.Dispose(); _topicWriter = null; ZeroAndDispose(_topicBuffer); _topicBuffer = null;
        _device?.Dispose(); _device = null; _sessionId = null; Status = "Microphone features are off.";
    }
    /// <summary>
    /// The underlying buffer is zeroed before disposal so captured audio does not linger in memory.
    /// </summary>
    private static void ZeroAndDispose(MemoryStream? stream)
    {
        if (stream is null) return;
        if (stream.TryGetBuffer(out var buffer)) CryptographicOperations.ZeroMemory(buffer.AsSpan());
        stream.Dispose();
    }
    // WASAPI capture may deliver non-float formats (PCM16, extensible); the
    // BitsPerSample==16 path reads signed 16-bit samples normalized to 1.0.
    private static double Peak(ReadOnlySpan<byte> bytes, WaveFormat format)
    {
        // Returns the largest absolute sample in the range 0 to 1; formats other than 32-bit float
        // and 16-bit yield 0 and never count as speech, and a trailing partial sample is ignored.
        double peak = 0;
        if ((format.Encoding == WaveFormatEncoding.IeeeFloat || (format is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)) && format.BitsPerSample == 32)
            for (var i = 0; i + 3 < bytes.Length; i += 4) peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(bytes.Slice(i, 4))));
        else if (format.BitsPerSample == 16)
            for (var i = 0; i + 1 < bytes.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes.Slice(i, 2))) / 32768d);
        return peak;
    }
    /// <summary>
    /// Unsubscribing first keeps a late live-state event from restarting capture after disposal.
    /// </summary>
    public void Dispose() { _liveRoom.LiveStateChanged -= LiveChanged; StopCapture(); }
}
