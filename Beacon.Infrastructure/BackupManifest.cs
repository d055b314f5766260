/*
 * Holds a format version, an application version, migration names, a creation time and a digest
 * string as one immutable value.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Beacon.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// Record equality compares the Migrations array by reference, so two manifests with equal-content
/// arrays are not equal.
/// </summary>
public sealed record BackupManifest(
    int FormatVersion,
    string ApplicationVersion,
    string[] Migrations,
    DateTimeOffset CreatedAt,
    string DatabaseSha256);
