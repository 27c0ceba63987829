/*
 * The small player that stands in for the main window: cover, title and artist, a progress bar and
 * previous / play-pause / next buttons, with a close button that brings the main window back. It
 * stays on top; MainWindow places it and calls Update from its tick and on each song change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MusicPlayer.Core.Library;

namespace MusicPlayer.App;

internal sealed class MiniPlayer : Window
{
    private readonly Image _art = new() { Width = 56, Height = 56, Stretch = Stretch.UniformToFill };
    private readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _artist = new() { FontSize = 12, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProgressBar _progress = new() { Height = 3, MinHeight = 3, Maximum = 1 };
    private readonly Button _play = new();
    private Track? _shown;

    public MiniPlayer(Action previous, Action playPause, Action next, Action close)
    {
        Title = "Now playing";
        Width = 320; Height = 96;
        CanResize = false; Topmost = true;
        Button Make(string icon, Action click)
        {
            var b = new Button { Content = Icons.Filled(icon, 16), Background = Brushes.Transparent, Padding = new Thickness(6) };
            b.Click += (_, _) => click();
            return b;
        }
        _play.Content = Icons.Filled(Icons.Play, 16);
        _play.Background = Brushes.Transparent;
        _play.Click += (_, _) => playPause();
        var closeButton = Make(Icons.Expand, close);
        closeButton.Content = Icons.Lines(Icons.Expand, 16);
        ToolTip.SetTip(closeButton, "Back to the full window");

        var cover = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = _art };
        DockPanel.SetDock(cover, Dock.Left);
        DockPanel.SetDock(_progress, Dock.Bottom);
        Content = new DockPanel
        {
            Margin = new Thickness(10),
            Children =
            {
                _progress,
                cover,
                new StackPanel
                {
                    Margin = new Thickness(10, 0, 0, 4),
                    Children =
                    {
                        _title, _artist,
                        new StackPanel { Orientation = Orientation.Horizontal, Children = { Make(Icons.Prev, previous), _play, Make(Icons.Next, next), closeButton } },
                    },
                },
            },
        };
    }

    public void Update(Track? t, bool playing, double position, double length, Action<Image, Track> loadArt)
    {
        _title.Text = t?.Title ?? "Nothing playing";
        _artist.Text = t?.Artist ?? "";
        _play.Content = Icons.Filled(playing ? Icons.Pause : Icons.Play, 16);
        _progress.Value = length > 0 ? position / length : 0;
        // The cover is loaded once per song, not on every tick.
        if (ReferenceEquals(t, _shown)) return;
        _shown = t;
        _art.Source = null;
        if (t != null) loadArt(_art, t);
    }
}
