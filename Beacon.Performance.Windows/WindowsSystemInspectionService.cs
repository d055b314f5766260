/*
 * Builds a Windows machine snapshot. The CPU name and memory sizes come from WMI queries, total
 * CPU load comes from sampling the summed processor time of every readable process across a short
 * delay, and disk figures come from the largest ready fixed drive. The process list takes a
 * processor-time baseline with CaptureProcesses, waits 300 ms, then measures each process's growth
 * against that baseline. Processes that exit or refuse access are skipped, and the WMI readers
 * fall back to null or 0 when a query throws ManagementException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using Beacon.Core;

namespace Beacon.Performance.Windows;

public sealed class WindowsSystemInspectionService : ISystemInspectionService
{
    public async Task<SystemSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        var cpuName   = ReadWmiString("Win32_Processor", "Name") ?? "Unavailable";
        var installedBytes = ReadWmiUlong("Win32_ComputerSystem", "TotalPhysicalMemory");
        var freeKb         = ReadWmiUlong("Win32_OperatingSystem", "FreePhysicalMemory");
        var cpu = await SampleTotalCpuAsync(cancellationToken);
        var drive = DriveInfo.GetDrives()
            .Where(x => x.IsReady && x.DriveType == DriveType.Fixed)
            .OrderByDescending(x => x.TotalSize)
            .FirstOrDefault();

        var totalMemoryGb = installedBytes / 1024d / 1024d / 1024d;
        // freeKb is divided twice and installedBytes three times because this value is in
        // kilobytes. For example, 8,388,608 / 1024 / 1024 = 8 GB.
        var freeMemoryGb  = freeKb / 1024d / 1024d;

        return new SystemSnapshot(
            cpuName.Trim(),
            cpu,
            totalMemoryGb,
            Math.Max(0, totalMemoryGb - freeMemoryGb),
            drive?.AvailableFreeSpace / 1024d / 1024d / 1024d ?? 0,
            drive?.TotalSize / 1024d / 1024d / 1024d ?? 0,
            DateTimeOffset.Now);
    }

    public async Task<IReadOnlyList<ProcessSnapshot>> GetProcessesAsync(CancellationToken cancellationToken = default)
    {
        var first = CaptureProcesses();
        await Task.Delay(300, cancellationToken);
        // The divisor is the nominal delay, not a measured interval.
        var sampleSeconds = 0.3;

        var snapshots = new List<ProcessSnapshot>();
        // Processes started after the baseline have no entry in first, so they report 0% CPU.
        foreach (var process in Process.GetProcesses())
        {
            // Reading a process that exited or denies access throws, and that process is left out
            // of the result.
            try
            {
                // For example, 0.15 s of processor time over 0.3 s on 4 logical processors gives
                // 0.15 / 0.3 / 4 * 100 = 12.5%.
                var cpu = first.TryGetValue(process.Id, out var startCpu)
                    ? Math.Clamp((process.TotalProcessorTime - startCpu).TotalSeconds / sampleSeconds / Environment.ProcessorCount * 100d, 0, 100)
                    : 0;
                snapshots.Add(new ProcessSnapshot(
                    process.Id,
                    process.ProcessName,
                    cpu,
                    process.WorkingSet64 / 1024d / 1024d,
                    KnownCreatorApps.Contains(process.ProcessName)));
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        // Known creator apps come first, then the rest, each group ordered by CPU descending.
        return snapshots.OrderByDescending(x => x.IsKnownCreatorApp).ThenByDescending(x => x.CpuPercent).ToList();
    }

    private static Dictionary<int, TimeSpan> CaptureProcesses()
    {
        var values = new Dictionary<int, TimeSpan>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Unreadable processes get no entry, and the indexer overwrites rather than
                // throwing on a repeated Id.
                values[process.Id] = process.TotalProcessorTime;
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return values;
    }

    private static async Task<double> SampleTotalCpuAsync(CancellationToken cancellationToken)
    {
        // Processes that exit between the two captures drop out of the later sum, which can make
        // the difference negative, hence the clamp at 0.
        var cpuBefore = CaptureProcesses().Values.Aggregate(TimeSpan.Zero, (sum, next) => sum + next);
        var startTimestamp = Stopwatch.GetTimestamp();
        await Task.Delay(250, cancellationToken);
        var cpuAfter = CaptureProcesses().Values.Aggregate(TimeSpan.Zero, (sum, next) => sum + next);
        var seconds = Stopwatch.GetElapsedTime(startTimestamp).TotalSeconds;
        // For example, 1.0 s of added processor time over 0.25 s on 8 processors gives 1.0 / 0.25
        // / 8 * 100 = 50%.
        return Math.Clamp((cpuAfter - cpuBefore).TotalSeconds / seconds / Environment.ProcessorCount * 100d, 0, 100);
    }

    private static string? ReadWmiString(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
            // Returns null when the query has no instance or the property value is null.
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault()?[property]?.ToString();
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    private static ulong ReadWmiUlong(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
            // A missing instance or null value becomes 0 before conversion.
            return Convert.ToUInt64(searcher.Get().Cast<ManagementObject>().FirstOrDefault()?[property] ?? 0);
        }
        catch (ManagementException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Matched case-insensitively against ProcessName, which has no file extension.
    /// </summary>
    private static readonly HashSet<string> KnownCreatorApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "TikTok LIVE Studio",
        "TikTokLiveStudio",
        "TikFinity",
        "obs64",
        "obs32",
        "Streamlabs OBS",
        "Discord",
        "Spotify",
        "chrome",
        "msedge",
        "steam",
        "EpicGamesLauncher"
    };
}
