/*
 * Shows a read-only snapshot of CPU, memory and storage, plus a searchable process list for the
 * view to bind to. LoadAsync starts the system capture and the process query together and awaits
 * both. It then formats the headline strings and rebuilds Processes through ApplyFilter. The full
 * process list is cached in _allProcesses, so each search change or sort command re-filters that
 * cache rather than querying again.
 */
using System.Collections.ObjectModel;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class PerformanceViewModel : ObservableObject
{
    private readonly ISystemInspectionService _inspection;
    private IReadOnlyList<ProcessSnapshot> _allProcesses = [];
    [ObservableProperty] private string _cpu = "—";
    [ObservableProperty] private string _memory = "—";
    [ObservableProperty] private string _storage = "—";
    [ObservableProperty] private string _cpuModel = "Loading…";
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private string _status = "Read-only inspection. Beacon will not change your PC.";
    public ObservableCollection<ProcessSnapshot> Processes { get; } = [];
    public PerformanceViewModel(ISystemInspectionService inspection) => _inspection = inspection;
    public async Task LoadAsync()
    {
        Status = "Refreshing read-only system information…";
        try
        {
            // Both tasks start before either is awaited, so the two queries can overlap; if either
            // throws, the catch reports it and earlier values stay.
            var snapshotTask = _inspection.CaptureAsync();
            var processesTask = _inspection.GetProcessesAsync();
            var snapshot = await snapshotTask;
            _allProcesses = await processesTask;
            Cpu = $"{snapshot.CpuUsagePercent:F0}%"; Memory = $"{snapshot.MemoryUsedGb:F1} / {snapshot.InstalledMemoryGb:F1} GB"; Storage = $"{snapshot.StorageFreeGb:F0} GB free"; CpuModel = snapshot.CpuName;
            ApplyFilter();
            Status = $"Updated {snapshot.CapturedAt:t}. Values are samples and may change quickly.";
        }
        catch (Exception ex) { Status = "Could not inspect the system: " + ex.Message; }
    }
    /// <summary>
    /// Each Search change re-filters with the default name ordering, even after a sort command.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyFilter();
    [RelayCommand] private void SortCpu() => ApplyFilter(true);
    [RelayCommand] private void SortMemory() => Replace(_allProcesses.Where(Matches).OrderByDescending(x => x.IsKnownCreatorApp).ThenByDescending(x => x.MemoryMb));
    [RelayCommand] private Task RefreshAsync() => LoadAsync();
    /// <summary>
    /// Known creator apps come first; within each group, rows go by CPU descending or by name
    /// ascending.
    /// </summary>
    private void ApplyFilter(bool sortCpu = false) => Replace(sortCpu ? _allProcesses.Where(Matches).OrderByDescending(x => x.IsKnownCreatorApp).ThenByDescending(x => x.CpuPercent) : _allProcesses.Where(Matches).OrderByDescending(x => x.IsKnownCreatorApp).ThenBy(x => x.Name));
    /// <summary>
    /// A blank search matches every process; otherwise the match is a case-insensitive substring,
    /// so "chr" matches "Chrome".
    /// </summary>
    private bool Matches(ProcessSnapshot process) => string.IsNullOrWhiteSpace(Search) || process.Name.Contains(Search, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Clearing then adding one at a time gives bound views a reset followed by one add per item.
    /// </summary>
    private void Replace(IEnumerable<ProcessSnapshot> values) { Processes.Clear(); foreach (var value in values) Processes.Add(value); }
}
