namespace Beacon.Core;

/// <summary>An answer about the community as a whole: a summary, what it was counted from, the people it names and its figures.</summary>
public sealed record CommunityAnswer(
    string Summary,
    string Evidence,
    IReadOnlyList<CommunityAnswerPerson> People,
    IReadOnlyDictionary<string, string> Metrics)
{
    /// <summary>The answer when no LIVE history can be read.</summary>
    public static CommunityAnswer Unsupported { get; } = new(
        "Community questions need your LIVE history, and it isn't available here.",
        "No LIVE history was read.",
        [],
        new Dictionary<string, string>());
}
