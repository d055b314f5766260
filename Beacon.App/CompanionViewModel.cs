/*
 * Drives a WPF panel for a local companion server. Load lists the local addresses and selects the
 * first one. Start asks the server to start for the viewer-data creator on that address, then
 * shows the returned pairing code and a QR code built from the address and code. A two-second
 * timer then copies the server's device list into Devices until Stop, which resets all of this
 * state. The same file holds shutdown participants and row wrappers that copy model values into
 * observable properties.
 */
using System.Collections.ObjectModel;
using System.Net;
using Beacon.Core;
using Beacon.Infrastructure;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

public sealed partial class CompanionViewModel : ObservableObject, IDisposable
{
    private readonly CompanionServer _server;
    private readonly CreatorContextService _context;
    /// <summary>
    /// The timer only runs between a successful start and Stop or Dispose, so devices are not
    /// polled while the server is off.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    public ObservableCollection<IPAddress> Addresses { get; } = [];
    public ObservableCollection<CompanionDevice> Devices { get; } = [];
    /// <summary>
    /// Each change to these fields re-checks the CanExecute of the listed commands, so buttons turn
    /// on and off without manual refresh calls.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StartCommand))] private IPAddress? _selectedAddress; [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand), nameof(RenewCommand))] private bool _isRunning; [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand), nameof(RenewCommand))] private bool _isBusy;
    [ObservableProperty] private string _status = "Companion is off.", _pairingCode = "", _address = ""; [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _qr;
    public CompanionViewModel(CompanionServer server, CreatorContextService context) { _server=server;_context=context;_timer.Tick += (_,_)=>RefreshDevices(); }
    private bool CanStart => !IsRunning && !IsBusy && SelectedAddress is not null; private bool CanStop => IsRunning && !IsBusy;
    public void Load()
    {
        // Skipping the reload while running keeps the bound address listed and selected.
        if (IsRunning) return;
        Addresses.Clear();
        try { foreach (var address in CompanionServer.LocalAddresses()) Addresses.Add(address); }
        catch (System.Net.NetworkInformation.NetworkInformationException) { SelectedAddress=null; Status="Network information is unavailable. Check your connection and reopen Companion."; return; }
        // An empty list leaves SelectedAddress null, which keeps Start disabled through CanStart.
        SelectedAddress = Addresses.FirstOrDefault();
        if (SelectedAddress is null) Status = "Connect this PC to a private Wi-Fi or Ethernet network to start Companion.";
    }
    [RelayCommand(CanExecute=nameof(CanStart))] private async Task StartAsync()
    {
        // The guard repeats CanStart because the command can still be run directly while a start
        // is in progress.
        if (IsBusy || SelectedAddress is null) return; IsBusy=true;
        // Address is read only after the server starts, and MakeQr needs both Address and
        // PairingCode, so the QR is built after both are set.
        try { PairingCode = await _server.StartAsync((await _context.GetViewerDataCreatorAsync()).Id, SelectedAddress); Address=_server.Address; IsRunning=true; MakeQr(); _timer.Start(); Status="Scan on the same trusted network. Pairing code expires in 2 minutes and works once.";}
        catch(Exception) { Status="Companion couldn’t start. Check the selected network and Windows app permission. No firewall settings were changed.";}
        finally { IsBusy=false; }
    }
    [RelayCommand(CanExecute=nameof(CanStop))] private async Task StopAsync()
    {
        IsBusy=true;
        // The finally block resets the panel to the off state even when stopping throws.
        try { await _server.StopAsync(); Status="Companion is off. All devices were disconnected."; }
        catch(Exception) { Status="Companion access is disabled. Close WelriTia if its network listener cannot finish stopping."; }
        finally { _timer.Stop(); IsRunning=false; PairingCode=""; Address=""; Qr=null; Devices.Clear(); IsBusy=false; }
    }
    /// <summary>
    /// The QR is rebuilt because the old image still encodes the replaced pairing code.
    /// </summary>
    [RelayCommand(CanExecute=nameof(CanStop))] private void Renew() { if (!IsRunning) return; PairingCode=_server.Access.RenewPairing(); MakeQr(); Status="New pairing code expires in 2 minutes."; }
    /// <summary>
    /// The list is refreshed at once instead of waiting up to two seconds for the next tick.
    /// </summary>
    [RelayCommand] private void Revoke(CompanionDevice device) { if (device is not null) { _server.Access.Revoke(device.Id); RefreshDevices(); } }
    private void RefreshDevices() { Devices.Clear(); foreach (var device in _server.Access.Devices) Devices.Add(device); }
    /// <summary>
    /// The QR text is Address, then "/#", then the code. OnLoad decodes the image before the using
    /// blocks dispose the stream, and Freeze makes the bitmap read-only.
    /// </summary>
    private void MakeQr() { using var data = QRCoder.QRCodeGenerator.GenerateQrCode(Address+"/#"+PairingCode, QRCoder.QRCodeGenerator.ECCLevel.M); using var png=new QRCoder.PngByteQRCode(data); using var stream=new System.IO.MemoryStream(png.GetGraphic(5)); var image=new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit(); image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource=stream; image.EndInit(); image.Freeze(); Qr=image; }
    public void Dispose() => _timer.Stop();
}
/// <summary>
/// The cancellation token is not passed on, unlike in the backup participant below.
/// </summary>
public sealed class CompanionShutdown(CompanionServer server) : IShutdownParticipant { public string Name=>"companion"; public Task StopAsync(CancellationToken cancellationToken)=>server.StopAsync(); }
public sealed class AutomaticBackupShutdown(AutomaticBackupService service):IShutdownParticipant { public string Name=>"automatic backups"; public Task StopAsync(CancellationToken cancellationToken)=>service.StopAsync(cancellationToken); }
public sealed partial class ConversationIdeaRow : ObservableObject { [ObservableProperty] private string _text; [ObservableProperty] private bool _isEnabled; [ObservableProperty] private bool _isFavorite; public ConversationIdeaRow(CreatorConversationIdea model){Model=model;_text=model.Text;_isEnabled=model.IsEnabled;_isFavorite=model.IsFavorite;} public CreatorConversationIdea Model{get;} public Guid Id=>Model.Id; }
public sealed partial class LearnedTopicRow : ObservableObject
{
    [ObservableProperty] private string _label;
    [ObservableProperty] private bool _useForPrompts;

    /// <summary>
    /// Setting the backing fields directly raises no change notifications during construction.
    /// </summary>
    public LearnedTopicRow(CreatorLearnedTopic model)
    {
        Model = model;
        _label = model.Label;
        _useForPrompts = model.UseForPrompts;
    }

    public CreatorLearnedTopic Model { get; }

    /// <summary>
    /// With SessionsDiscussed 1, this reads "Discussed across 1 LIVE." and with 3 it reads "3
    /// LIVEs". The date uses local time, shown as month abbreviation and day.
    /// </summary>
    public string History => $"Discussed across {Model.SessionsDiscussed} {(Model.SessionsDiscussed == 1 ? "LIVE" : "LIVEs")}. Last discussed {Model.LastDiscussedAt.LocalDateTime:MMM d}";
}
public sealed partial class PromptCategoryOption : ObservableObject { [ObservableProperty] private bool _isEnabled; public PromptCategoryOption(ConversationIdeaCategory category,bool enabled){Category=category;_isEnabled=enabled;} public ConversationIdeaCategory Category{get;} public string Label=>Category switch { ConversationIdeaCategory.HotTakes=>"Hot Takes", ConversationIdeaCategory.WouldYouRather=>"Would You Rather", ConversationIdeaCategory.GeneralChat=>"General Chat", _=>Category.ToString() }; }
