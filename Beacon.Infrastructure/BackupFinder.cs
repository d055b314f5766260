namespace Beacon.Infrastructure;

/// <summary>Finds the raw database backups that Settings › Data wrote.</summary>
public static class BackupFinder
{
    /// <summary>The newest <c>.db</c> file across the folders, or null when none holds one. Missing folders are skipped.</summary>
    public static string? MostRecent(IEnumerable<string> folders) =>
        folders.Where(Directory.Exists)
            .SelectMany(folder => new DirectoryInfo(folder).EnumerateFiles("*.db"))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
}
