namespace Beacon.Core;

/// <summary>What start-up finds at the database path before any service opens it.</summary>
public enum DatabaseStartupState
{
    /// <summary>No database yet; the first start creates it.</summary>
    Fresh,
    /// <summary>The database has this version's latest migration.</summary>
    Current,
    /// <summary>An earlier version wrote it; start-up migrates it forward.</summary>
    Upgrade,
    /// <summary>A newer version of WelriTia wrote it, with migrations this version does not know.</summary>
    NewerVersion,
    /// <summary>The file is not a database this version can read.</summary>
    Unreadable,
    /// <summary>The data folder or the database file cannot be written.</summary>
    NotWritable,
    /// <summary>A restore is staged, but this Windows user can no longer read its protected key.</summary>
    UnreadableProtection
}
