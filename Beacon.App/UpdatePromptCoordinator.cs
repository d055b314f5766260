using System.Windows;
using Beacon.Core;

namespace Beacon.App;

/// <summary>
/// Offers a newer version found by the start-up check, at most once a day: the first start of a day
/// that finds one asks; Later waits for the next day, Update now downloads it and hands over to the
/// verified installer, as Settings › About does.
/// </summary>
public sealed class UpdatePromptCoordinator(UpdateService updates, IBeaconRepository settings)
{
    private const string LastOfferedKey = "update.prompt.last-offered";

    public void OfferIfDue() => _ = OfferIfDueAsync();

    private async Task OfferIfDueAsync()
    {
        if (updates.State != UpdaterState.UpdateAvailable || updates.Available is not { } available) return;
        var today = DateOnly.FromDateTime(DateTime.Now).ToString("O");
        if (await settings.GetSettingAsync(LastOfferedKey) == today) return;
        await settings.SetSettingAsync(LastOfferedKey, today);

        var outcome = MessageBox.Show(
            $"WelriTia {available.LatestVersion} is available (you have {updates.CurrentVersion}). Update now?",
            "WelriTia update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
            ? UpdatePromptOutcome.UpdateNow
            : UpdatePromptOutcome.Later;
        if (outcome != UpdatePromptOutcome.UpdateNow) return;
        await updates.DownloadAsync();
        // The window closes only once the installer has started, as the About page's button does.
        if (updates.LaunchVerifiedInstaller()) Application.Current?.MainWindow?.Close();
    }
}
