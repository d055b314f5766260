/*
 * Loads a creator's community history, builds a journey model and a cohort for the chosen rolling
 * range, and fills bindable collections for people by stage, LIVE insights, per-LIVE type labels
 * and a monthly or yearly Wrapped image. LoadAsync is the entry point: it sets the history and
 * journey model that SelectRangeAsync, SelectStage and PreviewWrappedAsync later read. A range
 * change reuses the cached model and recomputes only the cohort, while saving a LIVE type reloads
 * everything. People are paged into view 100 at a time from the stage's filtered array. The
 * Wrapped preview bitmap decides whether the save and copy commands can run.
 */
using System.Collections.ObjectModel;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Beacon.App;

public sealed partial class CommunityFeaturesViewModel : ObservableObject
{
    private readonly IBeaconRepository repository;
    private readonly CreatorContextService context;
    /// <summary>
    /// Starts as an empty history, so code that reads it before a load sees no sessions instead of
    /// null.
    /// </summary>
    private CommunityHistory history = new([], new Dictionary<Guid, string>(), new Dictionary<Guid, string[]>());
    /// <summary>
    /// Stays null until LoadAsync finishes building a model, and SelectRangeAsync uses that to
    /// choose between a full load and a cohort-only recompute.
    /// </summary>
    private CommunityJourney? journeyModel;
    [ObservableProperty] private JourneySnapshot? journey;
    [ObservableProperty] private string stage = "New";
    [ObservableProperty] private CommunityRange range = CommunityRange.Last30Days;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Zero-based month index, so January is 0, and PreviewWrappedAsync adds 1 before building the
    /// period.
    /// </summary>
    [ObservableProperty] private int selectedMonth = DateTimeOffset.Now.Month - 1;
    [ObservableProperty] private string selectedYear = DateTimeOffset.Now.Year.ToString();
    [ObservableProperty] private bool yearly;
    /// <summary>
    /// Raising CanExecuteChanged for both commands here keeps save and copy enabled only while a
    /// preview exists.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveWrappedCommand)), NotifyCanExecuteChangedFor(nameof(CopyWrappedCommand))]
    private System.Windows.Media.Imaging.BitmapSource? wrappedPreview;
    [ObservableProperty] private string wrappedStatus = "";
    private CommunityWrapped? wrapped;

    public CommunityFeaturesViewModel(IBeaconRepository repository, CreatorContextService context)
    {
        this.repository = repository;
        this.context = context;
    }

    public string[] MonthNames { get; } = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthNames.Take(12).ToArray();
    private bool CanExportWrapped => WrappedPreview is not null;
    public ObservableCollection<JourneyPerson> People { get; } = [];
    /// <summary>
    /// Holds the full list for the current stage, while People holds only the prefix shown so far.
    /// </summary>
    private JourneyPerson[] stagePeople = [];
    /// <summary>
    /// With 250 stage people, this stays true after the first and second pages and turns false once
    /// a third call brings People to 250.
    /// </summary>
    public bool HasMorePeople => People.Count < stagePeople.Length;
    public string PeopleCountNote => $"Showing {People.Count} of {stagePeople.Length} people, newest first.";
    public ObservableCollection<LiveInsightType> Insights { get; } = [];
    public ObservableCollection<LiveTypeRow> Lives { get; } = [];
    public ObservableCollection<string> Labels { get; } = [];
    public string CohortNote => "Newcomers acquired in this range. Returns are followed through today, even after the range ends.";
    public string OpportunityNote => $"{Journey?.Eligible ?? 0} newcomers have enough complete follow-up coverage for a comeback rate.";
    public string CoverageNote => $"{Insights.Sum(t => t.Sessions.Count(s => s.Excluded))} labeled LIVEs excluded because the source or return window has a recorded connection gap.";
    public string StageTitle => Stage == "New" ? "New people" : Stage == "Back" ? "People who came back" : "People who became regulars";
    public bool Is7Days => Range == CommunityRange.Last7Days;
    public bool Is30Days => Range == CommunityRange.Last30Days;
    public bool Is90Days => Range == CommunityRange.Last90Days;
    public bool IsAllTime => Range == CommunityRange.AllTime;
    public event Action<Guid, Guid?>? ViewerRequested;

    public async Task LoadAsync(CommunityHistory? history = null)
    {
        IsBusy = true; Status = "";
        try
        {
            // A passed history wins; otherwise the repository loads one if it implements
            // ICommunityHistorySource, and if it does not, the previous history is kept.
            this.history = history ?? (repository is ICommunityHistorySource source ? await source.LoadAsync((await context.GetViewerDataCreatorAsync()).Id, default) : this.history);
            var now = DateTimeOffset.UtcNow;
            // The model, cohort and insights are computed on the thread pool, and the
            // ObservableCollections are filled only after the await returns.
            var loaded = await Task.Run(() =>
            {
                var model = new CommunityJourney(this.history.Sessions, now);
                // The single captured now lets the model and the rolling period agree on the
                // current moment.
                return (model, model.Cohort(CommunityPeriod.Rolling(Range, now)), LiveInsights.Build(this.history, model));
            });
            journeyModel = loaded.model;
            Journey = loaded.Item2;
            Insights.Clear();
            foreach (var item in loaded.Item3) Insights.Add(item);
            Lives.Clear();
            // Lists the most recently ended LIVE first, and a session with no saved type gets an
            // empty label.
            foreach (var live in this.history.Sessions.OrderByDescending(x => x.EndedAt))
                Lives.Add(new LiveTypeRow { SessionId = live.SessionId, DateLabel = live.StartedAt.LocalDateTime.ToString("MMM d, yyyy · h:mm tt"), Label = this.history.LiveTypes.GetValueOrDefault(live.SessionId) ?? "" });
            Labels.Clear();
            // Distinct ignores case, so "Chat" and "chat" appear once, keeping the first spelling
            // encountered.
            foreach (var label in this.history.LiveTypes.Values.Distinct(StringComparer.OrdinalIgnoreCase).Order()) Labels.Add(label);
            // Reapplying the current stage rebuilds People against the freshly loaded cohort.
            SelectStage(Stage); OnPropertyChanged(nameof(OpportunityNote)); OnPropertyChanged(nameof(CoverageNote));
            if (Lives.Count == 0) Status = "Completed LIVEs will appear here as you stream with WelriTia.";
            await PreviewWrappedAsync();
        }
        catch (Exception) { Status = "Community history couldn’t load. Try opening Community again."; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SelectRangeAsync(CommunityRange range)
    {
        Range = range;
        OnPropertyChanged(nameof(Is7Days)); OnPropertyChanged(nameof(Is30Days));
        OnPropertyChanged(nameof(Is90Days)); OnPropertyChanged(nameof(IsAllTime));
        // With no model yet, this runs a full load on the history already held, which also reads
        // the new Range.
        if (journeyModel is null) { await LoadAsync(history); return; }
        var now = DateTimeOffset.UtcNow;
        // Only the cohort is recomputed, and insights, LIVE rows and the Wrapped preview are left
        // as they were.
        Journey = await Task.Run(() => journeyModel.Cohort(CommunityPeriod.Rolling(range, now)));
        SelectStage(Stage);
        OnPropertyChanged(nameof(OpportunityNote));
    }

    [RelayCommand]
    private void SelectStage(string stage)
    {
        // A null command parameter falls back to the New stage.
        Stage = stage ?? "New";
        People.Clear();
        // Stage values are matched with exact, case-sensitive string equality.
        stagePeople = (Journey?.People ?? Array.Empty<JourneyPerson>()).Where(p => p.Stage == Stage).ToArray();
        ShowMorePeople();
        OnPropertyChanged(nameof(StageTitle));
    }
    [RelayCommand]
    private void ShowMorePeople()
    {
        // Skip starts at the count already shown, so each call appends the next block of up to 100
        // without repeating anyone.
        foreach (var person in stagePeople.Skip(People.Count).Take(100)) People.Add(person);
        OnPropertyChanged(nameof(HasMorePeople)); OnPropertyChanged(nameof(PeopleCountNote));
    }
    [RelayCommand]
    private void ViewPerson(JourneyPerson person)
    {
        if (person is not null)
            ViewerRequested?.Invoke(person.ViewerId, null);
    }

    [RelayCommand]
    private async Task SaveTypeAsync(LiveTypeRow row)
    {
        // Does nothing when the repository cannot store LIVE types.
        if (row is null || repository is not ICommunityHistorySource source) return;
        try
        {
            await source.SetLiveTypeAsync((await context.GetViewerDataCreatorAsync()).Id, row.SessionId, row.Label);
            // A full reload makes insights and the label list reflect the new type, and the status
            // is set afterwards because LoadAsync clears Status when it starts.
            await LoadAsync(); Status = "LIVE type saved.";
        }
        catch (ArgumentException ex) { Status = ex.Message; }
        catch (Exception) { Status = "LIVE type couldn’t be saved. Your label is still here."; }
    }

    [RelayCommand]
    private async Task PreviewWrappedAsync()
    {
        // Unparseable year text or an out-of-range value clears the preview, which also disables
        // save and copy.
        if (!int.TryParse(SelectedYear, out var year) || year is < 1900 or > 9998 || SelectedMonth is < 0 or > 11) { WrappedPreview = null; WrappedStatus = "Choose a month and a valid year."; return; }
        // Calendar periods use the local time zone, so SelectedMonth 0 with year 2024 becomes
        // month 1 of 2024.
        var period = Yearly ? CommunityPeriod.CalendarYear(year, TimeZoneInfo.Local) : CommunityPeriod.CalendarMonth(year, SelectedMonth + 1, TimeZoneInfo.Local);
        wrapped = await Task.Run(() => CommunityWrapped.Build(history, period, DateTimeOffset.UtcNow));
        // A result that is not ready clears the preview instead of rendering an image.
        WrappedPreview = wrapped.IsReady ? WrappedRenderer.Render(wrapped) : null;
        WrappedStatus = wrapped.IsReady ? "Only community totals. No usernames, private notes, or memory text." : "Keep streaming with WelriTia. Wrapped needs at least 3 completed LIVEs and 5 unique people in the period.";
    }

    [RelayCommand(CanExecute = nameof(CanExportWrapped))]
    private void SaveWrapped()
    {
        // The wrapped result is also needed because it supplies the suggested file name.
        if (WrappedPreview is null || wrapped is null) return;
        var dialog = new SaveFileDialog { FileName = wrapped.FileName, Filter = "PNG image|*.png" };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog writes nothing.
        if (dialog.ShowDialog() != true) return;
        try { WrappedRenderer.Save(WrappedPreview, dialog.FileName); WrappedStatus = "Saved a 1080 × 1920 PNG."; }
        catch (Exception) { WrappedStatus = "The image couldn’t be saved to that folder. Choose another location."; }
    }

    [RelayCommand(CanExecute = nameof(CanExportWrapped))]
    private void CopyWrapped()
    {
        if (WrappedPreview is null) return;
        // Clipboard.SetImage can throw when another process holds the clipboard, and that case is
        // reported as busy.
        try { System.Windows.Clipboard.SetImage(WrappedPreview); WrappedStatus = "Image copied."; }
        catch (Exception) { WrappedStatus = "Clipboard is busy. Try again."; }
    }
}
