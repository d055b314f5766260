using Beacon.Core;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// Plain stand-in for the outside analytics service, which this build does not have: each tracked
/// event is written to the app's own log and sent nowhere.
/// </summary>
public sealed class LoggedAnalyticsService(ILogger<LoggedAnalyticsService> logger) : IAnalyticsService
{
    public Task TrackAsync(string eventName, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Analytics event {Event} (kept in the local log only)", eventName);
        return Task.CompletedTask;
    }
}
