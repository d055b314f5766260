/*
 * Samples the current process's CPU share, memory and thread count. CPU share is the change in
 * total processor time since the previous Capture, divided by elapsed wall time across all cores.
 * The first call on an instance reports 0%.
 */
using System.Diagnostics;

namespace Beacon.Infrastructure;

public sealed record ProcessResourceSample(DateTimeOffset CapturedAt, double CpuPercent, double WorkingSetMb, int ThreadCount, long PrivateBytesMb);

public sealed class WelriTiaResourceSampler
{
    private TimeSpan _previousCpu;
    private DateTimeOffset _previousAt;

    public ProcessResourceSample Capture()
    {
        using var process = Process.GetCurrentProcess();
        var now = DateTimeOffset.UtcNow;
        var cpu = process.TotalProcessorTime;
        var elapsed = _previousAt == default ? TimeSpan.Zero : now - _previousAt;
        // For example, 200 ms of CPU over 1000 ms on 4 cores gives 200 / 4000 * 100 = 5%.
        var percent = elapsed <= TimeSpan.Zero ? 0 : (cpu - _previousCpu).TotalMilliseconds / (elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
        _previousCpu = cpu;
        _previousAt = now;
        return new ProcessResourceSample(now, Math.Max(0, percent), process.WorkingSet64 / 1024d / 1024d, process.Threads.Count, process.PrivateMemorySize64 / 1024 / 1024);
    }
}
