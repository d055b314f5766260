/*
 * Presents several per-platform live connectors as one connector. The constructor copies the given
 * slots into an ordered array and a lookup dictionary, and relays each slot's status and chat
 * events through this object's own events. Per-platform calls look up the slot for the platform
 * they are given. The parameterless connect, disconnect and Status calls go to the legacy
 * platform. OverallStatus reports the most advanced state across all slots, and disposal
 * disconnects every slot.
 */
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>Presents all configured platform slots through one disposable runtime connector.</summary>
public sealed class AggregateLiveConnector : ITikFinityConnector, IAsyncDisposable
{
    const Platform LegacyPlatform = Platform.WelriTiaLive;
    readonly IReadOnlyDictionary<Platform, ILiveConnector> _slots;
    readonly (Platform Platform, ILiveConnector Connector)[] _ordered;

    public AggregateLiveConnector(
        IEnumerable<(Platform Platform, ILiveConnector Connector)> slots)
    {
        // ToDictionary throws if a platform appears twice, so each platform may have only one
        // slot; the array keeps the given order for OverallStatus ties and DisconnectAllAsync.
        _ordered = slots.ToArray();
        _slots = _ordered.ToDictionary(x => x.Platform, x => x.Connector);

        foreach (var (platform, connector) in _ordered)
        {
            // The handler captures the slot's platform so it knows which platform raised each
            // status.
            var slot = platform;
            connector.StatusChanged += status =>
            {
                // A status without a platform is stamped with its slot's platform. StatusChanged
                // only repeats statuses that come from the legacy slot.
                var routed = status with { Platform = status.Platform ?? slot };
                PlatformStatusChanged?.Invoke(routed);
                if (slot == LegacyPlatform)
                    StatusChanged?.Invoke(routed);
            };
            connector.EventReceived += chatEvent => EventReceived?.Invoke(chatEvent);
        }
    }

    public string Name => "WelriTia LIVE";
    public bool IsAvailable => true;
    public event Action<ConnectorStatus>? StatusChanged;
    public event Action<ConnectorStatus>? PlatformStatusChanged;
    public event Action<ChatEvent>? EventReceived;

    /// <summary>
    /// If no legacy slot is registered, this returns the Offline "Not connected." status from
    /// StatusFor.
    /// </summary>
    public ConnectorStatus Status => StatusFor(LegacyPlatform);

    public ConnectorStatus OverallStatus
    {
        get
        {
            ConnectorStatus? best = null;
            foreach (var (platform, connector) in _ordered)
            {
                var status = connector.Status with { Platform = connector.Status.Platform ?? platform };
                // The strict > keeps the earlier slot when ranks tie; for slots Stale, Connecting,
                // Connected the ranks are 2, 3, 4, so Connected wins.
                if (best is null || Rank(status.State) > Rank(best.State)) best = status;
            }
            // This fallback is only reached when no slots were registered.
            return best ?? new ConnectorStatus(
                ConnectorState.Offline,
                "No live platform is connected.");
        }
    }

    /// <summary>
    /// A registered slot's status is returned as is, without the platform stamping that
    /// OverallStatus applies.
    /// </summary>
    public ConnectorStatus StatusFor(Platform platform) =>
        _slots.TryGetValue(platform, out var connector)
            ? connector.Status
            : new ConnectorStatus(
                ConnectorState.Offline,
                "Not connected.",
                Platform: platform);

    public IReadOnlyCollection<Platform> Platforms => _ordered.Select(x => x.Platform).ToArray();
    public bool Supports(Platform platform) => _slots.ContainsKey(platform);

    public Task<IChatSession> ConnectAsync(
        Platform platform,
        Guid creatorId,
        CancellationToken cancellationToken = default)
    {
        // Connecting to an unregistered platform throws, while DisconnectAsync below treats the
        // same case as a no-op.
        if (!_slots.TryGetValue(platform, out var connector))
            throw new InvalidOperationException(
                $"No live connector is registered for {platform}.");

        return connector.ConnectAsync(creatorId, cancellationToken);
    }

    public Task DisconnectAsync(
        Platform platform,
        CancellationToken cancellationToken = default) =>
        _slots.TryGetValue(platform, out var connector)
            ? connector.DisconnectAsync(cancellationToken)
            : Task.CompletedTask;

    public Task<IChatSession> ConnectAsync(
        Guid creatorId,
        CancellationToken cancellationToken = default) =>
        ConnectAsync(LegacyPlatform, creatorId, cancellationToken);

    public Task DisconnectAsync(CancellationToken cancellationToken = default) =>
        DisconnectAsync(LegacyPlatform, cancellationToken);

    public async Task DisconnectAllAsync(CancellationToken cancellationToken = default)
    {
        // Slots are disconnected one at a time, in registration order.
        foreach (var (_, connector) in _ordered)
            await connector.DisconnectAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAllAsync(CancellationToken.None);
    }

    /// <summary>
    /// Connecting and Reconnecting share rank 3; Offline and any other state fall to 1.
    /// </summary>
    static int Rank(ConnectorState state) => state switch
    {
        ConnectorState.Connected => 4,
        ConnectorState.Reconnecting => 3,
        ConnectorState.Connecting => 3,
        ConnectorState.Stale => 2,
        _ => 1
    };
}
