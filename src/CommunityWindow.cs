using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MKCrosshair;

/// <summary>
/// The crosshair gallery: profiles that others shared, most downloaded or newest first, each one
/// a click away from being added.
/// </summary>
public partial class CommunityWindow
{
    private readonly Engine engine;
    private readonly MainWindow main;
    private readonly DispatcherTimer searchTimer;
    /// <summary>Counts the list requests, so that an answer overtaken by a newer one is dropped.</summary>
    private int request;

    internal CommunityWindow(Engine engine, MainWindow main)
    {
        this.engine = engine;
        this.main = main;
        InitializeComponent();
        // The search waits until typing pauses, so that each key doesn't send a request.
        searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        searchTimer.Tick += (_, _) => { searchTimer.Stop(); Fill(); };
        Loaded += (_, _) => Fill();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { searchTimer.Stop(); searchTimer.Start(); }

    // The XAML's first SelectedIndex raises this before the window has loaded; Loaded fills the list then.
    private void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) Fill(); }

    /// <summary>Asks the gallery for the list in the chosen order, filtered by the search.</summary>
    private async void Fill()
    {
        int mine = ++request;
        StatusText.Text = "Loading…";
        try
        {
            var items = await Website.List((string)((ComboBoxItem)SortBox.SelectedItem).Tag, SearchBox.Text.Trim());
            if (mine != request) return;
            ItemList.Children.Clear();
            foreach (var item in items) ItemList.Children.Add(Row(item));
            StatusText.Text = items.Count == 0 ? "No shared crosshairs matched." : "";
        }
        catch (Exception ex)
        {
            if (mine == request) StatusText.Text = Failure(ex);
        }
    }

    private FrameworkElement Row(Website.Item item)
    {
        var preview = new Image { Width = 64, Height = 64, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0) };
        if (item.Preview != null) LoadPreview(preview, item.Preview);
        var add = new Button { Content = "Add", Style = (Style)FindResource("Btn"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        add.Click += (_, _) => Add(item, add);

        var body = new DockPanel();
        var stage = new Border { Background = (Brush)FindResource("StageBg"), CornerRadius = new CornerRadius(8), Child = preview };
        DockPanel.SetDock(stage, Dock.Left);
        DockPanel.SetDock(add, Dock.Right);
        body.Children.Add(stage);
        body.Children.Add(add);
        body.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = "by " + item.Author, FontSize = 11, Foreground = (Brush)FindResource("Muted") },
                new TextBlock { Text = item.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) },
                new TextBlock { Text = $"{item.Slots} crosshairs · {item.Downloads} downloads", FontSize = 11, Foreground = (Brush)FindResource("Muted") },
            },
        });
        return new Border
        {
            Background = (Brush)FindResource("Panel"), BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8), Child = body,
        };
    }

    /// <summary>Downloads the preview picture; a row whose preview fails keeps an empty stage.</summary>
    private static async void LoadPreview(Image image, string url)
    {
        try
        {
            var frame = BitmapFrame.Create(new MemoryStream(await Website.Bytes(url)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            image.Source = frame;
        }
        catch { }
    }

    /// <summary>Downloads the profile, adds it and switches to it.</summary>
    private async void Add(Website.Item item, Button button)
    {
        button.IsEnabled = false;
        try
        {
            var p = engine.AddProfile(await Website.Download(item.Id));
            main.Reload();
            main.Toast($"Added “{p.Name}” and switched to it.");
        }
        catch (Exception ex) { StatusText.Text = Failure(ex); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>Only an InvalidDataException carries a message meant for the user.</summary>
    private static string Failure(Exception ex) =>
        ex is InvalidDataException ? ex.Message : "Couldn't reach the crosshair gallery.";
}
