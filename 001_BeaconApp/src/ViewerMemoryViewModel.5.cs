using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Beacon.App;

public sealed partial class ViewerMemoryViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property named without
    /// the underscore and with a capital first letter, here MemoryCalendarActionLabel, which raises
    /// PropertyChanged. Bindings must use that generated name, and the class must stay partial for
    /// the generated code to compile into it. Setting the field directly skips the change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private string _memoryCalendarActionLabel;

    [ObservableProperty]
    private bool _hasSelectedMemoryDate;

    [ObservableProperty]
    private string _memoryEmphasisLabel;

    [ObservableProperty]
    private string _newReminderText;

    [ObservableProperty]
    private string _editingReminderText;

    [ObservableProperty]
    private string _newNoteText;

    [ObservableProperty]
    private string _editingNoteText;

    [ObservableProperty]
    private string _newTagName;

    [ObservableProperty]
    private string _editingTagName;

    [ObservableProperty]
    private string _editedSuggestionSummary;

    [ObservableProperty]
    private string _suggestionReviewDetails;

    [ObservableProperty]
    private string _suggestionSource;

    [ObservableProperty]
    private string _suggestionWarning;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private string _sensitiveWarning;

    [ObservableProperty]
    private string _selectedInitial;

    [ObservableProperty]
    private string _relationshipSummary;

    [ObservableProperty]
    private string _viewerStatus;

    [ObservableProperty]
    private string _editingNickname;

    [ObservableProperty]
    private string _profileName;

    [ObservableProperty]
    private string _profileHandles;

    [ObservableProperty]
    private bool _isLinkPickerOpen;

    [ObservableProperty]
    private string _linkSearch;

    /// <summary>
    /// Nullable, so null means no link candidate is selected.
    /// </summary>
    [ObservableProperty]
    private LinkCandidate? _selectedLinkCandidate;

    [ObservableProperty]
    private string _linkAccountLabel;

    [ObservableProperty]
    private string _linkStatus;

    [ObservableProperty]
    private string _linkedAccountsSummary;

    /// <summary>
    /// Nullable, so null means no linked account is selected.
    /// </summary>
    [ObservableProperty]
    private ViewerPlatformIdentity? _selectedLinkedAccount;

    [ObservableProperty]
    private string _unlinkAccountLabel;

    [ObservableProperty]
    private bool _isViewerSelected;

    [ObservableProperty]
    private string _firstSeenText;

    [ObservableProperty]
    private string _lastSeenText;

    [ObservableProperty]
    private string _averageMessages;

    [ObservableProperty]
    private int _followUpCount;
}
