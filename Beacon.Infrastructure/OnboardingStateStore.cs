/*
 * Persists onboarding state as a single JSON value under a fixed repository key. A missing or
 * blank value, or JSON that deserializes to null, loads as a new default state, and saving
 * replaces the stored value wholesale.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class OnboardingStateStore : IOnboardingStateStore
{
    private IBeaconRepository _repository;
    private const string Key = "onboarding.state";
    public OnboardingStateStore(IBeaconRepository repository) => _repository = repository;
    public async Task<OnboardingState> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _repository.GetSettingAsync(Key, cancellationToken);
        return string.IsNullOrWhiteSpace(json)
            ? new OnboardingState()
            : JsonSerializer.Deserialize<OnboardingState>(json) ?? new OnboardingState();
    }
    public Task SaveAsync(OnboardingState state, CancellationToken cancellationToken = default) =>
        _repository.SetSettingAsync(Key, JsonSerializer.Serialize(state), cancellationToken);
}
