/*
 * Holds onboarding progress, the last finished step and the completion time, loaded and saved
 * whole through the store contract.
 */
namespace Beacon.Core;

public interface IOnboardingStateStore
{
    Task<OnboardingState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(OnboardingState state, CancellationToken cancellationToken = default);
}

public sealed class OnboardingState
{
    public bool IsCompleted { get; set; }
    public int LastCompletedStep { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
