namespace Beacon.Core;

/// <summary>Usage analytics: the app reports named events; a failure never blocks the caller's work.</summary>
public interface IAnalyticsService
{
    Task TrackAsync(string eventName, CancellationToken cancellationToken = default);
}
