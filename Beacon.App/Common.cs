using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

/// <summary>A selectable appearance option. Centralised so the settings page,
/// verification checklist, and preview tab label them identically.</summary>
/// <param name="Value">Enum member persisted in settings.</param>
/// <param name="Label">Operator-facing text shown in the UI.</param>
public sealed record AppearanceChoice<T>(T Value, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>One editable memory permission row.</summary>
public sealed partial class MemoryCategoryToggle : ObservableObject
{
    /// <summary>Current permission state.</summary>
    [ObservableProperty]
    private bool _isAllowed;

    /// <summary>Creates a toggle row.</summary>
    public MemoryCategoryToggle(Beacon.Core.MemoryCategory category, bool isAllowed)
    {
        // Category is get-only and fixed at construction; only IsAllowed changes, so a row always
        // refers to the same memory category.
        Category = category;
        // Assigning the backing field skips the change notification, which is fine here because no
        // binding exists yet while the row is being built.
        _isAllowed = isAllowed;
    }

    /// <summary>Enum affected by the row.</summary>
    public Beacon.Core.MemoryCategory Category { get; }

    /// <summary>Human label from Core authority.</summary>
    public string Label => Beacon.Core.MemorySubjects.Name(Category);
}

/// <summary>Proof-surface choice with its operator-facing explanation.</summary>
public sealed record HudDisplayModeOption(Beacon.Core.HudDisplayMode Value, string Label);
