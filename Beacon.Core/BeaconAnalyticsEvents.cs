namespace Beacon.Core;

/// <summary>The names of the events the app tracks.</summary>
public static class BeaconAnalyticsEvents
{
    public const string AppStarted = "app_started";
}
