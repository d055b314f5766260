namespace Beacon.Core;

/// <summary>Whether a LIVE session is on air now; viewer cards are only decided for a LIVE.</summary>
public interface ILiveSessionGate
{
    bool IsLive { get; }
}
