using Beacon.Core;

namespace Beacon.Integrations.TikTok;

/// <summary>The Live Room's developer simulation: scripted viewers, no outside service.</summary>
public sealed class SimulatedChatConnector : ILiveConnector, IChatConnector
{
    public string Name => "Developer simulation";
    public bool IsAvailable => true;
    public ConnectorStatus Status { get; private set; } = new(ConnectorState.Disconnected, "Simulation is off.", Platform: Platform.TikTok);
    public event Action<ConnectorStatus>? StatusChanged;
    public event Action<ChatEvent>? EventReceived;
    private SimulatedChatSession? _session;

    /// <summary>
    /// The session is returned unstarted, so Emit raises nothing until the caller runs StartAsync.
    /// The status still reads Connected as soon as the session exists.
    /// </summary>
    public Task<IChatSession> ConnectAsync(Guid creatorId, CancellationToken cancellationToken = default)
    {
        var session = new SimulatedChatSession();
        session.EventReceived += Forward;
        _session = session;
        SetStatus(new ConnectorStatus(ConnectorState.Connected, "Developer simulation is ready.", Platform: Platform.TikTok));
        return Task.FromResult<IChatSession>(session);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_session is { } session)
        {
            // Unhooked first so the old session can no longer forward events through this
            // connector.
            session.EventReceived -= Forward;
            await session.StopAsync(cancellationToken);
        }
        // Runs even with no session, so Disconnect can be called repeatedly. Each call raises
        // StatusChanged.
        _session = null;
        SetStatus(new ConnectorStatus(ConnectorState.Disconnected, "Simulation is off.", Platform: Platform.TikTok));
    }

    private void Forward(ChatEvent chatEvent) => EventReceived?.Invoke(chatEvent);

    private void SetStatus(ConnectorStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}

public sealed class SimulatedChatSession : IChatSession, IAsyncDisposable
{
    /// <summary>
    /// Only grows, and is joined with SessionId into each event id, so ids differ within a session
    /// and across sessions.
    /// </summary>
    private int _sequence;
    private bool _running;

    public Guid SessionId { get; } = Guid.NewGuid();
    public event Action<ChatEvent>? EventReceived;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        _running = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        _running = false;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _running = false;
        return ValueTask.CompletedTask;
    }

    /// <summary>Raises the scenario's events; nothing is raised before StartAsync or after StopAsync.</summary>
    public void Emit(SimulationScenario scenario)
    {
        if (!_running) return;
        switch (scenario)
        {
            case SimulationScenario.FirstTimeViewer:
                Raise("sim-maya", "maya.first", "Maya", "Hi! First time here, found you on my For You page");
                break;
            case SimulationScenario.SarahReturns:
                Raise("sim-sarah", "sarah_k", "Sarah", "I'm back! My job interview on Friday went really well");
                break;
            case SimulationScenario.NursingJourneyReturns:
                Raise("sim-jordan", "jordan.rn", "Jordan", "Back after night shifts, my nursing exam is next month and I'm nervous");
                break;
            case SimulationScenario.RepeatNormalMessage:
                // The same viewer and text are raised twice. The two events differ only in
                // timestamp and id, for example ending in -3 and then -4.
                Raise("sim-leo", "leo_plays", "Leo", "lol this is great");
                Raise("sim-leo", "leo_plays", "Leo", "lol this is great");
                break;
            case SimulationScenario.ViewerWithReminder:
                Raise("sim-priya", "priya.bakes", "Priya", "Can you ask me next week how my driving test went?");
                break;
        }
    }

    /// <summary>
    /// Pre-increment, so the first event of a session ends its id in -1.
    /// </summary>
    private void Raise(string viewerId, string username, string displayName, string message)
        => EventReceived?.Invoke(new ChatEvent(
            viewerId, username, displayName, ChatEventType.Chat, message, DateTimeOffset.UtcNow,
            $"sim-{SessionId:N}-{++_sequence}", RawEventType: "chat"));
}
