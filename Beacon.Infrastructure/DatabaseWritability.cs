namespace Beacon.Infrastructure;

/// <summary>Whether WelriTia can write its data folder and its database file before anything opens them.</summary>
public static class DatabaseWritability
{
    /// <summary>
    /// Creates the data folder when missing and writes and removes a probe file in it; an existing
    /// database must open for writing (a read-only or locked file fails). Nothing else is changed.
    /// </summary>
    public static bool Check(WelriTiaPaths paths)
    {
        try
        {
            Directory.CreateDirectory(paths.Root);
            var probe = Path.Combine(paths.Root, $".write-check-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            if (File.Exists(paths.DatabasePath))
            {
                using var database = File.Open(paths.DatabasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
