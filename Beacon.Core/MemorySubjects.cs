namespace Beacon.Core;

/// <summary>One memory subject as a picker offers it.</summary>
public sealed record MemorySubjectChoice(MemoryCategory Subject, string Label)
{
    public override string ToString() => Label;
}

/// <summary>The names and colours of the memory subjects (MemoryCategory), in one place for every page.</summary>
public static class MemorySubjects
{
    /// <summary>Shown for text that has no subject colour of its own.</summary>
    private const string Neutral = "#93A0AA";

    private static readonly (MemoryCategory Subject, string Name, string? Color)[] Table =
    [
        (MemoryCategory.Important, "Important", "#E5484D"),
        (MemoryCategory.BirthdayDate, "Birthday", "#F76B15"),
        (MemoryCategory.Event, "Event", "#FFB224"),
        (MemoryCategory.Family, "Family", "#E93D82"),
        (MemoryCategory.Partner, "Partner", "#D6409F"),
        (MemoryCategory.Pet, "Pet", "#30A46C"),
        (MemoryCategory.Work, "Work", "#0091FF"),
        (MemoryCategory.Hobby, "Hobby", "#8E4EC6"),
        (MemoryCategory.Food, "Food", "#AD7F58"),
        (MemoryCategory.FavoriteCommonThings, "Favourite things", "#12A594"),
        (MemoryCategory.Goal, "Goal", "#3E63DD"),
        (MemoryCategory.Story, "Story", "#978365"),
        (MemoryCategory.Other, "Other", null),
        (MemoryCategory.Unknown, "Unsorted", null),
    ];

    /// <summary>Every subject, including Unknown, so a lookup by any memory's category finds an entry.</summary>
    public static IReadOnlyList<MemoryCategory> All { get; } = Table.Select(x => x.Subject).ToArray();

    /// <summary>The subjects a person can choose, in the order pickers show them (Unknown is not one).</summary>
    public static IReadOnlyList<MemorySubjectChoice> Choices { get; } = Table
        .Where(x => x.Subject != MemoryCategory.Unknown)
        .Select(x => new MemorySubjectChoice(x.Subject, x.Name))
        .ToArray();

    public static string Name(MemoryCategory subject) =>
        Table.FirstOrDefault(x => x.Subject == subject).Name ?? subject.ToString();

    /// <summary>The colours the creator chose, as IMemorySubjectColorStore last loaded or saved them.</summary>
    public static IReadOnlyDictionary<MemoryCategory, string> Chosen { get; set; } = new Dictionary<MemoryCategory, string>();

    /// <summary>The subject's dot colour as "#RRGGBB" (the chosen one, else the shipped one), or null for a subject that has none.</summary>
    public static string? Color(MemoryCategory subject) => Chosen.GetValueOrDefault(subject) ?? Table.FirstOrDefault(x => x.Subject == subject).Color;

    /// <summary>The colour the subject's label is written in: its own colour, else a neutral grey.</summary>
    public static string LabelColor(MemoryCategory subject) => Color(subject) ?? Neutral;
}
