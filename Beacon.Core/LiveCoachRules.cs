namespace Beacon.Core;

/// <summary>How readily Live Coach speaks up: Low needs a bigger moment, High a smaller one.</summary>
public enum LiveCoachSensitivity { Low, Balanced, High }

/// <summary>
/// The counts at which each community rule speaks: newcomers within the last five minutes, regulars
/// active this LIVE, and previous newcomers who came back this LIVE.
/// </summary>
public sealed record LiveCoachThresholds(int NewcomerBurst, int RegularsActive, int NewcomerReturns)
{
    public static LiveCoachThresholds For(LiveCoachSensitivity sensitivity) => sensitivity switch
    {
        LiveCoachSensitivity.Low => new(8, 10, 5),
        LiveCoachSensitivity.High => new(3, 4, 2),
        _ => new(5, 6, 3),
    };
}

/// <summary>A community moment a rule found; Key is the same for every firing of one rule.</summary>
public sealed record LiveCoachRuleResult(string Key, string Title, string Message, CreatorCueCategory Category);

public static class LiveCoachRules
{
    /// <summary>Gives one result for each count that has reached its threshold.</summary>
    public static IEnumerable<LiveCoachRuleResult> Evaluate(LiveCoachThresholds thresholds, int recentNewcomers, int activeRegulars, int newcomerReturns)
    {
        if (recentNewcomers >= thresholds.NewcomerBurst)
            yield return new("newcomer-burst", "New faces arriving", $"{recentNewcomers} newcomers joined in the last 5 minutes.", CreatorCueCategory.CommunityActivity);
        if (activeRegulars >= thresholds.RegularsActive)
            yield return new("regulars-active", "Familiar room tonight", $"{activeRegulars} regulars have been active.", CreatorCueCategory.CommunityActivity);
        if (newcomerReturns >= thresholds.NewcomerReturns)
            yield return new("newcomer-returns", "Strong comeback night", $"{newcomerReturns} previous newcomers returned tonight.", CreatorCueCategory.CommunityActivity);
    }
}
