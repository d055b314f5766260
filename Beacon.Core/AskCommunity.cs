/*
 * Picks a question kind from a fixed pattern list and a time window from a second set of patterns,
 * then counts over the completed sessions that started in that window. Regulars are handed to
 * CommunityBuilder over the whole history and ignore the window. Each answer carries a headline,
 * an evidence line, the ranked people and a small metrics table.
 */
using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>
/// Ask WelriTia's questions about the community as a whole ("Who commented the most this month?",
/// "Who are my regulars?"), answered from the completed LIVEs' history.
/// </summary>
public static class AskCommunity
{
    private enum Kind { Comments, ShowsUp, CameBack, Regulars }

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Tried in this order and the first match wins: a question naming regulars is a Regulars
    /// question even if it says most, and "who commented most often" goes to Comments although
    /// "most often" also fits ShowsUp.
    /// </summary>
    private static readonly (Kind Kind, Regex Pattern)[] Questions =
    [
        (Kind.Regulars, new(@"\bregulars?\b", Options)),
        (Kind.Comments, new(@"\b(comment|chat|message|talk)\w*\b.*\bmost\b|\bmost\b.*\b(comment|chat|message|talk)\w*", Options)),
        (Kind.CameBack, new(@"\b(came|come|comes|coming) back\b|\breturned\b|\bcomebacks?\b", Options)),
        (Kind.ShowsUp, new(@"\b(show|shows|showed|turn|turns|turned) up\b|\battend\w*|\bmost (often|active|lives|streams)\b", Options)),
    ];

    /// <summary>True when the question is about the community rather than what is saved about someone.</summary>
    public static bool IsCommunityQuestion(string question) => KindOf(question) is not null;

    /// <summary>The answer from the LIVEs of the period the question names (this week, this month, the last 30 days, this year, else all).</summary>
    public static CommunityAnswer Answer(string question, CommunityHistory history, DateTimeOffset now)
    {
        // A null or unmatched question stops here, so Period never receives a null.
        if (KindOf(question) is not { } kind) return CommunityAnswer.Unsupported;
        var (from, period) = Period(question, now);
        // Only sessions started from the window start up to now count; one started after now is
        // left out.
        var sessions = history.Sessions.Where(x => x.StartedAt >= from && x.StartedAt <= now).ToList();
        // Each viewer maps to their latest observation in the window, so the newest names seen are
        // the ones shown.
        var names = sessions.SelectMany(x => x.People).GroupBy(x => x.ViewerId).ToDictionary(x => x.Key, x => x.MaxBy(p => p.ObservedAt)!);
        var evidence = $"Counted from {Lives(sessions.Count)} {period}, saved on this PC.";
        var metrics = new Dictionary<string, string> { ["LIVEs"] = sessions.Count.ToString("N0"), ["People"] = names.Count.ToString("N0") };
        // A viewer with no observation in the window gets empty names.
        CommunityAnswerPerson Person(Guid id, string why) =>
            names.TryGetValue(id, out var p) ? new(id, p.Name, p.Handle, why) : new(id, string.Empty, string.Empty, why);

        if (kind == Kind.Regulars)
        {
            // The 30-day window ends at the latest EndedAt over all sessions, or is null when
            // there are none.
            var latest = history.Sessions.Select(x => (DateTimeOffset?)x.EndedAt).Max();
            var regulars = CommunityBuilder.BuildRegulars(history.Sessions, latest);
            var people = regulars.Select(r => new CommunityAnswerPerson(r.ViewerId, r.DisplayName, r.Handle,
                $"Seen in {r.SessionsSeen} LIVEs in the last 30 days")).ToList();
            return new(people.Count == 0 ? "Nobody is a regular yet." : $"{Count(people.Count, "person is", "people are")} regulars right now.",
                $"A regular was seen in at least {CommunityBuilder.RegularLives} LIVEs in the 30 days up to your latest LIVE.",
                people, new Dictionary<string, string> { ["Regulars"] = people.Count.ToString("N0") });
        }
        // With no sessions in the window every kind below would be empty, so one message covers
        // them.
        if (sessions.Count == 0) return new($"No completed LIVEs {period}.", evidence, [], metrics);

        switch (kind)
        {
            case Kind.Comments:
            {
                var noun = "comment";
                var ids = sessions.Select(x => x.SessionId).ToHashSet();
                // Only chat events from the window's sessions count; Lives is how many of those
                // sessions the viewer chatted in.
                var counts = history.ActivityCounts.Where(x => x.EventType == ChatEventType.Chat && ids.Contains(x.SessionId))
                    .GroupBy(x => x.ViewerId)
                    .Select(x => (ViewerId: x.Key, Total: x.Sum(c => c.Count), Lives: x.Select(c => c.SessionId).Distinct().Count()))
                    .Where(x => x.Total > 0)
                    .OrderByDescending(x => x.Total).ThenBy(x => names.GetValueOrDefault(x.ViewerId)?.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var people = counts.Select(x => Person(x.ViewerId, $"{Count(x.Total, noun, noun + "s")} in {Lives(x.Lives)}")).ToList();
                metrics["Comments"] = counts.Sum(x => x.Total).ToString("N0");
                return new(people.Count == 0 ? $"Nobody sent a {noun} {period}."
                    : $"{people[0].DisplayName} commented the most {period}: {Count(counts[0].Total, noun, noun + "s")}.",
                    evidence, people, metrics);
            }
            case Kind.ShowsUp:
            {
                // Distinct per session, so a viewer seen several times in one LIVE counts once;
                // the names lookup cannot miss, because seen comes from the same People lists that
                // built names.
                var seen = sessions.SelectMany(s => s.People.Select(p => p.ViewerId).Distinct()).GroupBy(x => x)
                    .Select(x => (ViewerId: x.Key, Lives: x.Count()))
                    .OrderByDescending(x => x.Lives).ThenBy(x => names[x.ViewerId].Name, StringComparer.OrdinalIgnoreCase).ToList();
                var people = seen.Select(x => Person(x.ViewerId, $"In {x.Lives} of {Lives(sessions.Count)}")).ToList();
                return new(people.Count == 0 ? $"Nobody was seen {period}."
                    : $"{people[0].DisplayName} showed up the most {period}: {seen[0].Lives} of {Lives(sessions.Count)}.", evidence, people, metrics);
            }
            default: // Kind.CameBack
            {
                // A viewer who came back more than once keeps only the latest comeback, and the
                // list runs newest first.
                var back = sessions.SelectMany(s => s.Comebacks).GroupBy(x => x.ViewerId).Select(x => x.MaxBy(p => p.ObservedAt)!)
                    .OrderByDescending(x => x.ObservedAt).ToList();
                var people = back.Select(x => Person(x.ViewerId, $"Back after {x.DaysSincePreviousActivity} days on {x.ObservedAt:MMM d}")).ToList();
                metrics["Came back"] = people.Count.ToString("N0");
                return new(people.Count == 0 ? $"Nobody came back after a long time away {period}."
                    : $"{Count(people.Count, "person", "people")} came back after a month or more away {period}.", evidence, people, metrics);
            }
        }
    }

    /// <summary>
    /// A null question counts as empty text and matches no pattern.
    /// </summary>
    private static Kind? KindOf(string question) =>
        Questions.Where(x => x.Pattern.IsMatch(question ?? string.Empty)).Select(x => (Kind?)x.Kind).FirstOrDefault();

    /// <summary>
    /// Week phrases are tried before month and year ones. Example: now 15 March 10:00 at +01:00
    /// with "this month" gives 1 March 00:00 +01:00; "last month" means the 30 days before now, not
    /// the calendar month.
    /// </summary>
    private static (DateTimeOffset From, string Label) Period(string question, DateTimeOffset now)
    {
        var q = question.ToLowerInvariant();
        if (Regex.IsMatch(q, @"\b(this|past|last) week\b|\blast 7 days\b")) return (now.AddDays(-7), "this week");
        if (Regex.IsMatch(q, @"\bthis month\b")) return (new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset), "this month");
        if (Regex.IsMatch(q, @"\b(past|last) month\b|\blast 30 days\b")) return (now.AddDays(-30), "in the last 30 days");
        if (Regex.IsMatch(q, @"\bthis year\b")) return (new DateTimeOffset(now.Year, 1, 1, 0, 0, 0, now.Offset), "this year");
        // With no period named, MinValue lets every session up to now count.
        return (DateTimeOffset.MinValue, "so far");
    }

    /// <summary>
    /// 1 gives "1 LIVE"; 1200 gives "1,200 LIVEs", using the current culture's group separator.
    /// </summary>
    private static string Lives(int count) => count == 1 ? "1 LIVE" : $"{count:N0} LIVEs";

    /// <summary>
    /// Only exactly 1 takes the singular, so Count(0, "comment", "comments") gives "0 comments".
    /// </summary>
    private static string Count(int count, string one, string many) => count == 1 ? $"1 {one}" : $"{count:N0} {many}";
}
