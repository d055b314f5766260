using System.Windows;
using System.Windows.Media;
using Beacon.Core;

namespace Beacon.App;

/// <summary>Asks for one colour as "#RRGGBB", starting from the current one.</summary>
public partial class ColorPickerWindow : Window
{
    private string? _picked;

    private ColorPickerWindow(string hex)
    {
        InitializeComponent();
        NativeWindowTheme.UseDarkTitleBar(this);
        HexBox.Text = hex;
    }

    /// <summary>The chosen colour, normalised; null when the window is put away without one.</summary>
    public static string? Show(string hex, Window? owner)
    {
        var window = new ColorPickerWindow(hex) { Owner = owner };
        // ShowDialog returns false or null when the window closes without OK, and _picked is only
        // returned on the OK path.
        return window.ShowDialog() == true ? window._picked : null;
    }

    private void HexBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var color = MemoryColors.Normalize(HexBox.Text);
        Preview.Background = color is null
            ? Brushes.Transparent
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        ErrorText.Text = color is null ? "Enter a colour as #RRGGBB." : string.Empty;
        OkButton.IsEnabled = color is not null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The text is normalised again here rather than trusting the enabled button. DialogResult
        // is set only for a value that parses, and a null leaves the window open.
        _picked = MemoryColors.Normalize(HexBox.Text);
        if (_picked is not null) DialogResult = true;
    }
}
