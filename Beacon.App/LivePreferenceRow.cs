/*
 * Wraps one information category with its preference, deriving a label, a description and a
 * per-category group name, and tells listeners through Changed when the preference changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class LivePreferenceRow : ObservableObject
{
    public LivePreferenceRow(LiveInformationCategory category, LivePreference preference)
    {
        Category = category;
        // Assigning the field directly skips the generated change hook, so building a row raises
        // no Changed event.
        this.preference = preference;
    }

    public LiveInformationCategory Category { get; }
    public string Label => LiveInformationCategories.Label(Category);
    public string Description => LiveInformationCategories.Description(Category);
    public string GroupName => $"live-preference-{Category}";

    [ObservableProperty]
    private LivePreference preference;

    partial void OnPreferenceChanged(LivePreference value) => Changed?.Invoke(this);

    public event Action<LivePreferenceRow>? Changed;
}
