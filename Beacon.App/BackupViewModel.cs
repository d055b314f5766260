/*
 * Backs the backup settings screen. LoadAsync fills the folder, schedule and status from
 * AutomaticBackupService. Each command opens any dialog it needs, then calls PortableBackupService
 * or AutomaticBackupService with the current Password. Every command except ChooseFolder checks
 * and sets IsBusy so operations don't overlap, and each outcome is shown as a Status message.
 * Restores are only staged here and apply on the next app start.
 */
namespace Beacon.App;

using System.Security.Cryptography;
using System.Windows;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

public sealed partial class BackupViewModel(PortableBackupService backup, AutomaticBackupService automatic) : ObservableObject
{
    [ObservableProperty] private string _folder = ""; [ObservableProperty] private BackupSchedule _schedule = BackupSchedule.Daily; [ObservableProperty] private string _status = ""; [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// The view can set Password but can't read it back; it is passed to the create, schedule and
    /// restore calls.
    /// </summary>
    public string Password { private get; set; } = ""; public BackupSchedule[] Schedules { get; } = Enum.GetValues<BackupSchedule>();

    public async Task LoadAsync()
    {
        var preferences = await automatic.LoadAsync();
        Folder = preferences.Folder; Schedule = preferences.Schedule;
        // The status shows a staged restore notice first. Otherwise it shows the last automatic
        // backup time in local short format, or failing that the service's own status.
        Status = backup.HasPendingRestore ? "A validated restore is waiting for the next app start. You can cancel it below." : preferences.LastSuccess is { } last ? $"Last automatic backup: {last.LocalDateTime:g}" : automatic.Status;
    }
    [RelayCommand] private void ChooseFolder() { var folder = new OpenFolderDialog { Title = "Choose a WelriTia backup folder" }; if (folder.ShowDialog() == true) Folder = folder.FolderName; }
    [RelayCommand] private async Task BackupNowAsync()
    {
        // These commands have no CanExecute, so this check is what blocks overlapping operations.
        if (IsBusy) return;
        var save = new SaveFileDialog { Filter = "Encrypted WelriTia backup|*.ssbackup", FileName = $"WelriTia-{DateTime.Now:yyyyMMdd-HHmmss}.ssbackup", InitialDirectory = Folder };
        // Cancelling the dialog returns before IsBusy is set.
        if (save.ShowDialog() != true) return;
        IsBusy = true;
        // ArgumentException messages are shown as they are; any other failure gets a generic
        // folder or disk message.
        try { await backup.CreateAsync(save.FileName, Password); Status = "Encrypted backup saved. Keep your password somewhere safe."; }
        catch (ArgumentException ex) { Status = ex.Message; }
        catch { Status = "Backup couldn’t be saved. Check the folder and available disk space."; }
        finally { IsBusy = false; }
    }
    [RelayCommand] private async Task SaveScheduleAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await automatic.ConfigureAsync(Folder, Schedule, Password);
            Status = automatic.Status;
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException) { Status = ex.Message; }
        catch { Status = "The schedule couldn’t be saved. Check your backup folder."; }
        finally { IsBusy = false; }
    }
    [RelayCommand] private async Task RestoreAsync()
    {
        if (IsBusy) return;
        var open = new OpenFileDialog { Filter = "Encrypted WelriTia backup|*.ssbackup", Title = "Choose the backup to restore" };
        if (open.ShowDialog() != true) return;
        // Staging only begins after the user confirms; answering No changes nothing.
        if (MessageBox.Show("This replaces your community history on the next app start. WelriTia first validates the backup and makes a safety backup of current data. Continue?", "Restore WelriTia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        IsBusy = true;
        // A CryptographicException is reported as a wrong password or damaged file; any other
        // failure is reported as an invalid or incompatible backup.
        try { await backup.StageRestoreAsync(open.FileName, Password); Status = "Backup validated. Close and reopen WelriTia to restore. Your current data stays active until then."; }
        catch (CryptographicException) { Status = "Incorrect password or damaged backup. Your current data is unchanged."; }
        catch { Status = "The backup couldn’t be validated or is incompatible. Your current data is unchanged."; }
        finally { IsBusy = false; }
    }

    [RelayCommand] private async Task CancelRestoreAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await backup.CancelPendingRestoreAsync(); Status = "Pending restore cancelled. Your current community is unchanged."; }
        catch { Status = "The pending restore couldn’t be cancelled. Check access to the app data folder before restarting."; }
        finally { IsBusy = false; }
    }
}
