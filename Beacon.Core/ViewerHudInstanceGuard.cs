namespace Beacon.Core;

/// <summary>Lets one Viewer HUD window exist in the process at a time.</summary>
public sealed class ViewerHudInstanceGuard
{
    private static int _held;

    public bool TryAcquire() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

    public void Release() => Interlocked.Exchange(ref _held, 0);
}
