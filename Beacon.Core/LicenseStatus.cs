namespace Beacon.Core;

public enum LicenseState
{
    /// <summary>No entitlement is stored on this PC.</summary>
    NotActivated,
    Trial,
    Active,
    TrialExpired,
    SubscriptionLapsed,
    /// <summary>The stored licence can't be used: its token does not verify, or the server refused it.</summary>
    Violation
}

/// <summary>What the licence allows, as read from the server's token or its last answer.</summary>
public sealed class LicenseStatus
{
    public LicenseState State { get; set; }

    /// <summary>A notice for an ended or refused licence; null where the App's own wording serves.</summary>
    public string? Message { get; set; }

    /// <summary>The end of the trial or of the paid period, from the server's token.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    public bool IsTrialRunning { get; set; }
}
