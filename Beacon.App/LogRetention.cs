using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Beacon.App;

/// <summary>
/// Keeps the diagnostic log directory bounded: deletes daily log files older than
/// <see cref="MaximumDays"/>, and then anything above <see cref="MaximumFiles"/>.
/// </summary>
public sealed record LogRetention(int MaximumDays, int MaximumFiles)
{
    public const string FilePattern = "beacon-*.log";

    /// <summary>Fourteen days / fourteen files.</summary>
    public static LogRetention Default { get; } = new(MaximumDays: 14, MaximumFiles: 14);

    /// <summary>
    /// This overload exists so tests can pass a fixed time instead of the wall clock.
    /// </summary>
    public void Prune(string directory) => Prune(directory, DateTimeOffset.Now);

    public void Prune(string directory, DateTimeOffset now)
    {
        IReadOnlyList<FileInfo> files;
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            // Only names matching the daily pattern are considered; other files in the directory
            // are never touched.
            files = new DirectoryInfo(directory).GetFiles(FilePattern);
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        // With the default of 14 days, a run at noon on the 15th deletes files last written before
        // noon on the 1st.
        var cutoff = now.AddDays(-MaximumDays);
        var survivors = new List<FileInfo>();
        foreach (var file in files)
        {
            // Age goes by last write time, not by the date in the file name.
            if (file.LastWriteTimeUtc < cutoff.UtcDateTime)
            {
                TryDelete(file);
            }
            else
            {
                survivors.Add(file);
            }
        }

        // Newest first; anything past the count cap goes too.
        foreach (var file in survivors.OrderByDescending(x => x.LastWriteTimeUtc).Skip(MaximumFiles))
        {
            // Count capping applies only to files that survived the age pass; with MaximumFiles
            // 14, the 15th newest and older go.
            TryDelete(file);
        }
    }

    private static void TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
        }
        catch (IOException)
        {
            // A locked file is still being written; it will be pruned on the next launch.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
