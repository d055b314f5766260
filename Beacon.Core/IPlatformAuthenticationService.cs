namespace Beacon.Core;

/// <summary>Signs the creator in with the live platform (Home's "Connect TikTok").</summary>
public interface IPlatformAuthenticationService
{
    /// <summary>Opens the platform's sign-in; throws InvalidOperationException with a message for the creator when it cannot.</summary>
    Task OpenAuthorizationAsync(CancellationToken cancellationToken);
}
