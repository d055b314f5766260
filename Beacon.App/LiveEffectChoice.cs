/*
 * Holds one selectable live effect with its fixed identity text and editable add, enable,
 * intensity and cooldown state, raising change notices so bound button captions follow the flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Beacon.Core;

namespace Beacon.App;

public sealed partial class LiveEffectChoice(LiveEffectId id, string label, string category, string description) : ObservableObject
{
    [ObservableProperty]
    private bool isAdded;

    [ObservableProperty]
    private bool isEnabled = true;

    [ObservableProperty]
    private double intensity = 1.0;

    [ObservableProperty]
    private double cooldownSeconds = 3.0;

    public LiveEffectId Id { get; } = id;
    public string Label { get; } = label;
    public string Category { get; } = category;
    public string Description { get; } = description;
    public string AddLabel => IsAdded ? "Remove" : "Add";
    public string EnabledLabel => IsEnabled ? "Disable" : "Enable";

    /// <summary>
    /// The generated IsAdded setter calls this, so bindings to the derived caption are refreshed
    /// too.
    /// </summary>
    partial void OnIsAddedChanged(bool value) => OnPropertyChanged(nameof(AddLabel));
    partial void OnIsEnabledChanged(bool value) => OnPropertyChanged(nameof(EnabledLabel));
}
