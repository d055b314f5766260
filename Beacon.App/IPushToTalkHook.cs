using System;

namespace Beacon.App;

/// <summary>
/// Push-to-talk key listener.
/// </summary>
public interface IPushToTalkHook : IDisposable
{
    /// <summary>Fires with <c>true</c> when the talk key is pressed and <c>false</c> when released.</summary>
    event Action<bool>? StateChanged;

    bool IsAvailable { get; }

    /// <summary>
    /// Sets which key counts as the talk key for StateChanged.
    /// </summary>
    void Configure(string key);
}
