/*
 * Declares local speech-to-text: listing microphones, testing one by id, and recognising an
 * utterance started on a device and then either ended for a result or cancelled; implementations
 * are disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Beacon.App;

/// <summary>
/// Local speech-to-text service.
/// </summary>
public interface ILocalSpeechService : IDisposable
{
    IReadOnlyList<MicrophoneDevice> Devices();

    Task<MicrophoneTestResult> TestAsync(string deviceId, CancellationToken ct = default);

    // Utterance-based recognition.
    Task BeginUtteranceAsync(string deviceId, CancellationToken ct = default);
    /// <summary>
    /// Closes the utterance opened by BeginUtteranceAsync and yields its recognition result.
    /// </summary>
    Task<LocalRecognitionResult> EndUtteranceAsync(CancellationToken ct = default);
    void CancelUtterance();
}
