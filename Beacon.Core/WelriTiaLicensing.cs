namespace Beacon.Core;

public static class WelriTiaLicensing
{
    /// <summary>
    /// A licence key is one run of 16 to 128 letters, digits and dashes once trimmed; anything else
    /// can't be one, so Activate stays disabled and nothing is sent.
    /// </summary>
    public static bool LooksLikeLicenseKey(string? key)
        => key?.Trim() is { Length: >= 16 and <= 128 } trimmed && trimmed.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}
