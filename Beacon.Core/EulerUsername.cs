using System.Text.RegularExpressions;

namespace Beacon.Core;

public static partial class EulerUsername
{
    /// <summary>Trims, drops a leading @ and lowercases; null when what is left is not a TikTok username.</summary>
    public static string? Normalize(string? username)
    {
        var value = username?.Trim().TrimStart('@').ToLowerInvariant();
        return value is not null && Pattern().IsMatch(value) ? value : null;
    }

    [GeneratedRegex("^[a-z0-9._]{2,24}$")]
    private static partial Regex Pattern();
}
