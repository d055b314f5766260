using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>What kind of moment memory text speaks of.</summary>
public enum MemoryEventContext
{
    /// <summary>No event: a fact, preference or false positive.</summary>
    None,
    /// <summary>Something that happens on a day or in a period.</summary>
    Event,
    /// <summary>A countdown or tally marker ("婚禮倒數40天"): it counts days, it is not itself an event.</summary>
    Marker
}

/// <summary>Decides whether memory text describes an event that earns an occurrence.</summary>
public static class MemoryEventContextClassifier
{
    private static readonly Regex MarkerPattern = new(
        @"倒[數数]|countdown|\bday\s+\d+\s+of\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static readonly Regex EventPattern = new(
        @"\b(?:birthdays?|anniversar(?:y|ies)|wedding|married|graduation|graduating|exams?|tests?|surgery|operation|" +
        @"appointment|interview|concert|party|trip|vacation|holiday|travel(?:l?ing)?|flight|moving|visit(?:ing)?|due date|" +
        @"baby|funeral|tournament|match|game|show|meeting|launch|release|festival|deadline)\b|" +
        @"生日|週年|周年|紀念日|纪念日|婚禮|婚礼|結婚|结婚|考試|考试|手術|手术|面試|面试|畢業|毕业|" +
        @"演唱會|演唱会|旅行|旅遊|旅游|出國|出国|搬家|預產期|预产期|比賽|比赛|聚會|聚会|約會|约会",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static MemoryEventContext Classify(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return MemoryEventContext.None;
        if (MarkerPattern.IsMatch(text)) return MemoryEventContext.Marker;
        return EventPattern.IsMatch(text) ? MemoryEventContext.Event : MemoryEventContext.None;
    }

    public static bool EarnsAnOccurrence(string text) => Classify(text) == MemoryEventContext.Event;
}
