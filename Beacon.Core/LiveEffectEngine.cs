/*
 * Tracks the effects now on the overlay. Start adds an effect that ends after its catalogue
 * duration, StopAll empties the list, and Tick drops the effects whose end has passed. Each raises
 * Changed with a copied snapshot, and StopAll does so even when the list was already empty. The
 * list is guarded by one lock, and Changed is raised outside it.
 */
namespace Beacon.Core;

/// <summary>Keeps the effects now on the overlay; every start, stop and expiry raises Changed.</summary>
public sealed class LiveEffectEngine(Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// A null clock falls back to the system UTC time. Start and Tick read it once per call.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly object _gate = new();
    private readonly List<ActiveLiveEffect> _active = [];

    public event Action<LiveEffectsSnapshot>? Changed;

    public LiveEffectsSnapshot Snapshot() { lock (_gate) return new(_active.ToArray()); }

    public ActiveLiveEffect Start(LiveEffectId id, LiveEffectPayload? payload)
    {
        var now = _clock();
        var effect = new ActiveLiveEffect(Guid.NewGuid(), id, now, now + LiveEffectCatalog.Get(id).Duration, payload);
        lock (_gate) _active.Add(effect);
        Changed?.Invoke(Snapshot());
        return effect;
    }

    public void StopAll()
    {
        lock (_gate) _active.Clear();
        Changed?.Invoke(Snapshot());
    }

    public void Tick()
    {
        var now = _clock();
        int removed;
        // An effect is removed when its end is at or before now, so one ending exactly at the tick
        // time goes. Changed is raised only when at least one effect was removed.
        lock (_gate) removed = _active.RemoveAll(x => x.EndsAt <= now);
        if (removed > 0) Changed?.Invoke(Snapshot());
    }
}

public sealed record LiveEffectsSnapshot(IReadOnlyList<ActiveLiveEffect> Active);

public sealed record ActiveLiveEffect(Guid InstanceId, LiveEffectId EffectId, DateTimeOffset StartedAt, DateTimeOffset EndsAt, LiveEffectPayload? Payload);

/// <summary>Who or what started an effect; the page shows DisplayName and PublicAppearanceMilestone.</summary>
public sealed record LiveEffectPayload(string? ViewerId, string Source, string? DisplayName, string? GiftName, string? PublicAppearanceMilestone);

public sealed record LiveEffectsServerStatus(string ServerState, int ClientCount, string LastConnection, string? LastEffect, string LastDelivery);

public interface ILiveEffectSoundEngine
{
    bool IsMuted { get; set; }
    double MasterVolume { get; set; }
    void Play(string soundKey, double volume = 1.0);
    void StopAll();
}
