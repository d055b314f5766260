/*
 * Totals one period's LIVEs as counts for a shareable image. Build takes the LIVEs that start
 * inside the period and not after now. It counts distinct people and newcomers in them and follows
 * the period's newcomers through the whole history to now for comebacks. It also sums those LIVEs'
 * stored activity counts by event type. IsReady then checks these totals against the minimums.
 */
namespace Beacon.Core;

/// <summary>A period's community totals for the shareable Wrapped image: counts only, never names or memory text.</summary>
public sealed class CommunityWrapped
{
    public const int MinimumLives = 3;
    public const int MinimumPeople = 5;

    public string PeriodLabel { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int Lives { get; init; }
    public int UniquePeople { get; init; }
    public int NewPeople { get; init; }
    public int SeenBefore { get; init; }
    public int Regulars { get; init; }
    /// <summary>Newcomers of the period who came to a later LIVE, followed through now.</summary>
    public int CameBack { get; init; }
    public int? ComebackRate { get; init; }
    public int LongTimeReturns { get; init; }
    public int MemoriesSaved { get; init; }
    public int Comments { get; init; }
    public int Follows { get; init; }
    public int Shares { get; init; }
    public int GiftEvents { get; init; }
    /// <summary>Enough recorded history for a Wrapped: at least 3 LIVEs and 5 unique people.</summary>
    public bool IsReady => Lives >= MinimumLives && UniquePeople >= MinimumPeople;

    public static CommunityWrapped Build(CommunityHistory history, CommunityPeriod period, DateTimeOffset now)
    {
        // Contains leaves out the period's End, and the now check drops LIVEs that haven't started
        // yet in a period still running.
        var lives = history.Sessions.Where(x => period.Contains(x.StartedAt) && x.StartedAt <= now).ToArray();
        // These ids limit the activity counts to the LIVEs picked above.
        var ids = lives.Select(x => x.SessionId).ToHashSet();
        var people = lives.SelectMany(x => x.People).Select(x => x.ViewerId).Distinct().Count();
        var newPeople = lives.SelectMany(x => x.Newcomers).Select(x => x.ViewerId).Distinct().Count();
        // The journey is built from the whole history, not only the period, so a newcomer of the
        // period who returns after it ends still counts as back.
        var cohort = new CommunityJourney(history.Sessions, now).Cohort(period);
        var activity = history.ActivityCounts.Where(x => ids.Contains(x.SessionId)).ToArray();
        // Sums the stored per-viewer counts, so three viewers with 2 comments each give 6.
        int Count(ChatEventType type) => activity.Where(x => x.EventType == type).Sum(x => x.Count);
        // The file name drops invalid file-name characters by splitting the label on them and
        // joining the pieces, so "a/b" becomes "ab". Regulars looks only at LIVEs inside the
        // period, so a run of three LIVEs that crosses the period start may not count.
        return new CommunityWrapped
        {
            PeriodLabel = period.Label,
            FileName = "WelriTia Community Wrapped " + string.Concat(period.Label.Split(Path.GetInvalidFileNameChars())) + ".png",
            Lives = lives.Length,
            UniquePeople = people,
            NewPeople = newPeople,
            SeenBefore = people - newPeople,
            Regulars = lives.SelectMany(live => live.People.Select(x => (x.ViewerId, live.StartedAt))).GroupBy(x => x.ViewerId)
                .Count(x => CommunityBuilder.BecameRegular(x.Select(y => y.StartedAt).Distinct().Order().ToArray())),
            CameBack = cohort.People.Count(x => x.Stage != JourneyPerson.New),
            ComebackRate = cohort.ComebackRate,
            LongTimeReturns = lives.SelectMany(x => x.Comebacks).Select(x => x.ViewerId).Distinct().Count(),
            MemoriesSaved = lives.Sum(x => x.MemoriesSaved),
            Comments = Count(ChatEventType.Chat),
            Follows = Count(ChatEventType.Follow),
            Shares = Count(ChatEventType.JoinStarrySky),
            GiftEvents = Count(ChatEventType.Gift)
        };
    }
}
