namespace Beacon.Core;

/// <summary>Limits the app's parts agree on.</summary>
public static class AppContracts
{
    /// <summary>How many people of one session the HUD remembers as already given an automatic card.</summary>
    public const int RecentViewerCardPeopleMaximum = 50;
}
