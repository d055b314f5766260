/*
 * Validates a viewer memory's text and category, stores it through the repository, then signals
 * that viewer's memories changed on the WPF UI thread. The signal follows the awaited add, so a
 * failed or cancelled save raises none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Beacon.Core;

namespace Beacon.App;

/// <summary>
/// Manual memory creation: validation + persistence + viewer change signal.
/// </summary>
public sealed class ManualMemoryService
{
    private readonly IBeaconRepository repository;
    private readonly ViewerContextNotifier notifier;

    public ManualMemoryService(IBeaconRepository repository, ViewerContextNotifier notifier)
    {
        this.repository = repository;
        this.notifier = notifier;
    }

    public async Task SaveAsync(Guid creatorId, Guid viewerId, string text,
        MemoryCategory category = MemoryCategory.Other, CancellationToken ct = default)
    {
        // Length is checked after trimming, so whitespace-only text fails; 502 characters with a
        // space at each end trims to 500 and passes.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length > 500)
        {
            throw new ArgumentException("Enter a memory between 1 and 500 characters.");
        }

        // Rejects numeric values cast to MemoryCategory that match no named member.
        if (!Enum.IsDefined(category))
        {
            throw new ArgumentException("Choose a memory subject.");
        }

        await repository.AddMemoryAsync(new ViewerMemory
        {
            CreatorAccountId = creatorId,
            ViewerProfileId = viewerId,
            Category = category,
            Summary = text.Trim()
        }, ct);

        // With no WPF Application, the notifier runs on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            notifier.NotifyMemoryChanged(viewerId);
        }
        else
        {
            // Off the UI thread, the call is marshalled and awaited before returning.
            await dispatcher.InvokeAsync(() => notifier.NotifyMemoryChanged(viewerId));
        }
    }
}
