/*
 * Applies the reviewer's decisions on memory suggestions, and on which memory categories a viewer
 * hides, through the concrete BeaconRepository. Accepting reads IMemoryIntelligenceSettingsStore
 * on every call, so a changed retention setting takes effect on the next accept.
 */
using Beacon.Core;

namespace Beacon.Infrastructure;

/// <summary>Memory suggestion decisions, made on the local database.</summary>
public sealed class MemoryWorkflowService : IMemoryWorkflowService
{
    private readonly BeaconRepository _repository;
    private readonly IMemoryIntelligenceSettingsStore _settings;

    public MemoryWorkflowService(BeaconRepository repository, IMemoryIntelligenceSettingsStore settings)
    {
        _repository = repository;
        _settings = settings;
    }

    public async Task<ViewerMemory?> AcceptAsync(Guid creatorId, Guid suggestionId, string? editedSummary = null, CancellationToken cancellationToken = default)
    {
        // The chat message a memory came from is kept with it only while the settings say so.
        var settings = await _settings.LoadAsync(cancellationToken);
        return await _repository.AcceptSuggestionAsync(creatorId, suggestionId, editedSummary, settings.RetainSourceMessages, cancellationToken);
    }

    public Task DenyAsync(Guid creatorId, Guid suggestionId, CancellationToken cancellationToken = default) =>
        _repository.DenySuggestionAsync(creatorId, suggestionId, cancellationToken);

    public async Task SnoozeAsync(Guid creatorId, Guid suggestionId, DateTimeOffset until, CancellationToken cancellationToken = default)
    {
        var suggestion = await _repository.GetSuggestionAsync(creatorId, suggestionId, cancellationToken);
        // Only a suggestion still waiting for review can be put away; a decided one stays decided.
        if (suggestion is null || !MemoryReviewQueue.IsAwaitingReview(suggestion, DateTimeOffset.UtcNow)) return;
        // Status and SnoozedUntil change together and are stored only by UpdateSuggestionAsync; an
        // unknown or already decided suggestion returns with nothing written.
        suggestion.Status = SuggestionStatus.Snoozed;
        suggestion.SnoozedUntil = until;
        await _repository.UpdateSuggestionAsync(suggestion, cancellationToken);
    }

    public async Task SuppressCategoryAsync(Guid creatorId, Guid viewerId, MemoryCategory category, CancellationToken cancellationToken = default)
    {
        // An unknown viewer throws InvalidOperationException, unlike SnoozeAsync, which returns
        // quietly for a missing suggestion.
        var viewer = await _repository.GetViewerAsync(creatorId, viewerId, cancellationToken)
            ?? throw new InvalidOperationException("Viewer not found.");
        var suppressed = MemoryVisibility.SuppressedCategories(viewer);
        // A category that is already suppressed returns before any write, so the stored list never
        // holds it twice.
        if (suppressed.Contains(category)) return;
        // The new category is appended and the whole list rewritten as comma-joined enum names: a
        // list holding X, plus Y, is stored as "X,Y".
        viewer.SuppressedMemoryCategories = string.Join(',', suppressed.Append(category).Select(x => x.ToString()));
        await _repository.UpdateViewerAsync(viewer, cancellationToken);
    }
}
