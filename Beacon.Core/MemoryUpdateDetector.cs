using System.Text.RegularExpressions;

namespace Beacon.Core;

public enum MemoryUpdateKind
{
    /// <summary>The message changes what the memory says.</summary>
    Corrects,
    /// <summary>The message gives the date of what the memory tells of.</summary>
    DateLink,
    /// <summary>The message tells the same thing again.</summary>
    Repeat
}

/// <summary>How a chat message that points at an existing memory changes it.</summary>
public static partial class MemoryUpdateDetector
{
    public static MemoryUpdateKind ChangeKindOf(string? message)
    {
        if (string.IsNullOrWhiteSpace(message) || Correction().IsMatch(message)) return MemoryUpdateKind.Corrects;
        if (DateWords().IsMatch(message)) return MemoryUpdateKind.DateLink;
        return Repetition().IsMatch(message) ? MemoryUpdateKind.Repeat : MemoryUpdateKind.Corrects;
    }

    [GeneratedRegex(@"\b(actually|not anymore|no longer|instead|correction|changed|cancel+ed|moved)\b|不是|改成|取消", RegexOptions.IgnoreCase)]
    private static partial Regex Correction();

    [GeneratedRegex(@"\b(today|tonight|tomorrow|next (week|month|year)|this (week|weekend|month)|(mon|tues|wednes|thurs|fri|satur|sun)day|jan(uary)?|feb(ruary)?|mar(ch)?|apr(il)?|may|june?|july?|aug(ust)?|sep(tember)?|oct(ober)?|nov(ember)?|dec(ember)?|\d{1,2}[/.-]\d{1,2})\b|明天|今天|下週|下周|\d+月|\d+號|\d+号", RegexOptions.IgnoreCase)]
    private static partial Regex DateWords();

    [GeneratedRegex(@"\b(again|still|another|once more|as i said|remember)\b|又|還是|还是", RegexOptions.IgnoreCase)]
    private static partial Regex Repetition();
}
