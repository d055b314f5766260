/*
 * Desktop toast window that shows the service's current cue at the bottom-right of the work area.
 * It hides when there is no cue or desktop display is off. Dismiss removes the shown cue. Another
 * dismisses it with forLive false, then publishes a fresh conversation-rescue prompt. A close
 * request only hides the window until Shutdown allows a real close.
 */
using System.ComponentModel;
using System.Windows;
using Beacon.Core;

namespace Beacon.App;

public partial class CreatorCueWindow : Window
{
    private readonly CreatorCueService _service;
    private readonly ConversationRescueService _rescue;
    /// <summary>
    /// Id of the displayed cue that the buttons act on; null while the window is hidden.
    /// </summary>
    private Guid? _shown;
    private bool _allowClose;

    public CreatorCueWindow(CreatorCueService service, ConversationRescueService rescue)
    {
        InitializeComponent();
        _service = service;
        _rescue = rescue;
        DataContext = service;
        _service.CueChanged += Refresh;
    }

    public void Initialize() => Refresh();

    private void Refresh()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Refresh);
            return;
        }

        var cue = _service.Current;
        if (cue is null || !_service.ShouldShowCurrentOnDesktop)
        {
            _shown = null;
            Hide();
            return;
        }
        _shown = cue.Id;

        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 18;
        // Before the first Show, ActualHeight is 0, so a minimum of 130 is assumed; after Show the
        // top is re-aligned with the measured height, 18 px from the edge.
        Top = area.Bottom - Math.Max(ActualHeight, 130) - 18;
        if (!IsVisible)
        {
            Show();
        }
        Top = area.Bottom - ActualHeight - 18;
    }

    private void DismissClick(object sender, RoutedEventArgs e)
    {
        if (_shown is { } id)
        {
            _service.Dismiss(id);
        }
    }

    private async void AnotherClick(object sender, RoutedEventArgs e)
    {
        if (_shown is { } id)
        {
            _service.Dismiss(id, forLive: false);
        }

        var prompt = await _rescue.NextAsync();
        if (prompt is null)
        {
            return;
        }
        // PublishAsync replaces the zero duration with the configured one, and the random key
        // keeps each request distinct from earlier ones.
        await _service.PublishAsync(new CreatorCue(
            Guid.NewGuid(),
            $"rescue-another:{Guid.NewGuid():N}",
            CreatorCueCategory.ConversationRescue,
            CreatorCuePriority.Informational,
            "Need something to talk about?",
            prompt.Text,
            DateTimeOffset.UtcNow,
            TimeSpan.Zero,
            null,
            null,
            false), TimeSpan.Zero);
    }

    public void Shutdown()
    {
        _service.CueChanged -= Refresh;
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// User closes are cancelled and the window is hidden instead, so it can reappear for the next
    /// cue.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
