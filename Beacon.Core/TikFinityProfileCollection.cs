/*
 * Defines the store contract for saved event-source connection profiles and the data it exchanges.
 * A collection holds the list of profiles plus the id of the active one, and nothing here checks
 * that ActiveProfileId matches any entry, so readers must handle a missing match. Each profile
 * carries its own event endpoint, connection bookkeeping and per-event-type processing switches.
 * PersonalSourceUrl carries JsonIgnore, so System.Text.Json neither writes nor reads it with the
 * rest of the profile.
 */
using System.Text.Json.Serialization;

namespace Beacon.Core;

public interface ITikFinityProfileStore
{
    Task<TikFinityProfileCollection> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(TikFinityProfileCollection profiles, CancellationToken cancellationToken = default);
    Task<TikFinityConnectionProfile?> GetActiveAsync(CancellationToken cancellationToken = default);
    Task RemoveSourceAsync(Guid profileId, CancellationToken cancellationToken = default);
    Task<string?> GetSynchronizationTokenAsync(string ownerUserId, CancellationToken cancellationToken = default);
}

public sealed class TikFinityProfileCollection
{
    public List<TikFinityConnectionProfile> Profiles { get; set; } = [];
    /// <summary>
    /// Defaults to Guid.Empty until assigned, which matches no profile whose id came from
    /// Guid.NewGuid.
    /// </summary>
    public Guid ActiveProfileId { get; set; }
}

public sealed class TikFinityConnectionProfile
{
    /// <summary>
    /// Each new instance draws a fresh id, and a deserialized profile keeps it only when the JSON
    /// has no Id property.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid? CommunityId { get; set; }
    // Held in the secret store, never in the settings row.
    [JsonIgnore]
    public string? PersonalSourceUrl { get; set; }
    public string? SourceCustomerId { get; set; }
    public string? DockId { get; set; }
    public string? WidgetType { get; set; }
    public string EventEndpoint { get; set; } = "ws://localhost:21213/";
    public bool AdvancedEndpointEnabled { get; set; }
    public bool AutoConnect { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? LastSuccessfulConnectionAt { get; set; }
    public int ReconnectCount { get; set; }
    public bool ProcessChat { get; set; } = true;
    public bool ProcessJoins { get; set; } = true;
    public bool ProcessFollows { get; set; } = true;
    public bool ProcessShares { get; set; } = true;
    public bool ProcessGifts { get; set; } = true;
    public bool ProcessSubscriptions { get; set; } = true;
    public bool ProcessTreasureChests { get; set; } = true;
}
