/*
 * Enums choosing interface style, app theme, background source, and how a background image fits.
 */
namespace Beacon.App;

public enum InterfaceStylePreference
{
    NewUi,
    Classic,
}

public enum AppThemePreference
{
    Dark,
    Light,
    FollowWindows,
}

public enum BackgroundMode
{
    Default,
    CustomImage,
    AnimatedGif,
}

public enum BackgroundFit
{
    Fill,
    Fit,
    Center,
}
