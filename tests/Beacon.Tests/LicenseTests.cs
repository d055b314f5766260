/*
 * Tests the license layer: how the activation client turns each server status and error code into
 * an ActivationOutcome, and how LicenseService loads, activates and revalidates against an
 * in-memory entitlement store. The Answer handler records the posted body and returns a canned
 * reply built per call, or hangs until the HttpClient timeout cancels it, so most tests need no
 * network. One test starts a local license server instead. Service wires the activation client,
 * the memory store, a fixed device fingerprint and a freshly generated RSA public key, so any
 * stored token fails signature verification.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using Beacon.Core;
using Beacon.Infrastructure;
using Beacon.Stubs;

namespace Beacon.Tests;

public class LicenseTests
{
    /// <summary>
    /// Reads the request body before deciding how to reply, so Body is recorded even when the reply
    /// delegate throws or the call hangs.
    /// </summary>
    private sealed class Answer(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        /// <summary>
        /// Stays null until a request has been sent through this handler.
        /// </summary>
        public string? Body;
        /// <summary>
        /// When set, SendAsync waits on an infinite delay that only the cancellation token ends; an
        /// HttpClient Timeout is what triggers it in these tests.
        /// </summary>
        public bool Hang;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Assumes every request has content; each call in these tests posts a JSON body.
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            // The delay throws when the token fires, so reply is never reached on a timed-out
            // call.
            if (Hang) await Task.Delay(Timeout.Infinite, cancellationToken);
            return reply();
        }
    }

    /// <summary>
    /// Builds a new client and handler on every call, so no state carries over between theory rows.
    /// The key and device values do not affect the mapping.
    /// </summary>
    private static Task<ActivationResult> Activate(HttpStatusCode status, string body) =>
        new VeldetiaLicenseApi(new HttpClient(new Answer(() => new HttpResponseMessage(status) { Content = new StringContent(body) })), "http://127.0.0.1:1/api/license/activate")
            .ActivateAsync("KEY", "device");

    /// <summary>
    /// The outcome depends on the status and the body's code together. rate_limited under 400 and
    /// an empty 429 body both give RateLimited. An unknown code gives ServiceUnavailable even when
    /// the body carries a token. A blank token or a non-JSON body under 200 gives ProtocolError.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"token":"t"}""", ActivationOutcome.Activated)]
    [InlineData(HttpStatusCode.OK, """{"token":" "}""", ActivationOutcome.ProtocolError)]
    [InlineData(HttpStatusCode.OK, "not json", ActivationOutcome.ProtocolError)]
    [InlineData(HttpStatusCode.NotFound, """{"code":"invalid_license"}""", ActivationOutcome.LicenseNotFound)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"wrong_product"}""", ActivationOutcome.WrongProduct)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"product_required"}""", ActivationOutcome.WrongProduct)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"unknown_product"}""", ActivationOutcome.UnknownProduct)]
    [InlineData(HttpStatusCode.Forbidden, """{"code":"revoked"}""", ActivationOutcome.Revoked)]
    [InlineData(HttpStatusCode.Conflict, """{"code":"device_mismatch"}""", ActivationOutcome.PcReplaced)]
    [InlineData(HttpStatusCode.Conflict, """{"code":"device_limit"}""", ActivationOutcome.TooManyPcs)]
    [InlineData(HttpStatusCode.PaymentRequired, """{"code":"trial_expired"}""", ActivationOutcome.TrialExpired)]
    [InlineData(HttpStatusCode.PaymentRequired, """{"code":"subscription_expired"}""", ActivationOutcome.SubscriptionExpired)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"rate_limited"}""", ActivationOutcome.RateLimited)]
    [InlineData(HttpStatusCode.BadGateway, """{"code":"not_connected"}""", ActivationOutcome.ServiceUnavailable)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"invalid_request"}""", ActivationOutcome.ProtocolError)]
    [InlineData(HttpStatusCode.InternalServerError, """{"code":"server_error"}""", ActivationOutcome.ServiceUnavailable)]
    [InlineData(HttpStatusCode.TooManyRequests, "", ActivationOutcome.RateLimited)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"something_new","token":"t"}""", ActivationOutcome.ServiceUnavailable)]
    public async Task EachServerAnswerMapsToItsOutcome(HttpStatusCode status, string body, ActivationOutcome expected)
    {
        var result = await Activate(status, body);
        Assert.Equal(expected, result.Outcome);
        // The token is "t" only for Activated; every other outcome must report a null token,
        // including the row whose error body carries one.
        Assert.Equal(expected == ActivationOutcome.Activated ? "t" : null, result.Token);
    }

    [Fact]
    public async Task TimeoutAndNetworkFailureAreUnreachable()
    {
        // The 50 ms timeout together with Hang forces a cancellation, which the client must report
        // as Unreachable rather than throw.
        var slow = new HttpClient(new Answer(() => new HttpResponseMessage(HttpStatusCode.OK)) { Hang = true }) { Timeout = TimeSpan.FromMilliseconds(50) };
        Assert.Equal(ActivationOutcome.Unreachable, (await new VeldetiaLicenseApi(slow, "http://127.0.0.1:1/a").ActivateAsync("k", "d")).Outcome);
        // Throwing HttpRequestException from the handler simulates a refused connection.
        var down = new HttpClient(new Answer(() => throw new HttpRequestException("refused")));
        Assert.Equal(ActivationOutcome.Unreachable, (await new VeldetiaLicenseApi(down, "http://127.0.0.1:1/a").ActivateAsync("k", "d")).Outcome);
    }

    [Fact]
    public async Task RequestCarriesKeyDeviceAndProduct()
    {
        var handler = new Answer(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"token":"t"}""") });
        await new VeldetiaLicenseApi(new HttpClient(handler), "http://127.0.0.1:1/a").ActivateAsync("ABC-123", "fp");
        // The exact JSON is pinned, including property names and order. The product id is added by
        // the client itself, not passed in by the caller.
        Assert.Equal("""{"licenseKey":"ABC-123","deviceFingerprint":"fp","productId":"welritia"}""", handler.Body);
    }

    /// <summary>
    /// SaveAsync replaces the reference, so Assert.Same shows whether anything was saved.
    /// </summary>
    private sealed class MemoryEntitlements : IEntitlementStore
    {
        public StoredEntitlement? Stored;
        public Task<StoredEntitlement?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Stored);
        public Task SaveAsync(StoredEntitlement entitlement, CancellationToken cancellationToken = default) { Stored = entitlement; return Task.CompletedTask; }
    }

    private sealed class Device : IInstallIdentity
    {
        /// <summary>
        /// Always returns the same 64-character fingerprint.
        /// </summary>
        public Task<string> GetFingerprintAsync(CancellationToken cancellationToken = default) => Task.FromResult(new string('a', 64));
    }

    /// <summary>The public half of a fresh key: no token made here verifies against it.</summary>
    private static string PublicKey()
    {
        // The key pair is disposed after export; only the PEM text of the public half outlives
        // this call.
        using var rsa = RSA.Create(2048);
        return rsa.ExportSubjectPublicKeyInfoPem();
    }

    private static LicenseService Service(HttpMessageHandler server, MemoryEntitlements entitlements)
        => new(new VeldetiaLicenseApi(new HttpClient(server), "http://127.0.0.1:1/a"), entitlements, new Device(), PublicKey());

    [Fact]
    public async Task WithNoStoredEntitlementUseIsNotAllowed()
    {
        // The reply throws, so loading with an empty store must reach NotActivated without
        // contacting the server.
        var license = Service(new Answer(() => throw new HttpRequestException("unused")), new MemoryEntitlements());
        await license.TryLoadAsync();
        Assert.Equal(LicenseState.NotActivated, license.Status.State);
        Assert.False(license.AllowsUseNow());
    }

    [Fact]
    public async Task ActivatingAnyKeyAgainstTheStandInIsRefusedAndStoresNothing()
    {
        // The server is built and started locally, and its first URL gives the activation
        // endpoint.
        await using var server = new LicenseServerStandIn().Build(0);
        await server.StartAsync();
        var entitlements = new MemoryEntitlements();
        var license = new LicenseService(new VeldetiaLicenseApi(new HttpClient(), server.Urls.First() + "/api/license/activate"), entitlements, new Device(), PublicKey());
        // The key has surrounding spaces; the refusal must leave the store empty and use still
        // denied.
        var result = await license.ActivateAsync(" ABCD-EFGH-IJKL-MNOP ");
        Assert.False(result.Succeeded);
        Assert.Equal(ActivationOutcome.LicenseNotFound, result.Outcome);
        Assert.Equal("That license key wasn't found. Check it against your store.example receipt.", result.Message);
        Assert.Null(entitlements.Stored);
        Assert.False(license.AllowsUseNow());
        await server.StopAsync();
    }

    [Fact]
    public async Task AStoredTokenThatThePublicKeyDoesNotVerifyDoesNotAllowUse()
    {
        // The claims are base64url-encoded JSON. With the RS256 header and 256 random bytes as the
        // signature, the token has the three-part shape and signature length of an RSA-2048 token,
        // but it cannot verify against a fresh key.
        var claims = Base64Url.EncodeToString("""{"trial":true,"exp":4102444800}"""u8);
        var token = $"{Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT"}"""u8)}.{claims}.{Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(256))}";
        var license = Service(new Answer(() => throw new HttpRequestException("unused")), new MemoryEntitlements { Stored = new StoredEntitlement { Token = token } });
        await license.TryLoadAsync();
        // A token that is present but fails verification gives Violation, not NotActivated.
        Assert.Equal(LicenseState.Violation, license.Status.State);
        Assert.False(license.AllowsUseNow());
    }

    [Fact]
    public async Task AFailedRevalidationLeavesTheStoredEntitlementAsItWas()
    {
        var stored = new StoredEntitlement { Token = "t", LicenseKey = "ABCD-EFGH-IJKL-MNOP" };
        var entitlements = new MemoryEntitlements { Stored = stored };
        var license = Service(new Answer(() => throw new HttpRequestException("refused")), entitlements);
        // RevalidateIfDueAsync lets the network exception through, while RefreshIfDueAsync below
        // completes without throwing. After both, the same stored instance with its original token
        // must remain.
        await Assert.ThrowsAsync<HttpRequestException>(() => license.RevalidateIfDueAsync(null));
        await license.RefreshIfDueAsync();
        Assert.Same(stored, entitlements.Stored);
        Assert.Equal("t", stored.Token);
    }

    [Fact]
    public async Task ARefusalAtRevalidationIsStoredSoTheNextStartDoesNotAllowUse()
    {
        var entitlements = new MemoryEntitlements { Stored = new StoredEntitlement { Token = "t", LicenseKey = "ABCD-EFGH-IJKL-MNOP" } };
        // A 402 answer with subscription_expired is a refusal, unlike a network failure, so the
        // refresh saves it.
        var ended = new Answer(() => new HttpResponseMessage(HttpStatusCode.PaymentRequired) { Content = new StringContent("""{"code":"subscription_expired"}""") });
        await Service(ended, entitlements).RefreshIfDueAsync();
        // A second service on the same store acts as a restart. Its handler throws, so its state
        // can only come from what the refresh stored.
        var nextStart = Service(new Answer(() => throw new HttpRequestException("unused")), entitlements);
        await nextStart.TryLoadAsync();
        Assert.Equal(LicenseState.SubscriptionLapsed, nextStart.Status.State);
        Assert.False(nextStart.AllowsUseNow());
    }
}
