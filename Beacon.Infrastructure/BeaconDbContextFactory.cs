using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Beacon.Infrastructure;

/// <summary>
/// Lets EF Core design-time tools, such as migrations, build the context without the app's own
/// startup.
/// </summary>
public sealed class BeaconDbContextFactory : IDesignTimeDbContextFactory<BeaconDbContext>
{
    public BeaconDbContext CreateDbContext(string[] args)
    {
        // Args are ignored; the SQLite file path is relative, so it resolves against the working
        // directory.
        var options = new DbContextOptionsBuilder<BeaconDbContext>()
            .UseSqlite($"Data Source=beacon.design.db")
            .Options;

        return new BeaconDbContext(options);
    }
}
