using System.Globalization;
using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>How many of one gift a person sent.</summary>
public sealed record ViewerGiftTotal(string Name, long Quantity);

/// <summary>A person's recorded support; UnvaluedGifts counts gifts recorded without their diamond value.</summary>
public sealed record ViewerEngagementTotals(
    long Likes,
    long Gifts,
    long Diamonds,
    long Follows,
    long Shares,
    long UnvaluedGifts,
    IReadOnlyList<ViewerGiftTotal> GiftTypes);

/// <summary>
/// Totals a person's recorded activity. A gift activity's Message reads "Rose ×5 · 5 diamonds"
/// (GiftMessage writes it); without the diamonds part the gift counts as unvalued, and without
/// "×N" as one gift.
/// </summary>
public static partial class ViewerEngagement
{
    public static string GiftMessage(ChatEventMetadata? gift)
    {
        var count = Math.Max(1, gift?.RepeatCount ?? 1);
        var name = string.IsNullOrWhiteSpace(gift?.GiftName) ? "Gift" : gift.GiftName.Trim();
        return gift?.DiamondCount is { } each
            ? $"{name} ×{count} · {(long)each * count} diamonds"
            : $"{name} ×{count}";
    }

    public static ViewerEngagementTotals Summarize(IEnumerable<ViewerSessionActivity> activities)
    {
        long likes = 0, follows = 0, shares = 0, diamonds = 0, unvalued = 0;
        var gifts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var activity in activities)
        {
            switch (activity.EventType)
            {
                case ChatEventType.Like: likes++; break;
                case ChatEventType.Follow: follows++; break;
                case ChatEventType.JoinStarrySky: shares++; break;
                case ChatEventType.Gift:
                    var match = GiftPattern().Match(activity.Message ?? string.Empty);
                    var name = match.Success ? match.Groups["name"].Value.Trim() : "";
                    name = name.Length == 0 ? "Gift" : name;
                    var count = match.Groups["count"].Success ? long.Parse(match.Groups["count"].Value, CultureInfo.InvariantCulture) : 1;
                    gifts[name] = gifts.GetValueOrDefault(name) + count;
                    if (match.Groups["diamonds"].Success) diamonds += long.Parse(match.Groups["diamonds"].Value, CultureInfo.InvariantCulture);
                    else unvalued += count;
                    break;
            }
        }
        var types = gifts.Select(x => new ViewerGiftTotal(x.Key, x.Value))
            .OrderByDescending(x => x.Quantity).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new(likes, types.Sum(x => x.Quantity), diamonds, follows, shares, unvalued, types);
    }

    /// <summary>Totals of the last <paramref name="days"/> days up to now, or of all time when days is null.</summary>
    public static ViewerEngagementTotals SummarizeInWindow(IReadOnlyList<ViewerSessionActivity> activities, DateTimeOffset now, int? days) =>
        Summarize(days is { } window ? activities.Where(x => x.OccurredAt >= now.AddDays(-window)) : activities);

    /// <summary>The gifts whose name contains the search, ignoring case; all of them for a blank search.</summary>
    public static IReadOnlyList<ViewerGiftTotal> Filter(IReadOnlyList<ViewerGiftTotal> gifts, string? search) =>
        string.IsNullOrWhiteSpace(search)
            ? gifts
            : gifts.Where(x => x.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    [GeneratedRegex(@"^(?<name>.*?)(?:\s*×(?<count>\d+))?(?:\s*·\s*(?<diamonds>\d+) diamonds)?\s*$")]
    private static partial Regex GiftPattern();
}
