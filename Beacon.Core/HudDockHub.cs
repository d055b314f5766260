namespace Beacon.Core;

/// <summary>Holds the card the OBS dock shows and hands the dock's commands to the HUD.</summary>
public sealed class HudDockHub
{
    private readonly object _gate = new();
    private CompanionCard _current = new(null, "Waiting for a viewer", "", "Offline", Array.Empty<CompanionBlock>());
    private long _version;

    public event Action? Changed;
    public Func<HudDockCommand, Task<bool>>? CommandHandler { get; set; }
    public CompanionCard Current { get { lock (_gate) return _current; } }

    public static string UrlFor(int port) => $"http://127.0.0.1:{port}/hud";

    public (CompanionCard Card, long Version) Snapshot() { lock (_gate) return (_current, _version); }

    public void Publish(CompanionCard card)
    {
        lock (_gate) { _current = card; _version++; }
        Changed?.Invoke();
    }

    public Task<bool> ExecuteAsync(HudDockCommand command) => CommandHandler?.Invoke(command) ?? Task.FromResult(false);
}

/// <summary>A command the dock page posts to /hud/command.</summary>
public sealed class HudDockCommand
{
    public string? Action { get; set; }
    public Guid? ViewerId { get; set; }
    public Guid? ItemId { get; set; }
    public string? Text { get; set; }
    public HudDockAppearance? Appearance { get; set; }
    /// <summary>With Preference, the choice a "preference" command makes.</summary>
    public LiveInformationCategory? Category { get; set; }
    public LivePreference? Preference { get; set; }
}
