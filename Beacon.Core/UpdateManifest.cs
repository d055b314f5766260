namespace Beacon.Core;

/// <summary>
/// What the update feed offers: the newest version and its installer, with the size and SHA-256
/// hash (hexadecimal) the downloaded file must have.
/// </summary>
public sealed record UpdateManifest(string LatestVersion, Uri InstallerUrl, long InstallerSize, string InstallerSha256);
