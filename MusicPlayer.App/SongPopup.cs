/*
 * Shows a borderless, always-on-top card for the current track that does not take focus, and keeps
 * it in the bottom-right of a screen's working area. ShowFor fills the text, hands the image to a
 * loader supplied by the caller, shows the window at zero opacity if it is hidden, places it,
 * fades it in and restarts the timer. The timer tick and any click both go through FadeAway, which
 * fades the window out and then hides it. Place runs again on each size change while the card is
 * visible, using the window last passed to ShowFor.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using MusicPlayer.Core.Library;

namespace MusicPlayer.App;

/// <summary>
/// "Now playing" window for the MiniPlayer: album cover, title, artist/album and
/// the optional per-track from/dedication comment.
/// Stays up <see cref="ShowSeconds"/> seconds, click dismisses. Positioned at the
/// bottom-right of that player's screen, above it, so the list stays clickable.
/// </summary>
internal sealed class SongPopup : Window
{
    private const double ShowSeconds = 5;

    private void OnTimerTick(object? sender, EventArgs e) => FadeAway();
    /// <summary>
    /// The height set by SizeToContent changes after layout, so the card is placed again against
    /// the same player window.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) { if (IsVisible) Place(_above); }
    private void OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) => FadeAway();

    private readonly Image _art = new() { Width = 56, Height = 56, Stretch = Stretch.UniformToFill };

    private readonly TextBlock _label = new()
    {
        Text = "NOW PLAYING", FontSize = 10, FontWeight = FontWeight.SemiBold,
        Opacity = 0.5, Foreground = new SolidColorBrush(Color.Parse("#F08A2E")),
    };
    private readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _artist = new() { FontSize = 12, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };

    private readonly TextBlock _comment = new()
    {
        FontSize = 11.5, FontStyle = FontStyle.Italic, Opacity = 0.65,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// ShowFor stops and restarts this timer, so each new track gets the full five seconds.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(ShowSeconds) };
    private Window? _above;

    public SongPopup()
    {
        Title = "Semplice: now playing";
        Width = 340; SizeToContent = SizeToContent.Height;
        CanResize = false; Topmost = true;
        ShowInTaskbar = false; ShowActivated = false;
        SystemDecorations = WindowDecorations.None;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MusicPlayerApp/Assets/icon.ico")));
        // Opacity changes animate over 350 ms, and FadeAway waits 400 ms so the window is hidden
        // only after the fade ends.
        Transitions = new Transitions {
            new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(350) },
        };

        var cover = new Border  // the art, or a music note when there is none
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromArgb(28, 128, 128, 128)),
            Child = new Panel { Children = {
                new TextBlock { Text = "♪", FontSize = 22, Opacity = 0.25,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center },
                _art,
            } },
        };
        DockPanel.SetDock(cover, Dock.Left);

        Content = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)),
            Child = new DockPanel
            {
                Margin = new Thickness(12, 10, 14, 10),
                Children = {
                    cover,
                    new StackPanel {
                        Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                        Children = { _label, _title, _artist, _comment },
                    },
                }
            }
        };

        _timer.Tick += OnTimerTick;
        SizeChanged += OnSizeChanged;   // the height is known after layout
        PointerPressed += OnPointerPressed;
    }

    /// <summary>The cover loader and the track are supplied by MainWindow.</summary>
    public void ShowFor(Track t, Action<Image, Track> loadArt, Window? above = null)
    {
        _title.Text = t.Title;
        // Blank parts are dropped, so artist "X" with an empty album gives "X" rather than "X · ".
        _artist.Text = string.Join(" · ", new[] { t.Artist, t.Album }.Where(s => !string.IsNullOrWhiteSpace(s)));
        _comment.Text = t.Comment;
        // Comment must be non-null here, since its Length is read directly; an empty comment hides
        // the line so no blank row remains.
        _comment.IsVisible = t.Comment.Length > 0;
        loadArt(_art, t);
        _above = above;
        // Showing the window at opacity 0 first lets the later Opacity = 1 play as a fade-in; a
        // card that is already visible only updates its content.
        if (!IsVisible)
        {
            Opacity = 0;
            Show();
        }
        Place(above);
        Opacity = 1;
        _timer.Stop();
        _timer.Start();
    }

    private void Place(Window? above)
    {
        // Falls back to the primary screen when there is no player window or its screen is not
        // found; with no screen at all, the card keeps its old position.
        var screen = (above != null ? Screens.ScreenFromWindow(above) : null)
                     ?? Screens.Primary;
        if (screen == null)
            return;
        var wa = screen.WorkingArea;
        var scale = screen.Scaling;
        // WorkingArea and Position are in physical pixels while Width and Bounds are not, so sizes
        // are multiplied by Scaling; for example, 340 at scale 1.5 gives 510 pixels.
        var pw = (int)(Width * scale);
        // A height below 76, as before the first layout, is raised to 76.
        var ph = (int)(Math.Max(Bounds.Height, 76) * scale);
        var gap = (int)(16 * scale);
        var bottom = wa.Bottom - gap;              // flush with the bottom, unless the player is in the way
        // The card moves up only when the player's right edge reaches into the card's column and
        // the player's top is in the lower half of the working area; the card then sits one gap
        // above the player.
        if (above != null && above.IsVisible
            && above.Position.X + above.Width * scale > wa.Right - pw && above.Position.Y > wa.Y + wa.Height / 2)
            bottom = above.Position.Y - gap;
        Position = new PixelPoint(wa.Right - pw - gap, bottom - ph);
    }

    private void FadeAway()
    {
        _timer.Stop();
        Opacity = 0;
        // Hides only if the opacity is still 0, so a ShowFor within those 400 ms keeps the card
        // visible.
        DispatcherTimer.RunOnce(() => { if (Opacity == 0) Hide(); }, TimeSpan.FromMilliseconds(400));
    }
}
