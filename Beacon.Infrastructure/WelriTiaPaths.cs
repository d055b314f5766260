namespace Beacon.Infrastructure;

/// <summary>Where WelriTia keeps its local data, and the Documents folders it writes for the user.</summary>
public sealed record WelriTiaPaths(string Root)
{
    public string DatabasePath => Path.Combine(Root, "beacon.db");

    /// <summary>The data folder under the user's local application data.</summary>
    public static WelriTiaPaths DefaultWindows() => new(Path.Combine(LocalAppData, "WelriTia"));

    /// <summary>The pre-WelriTia data folder that <see cref="LegacyDataMigration"/> copies forward.</summary>
    public static string LegacyWindowsRoot => Path.Combine(LocalAppData, "Beacon");

    public static string DocumentsBackups => InDocuments("WelriTia Backups");
    public static string LegacyDocumentsBackups => InDocuments("Beacon Backups");
    public static string DocumentsExports => InDocuments("WelriTia Exports");
    public static string DocumentsSessionSummaries => InDocuments("WelriTia Session Summaries");

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private static string InDocuments(string folder) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), folder);
}
