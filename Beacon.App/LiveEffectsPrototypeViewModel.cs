/*
 * Backs the Live Effects preview screen. It loads the saved configuration, starts the local
 * overlay server and copies the server's status events into bindable strings. Effects is built
 * once from the catalog. The saved MyEffects list inside _configuration decides which of those
 * choices are added, enabled and tuned. Each command that edits that list saves it through the
 * store and then calls RefreshMyEffects, which rewrites the shared choice objects. TestEffect and
 * OpenOverlay do nothing until InitializeAsync has set IsRunning, and DisposeAsync unhooks the
 * status handler, stops sounds and stops the server.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Beacon.Core;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Beacon.App;

public sealed partial class LiveEffectsPrototypeViewModel : ObservableObject, IAsyncDisposable
{
    private readonly LiveEffectsServer _server;
    private readonly LiveEffectEngine _engine;
    private readonly ILiveEffectSoundEngine? _soundEngine;
    private readonly ILiveEffectsConfigurationStore _configurationStore;
    /// <summary>
    /// Set only after the whole startup succeeds, so a failed start can be retried by calling
    /// InitializeAsync again.
    /// </summary>
    private bool _initialized;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _hasMyEffects;
    /// <summary>
    /// Stays a default instance until InitializeAsync replaces it with the loaded one; commands
    /// change it in place and then save it.
    /// </summary>
    private LiveEffectsConfiguration _configuration = new();

    public ObservableCollection<LiveEffectChoice> MyEffects { get; } = new();

    public LiveEffectsPrototypeViewModel(LiveEffectsServer server, ILiveEffectsConfigurationStore configurationStore, ILiveEffectSoundEngine? soundEngine = null)
    {
        _server = server; _engine = server.Engine;
        // Attached before InitializeAsync starts the server and detached in DisposeAsync.
        _server.StatusChanged += OnServerStatusChanged;
        _configurationStore = configurationStore;
        _soundEngine = soundEngine;
        // Each catalog entry becomes one choice in catalog order. Later refreshes change these
        // same objects' flags rather than replacing them.
        Effects = new ObservableCollection<LiveEffectChoice>(LiveEffectCatalog.All.Select(x => new LiveEffectChoice(x.Id, x.Label, CategoryFor(x.Id), DescriptionFor(x.Id))));
    }

    public ObservableCollection<LiveEffectChoice> Effects { get; }
    [ObservableProperty] private string _status = "Live Effects prototype is starting…";
    [ObservableProperty] private string _overlayUrl = string.Empty;
    [ObservableProperty] private string _serverState = "Stopped";
    [ObservableProperty] private string _overlayClients = "0";
    [ObservableProperty] private string _lastOverlayConnection = "Disconnected";
    [ObservableProperty] private string _lastEffect = "None";
    [ObservableProperty] private string _lastDelivery = "No clients";
    [ObservableProperty] private bool _soundsEnabled = true;
    [ObservableProperty] private double _masterVolume = .8;

    public async Task InitializeAsync()
    {
        if (_initialized) return;
        try
        {
            // Sound settings reach the sound engine and My Effects is refreshed before the server
            // starts. An exception in any step, including StartAsync, lands in the catch and
            // leaves _initialized false.
            _configuration = await _configurationStore.LoadAsync();
            SoundsEnabled = _configuration.SoundsEnabled;
            MasterVolume = _configuration.MasterVolume;
            if (_soundEngine != null) { _soundEngine.IsMuted = !SoundsEnabled; _soundEngine.MasterVolume = MasterVolume; }
            RefreshMyEffects();
            // This URL is what OpenOverlay and CopyOverlayLink use.
            OverlayUrl = await _server.StartAsync();
            IsRunning = true;
            Status = "Ready for a local preview. Open the overlay, then test any effect without going LIVE.";
            _initialized = true;
        }
        catch { Status = "Live Effects prototype could not start. Nothing was exposed outside this PC."; }
    }

    [RelayCommand] private void OpenOverlay()
    {
        if (!IsRunning || string.IsNullOrWhiteSpace(OverlayUrl)) return;
        // The debug flag is appended only when opening here; the copied link stays plain. Shell
        // execution hands the URL to the system's default handler.
        try { Process.Start(new ProcessStartInfo(OverlayUrl + "&debug=1") { UseShellExecute = true }); }
        catch { Status = "The overlay could not be opened. Copy the link and open it in a browser."; }
    }
    [RelayCommand] private void CopyOverlayLink()
    {
        if (string.IsNullOrWhiteSpace(OverlayUrl)) return;
        // Clipboard access can throw, so failure falls back to asking for a manual copy.
        try { System.Windows.Clipboard.SetText(OverlayUrl); Status = "Overlay link copied."; }
        catch { Status = "Copy failed. Select the overlay link and copy it manually."; }
    }
    [RelayCommand] private void TestEffect(LiveEffectId? effect)
    {
        // An effect that is not in My Effects can still be tested; only one saved as disabled is
        // refused below.
        if (effect is not { } id || !IsRunning) return;
        var saved = _configuration.MyEffects.FirstOrDefault(x => x.EffectId == id);
        if (saved is { Enabled: false }) { Status = "Enable this effect in My Effects before testing it."; return; }
        // OverlayClients starts as "0", so testing stays blocked until a status event reports at
        // least one client.
        if (HasNoOverlayClients()) { Status = "Open your WelriTia overlay to preview this effect."; return; }
        var instance = _engine.Start(id, new(null, "prototype_test", null, null, null));
        PlaySound(instance.EffectId);
        Status = $"Testing {LiveEffectCatalog.Get(id).Label}.";
    }

    /// <summary>
    /// True only when the text parses to exactly zero; unparsable text does not block a test.
    /// </summary>
    private bool HasNoOverlayClients() => int.TryParse(OverlayClients, out var value) && value == 0;

    [RelayCommand] private async Task AddEffectAsync(LiveEffectId? effect)
    {
        if (effect is null) return;
        // Adding an effect already in the list creates no duplicate, but it still saves and
        // refreshes.
        if (!_configuration.MyEffects.Any(x => x.EffectId == effect.Value))
            _configuration.MyEffects.Add(new(effect.Value, true, 1, .8, 3, true, null));
        await _configurationStore.SaveAsync(_configuration);
        RefreshMyEffects();
        Status = $"{LiveEffectCatalog.Get(effect.Value).Label} added to My Effects.";
    }

    [RelayCommand] private async Task ToggleEnabledAsync(LiveEffectChoice? choice)
    {
        if (choice is null) return;
        var current = _configuration.MyEffects.FirstOrDefault(x => x.EffectId == choice.Id);
        if (current is null) return;
        var index = _configuration.MyEffects.IndexOf(current);
        // The entry is replaced at the same index with a copy, so the list order is kept. The
        // status below reads the old Enabled value, so an entry that was enabled reports
        // "disabled".
        _configuration.MyEffects[index] = current with { Enabled = !current.Enabled };
        await _configurationStore.SaveAsync(_configuration);
        RefreshMyEffects();
        Status = $"{choice.Label} {(current.Enabled ? "disabled" : "enabled")}.";
    }

    [RelayCommand] private async Task SaveCustomizationAsync(LiveEffectChoice? choice)
    {
        if (choice is null) return;
        var current = _configuration.MyEffects.FirstOrDefault(x => x.EffectId == choice.Id);
        if (current is null) return;
        var index = _configuration.MyEffects.IndexOf(current);
        // Intensity is clamped to 0..1 and cooldown to 0..300; for example 1.4 and -5 are saved as
        // 1 and 0. RefreshMyEffects then writes the clamped values back into the choice.
        _configuration.MyEffects[index] = current with { Intensity = Math.Clamp(choice.Intensity, 0, 1), CooldownSeconds = Math.Clamp(choice.CooldownSeconds, 0, 300) };
        await _configurationStore.SaveAsync(_configuration);
        RefreshMyEffects();
        Status = $"{choice.Label} setup saved.";
    }

    [RelayCommand] private async Task ToggleEffectAsync(LiveEffectChoice? choice)
    {
        if (choice is null) return;
        var current = _configuration.MyEffects.FirstOrDefault(x => x.EffectId == choice.Id);
        // Works as an add/remove toggle. A missing entry goes to AddEffectAsync, which does its
        // own save and refresh.
        if (current is null) { await AddEffectAsync(choice.Id); return; }
        _configuration.MyEffects.Remove(current);
        await _configurationStore.SaveAsync(_configuration);
        RefreshMyEffects();
        Status = $"{choice.Label} removed from My Effects.";
    }

    [RelayCommand] private async Task SaveSoundSettingsAsync()
    {
        _configuration.SoundsEnabled = SoundsEnabled;
        // Only the stored value is clamped. If the bound MasterVolume is 1.3, then 1 is saved and
        // applied while the property keeps 1.3 until the next load.
        _configuration.MasterVolume = Math.Clamp(MasterVolume, 0, 1);
        if (_soundEngine != null) { _soundEngine.IsMuted = !SoundsEnabled; _soundEngine.MasterVolume = _configuration.MasterVolume; }
        await _configurationStore.SaveAsync(_configuration);
        Status = SoundsEnabled ? "Live Effects sound cues enabled." : "Live Effects sound cues muted.";
    }

    [RelayCommand] private void StopAllEffects()
    {
        // Stops running effects and sounds without touching the saved configuration.
        _engine.StopAll(); _soundEngine?.StopAll();
        Status = "All effects stopped. The overlay is transparent and idle.";
    }
    /// <summary>
    /// Reads the saved list directly, not the IsAdded flag on a choice.
    /// </summary>
    public bool IsConfigured(LiveEffectId id) => _configuration.MyEffects.Any(x => x.EffectId == id);
    public string ActionLabel(LiveEffectId id) => IsConfigured(id) ? "Added" : "Add";
    private void RefreshMyEffects()
    {
        // Every choice is rewritten, including unsaved ones, which get the defaults: enabled,
        // intensity 1, cooldown 3. MyEffects holds the same instances as Effects, in catalog order
        // rather than save order.
        MyEffects.Clear();
        foreach (var effect in Effects)
        {
            var saved = _configuration.MyEffects.FirstOrDefault(x => x.EffectId == effect.Id);
            effect.IsAdded = saved != null;
            effect.IsEnabled = saved?.Enabled ?? true;
            effect.Intensity = saved?.Intensity ?? 1;
            effect.CooldownSeconds = saved?.CooldownSeconds ?? 3;
            if (saved != null) MyEffects.Add(effect);
        }
        HasMyEffects = MyEffects.Count > 0;
    }
    /// <summary>
    /// Any id not listed falls into "Celebration".
    /// </summary>
    private static string CategoryFor(LiveEffectId id) => id switch
    {
        LiveEffectId.LightningStorm or LiveEffectId.GlitchFlash or LiveEffectId.Chaos or LiveEffectId.RedAlert or LiveEffectId.Hostile or LiveEffectId.RulesEnforced => "Chaos",
        LiveEffectId.FollowWelcome or LiveEffectId.WelcomeRegular or LiveEffectId.GoalMilestone => "Community",
        LiveEffectId.SpotlightText or LiveEffectId.DiscoMode or LiveEffectId.NeatSparkle => "Screen",
        _ => "Celebration"
    };
    /// <summary>
    /// Any id without a case gets the generic text at the end.
    /// </summary>
    private static string DescriptionFor(LiveEffectId id) => id switch
    {
        LiveEffectId.SmallAlert => "A bright, quick burst for small wins.",
        LiveEffectId.HeartRain => "A warm shower of hearts across the screen.",
        LiveEffectId.CoinShower => "Green falling coins for a big moment.",
        LiveEffectId.LightningStorm => "A fast, dramatic flash of energy.",
        LiveEffectId.GlitchFlash => "A short neon glitch interruption.",
        LiveEffectId.GoldenMoment => "Gold glow, sparkles, and a headline moment.",
        LiveEffectId.PartyTime => "A colorful full-screen party beat.",
        LiveEffectId.MiniFirework => "A compact firework burst for gifts.",
        LiveEffectId.EmojiRain => "Playful emoji drift from above.",
        LiveEffectId.ContentApproved => "A confident sweep for a creator win.",
        LiveEffectId.CommunityHug => "Pink glow and hearts for community love.",
        LiveEffectId.BirthdayCelebration => "A celebratory birthday-style scene.",
        LiveEffectId.Chaos => "A bold red alert for dramatic beats.",
        LiveEffectId.RedAlert => "A short high-energy red pulse.",
        LiveEffectId.Hostile => "A neon space signal from another world.",
        LiveEffectId.RulesEnforced => "A cool frost-colored takeover.",
        LiveEffectId.SpotlightText => "A spotlight-style headline entrance.",
        LiveEffectId.DiscoMode => "Rainbow motion and disco energy.",
        LiveEffectId.NeatSparkle => "A clean sparkle accent for quick reactions.",
        LiveEffectId.FollowWelcome => "A friendly welcome for a returning viewer.",
        LiveEffectId.WelcomeRegular => "A warm celebration for a new regular.",
        LiveEffectId.GoalMilestone => "A polished moment for a public milestone.",
        _ => "A WelriTia visual reaction."
    };
    private void OnServerStatusChanged(LiveEffectsServerStatus value)
    {
        // Status events may arrive off the UI thread, so the handler re-runs itself synchronously
        // on the dispatcher. With no current application it runs on the caller's thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.Invoke(() => OnServerStatusChanged(value)); return; }
        ServerState = value.ServerState; OverlayClients = value.ClientCount.ToString(); LastOverlayConnection = value.LastConnection;
        // A null LastEffect keeps the previous value instead of clearing it.
        LastEffect = value.LastEffect ?? LastEffect; LastDelivery = value.LastDelivery;
    }
    private void PlaySound(LiveEffectId effect)
    {
        // Reads the saved configuration, not the bound SoundsEnabled, so a mute toggle takes
        // effect only after SaveSoundSettingsAsync. The volume is reapplied on every play.
        if (_soundEngine == null || !_configuration.SoundsEnabled) return;
        _soundEngine.MasterVolume = _configuration.MasterVolume;
        _soundEngine.Play(LiveEffectCatalog.Get(effect).SoundKey, 1);
    }
    /// <summary>
    /// The handler is removed first, so status events raised while the server stops no longer reach
    /// this view model.
    /// </summary>
    public async ValueTask DisposeAsync() { _server.StatusChanged -= OnServerStatusChanged; _soundEngine?.StopAll(); await _server.StopAsync(); }
}
