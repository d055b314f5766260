using System.Security.Cryptography;
using System.Text;

namespace Beacon.Core;

/// <summary>The shared token in the link BetterTok Desktop posts chat to.</summary>
public static class BetterTok
{
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>Compares in fixed time; a missing or blank token never matches.</summary>
    public static bool TokenMatches(string? expected, string? provided)
        => !string.IsNullOrWhiteSpace(expected) && !string.IsNullOrEmpty(provided) &&
           CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(provided));

    public static string Url(int port, string token) => $"http://127.0.0.1:{port}/bettertok?token={Uri.EscapeDataString(token)}";
}
