namespace Beacon.Core;

public static class LicensePolicy
{
    /// <summary>The whole days left until the expiry (2 days and 20 hours count as 2); never below 0.</summary>
    public static int DaysRemaining(DateTimeOffset expiresAt, DateTimeOffset now) => Math.Max(0, (expiresAt - now).Days);
}
