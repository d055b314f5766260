using Beacon.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// The app's local log (<c>logs/beacon-yyyyMMdd.log</c> under the data folder), open from the first
/// start-up step, before the service provider exists. The provider's logging writes to the same
/// file through <see cref="Provider"/>, so both share one lock.
/// </summary>
public sealed class PersistentLogService
{
    private readonly ILogger _log;

    private PersistentLogService(FileLoggerProvider provider)
    {
        Provider = provider;
        _log = provider.CreateLogger("WelriTia");
    }

    public FileLoggerProvider Provider { get; }

    /// <summary>The folder the log and the crash reports are written to.</summary>
    public static string Folder(WelriTiaPaths paths) => Path.Combine(paths.Root, "logs");

    public static PersistentLogService Create(WelriTiaPaths paths) => new(new FileLoggerProvider(Folder(paths)));

    /// <summary>Writes one line; the level is "info", "warning" or "error".</summary>
    public Task WriteAsync(string level, string message)
    {
        _log.Log(level switch { "warning" => LogLevel.Warning, "error" => LogLevel.Error, _ => LogLevel.Information }, "{Message}", message);
        return Task.CompletedTask;
    }
}
