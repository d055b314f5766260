namespace Beacon.Core;

/// <summary>A kind of information the viewer HUD and its OBS dock surface by themselves during a LIVE.</summary>
public enum LiveInformationCategory
{
    FollowUps,
    Memories,
    Reminders,
    Notes
}

/// <summary>How a category is surfaced; the dock offers them as 0–2 in this order.</summary>
public enum LivePreference
{
    Off,
    Normal,
    Priority
}

public static class LiveInformationCategories
{
    public static IReadOnlyList<LiveInformationCategory> All { get; } = Enum.GetValues<LiveInformationCategory>();

    public static string Label(LiveInformationCategory category) => category switch
    {
        LiveInformationCategory.FollowUps => "Follow-ups",
        LiveInformationCategory.Memories => "Saved memories",
        LiveInformationCategory.Reminders => "Reminders",
        _ => "Private notes"
    };

    public static string Description(LiveInformationCategory category) => category switch
    {
        LiveInformationCategory.FollowUps => "Dated memories that are due or coming up this week, with Done, Snooze and Dismiss.",
        LiveInformationCategory.Memories => "Approved memories about the viewer, the most useful first.",
        LiveInformationCategory.Reminders => "The viewer's open reminders.",
        _ => "Your private notes about the viewer."
    };
}

/// <summary>The creator's choice per category; a category never chosen is Normal.</summary>
public sealed class LiveInformationPreferences
{
    public Dictionary<LiveInformationCategory, LivePreference> Choices { get; set; } = [];

    public LivePreference For(LiveInformationCategory category) =>
        Choices.GetValueOrDefault(category, LivePreference.Normal);

    public void Set(LiveInformationCategory category, LivePreference preference) => Choices[category] = preference;
}
