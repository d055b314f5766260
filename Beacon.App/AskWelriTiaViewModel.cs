/*
 * Turns a typed question into result rows for the view. SearchAsync checks the trimmed text, asks
 * AskWelriTiaQueryService using the viewer's data creator, and fills Results either from a
 * community answer (people plus metrics) or from matching saved memories. The Has* flags decide
 * what the view shows. IsSearching also switches the button label and whether the command can run.
 */
namespace Beacon.App;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed partial class AskWelriTiaViewModel(IBeaconRepository repository, CreatorContextService creatorContext, ICreatorIdentityStore creatorIdentity, bool liveOnly) : ObservableObject
{
    private readonly AskWelriTiaQueryService _queryService = new(repository, creatorIdentity);

    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _resultSummary = string.Empty;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _hasSearched;
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _hasStatus;
    public ObservableCollection<AskWelriTiaResultRow> Results { get; } = [];
    public ObservableCollection<KeyValuePair<string, string>> Metrics { get; } = [];

    /// <summary>
    /// Awaited with the trimmed question, but only after a successful search. If a handler throws,
    /// SearchAsync's catch clears the results and shows the error message.
    /// </summary>
    public event Func<string, Task>? SearchCompleted;
    public string SearchLabel => IsSearching ? "Searching…" : "Ask";
    private bool CanSearch() => !IsSearching;

    /// <summary>
    /// Editing the query dismisses a previous error or status message but leaves earlier results on
    /// screen.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        HasError = false;
        Status = string.Empty;
        HasStatus = false;
    }

    /// <summary>
    /// Disables the command while a search runs, so searches can't overlap; the finally block in
    /// SearchAsync turns it back on.
    /// </summary>
    partial void OnIsSearchingChanged(bool value)
    {
        OnPropertyChanged(nameof(SearchLabel));
        SearchCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        var question = Query.Trim();
        Metrics.Clear();
        HasError = false;
        // Length is checked after trimming, so " a " is rejected. HasSearched is still set so the
        // error shows in the searched state.
        if (question.Length is < 2 or > 300)
        {
            HasSearched = true; HasResults = false; ResultSummary = string.Empty;
            Status = "Ask a question between 2 and 300 characters.";
            HasError = true;
            HasStatus = true;
            Results.Clear();
            return;
        }
        IsSearching = true; HasSearched = false; HasStatus = false; HasResults = false; ResultSummary = string.Empty; Results.Clear(); Status = string.Empty;
        try
        {
            var creator = await creatorContext.GetViewerDataCreatorAsync();
            var answer = await _queryService.QueryAsync(creator.Id, question, liveOnly);
            if (answer.Community is { } community)
            {
                // Live-only mode caps the list at 6 people and otherwise at 100; the status
                // reports any people left out.
                foreach (var person in community.People.Take(liveOnly ? 6 : 100))
                    Results.Add(new AskWelriTiaResultRow(person));
                HasResults = Results.Count > 0;
                HasSearched = true;
                ResultSummary = community.Summary;
                foreach (var metric in community.Metrics)
                    Metrics.Add(metric);
                // Status joins up to four parts: the summary (only when no one is listed), the
                // metrics as "key: value" lines (only in live-only mode), the evidence, and a
                // truncation note. For example, 10 people in live-only mode show 6 rows and end
                // with "Showing 6 of 10 people."
                Status = (HasResults ? string.Empty : community.Summary + "\n") + (liveOnly ? string.Join("\n", community.Metrics.Select(x => x.Key + ": " + x.Value)) + "\n" : "") + community.Evidence + (community.People.Count > Results.Count ? $"\nShowing {Results.Count} of {community.People.Count} people." : "");
                HasStatus = true;
                if (SearchCompleted is not null) await SearchCompleted(question);
                return;
            }
            var found = answer.Memories;
            Results.Clear();
            foreach (var row in found) Results.Add(new AskWelriTiaResultRow(row));
            HasResults = Results.Count > 0; HasSearched = true; ResultSummary = Summary(Results);
            Status = HasResults ? string.Empty : "I don’t have that saved.";
            HasStatus = !HasResults;
            if (SearchCompleted is not null) await SearchCompleted(question);
        }
        catch (Exception)
        {
            Results.Clear();
            HasResults = false; HasSearched = true; HasError = true; HasStatus = true;
            ResultSummary = string.Empty; Status = "WelriTia couldn’t search your saved memories. Try again.";
        }
        finally { IsSearching = false; }
    }

    /// <summary>
    /// Counts distinct viewers. For example, 3 rows from 3 viewers give "3 people matched", while 3
    /// rows from 2 viewers give "3 matches across 2 people".
    /// </summary>
    private static string Summary(IReadOnlyCollection<AskWelriTiaResultRow> results)
    {
        if (results.Count == 0) return string.Empty;
        var people = results.Select(x => x.ViewerId).Distinct().Count();
        if (results.Count == 1) return "1 match";
        return people == results.Count ? $"{people} {(people == 1 ? "person" : "people")} matched" : $"{results.Count} matches across {people} {(people == 1 ? "person" : "people")}";
    }
}

public sealed class AskWelriTiaResultRow
{
    public AskWelriTiaResultRow(AskWelriTiaResult result) => Result = result;
    /// <summary>
    /// Gives a community person an empty memory id, so IsMemory is false and Context shows only the
    /// evidence text.
    /// </summary>
    public AskWelriTiaResultRow(CommunityAnswerPerson person) : this(new AskWelriTiaResult(person.ViewerId, Guid.Empty, person.DisplayName, person.Username, person.Evidence, MemoryCategory.FavoriteCommonThings, default, null, 0)) { }
    public AskWelriTiaResult Result { get; }
    public Guid ViewerId => Result.ViewerId;
    public Guid MemoryId => Result.MemoryId;
    public string DisplayName => Result.DisplayName;
    public string Username => Result.Username;
    public string MemoryText => Result.MemoryText;
    public bool IsMemory => MemoryId != Guid.Empty;
    public string Context => IsMemory ? Result.Occurrence is null ? $"{MemorySubjects.Name(Result.Category)}  ·  {Result.MemoryText}" : $"{MemorySubjects.Name(Result.Category)}  ·  {When(Result.Occurrence)}  ·  {Result.MemoryText}" : Result.MemoryText;
    public string ViewViewerLabel => string.IsNullOrWhiteSpace(DisplayName) ? "View Viewer" : $"View {DisplayName}";
    /// <summary>
    /// Annual occurrences are anchored through TemporalResolver.NextAnnual against the local date;
    /// others use their start date. A gap of 3 days reads "in 3 days", and -5 reads "5 days ago".
    /// </summary>
    private static string When(MemoryOccurrence occurrence)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var anchor = occurrence.Recurrence == OccurrenceRecurrence.Annual ? TemporalResolver.NextAnnual(occurrence.StartsOn, today) : occurrence.StartsOn;
        var days = anchor.DayNumber - today.DayNumber;
        var relative = days switch { 0 => "today", 1 => "tomorrow", -1 => "yesterday", _ when days > 1 => $"in {days} days", _ => $"{Math.Abs(days)} days ago" };
        return $"{anchor:MMMM d} ({relative})";
    }
}
