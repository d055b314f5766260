using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>
/// Drives the activation window. It covers two cases: a new install with no key yet, and a
/// licensed copy whose license has ended. In the second case the window also works as a notice.
/// </summary>
public sealed partial class ActivationViewModel : ObservableObject
{
    private readonly LicenseService _license;

    private const string DefaultHeadline = "Activate WelriTia";
    private const string DefaultIntro = "Enter the license key from your store.example receipt.";

    public ActivationViewModel(LicenseService license)
    {
        _license = license;
        _licenseKey = string.Empty;
        _message = string.Empty;
        _headline = DefaultHeadline;
        _intro = DefaultIntro;
        _endedNotice = string.Empty;
    }

    /// <summary>
    /// Raised once activation succeeds and the license allows use. The window that hosts this
    /// view model closes itself on it.
    /// </summary>
    public event Action? Activated;

    [ObservableProperty]
    private string _licenseKey;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    private bool _hasMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _headline;

    [ObservableProperty]
    private string _intro;

    [ObservableProperty]
    private bool _hasEndedNotice;

    [ObservableProperty]
    private string _endedNotice;

    /// <summary>
    /// Recomputed only through the change hooks for LicenseKey and IsBusy, so any new input to this
    /// check needs its own OnPropertyChanged(nameof(CanActivate)) call.
    /// </summary>
    public bool CanActivate => !IsBusy && WelriTiaLicensing.LooksLikeLicenseKey(LicenseKey);

    /// <summary>
    /// Re-reads the license state and swaps the headline and intro to the ended framing when the
    /// license has ended. Never touches <see cref="Message"/>, which holds the most recent
    /// activation result, nor <see cref="HasMessage"/>.
    /// </summary>
    public void Refresh()
    {
        var status = _license.Status;
        // Violation counts as ended too and falls through to the generic headline and the
        // key-entry intro.
        HasEndedNotice = status.State is LicenseState.TrialExpired
            or LicenseState.SubscriptionLapsed
            or LicenseState.Violation;

        if (!HasEndedNotice)
        {
            EndedNotice = string.Empty;
            Headline = DefaultHeadline;
            Intro = DefaultIntro;
            return;
        }

        // A service-supplied message takes priority; the fallback text is used only when
        // Status.Message is null.
        EndedNotice = status.Message ??
            "Your WelriTia trial has ended. Your memories, your people and everything else WelriTia saved are still here on this PC. Enter a WelriTia license key to carry on where you left off.";

        Headline = status.State switch
        {
            LicenseState.TrialExpired => "Your trial has ended",
            LicenseState.SubscriptionLapsed => "Your subscription has ended",
            _ => "This license has ended",
        };

        Intro = status.State == LicenseState.SubscriptionLapsed
            ? "Renew at store.example to pick up exactly where you left off."
            : "Enter a WelriTia license key to pick up exactly where you left off.";
    }

    [RelayCommand]
    private void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute is needed on .NET for a URL to open in the default browser rather
            // than fail as an executable path.
            Process.Start(new ProcessStartInfo("https://store.example/products/welritia") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // The URL is repeated in the text so the customer can still reach the page by hand.
            Message = "Couldn't open your browser. Visit https://store.example/products/welritia";
            HasMessage = true;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A second invocation while the first awaits would start a parallel activation, so later
        // calls return without doing anything until IsBusy is cleared.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            var result = await _license.ActivateAsync(LicenseKey);
            // A successful activation can still leave the license unusable, so closing also
            // requires AllowsUseNow.
            if (result.Succeeded && _license.AllowsUseNow())
            {
                Activated?.Invoke();
                return;
            }
            if (result.Succeeded)
            {
                // Succeeded but use is still not allowed. Show it as a notice rather than closing the window.
                Refresh();
                Message = _license.Status.Message ??
                    "Your WelriTia trial has ended. Your memories, your people and everything else WelriTia saved are still here on this PC. Enter a WelriTia license key to carry on where you left off.";
                HasMessage = true;
                return;
            }
            Message = result.Message;
            HasMessage = true;
        }
        catch (Exception)
        {
            // Anything unexpected still has to leave a visible message.
            Message = "Something went wrong activating WelriTia. Try again in a moment.";
            HasMessage = true;
        }
        finally
        {
            // Cleared on every path, including the early returns after Activated, so CanActivate
            // is recomputed and the button re-enables.
            IsBusy = false;
        }
    }

    partial void OnLicenseKeyChanged(string value)
    {
        OnPropertyChanged(nameof(CanActivate));
        // Editing the key hides a stale activation result so it is not read as applying to the new
        // key.
        if (HasMessage)
        {
            HasMessage = false;
            Message = string.Empty;
        }
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanActivate));
}
