namespace Beacon.App;

/// <summary>Closes the HUD dock listener before the process exits.</summary>
public sealed class HudDockShutdown : IShutdownParticipant
{
    private readonly HudDockCoordinator _coordinator;

    public HudDockShutdown(HudDockCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public string Name => "HUD dock";

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The shutdown token is not passed on, because the coordinator's StopAsync takes none.
        await _coordinator.StopAsync();
    }
}
