/*
 * Drives the sync settings screen: it loads communities and the saved platform scope from the
 * database, copies the CommunitySyncService status into bindable properties, and turns each button
 * into a command that calls the service. Most commands go through RunAsync, which allows one
 * operation at a time through IsBusy, refreshes from the service status afterwards and shows
 * argument and invalid-operation errors in Status. The platform scope lives in two places: the
 * service's configured group, which wins once set up, and an AppSettings row written before setup,
 * pairing or a scope save. Until LoadAsync runs, Community stays null, so the first setup creates
 * a new community.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Beacon.Core;
using Beacon.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace Beacon.App;

public sealed partial class SyncViewModel : ObservableObject
{
    /// <summary>
    /// Key of the AppSettings row holding the scope chosen on this PC.
    /// PersistPlatformScopePreferenceAsync writes it, and LoadAsync reads it back while no group
    /// exists.
    /// </summary>
    private const string PlatformScopePreferenceKey = "sync.platform-scope.preference";

    [ObservableProperty] string _deviceName; [ObservableProperty] string _status;
    /// <summary>
    /// After any Refresh, CanSetUp and IsConfigured are opposites, both taken from whether the
    /// service has a group.
    /// </summary>
    [ObservableProperty] bool _isBusy; [ObservableProperty] bool _canSetUp; [ObservableProperty] bool _isConfigured;
    [ObservableProperty] SyncCommunityChoice? _community;
    [ObservableProperty] SyncPlatformScope _platformScope;
    [ObservableProperty] SyncDevice? _selectedDevice;
    /// <summary>
    /// Last service state copied into Status. It lets Refresh(false) leave a command's message in
    /// place until the service state actually changes.
    /// </summary>
    private string? _lastServiceState;
    private readonly CommunitySyncService sync; private readonly IDbContextFactory<BeaconDbContext> factory;

    public ObservableCollection<SyncCommunityChoice> Communities { get; } = [];
    public ObservableCollection<SyncDevice> Devices { get; } = [];
    public SyncPlatformScope[] PlatformScopes { get; }
    /// <summary>
    /// Scope editing is locked while a command runs; OnIsBusyChanged raises the notification
    /// because this property isn't generated.
    /// </summary>
    public bool CanEditPlatformScope => !IsBusy;

    /// <summary>
    /// Defaults before LoadAsync: the machine name as device name, "Disabled" status, setup allowed
    /// and scope Both.
    /// </summary>
    public SyncViewModel(CommunitySyncService sync, IDbContextFactory<BeaconDbContext> factory) { this.sync = sync; this.factory = factory; _deviceName = Environment.MachineName; _status = "Disabled"; _canSetUp = true; _platformScope = SyncPlatformScope.Both; PlatformScopes = Enum.GetValues<SyncPlatformScope>(); }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanEditPlatformScope));

    /// <summary>
    /// Lists the user's own profile plus any creator account with a viewer profile, oldest first.
    /// With none, a Guid.Empty placeholder stands for "create one", which CommunityAsync later
    /// replaces. Selection prefers the community the service is bound to, otherwise the first
    /// entry.
    /// </summary>
    public async Task LoadAsync() { Communities.Clear(); await using (var db = await factory.CreateDbContextAsync()) { var rows = await db.CreatorAccounts.AsNoTracking().Where(c => c.Kind==CreatorAccountKind.MyProfile || db.ViewerProfiles.Any(v => v.CreatorAccountId==c.Id)).ToListAsync(); foreach (var c in rows.OrderBy(c => c.CreatedAt)) Communities.Add(new(c.Id, c.DisplayName)); if (Communities.Count==0) Communities.Add(new(Guid.Empty,"Create a new community")); Community=Communities.FirstOrDefault(c => c.Id==sync.Status.Community)??Communities.FirstOrDefault(); DeviceName=sync.Status.DeviceName;
            var savedPlatformScope = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key==PlatformScopePreferenceKey);
            // A configured group's scope wins over the locally saved preference; the preference
            // only applies before setup, and an unknown or undefined stored value falls back to
            // Both.
            PlatformScope = sync.Status.Group != null
                ? sync.Status.PlatformScope
                : Enum.TryParse<SyncPlatformScope>(savedPlatformScope?.Value, out var saved) && Enum.IsDefined(saved) ? saved : SyncPlatformScope.Both;
            // Forced so Status shows the service state even when it equals the last one seen.
            Refresh(true); } }
    /// <summary>
    /// Without force, Status changes only when the service state differs from the last seen one.
    /// Devices are rebuilt from the service and the selection is restored by Id; a removed device
    /// leaves SelectedDevice null.
    /// </summary>
    public void Refresh(bool force = false) { if (force || _lastServiceState != sync.Status.State) Status = sync.Status.State; _lastServiceState = sync.Status.State; CanSetUp = sync.Status.Group == null; IsConfigured = !CanSetUp; var selected = SelectedDevice?.Id; Devices.Clear(); foreach (var d in sync.Status.Devices) Devices.Add(d); SelectedDevice = Devices.FirstOrDefault(d => d.Id == selected); }
    /// <summary>
    /// Returns the selected real community's Id. Otherwise it saves a new MyProfile account named
    /// "My community", adds it to the list, selects it and returns its Id.
    /// </summary>
    private async Task<Guid> CommunityAsync() { if (Community is not null && Community.Id != Guid.Empty) return Community.Id; await using var db = await factory.CreateDbContextAsync(); var item = new CreatorAccount { Kind = CreatorAccountKind.MyProfile, DisplayName = "My community" }; db.CreatorAccounts.Add(item); await db.SaveChangesAsync(); Community = new(item.Id, item.DisplayName); Communities.Add(Community); return item.Id; }

    /// <summary>
    /// A call while busy returns at once. Refresh runs only on success, so on failure Status keeps
    /// the error; finally records the current state as seen so a later Refresh(false) won't
    /// overwrite that message.
    /// </summary>
    private async Task RunAsync(Func<Task> action) { if (IsBusy) return; IsBusy=true; try { await action(); Refresh(true); } catch(ArgumentException ex){Status=ex.Message;} catch(InvalidOperationException ex){Status=ex.Message;} catch{Status="Couldn’t complete sync setup. Check your connection, activation, and pairing file. Your local data is safe.";} finally {_lastServiceState=sync.Status.State;IsBusy=false;} }

    /// <summary>
    /// The scope is captured before the async work starts. The preference is saved first; then,
    /// without a group this runs first-time setup, and with one it applies the scope and re-enables
    /// sync.
    /// </summary>
    [RelayCommand] private Task EnableAsync() { var requestedScope = PlatformScope; return RunAsync(async () => { await PersistPlatformScopePreferenceAsync(requestedScope); if (sync.Status.Group == null) await sync.SetupAsync(await CommunityAsync(), DeviceName, null, requestedScope); else { await sync.SetPlatformScopeAsync(requestedScope); await sync.SetEnabledAsync(true, DeviceName); } }); }
    [RelayCommand] private Task DisableAsync() => RunAsync(() => sync.SetEnabledAsync(false, DeviceName));
    [RelayCommand] private Task SyncNowAsync() => RunAsync(() => sync.SyncNowAsync());
    /// <summary>
    /// Keeps the current enabled flag and only sends the new device name.
    /// </summary>
    [RelayCommand] private Task SaveNameAsync() => RunAsync(() => sync.SetEnabledAsync(sync.Status.Enabled, DeviceName));

    [RelayCommand]
    private async Task SavePlatformScopeAsync()
    {
        // Same busy guard as RunAsync, but this method handles its own errors so it can show a
        // success message or restore the displayed scope.
        if (IsBusy) return;
        IsBusy = true;
        var requestedScope = PlatformScope;
        try
        {
            // Only a configured group's scope goes to the service; before setup only the local
            // preference is stored.
            if (sync.Status.Group != null) await sync.SetPlatformScopeAsync(requestedScope);
            await PersistPlatformScopePreferenceAsync(requestedScope);
            // Status is set after Refresh so the success message replaces the state text, and
            // recording the state keeps the next unforced Refresh from overwriting it.
            Refresh(true); Status = $"{requestedScope} sync scope saved on this PC."; _lastServiceState = sync.Status.State;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { Status = ex.Message; }
        catch { if (sync.Status.Group != null) PlatformScope = sync.Status.PlatformScope; Status = "The platform scope couldn’t be fully saved. No community records were deleted. Try again."; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Needs an existing group. The file holds the pairing data from the service serialized as
    /// JSON; cancelling the dialog writes nothing.
    /// </summary>
    [RelayCommand] private Task ExportPairingAsync() => RunAsync(async () => { if (sync.Status.Group == null) throw new InvalidOperationException("First click Turn on sync on the PC with your memories. Once it says Synced, click Save connection file."); var dialog=new SaveFileDialog{Title="Save this file for your second PC",Filter="WelriTia connection file|*.sspair",FileName="WelriTia-second-PC.sspair"}; if(dialog.ShowDialog()==true) await File.WriteAllTextAsync(dialog.FileName,JsonSerializer.Serialize(await sync.CreatePairingAsync())); });
    /// <summary>
    /// Only for a PC without a group. Files over 4096 bytes, or JSON that deserializes to null, are
    /// rejected as invalid. The preference is saved before setup joins the group using the file.
    /// </summary>
    [RelayCommand] private Task PairAsync() { var requestedScope = PlatformScope; return RunAsync(async () => { if (sync.Status.Group != null) throw new InvalidOperationException("This PC already has sync set up. Open the connection file on your other PC. To connect this PC to a different group, choose Manage sync → Disconnect this PC first."); var dialog=new OpenFileDialog{Title="Choose the connection file from your first PC",Filter="WelriTia connection file|*.sspair"}; if(dialog.ShowDialog()==true) { if(new FileInfo(dialog.FileName).Length>4096) throw new ArgumentException("Invalid pairing file."); var file=JsonSerializer.Deserialize<SyncPairingFile>(await File.ReadAllTextAsync(dialog.FileName)) ?? throw new ArgumentException("Invalid pairing file."); await PersistPlatformScopePreferenceAsync(requestedScope); await sync.SetupAsync(await CommunityAsync(),DeviceName,file, requestedScope); } }); }
    /// <summary>
    /// With no device selected nothing is removed, but the display still refreshes.
    /// </summary>
    [RelayCommand] private Task RemoveDeviceAsync() => RunAsync(async () => { if(SelectedDevice != null) await sync.RemoveDeviceAsync(SelectedDevice.Id); });
    [RelayCommand] private Task UnlinkAsync() => RunAsync(() => sync.UnlinkAsync());

    /// <summary>
    /// Inserts the preference row if missing, otherwise updates Value and UpdatedAt. The enum name
    /// is stored, which LoadAsync parses back with Enum.TryParse.
    /// </summary>
    private async Task PersistPlatformScopePreferenceAsync(SyncPlatformScope scope)
    {
        await using var db = await factory.CreateDbContextAsync();
        var row = await db.AppSettings.FirstOrDefaultAsync(x => x.Key==PlatformScopePreferenceKey);
        if (row is null) db.AppSettings.Add(new AppSetting { Key=PlatformScopePreferenceKey, Value=scope.ToString() });
        else { row.Value = scope.ToString(); row.UpdatedAt = DateTimeOffset.UtcNow; }
        await db.SaveChangesAsync();
    }
}
