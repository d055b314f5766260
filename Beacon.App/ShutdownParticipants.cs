using Beacon.Core;

namespace Beacon.App;

/// <summary>
/// Flushes the session. Flushing is ordered before the connector closes, since
/// the queued interactions still need a store to land in.
/// </summary>
public sealed class LiveSessionShutdown : IShutdownParticipant
{
    private readonly LiveRoomViewModel _liveRoom;

    /// <summary>Captures the live-room model that owns the session.</summary>
    public LiveSessionShutdown(LiveRoomViewModel liveRoom) => _liveRoom = liveRoom;

    /// <inheritdoc />
    public string Name => "live session";

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => _liveRoom.ShutdownAsync();
}

/// <summary>Closes the connector observations the session subscribed to.</summary>
public sealed class ConnectorShutdown : IShutdownParticipant
{
    private readonly ITikFinityConnector _connector;

    /// <summary>Captures the connector resolved from the host.</summary>
    public ConnectorShutdown(ITikFinityConnector connector) => _connector = connector;

    /// <inheritdoc />
    public string Name => "TikFinity connector";

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => _connector.DisposeAsync().AsTask();
}

/// <summary>
/// Closes the auxiliary surfaces ahead of the database so a memory approval in
/// flight resolves rather than being cut off mid-write.
/// </summary>
public sealed class AuxiliaryWindowShutdown : IShutdownParticipant
{
    private readonly ViewerHudWindow _hud;
    private readonly Beacon.Overlay.ViewerCardWindow _card;
    private readonly MemoryApprovalWindow _approval;
    private readonly CreatorCueWindow _cues;

    /// <summary>Captures the windows resolved from the host.</summary>
    public AuxiliaryWindowShutdown(
        ViewerHudWindow hud, Beacon.Overlay.ViewerCardWindow card, MemoryApprovalWindow approval, CreatorCueWindow cues)
    {
        _hud = hud;
        _card = card;
        _approval = approval;
        _cues = cues;
    }

    /// <inheritdoc />
    public string Name => "auxiliary windows";

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Each close is wrapped on its own, so one window that throws does not stop the windows
        // after it from closing.
        Close("viewer HUD", _hud.Shutdown);
        Close("viewer card", _card.Shutdown);
        Close("approval queue", _approval.Shutdown);
        Close("creator cues", _cues.Shutdown);

        // A write the HUD already started still owns a connection; wait for it rather than
        // racing the database being closed underneath it.
        try { await _hud.PendingWrite; } catch { /* the HUD has gone; nothing left to protect */ }
    }

    private static void Close(string window, Action shutdown)
    {
        try
        {
            // A Window may only be closed on the thread that owns it, so the close is
            // marshalled onto the application's UI thread when called from elsewhere.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the window is closed before the next one is attempted
                // and before the pending HUD write is awaited.
                dispatcher.Invoke(shutdown);
            }
            else
            {
                shutdown();
            }
        }
        catch
        {
            // A surface that will not close cleanly must not strand the database close behind it.
        }
    }
}

/// <summary>
/// Closes the database last, with the drive released first when the preview
/// fixture is in use.
/// </summary>
public sealed class ServiceShutdown : IShutdownParticipant
{
    private readonly IServiceProvider _services;
    private readonly Func<PreviewDatabasePlan?> _plan;

    /// <summary>Captures the provider and the preview plan resolved from the host.</summary>
    public ServiceShutdown(IServiceProvider services, Func<PreviewDatabasePlan?> plan)
    {
        _services = services;
        _plan = plan;
    }

    /// <inheritdoc />
    public string Name => "services";

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // IAsyncDisposable is checked first so that async-only services are disposed properly. A
        // provider that supports both kinds of disposal is disposed only once.
        if (_services is IAsyncDisposable asyncDisposable)
        {
            // Awaited rather than deferred to the host: discarding the fixture below must not
            // leave the file behind two open handles.
            await asyncDisposable.DisposeAsync();
        }
        else if (_services is IDisposable disposable)
        {
            disposable.Dispose();
        }

        // The plan is read only after disposal, so the preview fixture is discarded once the
        // services are no longer holding it open.
        var plan = _plan();
        if (plan is not null)
        {
            PreviewFixture.Discard(plan);
        }
    }
}
