using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MKCrosshair;

/// <summary>A small modal box that asks for one line of text, such as a profile's name.</summary>
internal static class InputDialog
{
    /// <summary>The trimmed text, or null when cancelled or left blank.</summary>
    public static string? Ask(Window owner, string title, string label, string initial)
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 14) };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Style = (Style)owner.FindResource("Btn") };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), Style = (Style)owner.FindResource("Ghost") };
        var dialog = new Window
        {
            Owner = owner, Title = title, Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)owner.FindResource("Bg"), Foreground = (Brush)owner.FindResource("Text"),
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = label, Foreground = (Brush)owner.FindResource("Muted") },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        // Cancel and the close box end the dialog without a result.
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog() == true && box.Text.Trim() is { Length: > 0 } text ? text : null;
    }
}
