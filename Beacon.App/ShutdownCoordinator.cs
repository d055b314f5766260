using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// Owns a bounded, ordered teardown. A single participant that hangs must not
/// strand the log flush, the database close, or the restore of the operator's
/// resolution, so every step races a hard budget and a slow step is abandoned
/// rather than awaited indefinitely.
/// </summary>
/// <remarks>
/// Order matters and is fixed: the live session flushes its memory queue before
/// the connector closes, the HUD promotes and waits out any write it started
/// after the session reset, and the surfaces come down before the database they
/// read is closed.
/// </remarks>
public sealed class ShutdownCoordinator
{
    /// <summary>
    /// Per-step budget used when no explicit timeout is supplied.
    /// </summary>
    public static readonly TimeSpan DefaultStepTimeout = TimeSpan.FromSeconds(4);

    private readonly IEnumerable<IShutdownParticipant> _participants;
    private readonly ILogger<ShutdownCoordinator> _logger;
    private readonly TimeSpan _stepTimeout;
    private readonly object _gate = new();
    private Task? _shutdown;

    /// <summary>Creates a coordinator over the participants in their teardown order.</summary>
    public ShutdownCoordinator(
        IEnumerable<IShutdownParticipant> participants,
        ILogger<ShutdownCoordinator> logger,
        TimeSpan? stepTimeout = null)
    {
        _participants = participants;
        _logger = logger;
        _stepTimeout = stepTimeout ?? DefaultStepTimeout;
    }

    /// <summary>True once teardown has begun; everything off marshalling must yield.</summary>
    public bool IsShuttingDown { get; private set; }

    /// <summary>True once every participant has stopped or its budget has lapsed.</summary>
    public bool HasCompleted { get; private set; }

    /// <summary>Runs teardown once, however many times the host asks.</summary>
    public Task ShutdownAsync()
    {
        lock (_gate)
        {
            // This is set inside the lock, before the task is created, so anyone checking the flag
            // sees it as soon as teardown has started.
            IsShuttingDown = true;
            // The first call starts RunAsync and every later call gets that same task back, so the
            // participants are stopped only once even when several callers ask at the same time.
            return _shutdown ??= RunAsync();
        }
    }

    private async Task RunAsync()
    {
        foreach (var participant in _participants)
        {
            // Each participant gets its own fresh budget, so a slow earlier step does not use up
            // the time of the steps after it.
            using var budget = new CancellationTokenSource(_stepTimeout);
            try
            {
                // The token only asks the step to cancel, and a step may ignore it. WaitAsync
                // stops waiting after the same budget in any case. ConfigureAwait(true) keeps the
                // next step on the caller's context, which matters for the window closes.
                await participant.StopAsync(budget.Token).WaitAsync(_stepTimeout).ConfigureAwait(true);
            }
            catch (TimeoutException)
            {
                // Abandoning the await does not stop the step's own work; it only stops waiting for it.
                _logger.LogWarning("Shutdown step {Step} exceeded its budget and was abandoned", participant.Name);
            }
            catch (OperationCanceledException)
            {
                // This also fires when the step itself reacts to the budget token, so it means the
                // step stopped in time but did not finish its work.
                _logger.LogWarning("Shutdown step {Step} was cancelled by its budget", participant.Name);
            }
            catch (Exception ex)
            {
                // Resilience: one failing surface must never strand the remaining teardown.
                _logger.LogError(ex, "Shutdown step {Step} failed", participant.Name);
            }
        }

        // This is set even when steps timed out or failed, so it means the sequence ran to its
        // end, not that every step succeeded.
        HasCompleted = true;
        _logger.LogInformation("WelriTia shutdown sequence completed");
    }
}
