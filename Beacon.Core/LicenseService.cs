using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Beacon.Core;

/// <summary>
/// The licence the App asks about. The licence server answers an activation with a token: a JWT
/// signed with RS256 by the key whose public half is <paramref name="publicKeyPem"/>, carrying
/// <c>exp</c> (the end of the trial or of the paid period, Unix seconds) and <c>trial</c> (true while
/// the licence is a trial). Only a token that verifies against that key and has not ended allows use;
/// it is stored with its key, which is sent again to revalidate.
/// </summary>
public sealed class LicenseService(ILicenseApi api, IEntitlementStore store, IInstallIdentity identity, string publicKeyPem)
{
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromDays(1);
    private const string LapsedMessage = "Your WelriTia subscription has ended. Your memories, your people and everything else WelriTia saved are still here on this PC. Renew at store.example to carry on where you left off.";
    private const string UnverifiedMessage = "WelriTia couldn't verify the license stored on this PC. Enter your WelriTia license key again.";

    public LicenseStatus Status { get; private set; } = new();

    /// <summary>Reads the stored entitlement; a missing or unreadable one reads as not activated, a refused one as its refusal.</summary>
    public async Task TryLoadAsync(CancellationToken cancellationToken = default)
    {
        var stored = await store.LoadAsync(cancellationToken);
        Status = stored?.Refusal is { } refusal ? Refused(refusal) : Evaluate(stored?.Token);
    }

    public bool AllowsUseNow() => (Status.State is LicenseState.Trial or LicenseState.Active) && DateTimeOffset.UtcNow < Status.ExpiresAt;

    /// <summary>A refused key stores nothing and leaves the status as it was.</summary>
    public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var key = licenseKey.Trim();
        var result = await api.ActivateAsync(key, await identity.GetFingerprintAsync(cancellationToken), cancellationToken);
        if (result.Succeeded) await AcceptAsync(key, result.Token!, cancellationToken);
        return result;
    }

    /// <summary>The start-up refresh: a failed one leaves the stored entitlement as it was, and the timer tries again.</summary>
    public async Task RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        try { await RevalidateIfDueAsync(null, cancellationToken); }
        catch (HttpRequestException) { }
    }

    /// <summary>
    /// Sends the stored key again once the last validation is older than <paramref name="interval"/>
    /// (a day when null). The server's refusal becomes the status and is stored with the entitlement,
    /// so the next start's licence gate sees it; a failure to get an answer throws
    /// HttpRequestException and changes nothing.
    /// </summary>
    public async Task RevalidateIfDueAsync(TimeSpan? interval, CancellationToken cancellationToken = default)
    {
        var stored = await store.LoadAsync(cancellationToken);
        if (stored?.LicenseKey is not { } key || DateTimeOffset.UtcNow - stored.ValidatedAt < (interval ?? RevalidationInterval)) return;
        var result = await api.ActivateAsync(key, await identity.GetFingerprintAsync(cancellationToken), cancellationToken);
        if (result.Succeeded) { await AcceptAsync(key, result.Token!, cancellationToken); return; }
        Status = Refused(result.Outcome);
        stored.Refusal = result.Outcome;
        await store.SaveAsync(stored, cancellationToken);
    }

    private static LicenseStatus Refused(ActivationOutcome outcome) => outcome switch
    {
        ActivationOutcome.TrialExpired => new LicenseStatus { State = LicenseState.TrialExpired },
        ActivationOutcome.SubscriptionExpired => new LicenseStatus { State = LicenseState.SubscriptionLapsed, Message = LapsedMessage },
        ActivationOutcome.LicenseNotFound or ActivationOutcome.WrongProduct or ActivationOutcome.UnknownProduct or ActivationOutcome.Revoked
            or ActivationOutcome.PcReplaced or ActivationOutcome.TooManyPcs => new LicenseStatus { State = LicenseState.Violation, Message = new ActivationResult(outcome).Message },
        _ => throw new HttpRequestException($"The licence server did not revalidate the licence: {outcome}."),
    };

    /// <summary>Only a token that verifies is stored, so a bad answer never replaces a good entitlement.</summary>
    private async Task AcceptAsync(string key, string token, CancellationToken cancellationToken)
    {
        var status = Evaluate(token);
        if (status.State != LicenseState.Violation)
            await store.SaveAsync(new StoredEntitlement { Token = token, LicenseKey = key, ValidatedAt = DateTimeOffset.UtcNow }, cancellationToken);
        Status = status;
    }

    private LicenseStatus Evaluate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return new LicenseStatus();
        if (ReadClaims(token) is not (var trial, var expiresAt)) return new LicenseStatus { State = LicenseState.Violation, Message = UnverifiedMessage };
        var running = DateTimeOffset.UtcNow < expiresAt;
        return new LicenseStatus
        {
            State = (trial, running) switch
            {
                (true, true) => LicenseState.Trial,
                (true, false) => LicenseState.TrialExpired,
                (false, true) => LicenseState.Active,
                _ => LicenseState.SubscriptionLapsed,
            },
            Message = !trial && !running ? LapsedMessage : null,
            ExpiresAt = expiresAt,
            IsTrialRunning = trial && running,
        };
    }

    /// <summary>Null unless the token's RS256 signature verifies against the public key and it carries its end.</summary>
    private (bool Trial, DateTimeOffset ExpiresAt)? ReadClaims(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var root = payload.RootElement;
            if (!root.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var seconds)) return null;
            return (root.TryGetProperty("trial", out var trial) && trial.ValueKind == JsonValueKind.True, DateTimeOffset.FromUnixTimeSeconds(seconds));
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
