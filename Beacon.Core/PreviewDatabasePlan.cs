namespace Beacon.Core;

/// <summary>
/// What database the desktop preview runs against, and what start-up found there. A preview never
/// touches the live database unless you deliberately opt in with a diagnostic override.
/// </summary>
/// <param name="DatabasePath">Where EF Core opens the local database.</param>
/// <param name="IsDisposableFixture">A disposable, demo-only database we may seed.</param>
public sealed record PreviewDatabasePlan(string DatabasePath, bool IsDisposableFixture)
{
    /// <summary>Only the disposable fixture is ever safe to seed with demo data.</summary>
    public bool MaySeedFixtureData => IsDisposableFixture;

    /// <summary>What the start-up planner found at <see cref="DatabasePath"/>.</summary>
    public DatabaseStartupState State { get; init; }

    /// <summary>This version cannot open or bring the database up to date in place as it is.</summary>
    public bool NeedsAttention => State is DatabaseStartupState.NewerVersion or DatabaseStartupState.Unreadable
        or DatabaseStartupState.NotWritable or DatabaseStartupState.UnreadableProtection;

    /// <summary>A copy of the database that this version can open, kept beside it, or null when there is none.</summary>
    public string? RecoveryPath { get; init; }
}
