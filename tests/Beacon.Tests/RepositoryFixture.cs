using Beacon.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Beacon.Tests;

/// <summary>A migrated repository on a temporary SQLite file, deleted after each test.</summary>
public abstract class RepositoryFixture : IDisposable
{
    protected readonly string _path = Path.Combine(Path.GetTempPath(), $"beacon-{Guid.NewGuid():N}.db");
    protected readonly PooledDbContextFactory<BeaconDbContext> _factory;
    protected readonly BeaconRepository _repo;

    protected RepositoryFixture()
    {
        _factory = Factory(_path);
        _repo = new BeaconRepository(_factory, TimeZoneInfo.Utc);
        _repo.InitializeAsync().GetAwaiter().GetResult();
    }

    private static PooledDbContextFactory<BeaconDbContext> Factory(string path) =>
        new(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={path}").Options);

    /// <summary>A fresh start of the app over this test's database file, or over the one at <paramref name="path"/>.</summary>
    protected async Task<BeaconRepository> StartAsync(string? path = null)
    {
        var repository = new BeaconRepository(Factory(path ?? _path), TimeZoneInfo.Utc);
        await repository.InitializeAsync();
        return repository;
    }

    public virtual void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
