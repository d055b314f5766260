/*
 * View-model state for a screen that shows viewer profiles and the memories, reminders, notes,
 * tags and linked accounts kept about each one. The constructor stores the injected services and
 * builds a child engagement view-model that reuses the same repository, clock and viewer notifier.
 * Observable fields and collections carry the bindable state, and the filter option lists supply
 * the choices the filter properties start from. Active memories are also exposed through a lazily
 * created collection view grouped by category. Subject colours come from an optional store and are
 * cached in a dictionary before the colour rows are filled.
 */
using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Data;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Beacon.App;

public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    private readonly IBeaconRepository _repository;
    private readonly IMemoryWorkflowService _workflow;
    private readonly CreatorContextService _creatorContext;
    private readonly IMemoryIntelligenceSettingsStore _memorySettingsStore;
    private readonly ICreatorIdentityStore _identityStore;
    private readonly IClock _clock;
    private readonly ViewerContextNotifier _viewerContext;
    /// <summary>
    /// Optional dependency; LoadMemoryColorsAsync treats a null store as having no saved colours
    /// instead of failing.
    /// </summary>
    private readonly IMemorySubjectColorStore? _subjectColorStore;
    private Guid _creatorId;
    private CreatorIdentity _identity = new();
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Starts as "Everyone", the same value as the first entry of ActivityFilterOptions.
    /// </summary>
    private string _viewerFilter = "Everyone";
    private Guid? _armedDeleteViewerId;
    private Guid? _armedDeleteMemoryId;
    private ViewerMemory? _pendingDeleteMemory;
    private Guid _pendingDeleteViewerId;
    /// <summary>
    /// Created with a six-second interval; a DispatcherTimer raises Tick on the dispatcher thread,
    /// so handlers may touch bound collections directly.
    /// </summary>
    private readonly DispatcherTimer _pendingDeleteTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Flag kept next to the timer so the Tick handler can be attached once instead of on each use.
    /// </summary>
    private bool _pendingDeleteTimerWired;
    private bool _applyingSelection;
    private bool _viewerContextWired;
    private Guid? _armedLinkCandidateId;
    private Guid? _armedUnlinkIdentityId;
    private CancellationTokenSource? _linkSearchCancellation;
    private bool _loadingTagFilters;

    /// <summary>
    /// subjectColors defaults to null, so callers without a colour store can still build the
    /// view-model.
    /// </summary>
    public ViewerMemoryViewModel(IBeaconRepository repository, IMemoryWorkflowService workflow, CreatorContextService creatorContext, IMemoryIntelligenceSettingsStore memorySettingsStore, ICreatorIdentityStore creatorIdentity, IClock clock, ViewerContextNotifier viewerContext, IMemorySubjectColorStore? subjectColors = null)
    {
        _repository = repository;
        _workflow = workflow;
        _creatorContext = creatorContext;
        _memorySettingsStore = memorySettingsStore;
        _identityStore = creatorIdentity;
        _clock = clock;
        _viewerContext = viewerContext;
        _subjectColorStore = subjectColors;
        // The engagement view-model is built here, with the same repository, clock and notifier
        // instances the outer view-model holds.
        Engagement = new ViewerEngagementViewModel(_repository, _clock, _viewerContext, null, "profile");
    }

    /// <summary>
    /// Each [ObservableProperty] field generates a public property (SelectedViewer and so on) that
    /// raises PropertyChanged when set to a different value, plus partial On…Changed hooks.
    /// </summary>
    [ObservableProperty] private ViewerProfile? _selectedViewer;
    [ObservableProperty] private MemorySuggestion? _selectedSuggestion;
    [ObservableProperty] private ViewerMemory? _selectedMemory;
    [ObservableProperty] private ViewerReminder? _selectedReminder;
    [ObservableProperty] private ViewerNote? _selectedNote;
    [ObservableProperty] private ViewerTag? _selectedTag;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private string _newUsername = string.Empty;
    [ObservableProperty] private string _newDisplayName = string.Empty;
    [ObservableProperty] private string _manualMemorySummary = string.Empty;
    /// <summary>
    /// New manual memories default to MemoryCategory.Other until a category is chosen.
    /// </summary>
    [ObservableProperty] private MemoryCategory _manualMemoryCategory = MemoryCategory.Other;
    [ObservableProperty] private string _editingMemorySummary = string.Empty;
    [ObservableProperty] private MemoryCategory _editingMemoryCategory = MemoryCategory.Other;
    [ObservableProperty] private string _editingMemoryPrivacyWarning = string.Empty;
    [ObservableProperty] private string _deleteMemoryLabel = "Delete";
    [ObservableProperty] private bool _hasPendingMemoryDelete;
    [ObservableProperty] private string _memoryDateSummary = string.Empty;
    [ObservableProperty] private string _memoryDateSource = string.Empty;
    [ObservableProperty] private string _memoryCalendarActionLabel = "Add to Calendar";
    [ObservableProperty] private bool _hasSelectedMemoryDate;
    [ObservableProperty] private string _memoryEmphasisLabel = "Turn off reminders";
    [ObservableProperty] private string _newReminderText = string.Empty;
    [ObservableProperty] private string _editingReminderText = string.Empty;
    [ObservableProperty] private string _newNoteText = string.Empty;
    [ObservableProperty] private string _editingNoteText = string.Empty;
    [ObservableProperty] private string _newTagName = string.Empty;
    [ObservableProperty] private string _editingTagName = string.Empty;
    [ObservableProperty] private string _editedSuggestionSummary = string.Empty;
    [ObservableProperty] private string _suggestionReviewDetails = string.Empty;
    [ObservableProperty] private string _suggestionSource = string.Empty;
    [ObservableProperty] private string _suggestionWarning = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _sensitiveWarning = string.Empty;

    [ObservableProperty] private string _selectedInitial = "?";
    [ObservableProperty] private string _relationshipSummary = "Select a viewer to see relationship context.";
    [ObservableProperty] private string _viewerStatus = string.Empty;
    [ObservableProperty] private string _editingNickname = string.Empty;
    [ObservableProperty] private string _profileName = string.Empty;
    [ObservableProperty] private string _profileHandles = string.Empty;
    [ObservableProperty] private bool _isLinkPickerOpen;
    [ObservableProperty] private string _linkSearch = string.Empty;
    [ObservableProperty] private LinkCandidate? _selectedLinkCandidate;
    [ObservableProperty] private string _linkAccountLabel = "Link this account";
    [ObservableProperty] private string _linkStatus = string.Empty;
    [ObservableProperty] private string _linkedAccountsSummary = string.Empty;
    [ObservableProperty] private ViewerPlatformIdentity? _selectedLinkedAccount;
    [ObservableProperty] private string _unlinkAccountLabel = "Unlink account";
    [ObservableProperty] private bool _isViewerSelected;
    /// <summary>
    /// The dash placeholder is the first- and last-seen text until it is replaced.
    /// </summary>
    [ObservableProperty] private string _firstSeenText = "—";
    [ObservableProperty] private string _lastSeenText = "—";
    [ObservableProperty] private string _averageMessages = "0";
    [ObservableProperty] private int _followUpCount;
    [ObservableProperty] private int _birthdayCount;
    [ObservableProperty] private int _returningCount;
    [ObservableProperty] private int _pendingSuggestionCount;
    /// <summary>
    /// The filter defaults match the first entries of the option lists below: "Everyone", "All
    /// platforms", "All time" and "All tags".
    /// </summary>
    [ObservableProperty] private string _activeFilter = "Everyone";
    [ObservableProperty] private string _selectedActivityFilter = "Everyone";
    [ObservableProperty] private string _selectedPlatformFilter = "All platforms";
    [ObservableProperty] private string _selectedTimeFilter = "All time";
    [ObservableProperty] private string _selectedTagFilter = "All tags";
    [ObservableProperty] private string _deleteViewerLabel = "Delete viewer";
    [ObservableProperty] private bool _selectedMemoryHiddenFromLive;
    [ObservableProperty] private int _inactiveCount;
    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private bool _isReviewOpen;
    [ObservableProperty] private string _emptyStateMessage = string.Empty;
    [ObservableProperty] private bool _hasNoViewersAtAll;
    [ObservableProperty] private bool _hasEmptyList;
    [ObservableProperty] private bool _hasMemoriesToReview;
    [ObservableProperty] private bool _hasPendingSuggestions;
    [ObservableProperty] private string _activitySummary = string.Empty;
    [ObservableProperty] private bool _reviewSensitiveSuggestions;
    [ObservableProperty] private bool _suggestDateFollowUps = true;
    [ObservableProperty] private string _memoryPreferenceStatus = string.Empty;

    /// <summary>
    /// A fixed list built once per instance; the strings are the values compared against
    /// SelectedActivityFilter, so renaming one means changing both places.
    /// </summary>
    public IReadOnlyList<string> ActivityFilterOptions { get; } =
    [
        "Everyone", "Has memories", "New viewers", "Returning", "Follow-ups",
        "Birthdays", "Favorites", "Pending suggestions", "Inactive",
    ];

    public IReadOnlyList<string> PlatformFilterOptions { get; } =
    [
        "All platforms", "TikTok", "Twitch",
    ];

    public IReadOnlyList<string> TimeFilterOptions { get; } =
    [
        "All time", "Last 7 days", "Last 30 days", "Last 90 days",
    ];

    /// <summary>
    /// Observable, unlike the fixed lists, so tag names can be added after construction; it is
    /// seeded with "All tags" so the default SelectedTagFilter has a matching entry.
    /// </summary>
    public ObservableCollection<string> TagFilterOptions { get; } = new() { "All tags" };

    public ObservableCollection<ViewerMemory> ActiveMemories { get; } = [];

    /// <summary>
    /// Stays null until MemoriesBySubject is first read.
    /// </summary>
    private ICollectionView? _memoriesBySubject;

    // Active memories grouped by Memory Subject, so the viewer's primary list reads
    // grouped, not as a flat pile. ActiveMemories stays the flat source set.
    public ICollectionView MemoriesBySubject =>
        _memoriesBySubject ??= GroupBySubject(ActiveMemories);

    /// <summary>
    /// Takes a plain IEnumerable so any collection can be passed; the group description is added on
    /// each call, which is why the caller caches the result.
    /// </summary>
    private static ICollectionView GroupBySubject(IEnumerable memories)
    {
        // WPF returns one shared default view per collection, so any binding that uses
        // ActiveMemories' default view sees this grouping as well.
        var view = CollectionViewSource.GetDefaultView(memories);
        // Groups are keyed by each memory's Category value; nameof keeps the property path in step
        // with a rename of that property.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ViewerMemory.Category)));
        return view;
    }
    public ObservableCollection<ViewerReminder> OpenReminders { get; } = [];
    public ObservableCollection<ViewerNote> Notes { get; } = [];
    public ObservableCollection<ViewerTag> Tags { get; } = [];
    public ObservableCollection<string> Timeline { get; } = [];
    public ViewerEngagementViewModel Engagement { get; }
    public ObservableCollection<MemoryCategoryToggle> MemorySuggestionCategories { get; } = [];
    public ObservableCollection<ViewerPlatformIdentity> LinkedAccounts { get; } = [];
    public ObservableCollection<LinkCandidate> LinkCandidates { get; } = [];
    public ObservableCollection<ViewerProfile> Viewers { get; } = [];
    public ObservableCollection<MemorySuggestion> PendingSuggestions { get; } = [];
    /// <summary>
    /// Re-read from MemorySubjects on every get rather than stored.
    /// </summary>
    public IReadOnlyList<MemorySubjectChoice> MemoryCategories => MemorySubjects.Choices;

    public ObservableCollection<MemorySubjectColorRow> MemoryTypeColors { get; } = [];

    [ObservableProperty] private bool _showAllMemoryColors;
    [ObservableProperty] private string _showAllMemoryColorsLabel = "Show all subjects";

    /// <summary>
    /// Replaced as a whole on each load rather than merged, so it only ever holds the latest loaded
    /// set.
    /// </summary>
    private Dictionary<MemoryCategory, string> _storedSubjectColors = new();

    /// <summary>
    /// [RelayCommand] generates ToggleMemoryColorsCommand for binding; running it flips
    /// ShowAllMemoryColors each time.
    /// </summary>
    [RelayCommand]
    private void ToggleMemoryColors() => ShowAllMemoryColors = !ShowAllMemoryColors;

    /// <summary>
    /// No exception handling: a failure in the store's LoadAsync reaches the awaiting caller, and
    /// the cached dictionary and colour rows are left unchanged.
    /// </summary>
    private async Task LoadMemoryColorsAsync()
    {
        // With no store the cache becomes an empty dictionary, so FillMemoryColors still runs and
        // builds rows with no saved colours.
        _storedSubjectColors = _subjectColorStore is null
            ? new()
            : await _subjectColorStore.LoadAsync();
        // The cache is assigned before the rows are filled, so _storedSubjectColors and
        // MemoryTypeColors come from the same loaded map.
        FillMemoryColors(_storedSubjectColors);
    }
}
