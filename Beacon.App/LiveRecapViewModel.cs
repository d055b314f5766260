/*
 * Loads the creator's completed LIVE recaps into a list of display wrappers, keeps one selected,
 * and exposes status and loading flags for the view. Commands change the selection or raise
 * ViewerRequested with a viewer id and an optional memory id for the host to open.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class LiveRecapViewModel : ObservableObject
{
    private readonly IBeaconRepository repository;
    private readonly CreatorContextService creatorContext;

    public LiveRecapViewModel(IBeaconRepository repository, CreatorContextService creatorContext)
    {
        this.repository = repository;
        this.creatorContext = creatorContext;
        RecentRecaps = [];
        _status = string.Empty;
    }

    public ObservableCollection<LiveRecapDisplay> RecentRecaps { get; }
    public bool HasRecaps => SelectedRecap is not null;
    public bool HasNoRecaps => !IsLoading && SelectedRecap is null;

    [ObservableProperty] private LiveRecapDisplay? _selectedRecap;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _status;
    public event Action<Guid, Guid?>? ViewerRequested;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true; Status = string.Empty;
        try
        {
            var creator = await creatorContext.GetViewerDataCreatorAsync(cancellationToken);
            // The current session id is read before reloading, so the same recap stays selected
            // when it is still returned; otherwise the first one is chosen.
            var selectedId = SelectedRecap?.Recap.SessionId;
            // Passes 12 as the recap count to the repository.
            var recaps = await repository.GetCompletedLiveRecapsAsync(creator.Id, 12, cancellationToken);
            UseRecaps(recaps, selectedId);
            if (SelectedRecap is null) Status = "No recorded LIVE recaps yet.";
        }
        catch (OperationCanceledException) { return; }
        catch (Exception)
        {
            // On failure the selection is cleared but the earlier list entries stay; a cancelled
            // load returns without touching status or selection, and IsLoading is reset either
            // way.
            Status = "Live Recap couldn’t load right now.";
            SelectedRecap = null;
        }
        finally { IsLoading = false; }
    }

    public void UseRecaps(IEnumerable<LiveRecap> recaps, Guid? selectedId = null)
    {
        RecentRecaps.Clear();
        foreach (var recap in recaps) RecentRecaps.Add(new LiveRecapDisplay(recap));
        SelectedRecap = RecentRecaps.FirstOrDefault(x => x.Recap.SessionId == selectedId) ?? RecentRecaps.FirstOrDefault();
        Status = SelectedRecap is null ? "No recorded LIVE recaps yet." : string.Empty;
    }

    [RelayCommand] private void SelectRecap(LiveRecapDisplay? recap) { if (recap is not null) SelectedRecap = recap; }
    /// <summary>
    /// Null command parameters are ignored; viewing a person passes no memory id.
    /// </summary>
    [RelayCommand] private void ViewPerson(LiveRecapPerson? person) { if (person is not null) ViewerRequested?.Invoke(person.ViewerId, null); }

    [RelayCommand]
    private void ViewMemory(LiveRecapMemory? memory)
    {
        if (memory is not null)
            ViewerRequested?.Invoke(memory.ViewerId, memory.MemoryId);
    }

    /// <summary>
    /// HasNoRecaps depends on both IsLoading and SelectedRecap, so each change handler raises it.
    /// </summary>
    partial void OnSelectedRecapChanged(LiveRecapDisplay? value)
    {
        OnPropertyChanged(nameof(HasRecaps)); OnPropertyChanged(nameof(HasNoRecaps));
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(HasNoRecaps));
}
