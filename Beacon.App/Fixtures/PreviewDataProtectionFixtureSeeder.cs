using Beacon.Infrastructure;

namespace Beacon.App.Fixtures;

/// <summary>
/// Prepares a <c>--fixture</c> preview before anything else runs: fixture databases orphaned by a
/// forced exit are swept and the fixture folder is made, so the disposable database can be created
/// there. Outside a preview it does nothing; the live data under the given paths is never touched.
/// </summary>
public static class PreviewDataProtectionFixtureSeeder
{
    /// <summary>Fixtures older than this are left over from an earlier run.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(1);

    public static void Seed(WelriTiaPaths paths)
    {
        if (!Environment.GetCommandLineArgs().Any(x => string.Equals(x, PreviewFixture.FixtureFlag, StringComparison.OrdinalIgnoreCase))) return;
        PreviewFixture.DiscardStale(StaleAfter);
        Directory.CreateDirectory(Path.GetDirectoryName(PreviewFixture.CreateDisposableDatabasePath())!);
    }
}
