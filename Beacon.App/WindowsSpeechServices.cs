/*
 * Holds Windows-side speech input: parsing hotkey text into a virtual-key binding, capturing
 * microphone audio with NAudio's WASAPI capture, and turning a held utterance into text through a
 * local speech server child process. An utterance follows a fixed order: BeginUtteranceAsync opens
 * the device and streams captured buffers into an in-memory WAV; EndUtteranceAsync stops capture,
 * waits for the stopped event and takes the bytes; Recognize then resamples and normalizes them
 * before LocalWhisperRuntime posts them over loopback HTTP. The capture fields are shared state
 * guarded by _gate. The runtime keeps one static server process and address, started on demand and
 * torn down after any failure.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Input;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

namespace Beacon.App;

/// <summary>Immutable keyboard chord stored as a Win32 virtual key, modifier flags, and display text.</summary>
public sealed record HotkeyBinding(int VirtualKey, Beacon.Overlay.HotkeyModifiers Modifiers, string DisplayText)
{
    public static bool TryParse(string text, out HotkeyBinding binding)
    {
        // This F9 binding is the out value on every failed parse, so callers get a usable default
        // even when false is returned.
        binding = new(KeyInterop.VirtualKeyFromKey(Key.F9), Beacon.Overlay.HotkeyModifiers.None, "F9");
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Empty pieces are dropped, so "Ctrl++A" splits into "Ctrl" and "A"; a chord that is only
        // "+" leaves no parts.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return false;
        Beacon.Overlay.HotkeyModifiers modifiers = Beacon.Overlay.HotkeyModifiers.None;
        string? primary = null;
        foreach (var raw in parts)
        {
            // Inner spaces are removed before matching, so "Ctrl", "ctrl" and "c trl" all count as
            // Control; repeated modifiers just OR the same flag again.
            switch (raw.Replace(" ", "").ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= Beacon.Overlay.HotkeyModifiers.Control; continue;
                case "alt": modifiers |= Beacon.Overlay.HotkeyModifiers.Alt; continue;
                case "shift": modifiers |= Beacon.Overlay.HotkeyModifiers.Shift; continue;
                case "win" or "windows": modifiers |= Beacon.Overlay.HotkeyModifiers.Windows; continue;
                // Any token that is not a modifier is the primary key, and a second one rejects
                // the whole chord, so "A+B" fails.
                default: if (primary is not null) return false; primary = raw.Trim(); break;
            }
        }
        // Example: "shift + ctrl + a" gives Control|Shift with primary "a", which TryKey maps to
        // Key.A.
        if (primary is null || !TryKey(primary, out var key)) return false;
        int vk = KeyInterop.VirtualKeyFromKey(key);
        // Keys that have no Win32 virtual key come back as zero and are rejected here.
        if (vk <= 0) return false;
        var labels = new List<string>();
        // Labels are emitted in a fixed Ctrl, Alt, Shift, Win order regardless of input order, so
        // "shift+ctrl+a" displays as "Ctrl+Shift+A".
        if (modifiers.HasFlag(Beacon.Overlay.HotkeyModifiers.Control)) labels.Add("Ctrl");
        if (modifiers.HasFlag(Beacon.Overlay.HotkeyModifiers.Alt)) labels.Add("Alt");
        if (modifiers.HasFlag(Beacon.Overlay.HotkeyModifiers.Shift)) labels.Add("Shift");
        if (modifiers.HasFlag(Beacon.Overlay.HotkeyModifiers.Windows)) labels.Add("Win");
        labels.Add(DisplayKey(key));
        binding = new(vk, modifiers, string.Join('+', labels));
        return true;
    }

    static bool TryKey(string token, out Key key)
    {
        var compact = token.Replace(" ", "");
        // A single letter is uppercased so it parses as the matching Key member; "a" becomes
        // Key.A.
        if (compact.Length == 1 && char.IsLetter(compact[0])) return Enum.TryParse(compact.ToUpperInvariant(), out key);
        // Digits map onto the top-row keys by offset from D0, so "7" becomes Key.D7 rather than
        // the enum value 7.
        if (compact.Length == 1 && char.IsDigit(compact[0])) { key = Key.D0 + compact[0] - '0'; return true; }
        // Short names are translated to Key member names; anything else is tried as-is,
        // case-insensitively, so "left arrow" and "Left" both reach Key.Left.
        var alias = compact.ToLowerInvariant() switch
        {
            "esc" => "Escape",
            "enter" => "Return",
            "spacebar" => "Space",
            "pgup" => "PageUp",
            "pgdn" => "PageDown",
            "del" => "Delete",
            "ins" => "Insert",
            "leftarrow" => "Left",
            "rightarrow" => "Right",
            "uparrow" => "Up",
            "downarrow" => "Down",
            _ => token.Replace(" ", "")
        };
        if (!Enum.TryParse(alias, ignoreCase: true, out key)) return false;
        // Modifier keys and None are refused as the primary key, so "Ctrl+LeftShift" fails even
        // though LeftShift parses.
        return key is not (Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin);
    }

    /// <summary>
    /// Digit keys display as the bare number, so D7 shows as "7" instead of "D7".
    /// </summary>
    static string DisplayKey(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Key.Return => "Enter",
        Key.Escape => "Esc",
        Key.PageUp => "PageUp",
        Key.PageDown => "PageDown",
        _ => key.ToString()
    };
}

/// <summary>Captures the selected microphone while push-to-talk is held and turns audio into text.
/// No byte leaves the computer: recognition is performed by WelriTia's bundled Whisper runtime.</summary>
public sealed class WindowsLocalSpeechService : ILocalSpeechService, IDisposable
{
    readonly object _gate = new();
    WasapiCapture? _capture;
    MMDevice? _device;
    MemoryStream? _buffer;
    WaveFileWriter? _writer;
    TaskCompletionSource? _stopped;
    DateTimeOffset _captureStartedAt;

    /// <summary>
    /// Only active capture endpoints are listed, sorted by friendly name; the endpoint ID is what
    /// TestAsync and BeginUtteranceAsync later pass to GetDevice.
    /// </summary>
    public IReadOnlyList<MicrophoneDevice> Devices()
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(x => new MicrophoneDevice(x.ID, x.FriendlyName))
            .OrderBy(x => x.Name)
            .ToArray();
    }

    public async Task<MicrophoneTestResult> TestAsync(string deviceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return new(false, 0, "Choose a microphone first.");
        using var devices = new MMDeviceEnumerator();
        MMDevice device;
        // A stale or unknown ID throws from GetDevice; that is reported as a result instead of an
        // exception.
        try { device = devices.GetDevice(deviceId); }
        catch { return new(false, 0, "That microphone is no longer available."); }
        using (device)
        using (var capture = new WasapiCapture(device))
        {
            double peak = 0;
            // Each captured buffer updates the loudest sample seen during the two-second window,
            // read in whatever format the device delivers.
            capture.DataAvailable += (_, e) => peak = Math.Max(peak, Peak(new(e.Buffer, 0, e.BytesRecorded), capture.WaveFormat));
            try
            {
                capture.StartRecording();
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                capture.StopRecording();
                // The test passes only if the peak exceeds 0.004 of full scale; Peak returns 0 for
                // formats it does not read, which reports no voice.
                return peak > 0.004
                    ? new(true, peak, "Microphone is working.")
                    : new(false, peak, "No voice was detected. Check the selected microphone and try again.");
            }
            catch (OperationCanceledException)
            {
                // Recording is stopped before cancellation is rethrown, so a cancelled test does
                // not leave the device capturing; other failures become a failed result.
                try { capture.StopRecording(); } catch { }
                throw;
            }
            catch
            {
                return new(false, peak, "WelriTia couldn’t open that microphone.");
            }
        }
    }

    public Task BeginUtteranceAsync(string deviceId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A second begin while capture is already running does nothing, so repeated
            // hotkey-down events keep the first recording.
            if (_capture is not null)
                return Task.CompletedTask;
            using var devices = new MMDeviceEnumerator();
            try
            {
                _device = devices.GetDevice(deviceId);
                _capture = new WasapiCapture(_device);
                _buffer = new MemoryStream();
                // The writer wraps the MemoryStream, so captured audio accumulates as a complete
                // WAV in memory in the device's own format.
                _writer = new WaveFileWriter(_buffer, _capture.WaveFormat);
                // Continuations run asynchronously so the code awaiting the stop in
                // EndUtteranceAsync does not resume on the capture thread that raised
                // RecordingStopped.
                _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Handlers are attached before StartRecording so the first captured buffer is not
                // missed.
                _capture.DataAvailable += CaptureData;
                _capture.RecordingStopped += CaptureStopped;
                _capture.StartRecording();
                _captureStartedAt = DateTimeOffset.UtcNow;
            }
            catch
            {
                // Partially created objects are released before the uniform error is thrown,
                // leaving the fields null so a later begin can retry.
                CleanupCapture();
                throw new InvalidOperationException("The selected microphone is unavailable.");
            }
        }
        return Task.CompletedTask;
    }

    public async Task<LocalRecognitionResult> EndUtteranceAsync(CancellationToken ct = default)
    {
        WasapiCapture? capture;
        Task stopped;
        DateTimeOffset captureStartedAt;
        lock (_gate)
        {
            // The capture and its stop task are copied under the lock so the rest of the method
            // works on the objects from this utterance even if the fields are cleared.
            capture = _capture;
            stopped = _stopped?.Task ?? Task.CompletedTask;
            captureStartedAt = _captureStartedAt;
        }
        if (capture is null)
            return new(false, "", 0, "Hold the push-to-talk button before speaking.");
        // Stopping happens outside the lock, so the capture callback, which takes _gate, is not
        // held out while recording winds down.
        capture.StopRecording();
        try { await stopped.WaitAsync(TimeSpan.FromSeconds(3), ct); }
        catch { CancelUtterance(); throw; }
        byte[] wav;
        lock (_gate)
        {
            // Disposing the writer completes the WAV before the bytes are copied out.
            _writer?.Dispose();
            wav = _buffer?.ToArray() ?? Array.Empty<byte>();
            CleanupCapture();
        }
        // The duration check uses the start time copied before cleanup, since CleanupCapture
        // resets the field; a press shorter than 350 ms is rejected.
        if (DateTimeOffset.UtcNow - captureStartedAt < TimeSpan.FromMilliseconds(350))
            return new(false, "", 0, "Hold the shortcut while you speak, then release it when you finish.");
        if (wav.Length < 128) return new(false, "", 0, "I couldn’t hear anything. Try again.");
        // Recognition runs on the thread pool because the runtime call blocks; the captured audio
        // is zeroed once it returns or throws.
        try { return await Task.Run(() => Recognize(wav), ct); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(wav); }
    }

    public void CancelUtterance()
    {
        lock (_gate)
        {
            try { _capture?.StopRecording(); } catch { }
            _writer?.Dispose();
            // Stops, discards and clears any in-progress utterance; safe to call when nothing is
            // recording because each step checks for null.
            if (_buffer is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_buffer.ToArray());
            CleanupCapture();
        }
    }

    public void Dispose()
    {
        CancelUtterance();
        // The speech server is static and shared, so disposing this service stops it for every
        // user of the runtime.
        LocalWhisperRuntime.Shutdown();
    }

    internal static LocalRecognitionResult Recognize(byte[] wav)
    {
        byte[]? normalized = null;
        try
        {
            normalized = NormalizeForSpeech(wav, out double peak);
            // Audio whose resampled peak is below 0.002 of full scale is rejected before the
            // server is started or contacted.
            if (peak < 0.002)
                return new(false, "", 0, "The microphone recorded almost no sound. Try the microphone test or choose a different input.");
            return LocalWhisperRuntime.Transcribe(normalized);
        }
        catch
        {
            return new(false, "", 0, "Local speech recognition couldn’t start. Restart WelriTia and try again.");
        }
        finally
        {
            if (normalized is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(normalized);
        }
    }

    internal static byte[] NormalizeForSpeech(byte[] wav, out double peak, double targetPeak = 0.28)
    {
        using var input = new WaveFileReader(new MemoryStream(wav, writable: false));
        // The captured format is converted to 16 kHz, 16-bit mono, the only format the rest of
        // this method reads.
        using var resampler = new MediaFoundationResampler(input, new WaveFormat(16000, 16, 1)) { ResamplerQuality = 60 };
        using var monoPcmCopy = new MemoryStream();
        // The resampled stream is written to a WAV and reread so the loop below reads plain 16-bit
        // samples from a reader.
        WaveFileWriter.WriteWavFileToStream(monoPcmCopy, resampler);
        monoPcmCopy.Position = 0;
        using var monoPcm = new WaveFileReader(monoPcmCopy);
        using var inputPcm = new MemoryStream();
        var buffer = new byte[8192];
        peak = 0;
        for (int read; (read = monoPcm.Read(buffer, 0, buffer.Length)) > 0;)
        {
            // Samples are little-endian 16-bit pairs; the i + 1 bound skips a trailing odd byte.
            for (int i = 0; i + 1 < read; i += 2)
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, i)) / 32768.0);
            inputPcm.Write(buffer, 0, read);
        }
        // Gain applies only to audio quieter than the target and at least 0.002, capped at eight
        // times: peak 0.07 gives 0.28 / 0.07 = 4, peak 0.01 would give 28 but is capped at 8, and
        // peak 0.3 keeps gain 1.
        double gain = targetPeak > 0 && peak >= 0.002 && peak < targetPeak ? Math.Min(8, targetPeak / peak) : 1;
        var pcm = inputPcm.ToArray();
        if (gain > 1)
        {
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                // Scaled samples are rounded and clamped so loud peaks saturate instead of
                // wrapping; 20000 times 4 is 80000, stored as 32767.
                short sample = (short)Math.Clamp((int)Math.Round(BitConverter.ToInt16(pcm, i) * gain), short.MinValue, short.MaxValue);
                pcm[i] = (byte)(sample & 0xff);
                pcm[i + 1] = (byte)((sample >> 8) & 0xff);
            }
        }
        // 8000 bytes is 4000 samples at 16 kHz mono, written before and after the speech.
        var silence = new byte[8000]; // 0.25 seconds of zeros, giving speech runtimes a generous boundary
        using var output = new MemoryStream();
        using (var writer = new WaveFileWriter(output, new WaveFormat(16000, 16, 1)))
        {
            writer.Write(silence, 0, silence.Length);
            writer.Write(pcm, 0, pcm.Length);
            writer.Write(silence, 0, silence.Length);
        }
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(pcm);
        return output.ToArray();
    }

    void CaptureData(object? sender, WaveInEventArgs e)
    {
        lock (_gate)
        {
            if (_writer is null || _capture is null || _buffer is null) return;
            // 30 seconds keeps the hold-to-talk interaction brief and bounded.
            long maxBytes = _capture.WaveFormat.AverageBytesPerSecond * 30L;
            // Once the buffer reaches the cap, later audio is dropped; the last chunk that fits is
            // cut to the remaining room.
            if (_buffer.Length < maxBytes)
                _writer.Write(e.Buffer, 0, (int)Math.Min(e.BytesRecorded, maxBytes - _buffer.Length));
        }
    }

    /// <summary>
    /// TrySetResult ignores repeat calls, and the null check covers a stop event arriving after
    /// cleanup has cleared the source.
    /// </summary>
    void CaptureStopped(object? sender, StoppedEventArgs e) => _stopped?.TrySetResult();

    /// <summary>
    /// Every caller holds _gate; handlers are detached before disposal so no callback writes into a
    /// released buffer.
    /// </summary>
    void CleanupCapture()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= CaptureData;
            _capture.RecordingStopped -= CaptureStopped;
            _capture.Dispose();
        }
        _capture = null; _writer = null; _buffer?.Dispose(); _buffer = null; _stopped = null; _captureStartedAt = default;
        _device?.Dispose(); _device = null;
    }

    static double Peak(ReadOnlySpan<byte> bytes, WaveFormat format)
    {
        double peak = 0;
        // 32-bit float audio is read directly, whether marked as IEEE float or as an extensible
        // format with the float subtype; 16-bit PCM is scaled by 32768; other formats leave the
        // peak at 0.
        if ((format.Encoding == WaveFormatEncoding.IeeeFloat || (format is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)) && format.BitsPerSample == 32)
            for (int i = 0; i + 3 < bytes.Length; i += 4) peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(bytes.Slice(i, 4))));
        else if (format.BitsPerSample == 16)
            for (int i = 0; i + 1 < bytes.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes.Slice(i, 2))) / 32768.0);
        return peak;
    }
}

/// <summary>Owns a private loopback-only whisper-server child process for local transcription.</summary>
static partial class LocalWhisperRuntime
{
    /// <summary>
    /// Gate serializes starting the server; InferenceGate lets only one transcription use the
    /// server at a time.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    static readonly SemaphoreSlim InferenceGate = new(1, 1);
    /// <summary>
    /// The 45-second client timeout bounds inference requests; health checks use their own 500 ms
    /// token on the same client.
    /// </summary>
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(45) };
    static Process? _process;
    static Uri? _baseAddress;

    public static LocalRecognitionResult Transcribe(byte[] wav)
    {
        // This method blocks its calling thread, which is why EndUtteranceAsync reaches it through
        // Task.Run.
        InferenceGate.Wait();
        try
        {
            EnsureStartedAsync().GetAwaiter().GetResult();
            using var body = new MultipartFormDataContent();
            using var audio = new ByteArrayContent(wav);
            audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            body.Add(audio, "file", "speech.wav");
            // Fields are sent as multipart form values: JSON response, English, and temperature
            // zero.
            body.Add(new StringContent("json"), "response_format");
            body.Add(new StringContent("en"), "language");
            // Greedy decoding is both faster and avoids creative alternatives during command recognition.
            body.Add(new StringContent("0.0"), "temperature");
            using var response = Client.PostAsync(new Uri(_baseAddress!, "inference"), body).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(response.Content.ReadAsStream());
            // A missing or null "text" property is treated as an empty transcript.
            string raw = json.RootElement.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "";
            string normalized = NormalizeTranscript(raw);
            return string.IsNullOrWhiteSpace(normalized)
                ? new(false, "", 0, "I couldn’t hear a clear sentence. Hold the shortcut through your last word and try again.")
                : new LocalRecognitionResult(true, normalized, 0.9, "Recognized locally with WelriTia speech.");
        }
        catch
        {
            // Any error, including a failed start or HTTP error, kills the server so the next call
            // starts a fresh process.
            Shutdown();
            return new(false, "", 0, "WelriTia’s local speech engine couldn’t start. Restart WelriTia and try again.");
        }
        finally
        {
            InferenceGate.Release();
        }
    }

    internal static string NormalizeTranscript(string raw)
    {
        // A transcript that is only one bracketed or parenthesized label, such as "(wind
        // blowing).", becomes empty.
        if (OnlyNonSpeechLabel().IsMatch(raw)) return "";
        // Whisper brackets non-speech as [BLANK_AUDIO], [MUSIC], [INAUDIBLE], [SILENCE], etc.
        string withoutMarkers = SpeechMarker().Replace(raw, " ");
        // Whitespace is collapsed and trailing punctuation removed, so " Hello there." becomes
        // "Hello there".
        return Regex.Replace(withoutMarkers, @"\s+", " ").Trim().TrimEnd('.', ',', '!', '?');
    }

    static async Task EnsureStartedAsync()
    {
        // Fast path without the gate: a live process that answers its health check is reused
        // as-is.
        if (_process is { HasExited: false } && _baseAddress is not null && await HealthyAsync(_baseAddress)) return;
        await Gate.WaitAsync();
        try
        {
            // Checked again under Gate, so callers that waited behind a startup reuse the server
            // it started instead of launching another.
            if (_process is { HasExited: false } && _baseAddress is not null && await HealthyAsync(_baseAddress)) return;
            ShutdownProcess();
            string root = Path.GetDirectoryName(typeof(LocalWhisperRuntime).Assembly.Location) ?? AppContext.BaseDirectory;
            string speechRoot = Path.Combine(root, "Speech");
            string executable = Path.Combine(speechRoot, "whisper-server.exe");
            string model = Path.Combine(speechRoot, "ggml-base.en.bin");
            if (!File.Exists(executable) || !File.Exists(model))
                throw new FileNotFoundException("The bundled local speech files are missing.");

            // A free loopback port is chosen per start and stored as the base address used for
            // health and inference.
            int port = FindOpenPort();
            _baseAddress = new($"http://127.0.0.1:{port}/");
            var info = new ProcessStartInfo(executable)
            {
                WorkingDirectory = speechRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            foreach (string argument in new[]
            {
                "-m", model, "--threads", Math.Clamp(Environment.ProcessorCount / 2, 2, 8).ToString(System.Globalization.CultureInfo.InvariantCulture), "--best-of", "2",
                // Timestamps are turned off to keep the local transcript fast for voice commands.
                "--no-timestamps", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--host", "127.0.0.1"
            }) info.ArgumentList.Add(argument);
            _process = Process.Start(info) ?? throw new InvalidOperationException("The local speech process did not start.");
            var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
            // Startup polls the health endpoint every 150 ms for up to 30 seconds and fails early
            // if the process exits; exceptions reach Transcribe, which shuts the runtime down.
            while (DateTimeOffset.UtcNow < deadline)
            {
                if (_process.HasExited) throw new InvalidOperationException("The local speech process stopped during startup.");
                if (await HealthyAsync(_baseAddress)) return;
                await Task.Delay(150);
            }
            throw new TimeoutException("The local speech model did not become ready.");
        }
        finally
        {
            Gate.Release();
        }
    }

    static async Task<bool> HealthyAsync(Uri address)
    {
        try
        {
            // Any error or no answer within 500 ms counts as not ready rather than throwing.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            using var response = await Client.GetAsync(new Uri(address, "health"), timeout.Token);
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    static int FindOpenPort()
    {
        // Binding to port 0 lets the operating system pick a free loopback port; the listener is
        // stopped so the server can bind that port.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public static void Shutdown()
    {
        ShutdownProcess();
        _baseAddress = null;
    }

    static void ShutdownProcess()
    {
        // The whole process tree is killed, and errors while stopping or disposing are ignored so
        // shutdown completes.
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); } catch { }
        try { _process?.Dispose(); } catch { }
        _process = null;
    }

    /// <summary>
    /// Only these listed labels are removed from inside a transcript, in square brackets or
    /// parentheses.
    /// </summary>
    [GeneratedRegex(@"\[(?:blank_audio|music|inaudible|silence|applause)\]|\((?:music|inaudible|silence|applause)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SpeechMarker();
    [GeneratedRegex(@"^\s*[\[(][^\]\)]{1,80}[\]\)]\s*[.!?]?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OnlyNonSpeechLabel();
}
