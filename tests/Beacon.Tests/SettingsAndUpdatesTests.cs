using System.Text.Json;
using Beacon.App;
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Beacon.Tests;

public sealed class SettingsAndUpdatesTests : IDisposable
{
    private readonly WelriTiaPaths _paths = new(Directory.CreateTempSubdirectory("beacon-settings-").FullName);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_paths.Root, true);
    }

    // Each call is a fresh start of the app over the same database file.
    private async Task<BeaconRepository> StartAsync()
    {
        var options = new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={_paths.DatabasePath}").Options;
        var repository = new BeaconRepository(new PooledDbContextFactory<BeaconDbContext>(options));
        await repository.InitializeAsync();
        return repository;
    }

    [Fact]
    public async Task AppearanceSurvivesARestart()
    {
        var saved = new AppAppearanceSettings
        {
            InterfaceStyle = InterfaceStylePreference.Classic, Theme = AppThemePreference.FollowWindows, InterfaceScale = 1.1,
            FollowThemeInViewerHud = false, BackgroundMode = BackgroundMode.AnimatedGif, BackgroundFit = BackgroundFit.Center,
            BackgroundOpacity = 0.4, BackgroundBlur = 6, BackgroundTintStrength = 0.2, PanelTransparency = 0.3,
            BackgroundPath = Path.Combine(_paths.Root, "Backgrounds", "background.gif")
        };
        await new AppAppearanceSettingsStore(await StartAsync()).SaveAsync(saved);

        var loaded = await new AppAppearanceSettingsStore(await StartAsync()).LoadAsync();
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public async Task RawBackupRestoresTheNewestSavedCopy()
    {
        var repository = await StartAsync();
        var database = new DatabaseMaintenanceService(_paths.DatabasePath);
        var backups = Directory.CreateDirectory(Path.Combine(_paths.Root, "WelriTia Backups")).FullName;
        var legacy = Directory.CreateDirectory(Path.Combine(_paths.Root, "Beacon Backups")).FullName;
        await repository.SetSettingAsync("home.whatsnew.dismissed", "older");
        await database.BackupAsync(Path.Combine(backups, "welritia-20240101-000000.db"));
        File.SetLastWriteTimeUtc(Path.Combine(backups, "welritia-20240101-000000.db"), DateTime.UtcNow.AddDays(-1));
        await repository.SetSettingAsync("home.whatsnew.dismissed", "saved");
        await database.BackupAsync(Path.Combine(legacy, "beacon.db"));
        await repository.SetSettingAsync("home.whatsnew.dismissed", "after");

        var latest = BackupFinder.MostRecent([backups, legacy, Path.Combine(_paths.Root, "missing")]);
        await database.RestoreAsync(latest!);

        Assert.Equal("saved", await (await StartAsync()).GetSettingAsync("home.whatsnew.dismissed"));
    }
}
