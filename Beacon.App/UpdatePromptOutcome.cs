namespace Beacon.App;

/// <summary>Choice recorded on the what's-new prompt.</summary>
public enum UpdatePromptOutcome
{
    /// <summary>
    /// Later is 0, so an unset outcome reads as Later.
    /// </summary>
    Later,
    UpdateNow,
}
