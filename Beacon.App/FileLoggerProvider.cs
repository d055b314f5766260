/*
 * Writes log messages from every logger this provider creates to one per-day text file in the
 * given directory, dropping anything below Information. The constructor creates the directory,
 * fixes the file name from the local date at that moment, and then prunes old logs through
 * LogRetention. Each logger appends whole lines while holding a lock object that all of them
 * share.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Beacon.App;

/// <summary>
/// Appends diagnostic messages to a daily text file. Only <see cref="LogLevel.Information"/>
/// and above are logged.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Shared by every FileLogger so that appends from different categories and threads never
    /// interleave within the one file.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _logFile;

    public FileLoggerProvider(string directory)
        : this(directory, LogRetention.Default)
    {
    }

    public FileLoggerProvider(string directory, LogRetention retention)
    {
        Directory.CreateDirectory(directory);
        // The name holds the local date at construction and is not recomputed, so every later
        // message from this provider goes to this same file.
        _logFile = Path.Combine(directory, $"beacon-{DateTime.Now:yyyyMMdd}.log");
        retention.Prune(directory);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _logFile, _gate);

    public void Dispose()
    {
    }

    private sealed class FileLogger(string category, string path, object gate) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var name = eventId.Name is { Length: > 0 } ? $"[{eventId.Name}] " : "";
            var line =
                $"{DateTimeOffset.Now:O} [{logLevel}] {category}: {name}{formatter(state, exception)}" +
                (exception is null ? "" : Environment.NewLine + exception) +
                Environment.NewLine;
            lock (gate)
            {
                File.AppendAllText(path, line);
            }
        }
    }
}
