namespace Beacon.Core;

public interface ISystemInspectionService
{
    Task<SystemSnapshot> CaptureAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProcessSnapshot>> GetProcessesAsync(CancellationToken cancellationToken = default);
}

public sealed record SystemSnapshot(
    string CpuName,
    double CpuUsagePercent,
    double InstalledMemoryGb,
    double MemoryUsedGb,
    double StorageFreeGb,
    double StorageTotalGb,
    DateTimeOffset CapturedAt);

public sealed record ProcessSnapshot(int ProcessId, string Name, double CpuPercent, double MemoryMb, bool IsKnownCreatorApp);

public sealed class PerformanceSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

public sealed class PerformanceChangeDefinition
{
    public string Id { get; set; } = string.Empty;
}

public sealed class PerformanceChangeBackup
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

public sealed class PerformanceChangeHistory
{
    public Guid Id { get; set; } = Guid.NewGuid();
}
