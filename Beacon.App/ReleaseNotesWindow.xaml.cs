using System.Linq;
using System.Windows;

namespace Beacon.App;

/// <summary>Shows the release notes from inside the app.</summary>
public partial class ReleaseNotesWindow : Window
{
    public ReleaseNotesWindow()
    {
        InitializeComponent();
        // Closing is always cancelled and the window hidden, so one instance is reused and Open
        // can show it again.
        Closing += (_, e) => { e.Cancel = true; Hide(); };
    }

    public void Open(string runningVersion, Window? owner = null)
    {
        // Version matching ignores case when marking the running release.
        var releases = Beacon.Core.ReleaseNotes.All
            .Select(n => new ReleaseNoteRow(
                n.Version,
                n.Highlights,
                string.Equals(n.Version, runningVersion, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        DataContext = new ReleaseNotesContent(
            "WelriTia " + runningVersion,
            releases,
            "No release notes are recorded for this version.");

        // Owner is only changed while hidden and when it differs from the current one.
        if (owner is not null && !IsVisible && Owner != owner) Owner = owner;

        Show();
        // Show alone does not restore a minimized window, so it is restored before Activate brings
        // it forward.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
}

/// <summary>The window's content: a heading plus one row per release.</summary>
public sealed record ReleaseNotesContent(
    string Heading,
    IReadOnlyList<ReleaseNoteRow> Releases,
    string EmptyMessage)
{
    /// <summary>True when there is at least one release to show.</summary>
    public bool HasReleases => Releases.Count > 0;
}

/// <summary>One release's notes, shaped for display.</summary>
public sealed record ReleaseNoteRow(string Version, IReadOnlyList<string> Highlights, bool IsRunning);
