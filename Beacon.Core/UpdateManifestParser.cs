/*
 * Validates the update feed's JSON into an UpdateManifest. It checks fields in a fixed order and
 * stops at the first failure with a readable reason. A result carries either a manifest or a
 * rejection, never both, and UpdatePolicy.Decide treats a null manifest as rejected.
 */
using System.Text.Json;

namespace Beacon.Core;

/// <summary>A manifest the parser accepted, or the reason it refused the document.</summary>
public sealed record UpdateManifestParseResult(UpdateManifest? Manifest, string? Rejection);

/// <summary>
/// Reads the update feed's document:
/// <c>{"latestVersion":"1.4.0","installerUrl":"https://…","installerSize":123,"installerSha256":"64 hex digits"}</c>.
/// </summary>
public static class UpdateManifestParser
{
    public static UpdateManifestParseResult Parse(string json)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Cloned because the document is disposed when the try ends; only JsonException from
            // parsing becomes a rejection here.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Rejected("The update manifest is not JSON.");
        }
        if (root.ValueKind != JsonValueKind.Object) return Rejected("The update manifest is not a JSON object.");

        var version = Text(root, "latestVersion");
        // Version.TryParse needs two to four numeric parts, so "1.4.0" passes while "1", "v1.4" or
        // a missing field is rejected.
        if (!Version.TryParse(version, out _)) return Rejected("The update manifest has no valid version.");
        if (!Uri.TryCreate(Text(root, "installerUrl"), UriKind.Absolute, out var installerUrl)) return Rejected("The update manifest has no installer address.");
        // The size must be a positive JSON integer that fits Int64; 0, -5, 12.5 or "123" in quotes
        // is rejected.
        if (!root.TryGetProperty("installerSize", out var sizeElement) || sizeElement.ValueKind != JsonValueKind.Number
            || !sizeElement.TryGetInt64(out var size) || size <= 0)
            return Rejected("The update manifest has no installer size.");
        var hash = Text(root, "installerSha256");
        // Exactly 64 characters, and upper- and lower-case hex digits both pass.
        if (hash is not { Length: 64 } || !hash.All(Uri.IsHexDigit)) return Rejected("The update manifest's SHA-256 hash is not 64 hexadecimal digits.");

        // version is non-null here because TryParse succeeded on it.
        return new UpdateManifestParseResult(new UpdateManifest(version!, installerUrl, size, hash), null);
    }

    private static UpdateManifestParseResult Rejected(string reason) => new(null, reason);

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
