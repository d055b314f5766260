using Beacon.Core;

namespace Beacon.Infrastructure;

/// <param name="Grant">The current credential. Never log.</param>
public sealed record EulerGrantResult(EulerGrantOutcome Outcome, EulerGrant? Grant = null)
{
    /// <summary>True only with an open grant. Derived; there is no separate flag to set wrong.</summary>
    public bool Succeeded => Outcome == EulerGrantOutcome.Succeeded && Grant is not null;
}
