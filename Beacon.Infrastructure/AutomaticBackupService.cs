/*
 * Makes password-protected backups on a daily or weekly schedule through PortableBackupService.
 * Preferences (folder, schedule, last success) are stored as JSON next to the database, and the
 * password is kept in the secret store under one key. Start launches a background loop that calls
 * RunDueAsync once a minute; RunDueAsync backs up when the interval has passed, rotates old files
 * and records the success time. A single-slot semaphore keeps ConfigureAsync and RunDueAsync from
 * overlapping. Status holds a user-facing message about the latest outcome.
 */
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public enum BackupSchedule { Off, Daily, Weekly }

/// <summary>
/// A null LastSuccess counts as never backed up, so the next due check runs a backup straight away.
/// </summary>
public sealed record BackupPreferences(string Folder, BackupSchedule Schedule, DateTimeOffset? LastSuccess);

public sealed class AutomaticBackupService : IDisposable
{
    const string SecretKey = "portable.backup.password";
    readonly PortableBackupService backup;
    readonly ISecretStore secrets;
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Gate shared by ConfigureAsync and RunDueAsync so a backup never reads preferences while they
    /// are being rewritten.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    Task? _loop;

    public AutomaticBackupService(PortableBackupService backup, ISecretStore secrets)
    {
        this.backup = backup;
        this.secrets = secrets;
        Status = "Automatic backups are off.";
    }

    /// <summary>
    /// For example, "data.db" gives "data.db.backup-preferences.json".
    /// </summary>
    string ConfigPath => backup.DatabasePath + ".backup-preferences.json";
    public string Status { get; private set; }

    public async Task<BackupPreferences> LoadAsync()
    {
        if (!File.Exists(ConfigPath))
            return new BackupPreferences("", BackupSchedule.Off, null);
        try
        {
            var item = JsonSerializer.Deserialize<BackupPreferences>(
                await File.ReadAllTextAsync(ConfigPath));
            // IsDefined rejects numeric schedules outside the enum, which are treated like an
            // unreadable file.
            if (item is null || !Enum.IsDefined(item.Schedule)) throw new JsonException();
            return item;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The bad file is left on disk, so later loads keep falling back to Off until
            // ConfigureAsync overwrites it.
            Status = "Backup settings couldn’t be read. Choose the folder and schedule again.";
            return new BackupPreferences("", BackupSchedule.Off, null);
        }
    }

    public async Task ConfigureAsync(string folder, BackupSchedule schedule, string password)
    {
        await _gate.WaitAsync();
        try
        {
            // Every check runs before anything is saved, so a rejected call leaves the previous
            // secret and preferences in place.
            if (!Enum.IsDefined(schedule)) throw new ArgumentException("Choose a supported backup schedule.");
            if (schedule != BackupSchedule.Off)
            {
                // The length counts UTF-16 code units, from 12 to 1024 inclusive.
                if (password.Length is < 12 or > 1024)
                    throw new ArgumentException("Use a backup password between 12 and 1024 characters.");
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Choose an available backup folder.");
                await secrets.SaveAsync(SecretKey, password);
            }
            else await secrets.DeleteAsync(SecretKey);
            // LastSuccess is reset to null, so the first due check after enabling makes a backup
            // immediately.
            await SaveAsync(new(folder, schedule, null));
            Status = schedule == BackupSchedule.Off
                ? "Automatic backups are off."
                : $"{schedule} backups enabled while WelriTia is running.";
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The ??= makes repeated calls reuse the first loop task.
    /// </summary>
    public void Start() => _loop ??= Task.Run(LoopAsync);

    /// <summary>
    /// Start-up upkeep once the database is open: finishes the connection-secret cleanup a restore
    /// left behind. The backup schedule starts later, with the session, once the licence allows use.
    /// </summary>
    public async Task RunStartupMaintenanceAsync()
    {
        if (await backup.HasPendingConnectionSecretCleanupAsync())
            await backup.ClearConnectionSecretsAfterRestoreAsync(secrets);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        _stop.Cancel();
        // The token only limits how long the caller waits; the loop itself stops through _stop.
        if (_loop is not null) await _loop.WaitAsync(ct);
    }

    async Task LoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // The first check runs as soon as the loop starts, then once a minute after that.
                await RunDueAsync(DateTimeOffset.UtcNow, _stop.Token);
                await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task RunDueAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        // A zero timeout skips this check if ConfigureAsync or another run holds the gate; the
        // loop tries again a minute later.
        if (!await _gate.WaitAsync(0, ct)) return;
        try
        {
            var config = await LoadAsync();
            var interval = config.Schedule == BackupSchedule.Weekly
                ? TimeSpan.FromDays(7) : TimeSpan.FromDays(1);
            // Weekly, last success Monday 10:00, now the next Monday 09:59: 6 days 23:59 is under
            // 7 days, so no backup runs.
            if (config.Schedule == BackupSchedule.Off ||
                (config.LastSuccess is { } last && now - last < interval))
                return;
            if (!Directory.Exists(config.Folder)) throw new DirectoryNotFoundException();
            var password = await secrets.GetAsync(SecretKey, ct)
                ?? throw new InvalidOperationException("Backup password unavailable.");
            var file = Path.Combine(config.Folder,
                $"WelriTia-auto-{config.Schedule.ToString().ToLowerInvariant()}-{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.ssbackup");
            await backup.CreateAsync(file, password, ct);
            Rotate(config.Folder, config.Schedule);
            // LastSuccess is saved only after the backup and rotation both succeed; if either
            // fails, the next minute's check tries again.
            await SaveAsync(config with { LastSuccess = now });
            Status = $"Last automatic backup: {now.LocalDateTime:g}";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            Status = "Automatic backup couldn’t complete. Check the backup folder and saved password in Settings.";
        }
        finally { _gate.Release(); }
    }

    public static void Rotate(string folder, BackupSchedule schedule)
    {
        // Keeps the newest 7 daily or 4 weekly files. With 9 daily files, the two oldest are
        // deleted.
        var keep = schedule == BackupSchedule.Weekly ? 4 : 7;
        var prefix = "WelriTia-auto-" + schedule.ToString().ToLowerInvariant() + "-";
        // A descending ordinal sort on the name is newest-first because the fixed-width timestamp
        // follows the prefix. Only files for the given schedule are touched.
        foreach (var item in new DirectoryInfo(folder).EnumerateFiles(prefix + "*.ssbackup")
            .OrderByDescending(x => x.Name, StringComparer.Ordinal).Skip(keep))
            item.Delete();
    }

    async Task SaveAsync(BackupPreferences preferences)
    {
        // The preferences are written to a temp file and then moved over the real one, so a write
        // that stops partway never leaves a truncated preferences file.
        await File.WriteAllTextAsync(ConfigPath + ".tmp", JsonSerializer.Serialize(preferences));
        File.Move(ConfigPath + ".tmp", ConfigPath, true);
    }

    /// <summary>
    /// Dispose only signals cancellation; StopAsync is the call that waits for the loop to end.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
