/*
 * Answers the questions a creator types into Ask WelriTia and keeps the page's saved and recent
 * question lists. The query service trims and validates the question and loads the creator
 * identity and all viewers. It then either answers a community question from community history
 * with the creator's own accounts stripped out, or ranks viewer memories after removing those
 * accounts. The page view model records each completed search as a recent question and writes both
 * lists together as one JSON setting. Recording loads the stored lists first, so that an early
 * search does not overwrite them with empty ones.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Beacon;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>
/// The answer to a question the creator types into Ask WelriTia: either a
/// community answer or the matching viewer memories.
/// </summary>
public sealed record AskQueryResult(
    CommunityAnswer? Community,
    IReadOnlyList<AskWelriTiaResult> Memories);

/// <summary>
/// Without an identity store, a default CreatorIdentity is used, and owner filtering then depends
/// on whether that default reports IsConfirmed.
/// </summary>
public sealed class AskWelriTiaQueryService(IBeaconRepository repository, ICreatorIdentityStore? identity)
{
    /// <summary>
    /// Searches Ask WelriTia.
    /// </summary>
    public async Task<AskQueryResult> QueryAsync(Guid creatorId, string question, bool liveOnly = false, CancellationToken ct = default)
    {
        // Trimming comes before the length check, so "  hi  " becomes "hi" and passes with length
        // 2, while a 400-character question throws.
        question = question.Trim();
        if (question.Length is < 2 or > 300)
        {
            throw new ArgumentException("Ask a question between 2 and 300 characters.");
        }

        // Viewers are matched against this identity only when it is confirmed; otherwise nobody is
        // treated as the creator.
        var owner = identity is null ? new CreatorIdentity() : await identity.LoadAsync(ct);
        var allViewers = (await repository.GetViewersAsync(creatorId, cancellationToken: ct)).ToArray();

        // Community questions are answered from the community history, with the
        // creator's own accounts left out of it.
        if (AskCommunity.IsCommunityQuestion(question))
        {
            // The answer carries no memories. A repository that does not implement
            // ICommunityHistorySource gets CommunityAnswer.Unsupported. Otherwise the history is
            // loaded and then passed through CommunityHistoryPrivacy.WithoutPeople with the ids of
            // viewers that match the owner, by their primary account or any linked identity. The
            // answer is built on a worker thread and stamped with the current UTC time.
            return new AskQueryResult(
                repository is ICommunityHistorySource history
                    ? await Task.Run(async () =>
                        AskCommunity.Answer(question, CommunityHistoryPrivacy.WithoutPeople(
                            await history.LoadAsync(creatorId, ct),
                            allViewers.Where(viewer => owner.IsConfirmed && (owner.Matches(viewer.Platform, viewer.StablePlatformViewerId, viewer.Username) || viewer.Identities.Any(account =>
                                owner.Matches(account.Platform, account.StablePlatformViewerId, account.Username)))).Select(x => x.Id).ToHashSet()), DateTimeOffset.UtcNow), ct)
                    : CommunityAnswer.Unsupported,
                []);
        }

        // The owner is excluded before ranking: Ask WelriTia describes other
        // people, and the person watching it is never one of them.
        var viewers = allViewers.Where(viewer => !(owner.IsConfirmed && (owner.Matches(viewer.Platform, viewer.StablePlatformViewerId, viewer.Username) || viewer.Identities.Any(account =>
            owner.Matches(account.Platform, account.StablePlatformViewerId, account.Username))))).ToArray();
        // Live-only searches return at most 6 results, and normal searches return at most 100.
        var results = await Task.Run(() =>
            new AskWelriTiaSearchService().Search(creatorId, viewers, question, liveOnly, liveOnly ? 6 : 100), ct);
        return new AskQueryResult(null, results);
    }
}

public sealed partial class AskWelriTiaPageViewModel : ObservableObject
{
    /// <summary>
    /// Saved and recent lists share this one setting as a single serialized AskQuestionState.
    /// </summary>
    private const string QuestionHistoryKey = "ask.questions.v1";
    private readonly IBeaconRepository _repository;
    /// <summary>
    /// Set before the first await in LoadAsync, so a second call made while loading is still in
    /// progress returns at once instead of filling the lists twice.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<string> RecentQuestions { get; } = [];
    public ObservableCollection<string> SavedQuestions { get; } = [];
    // "Search" and "Hands Free" are two in-page views.
    [ObservableProperty] private string _tab = "Search";
    public IReadOnlyList<string> Examples { get; } =
    [
        "Who commented the most this month?",
        "Who shows up the most?",
        "Who came back this month?",
        "Who are my regulars?",
        "What do I know about @username?",
        "Who has a birthday coming up?",
    ];

    public AskWelriTiaPageViewModel(
        IBeaconRepository repository,
        CreatorContextService creatorContext,
        ICreatorIdentityStore? creatorIdentity,
        HandsFreeViewModel? handsFree = null)
    {
        _repository = repository;
        Ask = new AskWelriTiaViewModel(repository, creatorContext, creatorIdentity, liveOnly: false);
        // Every completed search is pushed onto RecentQuestions and persisted through
        // RecordQuestionAsync.
        Ask.SearchCompleted += RecordQuestionAsync;
        HandsFree = handsFree;
    }

    public AskWelriTiaViewModel Ask { get; }
    public HandsFreeViewModel? HandsFree { get; }

    /// <summary>No recent-questions list to show before the first search.</summary>
    public bool HasRecentQuestions => RecentQuestions.Count > 0;

    /// <summary>
    /// The bookmark row only appears once there is something to show.
    /// </summary>
    public bool HasSavedQuestions => SavedQuestions.Count > 0;

    /// <summary>
    /// Restores the saved questions and recent questions from the stored setting.
    /// Idempotent — the page loads once and keeps its state across reshows.
    /// </summary>
    public async Task LoadAsync()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        var raw = await _repository.GetSettingAsync(QuestionHistoryKey);
        // A missing or blank setting, or JSON that deserializes to null, yields empty lists.
        var state = !string.IsNullOrWhiteSpace(raw)
            ? JsonSerializer.Deserialize<AskQuestionState>(raw) ?? new AskQuestionState()
            : new AskQuestionState();
        // At most 12 stored entries are read, and Fill may keep fewer because it drops blank
        // entries and case-insensitive duplicates.
        Fill(SavedQuestions, state.Saved.Take(12));
        Fill(RecentQuestions, state.Recent.Take(12));
        NotifyQuestionLists();
    }

    public bool IsSearchTab => Tab == "Search";
    public bool IsHandsFreeTab => Tab == "Hands Free";

    [RelayCommand]
    private void SelectTab(string? tab)
    {
        // IsSearchTab and IsHandsFreeTab are computed from Tab, so their change notifications are
        // raised here by hand.
        Tab = tab;
        OnPropertyChanged(nameof(IsSearchTab));
        OnPropertyChanged(nameof(IsHandsFreeTab));
        if (IsHandsFreeTab && HandsFree is not null)
        {
            // Hands-free data loads in the background each time its tab is selected, and the task
            // is not awaited.
            _ = HandsFree.LoadAsync();
        }
    }

    /// <summary>
    /// Arguments are the viewer id and an optional memory id to open.
    /// </summary>
    public event Action<Guid, Guid?>? ViewerRequested;

    [RelayCommand] private async Task UseExampleAsync(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return;
        }

        // Running the search command ends by raising SearchCompleted, so an example also lands in
        // the recent list.
        Ask.Query = prompt;
        await Ask.SearchCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task SaveQuestionAsync(string? question)
    {
        // With no argument, the current query text is saved instead.
        var value = string.IsNullOrWhiteSpace(question) ? Ask.Query.Trim() : question.Trim();
        if (value.Length < 2)
        {
            return;
        }

        MoveToFront(SavedQuestions, value, 12);
        await PersistQuestionsAsync();
        NotifyQuestionLists();
    }

    [RelayCommand]
    private async Task RemoveSavedQuestionAsync(string? question)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            return;
        }

        // Matching ignores case. The lists are persisted even when nothing was removed.
        var existing = SavedQuestions.FirstOrDefault(x => string.Equals(x, question, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            SavedQuestions.Remove(existing);
        }

        await PersistQuestionsAsync();
        NotifyQuestionLists();
    }

    [RelayCommand]
    private void ViewViewer(AskWelriTiaResultRow? row)
    {
        if (row is not null)
        {
            ViewerRequested?.Invoke(row.ViewerId, null);
        }
    }

    [RelayCommand]
    private void ViewMemory(AskWelriTiaResultRow? row)
    {
        if (row is not null)
        {
            // A memory id is passed only for memory rows, so other rows open the viewer alone.
            ViewerRequested?.Invoke(row.ViewerId, row.IsMemory ? row.MemoryId : null);
        }
    }

    private async Task RecordQuestionAsync(string question)
    {
        // Ensures the stored lists are loaded before the recent list is changed and written back,
        // so saved questions are kept.
        await LoadAsync();
        MoveToFront(RecentQuestions, question, 12);
        await PersistQuestionsAsync();
        NotifyQuestionLists();
    }

    private Task PersistQuestionsAsync() =>
        _repository.SetSettingAsync(
            QuestionHistoryKey,
            JsonSerializer.Serialize(new AskQuestionState(SavedQuestions.ToList(), RecentQuestions.ToList())));

    private static void Fill(ObservableCollection<string> target, IEnumerable<string> values)
    {
        target.Clear();
        foreach (var value in values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value);
        }
    }

    private static void MoveToFront(
        ObservableCollection<string> target,
        string value,
        int limit)
    {
        // For the list ["Who are my regulars?", "X"] and the value "who are my regulars?", the old
        // entry is removed and the new casing is inserted first, giving ["who are my regulars?",
        // "X"].
        var existing = target.FirstOrDefault(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            target.Remove(existing);
        }

        target.Insert(0, value);
        // The oldest entries sit at the end and are dropped until the count is at most the limit.
        while (target.Count > limit)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    private void NotifyQuestionLists()
    {
        OnPropertyChanged(nameof(HasRecentQuestions));
        OnPropertyChanged(nameof(HasSavedQuestions));
    }

    private sealed record AskQuestionState(List<string> Saved, List<string> Recent)
    {
        /// <summary>
        /// Supplies empty lists when no stored state exists.
        /// </summary>
        public AskQuestionState() : this([], []) { }
    }
}
