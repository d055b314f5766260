/*
 * Loads viewer HUD settings as JSON, repairing and migrating them before returning, and persists
 * the result only when a migration changed something. Saving overwrites the stored value
 * wholesale.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class ViewerHudSettingsStore : IViewerHudSettingsStore
{
    private IBeaconRepository _repository;
    private const string Key = "viewer.hud.settings";
    public ViewerHudSettingsStore(IBeaconRepository repository) => _repository = repository;
    public async Task<ViewerHudSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        ViewerHudSettings settings;
        // Malformed JSON is not fatal: loading falls back to default settings, though that
        // fallback alone is not saved.
        try
        {
            settings = string.IsNullOrWhiteSpace(json)
                ? new ViewerHudSettings()
                : JsonSerializer.Deserialize<ViewerHudSettings>(json) ?? new ViewerHudSettings();
        }
        catch (JsonException)
        {
            settings = new ViewerHudSettings();
        }
        // The fact order is filled in before the preset normalizer runs.
        settings.VisibleFactOrder ??= [];
        ViewerHudPresetService.Normalize(settings);
        settings.Placements ??= [];
        settings.Hotkeys ??= [];
        var migrated = false;
        // The Accept shortcut moves off Ctrl+Shift+A before that combination is given to
        // ApprovalQueue. ApprovalQueue is added only when absent, so an existing binding is kept.
        if (string.Equals(settings.Hotkeys.GetValueOrDefault("Accept"), "Ctrl+Shift+A", StringComparison.OrdinalIgnoreCase))
        {
            settings.Hotkeys["Accept"] = "Ctrl+Alt+A";
            migrated = true;
        }
        if (!settings.Hotkeys.ContainsKey("ApprovalQueue"))
        {
            settings.Hotkeys["ApprovalQueue"] = "Ctrl+Shift+A";
            migrated = true;
        }
        if (ViewerHudCommentTriggers.Normalize(settings)) migrated = true;
        // Each property goes back through its own setter; these writes do not count as a
        // migration, so they are persisted only when one also happened.
        settings.BackgroundOpacity = settings.BackgroundOpacity;
        settings.ContentOpacity = settings.ContentOpacity;
        settings.BottomBarOpacity = settings.BottomBarOpacity;
        settings.TopBarOpacity = settings.TopBarOpacity;
        settings.Width = settings.Width;
        settings.Height = settings.Height;
        settings.FontScale = settings.FontScale;
        if (migrated) await _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
        return settings;
    }
    public Task SaveAsync(ViewerHudSettings settings, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(Key, JsonSerializer.Serialize(settings), cancellationToken);
}
