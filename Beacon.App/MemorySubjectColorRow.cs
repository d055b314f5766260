/*
 * Pairs a memory subject with its name and an observable swatch color for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class MemorySubjectColorRow : ObservableObject
{
    [ObservableProperty]
    private string _swatch;

    public MemorySubjectColorRow(MemoryCategory subject, string chosen)
    {
        Subject = subject;
        Label = MemorySubjects.Name(subject);
        // Falls back to the subject's label color when the chosen value is unusable.
        _swatch = MemoryColors.IsUsable(chosen) ? MemoryColors.Normalize(chosen) : MemorySubjects.LabelColor(subject);
    }

    public MemoryCategory Subject { get; }

    public string Label { get; }
}
