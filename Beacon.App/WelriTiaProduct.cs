using System.Diagnostics;
using System.Reflection;

namespace Beacon.App;

/// <summary>
/// Reads product identity from assembly metadata, single-sourced in Directory.Build.props.
/// </summary>
public static class WelriTiaProduct
{
    private static readonly Assembly Self = typeof(WelriTiaProduct).Assembly;

    /// <summary>Product name (Directory.Build.props Product).</summary>
    public static string Name { get; } =
        Self.GetCustomAttribute<AssemblyProductAttribute>()?.Product is { Length: > 0 } product
            ? product
            : "WelriTia";

    /// <summary>Publisher name (Directory.Build.props Company).</summary>
    public static string Publisher { get; } =
        Self.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company is { Length: > 0 } company
            ? company
            : "veldetia.gg";

    /// <summary>Semantic version from InformationalVersion, falling back to the file version.</summary>
    public static string Version { get; } = ResolveVersion();

    /// <summary>Product name plus version, e.g. "WelriTia 1.3.6".</summary>
    public static string NameAndVersion => $"{Name} {Version}";

    // InformationalVersion carries the semantic version, optionally followed by "+metadata".
    private static string ResolveVersion()
    {
        var informational = Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Split always returns at least one element, so this keeps the text before the first
            // '+'. For example, "1.3.6+abc123" becomes "1.3.6".
            return informational.Split('+') is { Length: > 0 } parts ? parts[0] : informational;
        }

        // This fallback is used only when InformationalVersion is missing or blank. Self.Location
        // can be empty for an assembly without a file on disk.
        var fileVersion = FileVersionInfo.GetVersionInfo(Self.Location).FileVersion;
        // The result is never empty, so NameAndVersion always has a version part to show.
        return string.IsNullOrWhiteSpace(fileVersion) ? "0.0.0" : fileVersion;
    }
}
