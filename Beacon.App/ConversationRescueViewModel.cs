/*
 * Backs a conversation-rescue screen with four tabs: the creator's own ideas, prompts drawn from
 * the service (curated, own ideas, learned, or a typed request), learned topics, and settings.
 * LoadAsync must run first, because it resolves the creator id that later store calls use and
 * fills the idea, topic and category collections. Every prompt command goes through ShowNextAsync
 * and ShowPrompt, which keep _currentPrompt, HasPrompt, Prompt and PromptSource in step, and
 * DismissPrompt resets them together. Edit commands copy row fields onto the row's model before
 * saving, and each command reports failures through Status instead of throwing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class ConversationRescueViewModel : ObservableObject
{
    private readonly ICreatorFeatureStore _store;
    private readonly CreatorContextService _context;
    private readonly ConversationRescueService _rescue;
    private readonly IMicrophoneFeatureRuntime _microphoneRuntime;
    private Guid _creatorId;
    /// <summary>
    /// Stays a default instance until LoadAsync replaces it, and SaveSettingsAsync mutates and
    /// saves this same object.
    /// </summary>
    private CreatorFeaturePreferences _preferences = new();
    /// <summary>
    /// The IsXTab properties compare against these exact strings, so a SelectTab argument must
    /// match one of them to show a tab.
    /// </summary>
    [ObservableProperty] private string _tab = "Ideas";
    [ObservableProperty] private string _newIdea = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _prompt = string.Empty;
    [ObservableProperty] private string _promptSource = string.Empty;
    [ObservableProperty] private bool _hasPrompt;
    [ObservableProperty] private bool _topicLearningEnabled;
    [ObservableProperty] private bool _deadAirEnabled;
    [ObservableProperty] private int _deadAirSeconds = 60;
    [ObservableProperty] private bool _hasMicrophone;
    /// <summary>
    /// Null both when nothing is shown and when the empty-result message is shown, so HasPrompt can
    /// be true while HasSavablePrompt is false.
    /// </summary>
    private ConversationPrompt? _currentPrompt;
    public bool HasSavablePrompt => _currentPrompt is not null;

    public ConversationRescueViewModel(ICreatorFeatureStore store, CreatorContextService context,
        ConversationRescueService rescue, IMicrophoneFeatureRuntime microphoneRuntime)
    {
        _store = store; _context = context; _rescue = rescue; _microphoneRuntime = microphoneRuntime;
    }

    public ObservableCollection<ConversationIdeaRow> Ideas { get; } = new();
    public ObservableCollection<LearnedTopicRow> Topics { get; } = new();
    public ObservableCollection<PromptCategoryOption> Categories { get; } = new();
    public int LibrarySize => ConversationPromptLibrary.Count;
    public bool IsIdeasTab => Tab == "Ideas";
    public bool IsRandomTab => Tab == "Random";
    public bool IsTopicsTab => Tab == "Learned Topics";
    public bool IsSettingsTab => Tab == "Settings";

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The id captured here is passed to every later store call, so commands run before
        // LoadAsync use the default id.
        var creator = await _context.GetViewerDataCreatorAsync(ct); _creatorId = creator.Id;
        _preferences = await _store.LoadPreferencesAsync(_creatorId, ct);
        TopicLearningEnabled = _preferences.TopicLearningEnabled;
        DeadAirEnabled = _preferences.DeadAirEnabled;
        DeadAirSeconds = _preferences.DeadAirSeconds;
        // Microphone availability is inferred only from a configured device id in the saved
        // preferences.
        HasMicrophone = !string.IsNullOrWhiteSpace(_preferences.MicrophoneDeviceId);
        // Each collection is cleared before it is refilled, so repeated loads, such as the one
        // after SavePromptAsync, do not duplicate rows.
        Ideas.Clear(); foreach (var idea in await _store.LoadIdeasAsync(_creatorId, ct)) Ideas.Add(new ConversationIdeaRow(idea));
        Topics.Clear(); foreach (var topic in await _store.LoadTopicsAsync(_creatorId, ct)) Topics.Add(new LearnedTopicRow(topic));
        Categories.Clear();
        // Learned and Suggestion are left out of the user-toggled categories, and each remaining
        // option starts from its saved enabled state.
        foreach (ConversationIdeaCategory category in Enum.GetValues<ConversationIdeaCategory>().Where(x => x != ConversationIdeaCategory.Learned && x != ConversationIdeaCategory.Suggestion))
            Categories.Add(new PromptCategoryOption(category, _preferences.PromptCategoryEnabled(category)));
        // LibrarySize is computed, so the change is raised by hand.
        OnPropertyChanged(nameof(LibrarySize));
    }

    /// <summary>
    /// An open prompt is dismissed first. A null tab falls back to Ideas, and the computed IsXTab
    /// flags are raised by hand.
    /// </summary>
    [RelayCommand] private void SelectTab(string? tab) { DismissPrompt(); Tab = tab ?? "Ideas"; OnPropertyChanged(nameof(IsIdeasTab)); OnPropertyChanged(nameof(IsRandomTab)); OnPropertyChanged(nameof(IsTopicsTab)); OnPropertyChanged(nameof(IsSettingsTab)); }
    [RelayCommand] private async Task AddIdeaAsync()
    {
        // Whitespace-only input trims to zero length and is rejected.
        string text = NewIdea.Trim(); if (text.Length == 0) { Status = "Type an idea first."; return; }
        // SortOrder is the current row count, so with 3 rows the new idea gets 3 and goes last.
        // The row is added and the input cleared only after the save succeeds, so the text is kept
        // if it fails.
        try { var idea = new CreatorConversationIdea { CreatorAccountId = _creatorId, Text = text, SortOrder = Ideas.Count }; await _store.SaveIdeaAsync(idea); Ideas.Add(new ConversationIdeaRow(idea)); NewIdea = ""; Status = "Idea added."; }
        catch (Exception exception) { Status = exception.Message; }
    }
    /// <summary>
    /// Edits live on the row until this copies them onto the model, so unsaved edits never reach
    /// the store.
    /// </summary>
    [RelayCommand] private async Task SaveIdeaAsync(ConversationIdeaRow? row)
    { if (row is null) return; if (string.IsNullOrWhiteSpace(row.Text)) { Status = "An idea cannot be empty."; return; } try { row.Model.Text = row.Text.Trim(); row.Model.IsEnabled = row.IsEnabled; row.Model.IsFavorite = row.IsFavorite; await _store.SaveIdeaAsync(row.Model); Status = "Idea saved."; } catch (Exception exception) { Status = exception.Message; } }
    /// <summary>
    /// The row to remove is found by Id rather than by reference.
    /// </summary>
    [RelayCommand] private async Task DeleteIdeaAsync(ConversationIdeaRow? row)
    { if (row is null) return; try { await _store.DeleteIdeaAsync(_creatorId, row.Id); var existing = Ideas.FirstOrDefault(x => x.Id == row.Id); if (existing is not null) Ideas.Remove(existing); Status = "Idea removed."; } catch (Exception exception) { Status = exception.Message; } }
    /// <summary>
    /// Each Next command passes one service method and the message to show when it returns null.
    /// </summary>
    [RelayCommand] private async Task NextPromptAsync() => await ShowNextAsync(_rescue.NextCuratedAsync, "Enable at least one prompt category first.");
    [RelayCommand] private async Task NextMyIdeaAsync() => await ShowNextAsync(_rescue.NextMyIdeaAsync, "Add or enable a conversation idea first.");
    [RelayCommand] private async Task NextLearnedPromptAsync() => await ShowNextAsync(_rescue.NextLearnedAsync, "No learned topics are enabled for prompts yet.");
    /// <summary>
    /// The trimmed text is captured before the lambda runs, and an empty request is passed through
    /// unchanged.
    /// </summary>
    [RelayCommand] private async Task RequestPromptAsync() { string request = NewIdea.Trim(); await ShowNextAsync(ct => _rescue.NextForRequestAsync(request, ct), "Enable at least one prompt category first."); }
    [RelayCommand] private async Task UseQuickRequestAsync(string? request) { NewIdea = request ?? string.Empty; await RequestPromptAsync(); }
    /// <summary>
    /// Any exception clears the prompt and shows a generic message. On success, Status is cleared.
    /// </summary>
    private async Task ShowNextAsync(Func<CancellationToken, Task<ConversationPrompt?>> load, string emptyMessage)
    { try { ConversationPrompt? prompt = await load(default); ShowPrompt(prompt, emptyMessage); Status = ""; } catch { DismissPrompt(); Status = "Conversation ideas couldn’t load. Try again."; } }
    /// <summary>
    /// A null prompt still sets HasPrompt, so the empty message is displayed in the prompt area.
    /// </summary>
    private void ShowPrompt(ConversationPrompt? prompt, string emptyMessage)
    { _currentPrompt = prompt; HasPrompt = true; Prompt = prompt?.Text ?? emptyMessage; PromptSource = prompt?.SourceLabel ?? ""; OnPropertyChanged(nameof(HasSavablePrompt)); }
    [RelayCommand] private void DismissPrompt() { _currentPrompt = null; HasPrompt = false; Prompt = ""; PromptSource = ""; OnPropertyChanged(nameof(HasSavablePrompt)); }
    [RelayCommand] private async Task SavePromptAsync()
    { if (_currentPrompt is null) { Status = "Choose a conversation idea first."; return; }
      // The reload refreshes preferences and every collection. It leaves the shown prompt in place
      // because LoadAsync does not touch it.
      try { await _rescue.SavePromptAsync(_currentPrompt); Status = "Saved to My Ideas."; await LoadAsync(); }
      catch (Exception exception) { Status = exception.Message; } }
    [RelayCommand] private async Task SaveTopicAsync(LearnedTopicRow? row)
    { if (row is null) return; if (string.IsNullOrWhiteSpace(row.Label)) { Status = "A topic label cannot be empty."; return; } try { row.Model.Label = row.Label.Trim(); row.Model.UseForPrompts = row.UseForPrompts; await _store.SaveTopicAsync(row.Model); Status = "Topic saved."; } catch (Exception exception) { Status = exception.Message; } }
    /// <summary>
    /// The row is matched by its model id, the same id sent to the store.
    /// </summary>
    [RelayCommand] private async Task RemoveTopicAsync(LearnedTopicRow? row)
    { if (row is null) return; try { await _store.DeleteTopicAsync(_creatorId, row.Model.Id); var existing = Topics.FirstOrDefault(x => x.Model.Id == row.Model.Id); if (existing is not null) Topics.Remove(existing); Status = "Topic removed."; } catch (Exception exception) { Status = exception.Message; } }
    [RelayCommand] private async Task ClearTopicsAsync() { try { await _store.ClearTopicsAsync(_creatorId); Topics.Clear(); Status = "Learned topics cleared."; } catch (Exception exception) { Status = exception.Message; } }
    /// <summary>
    /// Topic learning and dead air are forced off without a microphone, and the delay is clamped to
    /// 30–300, so 10 becomes 30 and 600 becomes 300. Enabled categories are stored as a
    /// comma-joined list of enum names. The microphone runtime is reloaded after saving, and the
    /// two flags are copied back so the UI shows the forced values, while DeadAirSeconds keeps the
    /// unclamped value.
    /// </summary>
    [RelayCommand] private async Task SaveSettingsAsync() { try { _preferences.TopicLearningEnabled = HasMicrophone && TopicLearningEnabled; _preferences.DeadAirEnabled = HasMicrophone && DeadAirEnabled; _preferences.DeadAirSeconds = Math.Clamp(DeadAirSeconds, 30, 300); _preferences.EnabledPromptCategories = string.Join(',', Categories.Where(x => x.IsEnabled).Select(x => x.Category)); await _store.SavePreferencesAsync(_preferences); await _microphoneRuntime.ReloadAsync(); TopicLearningEnabled = _preferences.TopicLearningEnabled; DeadAirEnabled = _preferences.DeadAirEnabled; Status = "Conversation Rescue settings saved."; } catch (Exception exception) { Status = exception.Message; } }
}
