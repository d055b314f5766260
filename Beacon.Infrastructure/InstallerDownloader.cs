using System.Security.Cryptography;
using Beacon.Core;

namespace Beacon.Infrastructure;

public enum InstallerDownloadOutcome
{
    Downloaded,
    Unreachable,
    /// <summary>The file's size or SHA-256 hash differs from the manifest; it was deleted.</summary>
    VerificationFailed,
}

public sealed record InstallerDownloadResult(InstallerDownloadOutcome Outcome, string? InstallerPath = null)
{
    public bool Succeeded => Outcome == InstallerDownloadOutcome.Downloaded;
}

/// <summary>
/// Downloads the installer a manifest names into the app's Updates folder and holds it to the
/// manifest's size and SHA-256 hash: once when the download ends, and again at launch.
/// </summary>
public sealed class InstallerDownloader(HttpClient http, WelriTiaPaths paths)
{
    public async Task<InstallerDownloadResult> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        var folder = Directory.CreateDirectory(Path.Combine(paths.Root, "Updates")).FullName;
        var installer = Path.Combine(folder, $"WelriTia-Setup-{manifest.LatestVersion}.exe");
        var partial = installer + ".partial";
        try
        {
            using var response = await http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode) return new(InstallerDownloadOutcome.Unreachable);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(partial))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // 0 to 1; a file longer than the manifest says stops at 1 and then fails verification.
                    progress?.Report(Math.Min(1, (double)received / manifest.InstallerSize));
                }
            }
            bool verified;
            await using (var written = File.OpenRead(partial)) verified = VerifyOpenArtifact(manifest, written);
            if (!verified) return new(InstallerDownloadOutcome.VerificationFailed);
            File.Move(partial, installer, overwrite: true);
            return new(InstallerDownloadOutcome.Downloaded, installer);
        }
        catch (HttpRequestException)
        {
            return new(InstallerDownloadOutcome.Unreachable);
        }
        finally
        {
            // Gone already after a verified download; any other ending leaves nothing half-written.
            File.Delete(partial);
        }
    }

    /// <summary>
    /// Opens the staged installer for reading while letting no one write or delete it, so the
    /// bytes verified are the bytes launched. Null when it cannot be opened.
    /// </summary>
    public Stream? OpenForVerifiedLaunch(string path)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool VerifyOpenArtifact(UpdateManifest manifest, Stream stream)
    {
        stream.Position = 0;
        return stream.Length == manifest.InstallerSize
            && string.Equals(Convert.ToHexString(SHA256.HashData(stream)), manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase);
    }
}
