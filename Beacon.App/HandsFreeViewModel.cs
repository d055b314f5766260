/*
 * Runs a push-to-talk voice feature for one creator. LoadAsync reads saved preferences, fills the
 * microphone list, configures the global hotkey hook and subscribes to its key state. Key presses
 * and releases come through HookStateChanged on the UI dispatcher and become BeginPushToTalkAsync
 * and EndPushToTalkAsync. A finished utterance is recognized, checked for duplicates, routed,
 * shown, copied to resultHub and published as a two-second cue. Navigation outcomes raise
 * NavigationRequested, and memory outcomes wait for confirm or cancel. Setup changes go through
 * SaveSetupAsync, which EnableAsync and DisableAsync both call, and they use the _creatorId and
 * _preferences that LoadAsync sets.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Beacon.Core;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class HandsFreeViewModel : ObservableObject, IDisposable
{
    public ObservableCollection<MicrophoneDevice> Microphones { get; } = [];
    [ObservableProperty] private MicrophoneDevice? selectedMicrophone;
    [ObservableProperty] private string selectedHotkey = "F9";
    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private bool isListening;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string status = "Hands Free is off.";
    /// <summary>
    /// ShowResult sets these three together, so they always describe the same request.
    /// </summary>
    [ObservableProperty] private string recognized = "", answer = "", evidence = "";
    [ObservableProperty] private bool hasResult;
    [ObservableProperty] private bool hasPendingMemory;
    [ObservableProperty] private string pendingMemoryText = "";
    [ObservableProperty] private string pendingPerson = "";

    private readonly ICreatorFeatureStore store;
    private readonly CreatorContextService context;
    private readonly ILocalSpeechService speech;
    private readonly IPushToTalkHook hook;
    private readonly HandsFreeCommandRouter router;
    private readonly ManualMemoryService manualMemory;
    private readonly HandsFreeResultHub resultHub;
    private readonly CreatorCueService cues;
    private readonly IMicrophoneFeatureRuntime microphoneRuntime;
    private Guid _creatorId;
    private CreatorFeaturePreferences _preferences = new();
    /// <summary>
    /// Stops a repeated LoadAsync from subscribing the handler twice, and tells Dispose whether
    /// there is anything to unsubscribe.
    /// </summary>
    private bool _hookAttached;
    /// <summary>
    /// Together with _lastTranscriptAt, this holds the last routed transcript so that a repeat of
    /// the same text within two seconds can be dropped.
    /// </summary>
    private string _lastTranscript = "";
    private DateTimeOffset _lastTranscriptAt;
    /// <summary>
    /// Set only while a memory waits for confirmation. ClearPending resets it.
    /// </summary>
    private Guid? _pendingViewerId;

    public HandsFreeViewModel(ICreatorFeatureStore store, CreatorContextService context,
        ILocalSpeechService speech, IPushToTalkHook hook, HandsFreeCommandRouter router,
        ManualMemoryService manualMemory, HandsFreeResultHub resultHub, CreatorCueService cues,
        IMicrophoneFeatureRuntime microphoneRuntime)
    {
        this.store = store; this.context = context; this.speech = speech; this.hook = hook;
        this.router = router; this.manualMemory = manualMemory; this.resultHub = resultHub;
        this.cues = cues; this.microphoneRuntime = microphoneRuntime;
    }

    public event Action<string, Guid?>? NavigationRequested;

    public async Task LoadAsync()
    {
        _creatorId = (await context.GetViewerDataCreatorAsync()).Id;
        _preferences = await store.LoadPreferencesAsync(_creatorId);
        Microphones.Clear();
        // If listing devices throws, the list stays empty and loading carries on, so the status
        // checks below still run.
        try { foreach (var microphone in speech.Devices()) Microphones.Add(microphone); }
        catch { Status = "Windows couldn’t list microphone devices."; }
        // A saved device ID that no longer matches any listed device gives null here, which forces
        // IsEnabled to false on the next line.
        SelectedMicrophone = Microphones.FirstOrDefault(x => x.Id == _preferences.MicrophoneDeviceId);
        IsEnabled = _preferences.HandsFreeEnabled && SelectedMicrophone is not null;
        // An unparseable saved hotkey falls back to F9 instead of failing the load.
        SelectedHotkey = HotkeyBinding.TryParse(_preferences.HandsFreeHotkey, out var binding) ? binding.DisplayText : "F9";
        // If configuring fails, the return skips subscribing to the hook, so no key events arrive
        // until a later load succeeds.
        try { hook.Configure(SelectedHotkey); }
        catch { IsEnabled = false; Status = "The background shortcut could not start. Restart WelriTia and try again."; return; }
        if (!_hookAttached) { hook.StateChanged += HookStateChanged; _hookAttached = true; }
        // Example: a saved device ID is present but no listed microphone matches it, so the
        // "previously selected microphone is unavailable" message is shown instead of the generic
        // "off" text.
        Status = IsEnabled ? $"Ready. Hold {SelectedHotkey} to talk."
            : !string.IsNullOrWhiteSpace(_preferences.MicrophoneDeviceId) && SelectedMicrophone is null
                ? "The previously selected microphone is unavailable. Choose another microphone to enable Hands Free."
                : Microphones.Count == 0 ? "No microphone inputs are available. Hands Free is off." : "Hands Free is off.";
    }

    [RelayCommand]
    private async Task SaveSetupAsync()
    {
        // An invalid hotkey changes nothing that is saved. The view is put back to the stored
        // hotkey and enabled state.
        if (!HotkeyBinding.TryParse(SelectedHotkey, out var normalized))
        {
            SelectedHotkey = HotkeyBinding.TryParse(_preferences.HandsFreeHotkey, out var previousBinding)
                ? previousBinding.DisplayText : "F9";
            IsEnabled = _preferences.HandsFreeEnabled && SelectedMicrophone is not null;
            Status = "The shortcut can’t be blank. Your previous shortcut is still active.";
            return;
        }
        // Kept so the catch block can restore the enabled flag if configuring or saving throws.
        var previousEnabled = _preferences.HandsFreeEnabled;
        try
        {
            // Validate and activate only the normalized hotkey that will be saved.
            SelectedHotkey = normalized.DisplayText;
            // The hook is configured only when enabling. It runs before any preference field is
            // changed, so a rejected hotkey leaves _preferences untouched.
            if (IsEnabled) hook.Configure(SelectedHotkey);
            _preferences.MicrophoneDeviceId = SelectedMicrophone?.Id;
            _preferences.MicrophoneDeviceName = SelectedMicrophone?.Name;
            _preferences.HandsFreeHotkey = SelectedHotkey;
            // Enabled is saved only with a microphone, even if IsEnabled was set without one.
            _preferences.HandsFreeEnabled = IsEnabled && SelectedMicrophone is not null;
            await store.SavePreferencesAsync(_preferences);
            IsEnabled = _preferences.HandsFreeEnabled;
            // The microphone runtime reloads only after the save has succeeded.
            await microphoneRuntime.ReloadAsync();
            Status = IsEnabled ? $"Ready. Hold {SelectedHotkey} to talk." : "Hands Free is off.";
        }
        catch
        {
            // Keep the persisted setup state authoritative when validation or save fails.
            _preferences.HandsFreeEnabled = previousEnabled;
            // Only the enabled flag is rolled back here. The device and hotkey fields set above
            // keep their new in-memory values.
            IsEnabled = previousEnabled && SelectedMicrophone is not null;
            Status = "Hands Free settings couldn’t be saved. Try again.";
        }
    }
    /// <summary>
    /// Enabling without a microphone stops before saving, so the stored state stays as it was.
    /// </summary>
    [RelayCommand] private async Task EnableAsync() { if (SelectedMicrophone is null) { IsEnabled = false; Status = "Choose a microphone before enabling Hands Free."; return; } IsEnabled = true; await SaveSetupAsync(); }
    /// <summary>
    /// Clearing IsListening before the save means a later key release makes EndPushToTalkAsync
    /// return at once instead of finishing the cancelled utterance.
    /// </summary>
    [RelayCommand] private async Task DisableAsync() { IsEnabled = false; speech.CancelUtterance(); IsListening = false; resultHub.IsCapturing = false; await SaveSetupAsync(); }
    [RelayCommand]
    private async Task TestMicrophoneAsync()
    {
        // IsBusy is shared with recognition, so a test and a spoken command can't run at the same
        // time.
        if (IsBusy) return;
        if (SelectedMicrophone is not { } microphone) { Status = "Choose a microphone first."; return; }
        IsBusy = true; Status = "Listening for two seconds…";
        try { var result = await speech.TestAsync(microphone.Id); Status = result.Message; }
        catch { Status = "WelriTia couldn’t test that microphone. Check that it is still connected."; }
        finally { IsBusy = false; }
    }

    public async Task BeginPushToTalkAsync()
    {
        // The guards ignore a press while disabled, while recognizing, or when the key
        // auto-repeats during capture.
        if (!IsEnabled || IsBusy || IsListening) return;
        if (SelectedMicrophone is not { } microphone) { Status = "The selected microphone is unavailable."; return; }
        // IsListening and resultHub.IsCapturing are set only after capture has actually started. A
        // failed start leaves nothing for the release to end.
        try { await speech.BeginUtteranceAsync(microphone.Id); IsListening = true; resultHub.IsCapturing = true; Status = "Listening… release to ask."; }
        catch (Exception ex) { Status = ex.Message; IsListening = false; }
    }

    public async Task EndPushToTalkAsync()
    {
        // A release without a successful press is ignored.
        if (!IsListening) return;
        // IsBusy is raised before awaiting, so a new press is refused until this release has been
        // fully handled.
        IsListening = false; resultHub.IsCapturing = false; IsBusy = true; Status = "Recognizing locally…";
        try
        {
            var result = await speech.EndUtteranceAsync();
            if (!result.Success) { ShowResult("", result.Message, ""); return; }
            // Example: "open chat" at time t, then "Open Chat" at t+1.5s, is ignored because the
            // comparison ignores case. The same text at t+2s is routed again.
            if (_lastTranscript.Equals(result.Text, StringComparison.OrdinalIgnoreCase) && DateTimeOffset.UtcNow - _lastTranscriptAt < TimeSpan.FromSeconds(2))
            { Status = "Duplicate command ignored."; return; }
            _lastTranscript = result.Text; _lastTranscriptAt = DateTimeOffset.UtcNow;
            // After routing, the answer is shown, then acted on for navigation or memory, and
            // finally published as a cue.
            var outcome = await router.RouteAsync(_creatorId, result.Text, result.Confidence);
            Recognized = result.Text; ShowResult(result.Text, outcome.Answer, outcome.Evidence);
            if (outcome.Kind == HandsFreeOutcomeKind.Navigate && outcome.Destination is not null)
                NavigationRequested?.Invoke(outcome.Destination, outcome.ViewerId);
            // The person is cut from the answer text: "Save a memory for X?" becomes "X".
            if (outcome.Kind == HandsFreeOutcomeKind.PendingMemory && outcome.ViewerId is Guid viewer)
            { _pendingViewerId = viewer; PendingMemoryText = outcome.MemoryText ?? ""; PendingPerson = outcome.Answer.Replace("Save a memory for ", "").TrimEnd('?'); HasPendingMemory = true; }

            // Mirror only the final command answer.
            await cues.PublishAsync(new(
                Guid.NewGuid(),
                "hands-free-result",
                CreatorCueCategory.HandsFree,
                CreatorCuePriority.Informational,
                "Hands Free",
                outcome.Answer,
                DateTimeOffset.UtcNow,
                TimeSpan.Zero,
                outcome.ViewerId,
                null,
                false),
                TimeSpan.FromSeconds(2));
        }
        catch { ShowResult("", "I couldn’t understand that. Try again.", ""); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ConfirmMemoryAsync()
    {
        // Both a viewer and non-blank text are needed, so nothing is saved after a cancel or an
        // empty recognition.
        if (_pendingViewerId is not Guid id || string.IsNullOrWhiteSpace(PendingMemoryText)) return;
        // If the save throws, the pending memory is kept so the user can confirm again.
        try { await manualMemory.SaveAsync(_creatorId, id, PendingMemoryText); ShowResult(Recognized, "Memory saved.", "Saved through WelriTia’s existing manual memory flow."); }
        catch (Exception ex) { Status = ex.Message; return; }
        ClearPending();
    }
    [RelayCommand] private void CancelMemory() { ClearPending(); Status = "Memory was not saved."; }
    private void ClearPending() { _pendingViewerId = null; PendingMemoryText = ""; PendingPerson = ""; HasPendingMemory = false; }
    /// <summary>
    /// Status is cleared so the result takes the place of any progress message.
    /// </summary>
    private void ShowResult(string request, string answer, string evidence)
    {
        Recognized = request; Answer = answer; Evidence = evidence; HasResult = true; Status = "";
        // Keep a private local copy for route visits.
        resultHub.Set(request, answer, evidence);
    }
    internal void PreviewResult(string request, string answer, string evidence) => ShowResult(request, answer, evidence);
    /// <summary>
    /// Sets the same pending fields that a routed PendingMemory outcome sets, so ConfirmMemoryAsync
    /// would act on this preview too.
    /// </summary>
    internal void PreviewMemoryConfirmation(Guid viewerId, string person, string text)
    {
        // Preserve the actual local pending-memory state for screenshots without
        // writing a memory or changing any normal viewer workflow.
        _pendingViewerId = viewerId;
        PendingPerson = person;
        PendingMemoryText = text;
        HasPendingMemory = true;
        ShowResult($"Save a memory for {person}: {text}", $"Save a memory for {person}?", "Review the recognized text before saving.");
    }
    private void HookStateChanged(bool down)
    {
        // The hook can report key state off the UI thread, so the handlers are queued on the
        // application dispatcher.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return; // Shutdown can deliver an unsubscribed native notification.
        // The returned task is discarded, so failures show up only through the handlers' own
        // Status updates.
        _ = dispatcher.BeginInvoke((Func<Task>)(down ? BeginPushToTalkAsync : EndPushToTalkAsync));
    }
    /// <summary>
    /// Unsubscribes first, then stops any active capture so that no utterance stays open after
    /// disposal.
    /// </summary>
    public void Dispose() { if (_hookAttached) hook.StateChanged -= HookStateChanged; resultHub.IsCapturing = false; speech.CancelUtterance(); }
}
