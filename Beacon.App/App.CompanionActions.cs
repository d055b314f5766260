/*
 * Serves a paired companion device's requests against the creator whose data the viewer screen
 * currently shows. Every public method first awaits CheckAsync, then reads or writes through the
 * repository and helper services, and maps the results into small companion records. HUD snapshots
 * are taken on the WPF dispatcher. One mutable field, _dismissed, links DismissAsync and CardAsync
 * so that a dismissed viewer stays hidden. The optional cue, hands-free and rescue services give
 * null results when they were not supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Beacon.Core;
namespace Beacon.App;
public sealed class CompanionActions(IBeaconRepository repository, CreatorContextService context, ViewerHudViewModel hud,
  ViewerContextNotifier notifier, ICreatorIdentityStore identity, IMemoryWorkflowService memoryWorkflow,
  CreatorCueService? cues = null, HandsFreeResultHub? handsFree = null, ConversationRescueService? rescue = null) : ICompanionActions
{
  private readonly IBeaconRepository _repository = repository;
  private readonly CreatorContextService _context = context;
  private readonly ViewerHudViewModel _hud = hud;
  private readonly ViewerContextNotifier _notifier = notifier;
  private readonly ICreatorIdentityStore _identity = identity;
  private readonly IMemoryWorkflowService _memoryWorkflow = memoryWorkflow;
  private readonly CreatorCueService? _cues = cues;
  private readonly HandsFreeResultHub? _handsFree = handsFree;
  private readonly ConversationRescueService? _rescue = rescue;
  /// <summary>
  /// Viewer id hidden by DismissAsync; CardAsync clears it as soon as the snapshot shows a
  /// different viewer, so a dismissal covers only the viewer present at that moment.
  /// </summary>
  private Guid? _dismissed;
  /// <summary>
  /// Pairing guard: if the creator behind the viewer data is no longer the paired one, the call
  /// throws and the companion must pair again.
  /// </summary>
  private async Task CheckAsync(Guid creator, CancellationToken ct) { if ((await _context.GetViewerDataCreatorAsync(ct)).Id != creator) throw new UnauthorizedAccessException("The active community changed. Pair again."); }
  public async Task<CompanionCard> CardAsync(Guid creatorId, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct);
    // The HUD view model is read on the UI thread through the dispatcher.
    var card = await Application.Current.Dispatcher.InvokeAsync(() => _hud.CompanionSnapshot(creatorId));
    if (card.ViewerId != _dismissed) _dismissed = null;
    // Example: after dismissing viewer A, the cards stay a placeholder while A is current; once B
    // appears, the field resets, and a later return of A shows A's card again. With no viewer and
    // nothing dismissed, both ids are null, so the placeholder is returned.
    return card.ViewerId == _dismissed ? card with { ViewerId = null, Name = "Waiting for the next viewer", Username = "", Blocks = [] } : card;
  }
  /// <summary>
  /// A community answer passes through with at most 100 people; otherwise each memory row becomes a
  /// person entry, the summary is a match count or a not-saved message, and metrics are empty.
  /// </summary>
  public async Task<CompanionAskResult> AskAsync(Guid creatorId, string query, CancellationToken ct)
  { await CheckAsync(creatorId, ct); var response = await new AskWelriTiaQueryService(_repository, _identity).QueryAsync(creatorId, query, liveOnly: false, ct); if (response.Community is { } c) return new(c.Summary, c.Evidence, c.People.Take(100).ToArray(), c.Metrics); var rows = response.Memories; return new(rows.Count == 0 ? "I don’t have that saved." : $"{rows.Count} matches", "Actual saved memories · Up to 25 results", rows.Select(r => new CommunityAnswerPerson(r.ViewerId, r.DisplayName, r.Username, r.MemoryText)).ToArray(), new Dictionary<string, string>()); }
  /// <summary>
  /// At most 50 matches; a non-blank nickname wins over the display name, and TrimStart removes
  /// every leading @ before one is added.
  /// </summary>
  public async Task<IReadOnlyList<CompanionPerson>> LookupAsync(Guid creatorId, string query, CancellationToken ct)
  { await CheckAsync(creatorId, ct); return (await _repository.GetViewersAsync(creatorId, query, ct)).Take(50).Select(p => new CompanionPerson(p.Id, string.IsNullOrWhiteSpace(p.Nickname) ? p.DisplayName : p.Nickname, "@" + p.Username.TrimStart('@'))).ToArray(); }
  public async Task SaveMemoryAsync(Guid creatorId, Guid viewerId, string text, MemoryCategory category, CancellationToken ct)
  { await CheckAsync(creatorId, ct); await new ManualMemoryService(_repository, _notifier).SaveAsync(creatorId, viewerId, text, category, ct); }
  public async Task<CompanionCard> PersonAsync(Guid creatorId, Guid viewerId, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct); var p = await _repository.GetViewerAsync(creatorId, viewerId, ct) ?? throw new InvalidOperationException("Person not found.");
    var presentation = new ViewerCardRelevanceRanker().Build(p, DateTimeOffset.UtcNow);
    // Shareable memories outside suppressed categories, most recently updated first (up to 100),
    // followed by up to 50 ranker notes.
    var blocks = MemoryVisibility.Shareable(p.Memories, MemoryVisibility.SuppressedCategories(p), DateTimeOffset.UtcNow).OrderByDescending(m => m.LastUpdatedAt).Take(100).Select(m => new CompanionBlock(MemorySubjects.Name(m.Category), m.Summary)).Concat(presentation.Notes.Take(50).Select(t => new CompanionBlock("Note", t))).ToList();
    blocks.Insert(0, new CompanionBlock("Last seen", p.LastSeenAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt"))); blocks.Insert(1, new CompanionBlock("Sessions", p.TotalSessionsSeen.ToString("N0")));
    // Each identity is inserted at index 0, so the final list shows them in reverse platform order
    // above Last seen and Sessions; the reminder, inserted last, ends up on top.
    foreach (var id in p.Identities.OrderBy(x => x.Platform)) blocks.Insert(0, new CompanionBlock(id.Platform.ToString(), "@" + id.Username.TrimStart('@')));
    if (p.Identities.Count == 0) blocks.Insert(0, new CompanionBlock(p.Platform.ToString(), "@" + p.Username.TrimStart('@')));
    // Compares the raw memory count, before visibility filtering, against the 100-block cap.
    if (p.Memories.Count > 100) blocks.Add(new CompanionBlock("More context", "Open People on your PC to see the full memory list."));
    if (presentation.Reminder is { } reminder) blocks.Insert(0, new CompanionBlock("Reminder", reminder, true));
    return new(p.Id, presentation.DisplayName, presentation.Username, "Saved context", blocks);
  }
  /// <summary>
  /// Remembers whichever viewer the HUD shows now; a null id dismisses nothing.
  /// </summary>
  public async Task DismissAsync(Guid creatorId, CancellationToken ct)
  { await CheckAsync(creatorId, ct); _dismissed = (await Application.Current.Dispatcher.InvokeAsync(() => _hud.CompanionSnapshot(creatorId))).ViewerId; }

  public async Task<CompanionLiveFeatures> LiveFeaturesAsync(Guid creatorId, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct);
    var cue = _cues?.ForCompanion() is { } c ? new CompanionCueSnapshot(c.Id, c.Title, c.Message, c.Category.ToString()) : null;
    // A hands-free snapshot is only sent once the hub has an UpdatedAt value.
    var hands = _handsFree?.UpdatedAt is { } at ? new CompanionHandsFreeSnapshot(_handsFree.Request, _handsFree.Answer, _handsFree.Evidence, _handsFree.UpdatedAt) : null;
    return new CompanionLiveFeatures(cue, hands);
  }

  public async Task DismissCueAsync(Guid creatorId, Guid cueId, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct);
    _cues?.Dismiss(cueId);
  }

  public async Task<CompanionRescuePrompt?> RescueAsync(Guid creatorId, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct);
    var prompt = _rescue is null ? null : await _rescue.NextAsync(ct);
    return prompt is null ? null : new CompanionRescuePrompt(prompt.Text, prompt.SourceLabel);
  }

  public async Task<IReadOnlyList<CompanionMemorySuggestion>> PendingMemoriesAsync(Guid creatorId, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct);
    var rows = new List<CompanionMemorySuggestion>();
    // Takes at most 50 suggestions; any whose viewer lookup returns null is skipped, so fewer rows
    // may come back.
    foreach (var suggestion in (await _repository.GetPendingSuggestionsAsync(creatorId, ct)).Take(50))
      if (await _repository.GetViewerAsync(creatorId, suggestion.ViewerProfileId, ct) is { } p)
        rows.Add(new CompanionMemorySuggestion(suggestion.Id, p.Id, string.IsNullOrWhiteSpace(p.Nickname) ? p.DisplayName : p.Nickname, "@" + p.Username.TrimStart('@'), suggestion.ProposedSummary, MemorySubjects.Name(suggestion.Category), suggestion.OriginalSourceMessage, suggestion.DetectedAt));
    return rows;
  }

  public async Task<bool> ResolveMemoryAsync(Guid creatorId, Guid suggestionId, bool approve, string? editedSummary, CancellationToken ct)
  {
    await CheckAsync(creatorId, ct);
    var s = await _repository.GetSuggestionAsync(creatorId, suggestionId, ct);
    // Only Pending or HighConfidence suggestions can be resolved; missing or already handled ones
    // return false.
    if (s is null || s.Status is not SuggestionStatus.Pending and not SuggestionStatus.HighConfidence) return false;
    // A blank edit passes null, otherwise the trimmed text; success means AcceptAsync returned a
    // non-null result.
    if (approve) return await _memoryWorkflow.AcceptAsync(creatorId, suggestionId, string.IsNullOrWhiteSpace(editedSummary) ? null : editedSummary.Trim(), ct) is not null;
    // A denial returns true without checking any result.
    await _memoryWorkflow.DenyAsync(creatorId, suggestionId, ct); return true;
  }
}
