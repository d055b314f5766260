/*
 * Declares records for sync state: a public status snapshot whose pending count defaults to zero,
 * an internal configuration with pairing flags, and a pairing file carrying a version number.
 */
using System;

namespace Beacon.Infrastructure;

public sealed record SyncStatus(
    bool Enabled,
    string State,
    string DeviceName,
    string? Group,
    Guid Community,
    SyncPlatformScope PlatformScope,
    SyncDevice[] Devices,
    int Pending = 0);

internal sealed record SyncConfiguration(
    string Group,
    string Device,
    string Name,
    string Credential,
    string Key,
    Guid Community,
    bool Enabled,
    bool Registered = false,
    string? PairCode = null,
    bool RequiresPairing = false)
{
    /// <summary>
    /// Not a positional parameter, so it can be set only in an object initializer, and it is Both
    /// unless one sets it.
    /// </summary>
    public SyncPlatformScope PlatformScope { get; init; } = SyncPlatformScope.Both;
}

public sealed record SyncPairingFile(
    int Version,
    string Group,
    string Key,
    string Code);
