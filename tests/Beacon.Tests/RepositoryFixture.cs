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
        _factory = new(new DbContextOptionsBuilder<BeaconDbContext>().UseSqlite($"Data Source={_path}").Options);
        _repo = new BeaconRepository(_factory, TimeZoneInfo.Utc);
        _repo.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
