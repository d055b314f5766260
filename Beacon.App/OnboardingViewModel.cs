/*
 * Drives a three-step first-run flow. The window calls InitializeAsync on load, which loads the
 * connection, Twitch, the creator identity and alert preferences. After that, Next and Previous
 * move Step between 1 and 3, and Refresh derives the title, body, button label and step flags from
 * it. The identity step saves the trimmed name and id through the identity store, and each
 * live-preference row writes its change straight back to the HUD settings store. Finishing or
 * dismissing records a completed onboarding state once, guarded by IsResolved, and finishing also
 * raises Completed.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>The first-run flow: walk through picking platforms, setting identity, and choosing what to surface.</summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    public const int TotalSteps = 3;

    /// <summary>
    /// Indexed by Step - 1, so its length has to match TotalSteps and Bodies; step 2 reads index 1.
    /// </summary>
    private static readonly string[] Titles = new[]
    {
        "Connect your streaming platforms",
        "Which account is yours?",
        "What should WelriTia surface?"
    };

    private static readonly string[] Bodies = new[]
    {
        "Connect the platforms you stream on. You do not need both - TikTok, Twitch, or the two together all work.",
        "Tell WelriTia which account is you, so you are never filed as one of your own viewers. You can set this later in Settings.",
        "Pick what is worth interrupting you for. These are the defaults - you can change any of it later in the HUD."
    };

    // Wired once, like the HUD window: re-subscribing across loads stacks the handlers and fires them N times.
    private bool _wired;

    /// <summary>
    /// 1-based and kept between 1 and TotalSteps by Previous and NextAsync; every change is
    /// followed by Refresh so the derived text and flags stay in step with it.
    /// </summary>
    [ObservableProperty] private int _step;
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _body;
    [ObservableProperty] private string _nextLabel;

    [ObservableProperty] private string _creatorUsername;
    [ObservableProperty] private string _creatorAccountId;
    [ObservableProperty] private string _identityStatus;
    /// <summary>
    /// True only when a loaded or just-saved identity reports IsConfirmed.
    /// </summary>
    [ObservableProperty] private bool _isIdentityConfirmed;

    public OnboardingViewModel(
        IOnboardingStateStore stateStore,
        ICreatorIdentityStore creatorIdentity,
        LiveConnectionViewModel connection,
        IViewerHudSettingsStore hudSettings,
        BetterTokSetupViewModel betterTok,
        TwitchConnectionViewModel twitch)
    {
        _stateStore = stateStore;
        _creatorIdentity = creatorIdentity;
        _hudSettings = hudSettings;
        BetterTok = betterTok;
        Twitch = twitch;

        LivePreferences = new();

        Step = 1;
        Title = Titles[0];
        Body = Bodies[0];
        NextLabel = "Next";
        CreatorUsername = string.Empty;
        CreatorAccountId = string.Empty;
        IdentityStatus = "Not set. WelriTia will treat every account as a viewer until you set this.";

        Connection = connection;
    }

    public BetterTokSetupViewModel BetterTok { get; }
    public TwitchConnectionViewModel Twitch { get; }

    public LiveConnectionViewModel Connection { get; }

    /// <summary>The same per-category alert preferences the Settings section carries, so the
    /// first-run flow doesn't leave someone's live-data choices sitting at defaults.</summary>
    public ObservableCollection<LivePreferenceRow> LivePreferences { get; }

    /// <summary>Raised when the flow finishes or is dismissed, so the window can close itself.</summary>
    public event Action Completed;

    public bool IsConnectStep => Step == 1;
    public bool IsIdentityStep => Step == 2;
    public bool IsReadyStep => Step == 3;

    private readonly IOnboardingStateStore _stateStore;

    private readonly ICreatorIdentityStore _creatorIdentity;

    private readonly IViewerHudSettingsStore _hudSettings;

    public bool IsResolved { get; private set; }

    public async Task InitializeAsync()
    {
        if (!_wired)
        {
            _wired = true;
            Connection.ConnectRequested += () => { };
            Connection.SwitchRequested += () => { };
            // Choosing the "bettertok" provider, in any letter case, starts a BetterTok reload
            // without awaiting it.
            Connection.ProviderChosen += id =>
            {
                if (string.Equals(id, "bettertok", System.StringComparison.OrdinalIgnoreCase))
                    _ = BetterTok.LoadAsync();
            };
        }

        // The loads run one after another, and Refresh comes last so the step text and flags are
        // raised after everything has loaded.
        await Connection.LoadAsync();
        // Step 1 shows the Twitch channel whose stored token Twitch accepts.
        await Twitch.LoadAsync();

        var identity = await _creatorIdentity.LoadAsync();
        ApplyIdentity(identity);

        await LoadLivePreferencesAsync();

        Refresh();
    }

    [RelayCommand]
    private async Task ConfirmIdentityAsync()
    {
        // Both fields are trimmed, so whitespace-only input counts as empty; with only a name
        // entered, the id is saved as an empty string.
        var id = CreatorAccountId.Trim();
        var name = CreatorUsername.Trim();

        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(name))
        {
            IdentityStatus = "Enter your account name or id first, or skip this and set it later in Settings.";
            return;
        }

        // Always recorded against TikTok, whichever platforms were connected in step 1.
        var identity = new CreatorIdentity
        {
            Platform = Platform.TikTok,
            StablePlatformUserId = id,
            Username = name,
            ConfirmedAt = System.DateTimeOffset.UtcNow
        };

        await _creatorIdentity.SaveAsync(identity);
        ApplyIdentity(identity);
    }

    private async Task LoadLivePreferencesAsync()
    {
        var settings = await _hudSettings.LoadAsync();
        // Clearing first means a repeat call rebuilds one row per category in
        // LiveInformationCategories.All instead of appending duplicates.
        LivePreferences.Clear();
        foreach (var category in LiveInformationCategories.All)
        {
            var row = new LivePreferenceRow(category, settings.LiveInformation.For(category));
            row.Changed += OnLivePreferenceChanged;
            LivePreferences.Add(row);
        }
    }

    private async void OnLivePreferenceChanged(LivePreferenceRow row)
    {
        // Reloads the stored settings before each save, so the write changes only this row's
        // category and keeps whatever else the store holds.
        var settings = await _hudSettings.LoadAsync();
        settings.LiveInformation.Set(row.Category, row.Preference);
        await _hudSettings.SaveAsync(settings);
    }

    [RelayCommand]
    private void Previous()
    {
        // On step 1 this does nothing.
        if (Step > 1)
        {
            Step--;
            Refresh();
        }
    }

    private bool HasIdentityToSave =>
        !string.IsNullOrWhiteSpace(CreatorUsername) || !string.IsNullOrWhiteSpace(CreatorAccountId);

    [RelayCommand]
    private async Task NextAsync()
    {
        // The identity step already has its own Confirm button for mid-step edits;
        // "Next" on that step doubles as saving them, so the user doesn't have to
        // hunt for a separate confirm click just to advance.
        if (IsIdentityStep && HasIdentityToSave)
            await ConfirmIdentityAsync();

        // On steps 1 and 2 this only advances, e.g. 2 becomes 3 and the label turns to "Finish";
        // only step 3 resolves the flow.
        if (Step < TotalSteps)
        {
            Step++;
            Refresh();
            return;
        }

        // Resolves before raising Completed, so IsResolved is already true and a later
        // DismissAsync returns without saving again.
        await ResolveAsync(TotalSteps);
        Completed?.Invoke();
    }

    /// <summary>Closing the window via the X counts as walking away - without this it would come back every launch forever.</summary>
    public async Task DismissAsync()
    {
        if (IsResolved) return;
        // Records the step on screen at dismissal, e.g. closing on step 2 saves LastCompletedStep
        // = 2 while still marking the flow completed.
        await ResolveAsync(Step);
    }

    private async Task ResolveAsync(int reachedStep)
    {
        // Set before the awaited save, so a DismissAsync arriving while the save is pending is
        // already turned away.
        IsResolved = true;
        await _stateStore.SaveAsync(new OnboardingState
        {
            IsCompleted = true,
            LastCompletedStep = reachedStep,
            CompletedAt = System.DateTimeOffset.UtcNow
        });
    }

    private void ApplyIdentity(CreatorIdentity identity)
    {
        // A null identity, or one that isn't confirmed, leaves the entered fields and status text
        // as they are.
        IsIdentityConfirmed = identity?.IsConfirmed == true;
        if (!IsIdentityConfirmed) return;

        CreatorUsername = identity.Username;
        CreatorAccountId = identity.StablePlatformUserId;
        // Falls back to "Your account" when only an id was saved.
        IdentityStatus =
            $"Set. {(string.IsNullOrWhiteSpace(identity.Username) ? "Your account" : identity.Username)} won't be listed as one of your viewers.";
    }

    private void Refresh()
    {
        Title = Titles[Step - 1];
        Body = Bodies[Step - 1];
        NextLabel = Step == TotalSteps ? "Finish" : "Next";
        // The generated notification for Step doesn't cover these computed flags, so they are
        // raised here by hand.
        OnPropertyChanged(nameof(IsConnectStep));
        OnPropertyChanged(nameof(IsIdentityStep));
        OnPropertyChanged(nameof(IsReadyStep));
    }
}
