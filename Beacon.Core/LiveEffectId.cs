/*
 * Numbers the overlay's live effects and pairs each number with a label, a sound key and a play
 * time. LiveEffectCatalog.Get finds an id's definition by its position in the list, so the enum
 * order and the order of All must stay the same.
 */
namespace Beacon.Core;

/// <summary>The overlay page draws each effect by this number (0–21); keep the order.</summary>
public enum LiveEffectId
{
    /// <summary>
    /// SmallAlert is 0 and each following member is one higher, so inserting a member here
    /// renumbers every effect after it.
    /// </summary>
    SmallAlert,
    HeartRain,
    CoinShower,
    LightningStorm,
    GlitchFlash,
    GoldenMoment,
    PartyTime,
    MiniFirework,
    EmojiRain,
    ContentApproved,
    CommunityHug,
    BirthdayCelebration,
    Chaos,
    RedAlert,
    Hostile,
    RulesEnforced,
    SpotlightText,
    DiscoMode,
    NeatSparkle,
    FollowWelcome,
    WelcomeRegular,
    GoalMilestone
}

/// <summary>
/// SoundKey names a sound, not an effect: several effects share one, and four of them use alert.
/// </summary>
public sealed record LiveEffectDefinition(LiveEffectId Id, string Label, string SoundKey, TimeSpan Duration);

public static class LiveEffectCatalog
{
    /// <summary>
    /// Entry n must be the definition of the effect numbered n, so a new effect goes at the end of
    /// both the enum and this list.
    /// </summary>
    public static IReadOnlyList<LiveEffectDefinition> All { get; } =
    [
        new(LiveEffectId.SmallAlert, "Small Alert", "sparkle", TimeSpan.FromSeconds(3)),
        new(LiveEffectId.HeartRain, "Heart Rain", "hearts", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.CoinShower, "Coin Shower", "money", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.LightningStorm, "Lightning Storm", "lightning", TimeSpan.FromSeconds(3)),
        new(LiveEffectId.GlitchFlash, "Glitch Flash", "alert", TimeSpan.FromSeconds(2)),
        new(LiveEffectId.GoldenMoment, "Golden Moment", "golden", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.PartyTime, "Party Time", "dance", TimeSpan.FromSeconds(6)),
        new(LiveEffectId.MiniFirework, "Mini Firework", "firework", TimeSpan.FromSeconds(4)),
        new(LiveEffectId.EmojiRain, "Emoji Rain", "sparkle", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.ContentApproved, "Content Approved", "milestone", TimeSpan.FromSeconds(4)),
        new(LiveEffectId.CommunityHug, "Community Hug", "love", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.BirthdayCelebration, "Birthday Celebration", "dance", TimeSpan.FromSeconds(6)),
        new(LiveEffectId.Chaos, "Chaos", "alert", TimeSpan.FromSeconds(4)),
        new(LiveEffectId.RedAlert, "Red Alert", "alert", TimeSpan.FromSeconds(3)),
        new(LiveEffectId.Hostile, "Hostile", "disco", TimeSpan.FromSeconds(4)),
        new(LiveEffectId.RulesEnforced, "Rules Enforced", "alert", TimeSpan.FromSeconds(4)),
        new(LiveEffectId.SpotlightText, "Spotlight Text", "golden", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.DiscoMode, "Disco Mode", "disco", TimeSpan.FromSeconds(6)),
        new(LiveEffectId.NeatSparkle, "Neat Sparkle", "sparkle", TimeSpan.FromSeconds(3)),
        new(LiveEffectId.FollowWelcome, "Follow Welcome", "welcome", TimeSpan.FromSeconds(4)),
        new(LiveEffectId.WelcomeRegular, "Welcome Regular", "regular", TimeSpan.FromSeconds(5)),
        new(LiveEffectId.GoalMilestone, "Goal Milestone", "milestone", TimeSpan.FromSeconds(6)),
    ];

    /// <summary>
    /// Nothing is looked up by Id: the value is used as an index. A mismatched order returns
    /// another effect's definition, and a number outside 0–21 cast to LiveEffectId has no entry.
    /// </summary>
    public static LiveEffectDefinition Get(LiveEffectId id) => All[(int)id];
}
