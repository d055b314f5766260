using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>The connector the app uses for LIVE connection. It routes to whichever LIVE
/// provider the saved setting selects (falling back to TikFinity when that provider is not
/// registered) and forwards its status and events, so switching providers never needs the
/// connect path to know which is underneath.</summary>
public sealed class ActiveLiveConnector : ITikFinityConnector, IAsyncDisposable
{
    private readonly IReadOnlyDictionary<string, ILiveConnector> _providers;
    private readonly ITikFinitySettingsStore _settings;
    private ILiveConnector? _active;
    private readonly object _gate = new();

    public ActiveLiveConnector(
        ITikFinitySettingsStore settings,
        IEnumerable<(string ProviderId, ILiveConnector Connector)> providers)
    {
        _settings = settings;
        _providers = providers.ToDictionary(x => x.ProviderId, x => x.Connector,
            System.StringComparer.OrdinalIgnoreCase);
    }

    public string Name => _active?.Name ?? "WelriTia LIVE";

    public bool IsAvailable => true;

    public ConnectorStatus Status => _active?.Status ?? new ConnectorStatus(ConnectorState.Disconnected, "Not connected.");

    public event System.Action<ConnectorStatus>? StatusChanged;
    public event System.Action<ChatEvent>? EventReceived;

    public async Task<IChatSession> ConnectAsync(System.Guid creatorId, CancellationToken cancellationToken = default)
    {
        var settings = await _settings.LoadAsync(cancellationToken);
        var chosen = (_providers.GetValueOrDefault(settings.ProviderId)
                      ?? _providers.GetValueOrDefault("tikfinity"))
                     ?? throw new System.InvalidOperationException("No live connector is registered.");

        ILiveConnector? previous = null;
        lock (_gate)
        {
            if (_active is not null && !ReferenceEquals(_active, chosen))
                previous = _active;
        }
        // Tear down an existing session before switching providers so we never hold
        // two concurrent provider sessions.
        if (previous is not null)
        {
            previous.StatusChanged -= Forward;
            previous.EventReceived -= ForwardEvent;
            await previous.DisconnectAsync(cancellationToken);
        }

        lock (_gate)
        {
            _active = chosen;
            _active.StatusChanged -= Forward;
            _active.StatusChanged += Forward;
            _active.EventReceived -= ForwardEvent;
            _active.EventReceived += ForwardEvent;
        }

        return await chosen.ConnectAsync(creatorId, cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        ILiveConnector? active;
        lock (_gate) { active = _active; _active = null; }
        if (active is not null)
        {
            active.StatusChanged -= Forward;
            active.EventReceived -= ForwardEvent;
            await active.DisconnectAsync(cancellationToken);
        }
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private void Forward(ConnectorStatus status) => StatusChanged?.Invoke(status);
    private void ForwardEvent(ChatEvent chatEvent) => EventReceived?.Invoke(chatEvent);
}
