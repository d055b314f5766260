using System.Windows;

namespace Beacon.App;

/// <summary>
/// Production clipboard sink for the ViewModels. Thin
/// System.Windows.Clipboard wrapper.
/// </summary>
public sealed class WpfClipboardService : IClipboardService
{
    /// <summary>
    /// Runs on the calling thread; WPF clipboard access needs an STA thread.
    /// </summary>
    public void SetText(string text) => Clipboard.SetText(text);
}
