/*
 * Declares what a paired Companion phone can ask of the app, and the records that travel back to
 * it. Viewer-level calls add a viewer id after the creator id. Cue dismissal and memory review
 * work by the ids carried in the returned snapshots and suggestions. CompanionDevice records one
 * pairing.
 */
namespace Beacon.Core;

/// <summary>What a paired phone may do; every call names the creator the phone was paired with.</summary>
public interface ICompanionActions
{
    Task<CompanionCard> CardAsync(Guid creatorId, CancellationToken ct);
    Task<CompanionAskResult> AskAsync(Guid creatorId, string query, CancellationToken ct);
    Task<IReadOnlyList<CompanionPerson>> LookupAsync(Guid creatorId, string query, CancellationToken ct);
    Task SaveMemoryAsync(Guid creatorId, Guid viewerId, string text, MemoryCategory category, CancellationToken ct);
    Task<CompanionCard> PersonAsync(Guid creatorId, Guid viewerId, CancellationToken ct);
    Task DismissAsync(Guid creatorId, CancellationToken ct);
    Task<CompanionLiveFeatures> LiveFeaturesAsync(Guid creatorId, CancellationToken ct);
    Task DismissCueAsync(Guid creatorId, Guid cueId, CancellationToken ct);
    /// <summary>
    /// The nullable result allows for there being no rescue prompt to offer.
    /// </summary>
    Task<CompanionRescuePrompt?> RescueAsync(Guid creatorId, CancellationToken ct);
    Task<IReadOnlyList<CompanionMemorySuggestion>> PendingMemoriesAsync(Guid creatorId, CancellationToken ct);
    /// <summary>
    /// editedSummary is optional text passed alongside approve. The bool result reports an outcome
    /// for that suggestion id.
    /// </summary>
    Task<bool> ResolveMemoryAsync(Guid creatorId, Guid suggestionId, bool approve, string? editedSummary, CancellationToken ct);
}

/// <summary>A phone paired with Companion.</summary>
public sealed class CompanionDevice
{
    /// <summary>
    /// A new device gets a fresh random id unless one is given at initialisation, and the name
    /// falls back to "Phone".
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "Phone";
    public DateTimeOffset PairedAt { get; init; }
}

public sealed record CompanionAskResult(string Summary, string Evidence, IReadOnlyList<CommunityAnswerPerson> People, IReadOnlyDictionary<string, string> Metrics);

public sealed record CompanionPerson(Guid Id, string DisplayName, string Username);

public sealed record CompanionMemorySuggestion(Guid Id, Guid ViewerId, string DisplayName, string Username, string Summary, string Subject, string? SourceMessage, DateTimeOffset DetectedAt);

public sealed record CompanionRescuePrompt(string Text, string SourceLabel);

public sealed record CompanionCueSnapshot(Guid Id, string Title, string Message, string Category);

public sealed record CompanionHandsFreeSnapshot(string Request, string Answer, string Evidence, DateTimeOffset? UpdatedAt);

/// <summary>
/// Either snapshot may be null, so the phone must cope with a cue and no hands-free data, and the
/// reverse.
/// </summary>
public sealed record CompanionLiveFeatures(CompanionCueSnapshot? Cue, CompanionHandsFreeSnapshot? HandsFree);
