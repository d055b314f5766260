/*
 * Holds the fixed string keys naming the places where viewer engagement can appear.
 */
namespace Beacon.App;

public static class ViewerEngagementLocation
{
    public const string Profile = "profile";
    public const string LiveRoom = "live-room";
    public const string FloatingHud = "floating-hud";
    public const string ObsDock = "obs-dock";
}
