using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// Starts, once the main window is up, the parts that run beside it for the whole session, and
/// names the creator whose LIVE they follow: the Live Coach and the microphone features (dead air,
/// topic learning) watch the Live Room, the HUD's OBS dock follows its saved settings, the creator
/// cue service follows its queue, the cue window and the approval window's hotkey are ready before
/// either is opened, the viewer HUD answers its hotkeys and the dock while it stays hidden, community sync resumes and automatic backups follow their schedule. Each part starts on its own; one that fails is logged and the others still start.
/// Runs on the UI thread, which owns the windows.
/// </summary>
public sealed class StreamSessionManager(
    CreatorContextService context,
    LiveCoachCoordinator coach,
    MicrophoneFeatureRuntime microphone,
    HudDockCoordinator dock,
    ViewerHudWindow hud,
    CreatorCueService cueService,
    CreatorCueWindow cues,
    MemoryApprovalWindow approval,
    CommunitySyncService sync,
    AutomaticBackupService backups,
    ILogger<StreamSessionManager> logger)
{
    /// <summary>The community whose LIVE the session follows; null until <see cref="LoadActiveCreatorAsync"/> has read it.</summary>
    public CreatorAccount? ActiveCreator { get; private set; }

    /// <summary>Reads the active creator; start-up calls it before it chooses the first window, and StartAsync again.</summary>
    public Task LoadActiveCreatorAsync() => StartPartAsync("active creator", async () => ActiveCreator = await context.GetViewerDataCreatorAsync());

    public async Task StartAsync()
    {
        await LoadActiveCreatorAsync();
        await StartPartAsync("creator cues", async () => { await cueService.InitializeAsync(); cues.Initialize(); });
        await StartPartAsync("approval hotkey", () => { approval.InitializeHotkey(); return Task.CompletedTask; });
        await StartPartAsync("viewer HUD", hud.InitializeAsync);
        await StartPartAsync("Live Coach", coach.InitializeAsync);
        await StartPartAsync("microphone features", microphone.InitializeAsync);
        await StartPartAsync("HUD dock", () => dock.SyncAsync());
        await StartPartAsync("community sync", async () => { await sync.InitializeAsync(); sync.Start(); });
        await StartPartAsync("automatic backups", () => { backups.Start(); return Task.CompletedTask; });
    }

    private async Task StartPartAsync(string part, Func<Task> start)
    {
        try
        {
            await start();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The {Part} could not be started; the rest of the app runs without it.", part);
        }
    }
}
