/*
 * Carries the licence server's answer to an activation and what is kept of it. Each outcome of
 * sending a key and device fingerprint has a message for the customer. A success result carries a
 * token. The stored entitlement keeps the token, the key, the last validation time and any
 * standing refusal. LicenseService calls ActivateAsync both to activate and to revalidate, and
 * turns each refusal into a licence status.
 */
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
    /// <summary>
    /// Has no case of its own in Message, so it takes the default wording. LicenseService.Refused
    /// throws HttpRequestException for it, as it does for ProtocolError, Unreachable and
    /// RateLimited, so revalidation treats these outcomes as no answer.
    /// </summary>
    ServiceUnavailable
}

/// <summary>
/// Token defaults to null. LicenseService reads it only after Succeeded is true, so a failure
/// result needs none.
/// </summary>
public sealed record ActivationResult(ActivationOutcome Outcome, string? Token = null)
{
    public bool Succeeded => Outcome == ActivationOutcome.Activated;

    /// <summary>What the outcome means to the customer, shown in the Activation window.</summary>
    public string Message => Outcome switch
    {
        ActivationOutcome.Activated => "WelriTia is activated on this PC.",
        ActivationOutcome.ProtocolError => "The license server sent an answer WelriTia couldn't read. Try again in a moment.",
        ActivationOutcome.Unreachable => "WelriTia couldn't reach the license server. Check your internet connection and try again.",
        ActivationOutcome.LicenseNotFound => "That license key wasn't found. Check it against your store.example receipt.",
        ActivationOutcome.WrongProduct => "That license key is for another product, not WelriTia.",
        ActivationOutcome.UnknownProduct => "The license server doesn't offer WelriTia right now. Try again later.",
        ActivationOutcome.Revoked => "This license key has been revoked.",
        ActivationOutcome.PcReplaced => "This license is activated on another PC. Ask in the Veldetia Discord and we will reset the activation for you.",
        ActivationOutcome.TooManyPcs => "This license already covers another PC. Ask in the Veldetia Discord and we will reset the activation for you.",
        ActivationOutcome.TrialExpired => "Your WelriTia trial has ended. Enter a WelriTia license key to carry on.",
        ActivationOutcome.SubscriptionExpired => "Your WelriTia subscription has ended. Renew at store.example to carry on where you left off.",
        ActivationOutcome.RateLimited => "Too many tries in a short time. Wait a minute and try again.",
        _ => "The license server isn't available right now. Try again in a moment.",
    };
}

public interface ILicenseApi
{
    Task<ActivationResult> ActivateAsync(string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default);
}

/// <summary>The server's token, with the key it was issued for so the licence can be revalidated.</summary>
public sealed class StoredEntitlement
{
    public string? Token { get; set; }
    public string? LicenseKey { get; set; }
    /// <summary>
    /// RevalidateIfDueAsync subtracts this from the current time. When it is null, the difference
    /// is null and the due check compares false, so the key is sent again.
    /// </summary>
    public DateTimeOffset? ValidatedAt { get; set; }

    /// <summary>The server's refusal at the last revalidation; it stands until a key is activated again.</summary>
    public ActivationOutcome? Refusal { get; set; }
}

public interface IEntitlementStore
{
    Task<StoredEntitlement?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredEntitlement entitlement, CancellationToken cancellationToken = default);
}
