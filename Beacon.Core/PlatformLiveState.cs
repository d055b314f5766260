namespace Beacon.Core;

/// <summary>
/// Which platforms are live now. The session stays on air until the last live platform ends. A
/// platform is live from the moment it is marked; an end reported before that moment belongs to
/// an earlier LIVE and is ignored, so a status read again later cannot end the next LIVE.
/// </summary>
public sealed class PlatformLiveState
{
    private readonly Dictionary<Platform, DateTimeOffset> _liveSince = [];

    public bool IsAnyLive => _liveSince.Count > 0;

    /// <summary>Twitch reports its stream going online and offline; TikTok sources only report the end, so activity marks them live.</summary>
    public static bool ReportsOwnLiveState(Platform platform) => platform == Platform.Twitch;

    /// <summary>True when the platform was not live before.</summary>
    public bool MarkLive(Platform platform) => _liveSince.TryAdd(platform, DateTimeOffset.UtcNow);

    /// <summary>True when this end takes the last live platform off air.</summary>
    public bool MarkEnded(Platform platform, DateTimeOffset endedAt) =>
        _liveSince.TryGetValue(platform, out var since) && endedAt >= since && _liveSince.Remove(platform) && !IsAnyLive;

    /// <summary>The platform's connection stayed lost: it is no longer live. True when no platform is live any more.</summary>
    public bool Disconnected(Platform platform)
    {
        _liveSince.Remove(platform);
        return !IsAnyLive;
    }

    public void Reset() => _liveSince.Clear();
}
