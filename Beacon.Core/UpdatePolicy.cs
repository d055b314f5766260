namespace Beacon.Core;

public enum UpdateDecision
{
    UpToDate,
    UpdateAvailable,
    /// <summary>The parser refused the manifest, so nothing is offered.</summary>
    Rejected,
}

public static class UpdatePolicy
{
    /// <summary>
    /// An update is available only when the manifest was accepted and its version is newer than
    /// the running one, compared as version numbers (1.10.0 is newer than 1.4.0).
    /// </summary>
    public static UpdateDecision Decide(UpdateManifestParseResult parsed, string currentVersion) =>
        parsed.Manifest is not { } manifest ? UpdateDecision.Rejected
        : Version.Parse(manifest.LatestVersion) > Version.Parse(currentVersion) ? UpdateDecision.UpdateAvailable
        : UpdateDecision.UpToDate;
}
