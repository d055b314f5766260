/*
 * Keeps the local browser-source server in step with saved HUD settings. SyncAsync stops it when
 * the HUD is off or shown as a floating window, otherwise starts it on the preferred port and
 * saves back the port it actually bound. Port and Url report live values while running and the
 * preferred port otherwise.
 */
using Beacon.Core;
using Beacon.Infrastructure;

namespace Beacon.App;

/// <summary>
/// Keeps the localhost browser-source server aligned with saved settings and reports its
/// address for the operator and OBS.
/// </summary>
public sealed class HudDockCoordinator
{
    private readonly HudDockServer _server;
    private readonly IViewerHudSettingsStore _settingsStore;
    private int _preferredPort;

    public HudDockCoordinator(
        HudDockServer server,
        IViewerHudSettingsStore settingsStore)
    {
        _server = server;
        _settingsStore = settingsStore;
        // Used until SyncAsync loads settings, and again whenever the saved port is zero or
        // negative.
        _preferredPort = 28765;
    }

    public bool IsRunning => _server.IsRunning;

    public int Port => _server.IsRunning ? _server.Port : _preferredPort;

    public string Url => _server.Url ?? HudDockHub.UrlFor(_preferredPort);

    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settingsStore.LoadAsync(cancellationToken);
        _preferredPort = settings.HudDockPort > 0 ? settings.HudDockPort : 28765;
        if (!settings.IsEnabled
            || settings.DisplayMode == HudDisplayMode.FloatingWindow)
        {
            await _server.StopAsync();
            return;
        }
        if (_server.IsRunning && _server.Port == _preferredPort)
        {
            return;
        }

        await _server.StartAsync(_preferredPort, cancellationToken);
        // Saving the bound port keeps later syncs and the reported URL on the port the server
        // actually holds.
        if (settings.HudDockPort != _server.Port)
        {
            settings.HudDockPort = _server.Port;
            await _settingsStore.SaveAsync(settings, cancellationToken);
        }
    }

    public Task StopAsync() => _server.StopAsync();
}
