namespace Beacon.Core;

public enum ActivationOutcome
{
    Activated,
    ProtocolError,
    Unreachable,
    LicenseNotFound,
    WrongProduct,
    UnknownProduct,
    Revoked,
    PcReplaced,
    TooManyPcs,
    TrialExpired,
    SubscriptionExpired,
    RateLimited,
    ServiceUnavailable
}

public sealed record ActivationResult(ActivationOutcome Outcome, string? Token = null);

public interface ILicenseApi
{
    Task<ActivationResult> ActivateAsync(string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default);
}

public sealed class StoredEntitlement
{
    public string? Token { get; set; }
}

public interface IEntitlementStore
{
    Task<StoredEntitlement?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredEntitlement entitlement, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
