namespace Beacon.Core;

/// <param name="Credential">The JWT that opens Euler's WebSocket. Never log.</param>
public sealed record EulerGrant(string Credential);

public enum EulerGrantOutcome
{
    Succeeded,
    InvalidUsername,
    Unauthorized,
    RateLimited,
    Unavailable,
    Failed
}
