namespace Beacon.Core;

/// <summary>A live source the user can pick: its settings id, its name and whether it can connect yet.</summary>
public sealed class LiveProvider
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool CanConnect { get; init; } = true;
    public string UnavailableNote { get; init; } = string.Empty;
}

/// <summary>The live sources ActiveLiveConnector routes to, by the id stored in TikFinitySettings.ProviderId.</summary>
public static class LiveProviderCatalog
{
    public static LiveProvider Default { get; } = new() { Id = "tikfinity", Name = "TikFinity" };
    public static LiveProvider BetterTok { get; } = new() { Id = "bettertok", Name = "BetterTok" };
    public static LiveProvider Euler { get; } = new() { Id = "euler", Name = "TikTok Direct" };

    public static IReadOnlyList<LiveProvider> All { get; } = [Default, BetterTok, Euler];

    /// <summary>The provider with this id, ignoring case; null for an unknown or missing id.</summary>
    public static LiveProvider? Find(string? id) =>
        All.FirstOrDefault(x => string.Equals(x.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
}
