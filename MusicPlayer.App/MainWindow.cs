/*
 * Builds the whole main window in code and connects it to a Player and a LibraryStore. Controls
 * are created as field initializers, and the constructor then loads the saved settings into the
 * player, hooks the player's events and builds the layout. After that it attaches handlers, fills
 * the library tree and shows the current track. A 200 ms timer drives periodic updates. On first
 * open the window runs either a screenshot routine or a background scan followed by update checks,
 * and on close it releases the media keys, saves settings and disposes the player before the
 * store.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using MusicPlayer.Core;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;
using ToggleButton = Avalonia.Controls.Primitives.ToggleButton;

namespace MusicPlayer.App;

/// <summary>
/// The main window, with every control built in code.
/// </summary>
sealed partial class MainWindow : Window
{
    const double ArtSize = 168;
    /// <summary>Width of the Track column.</summary>
    const double TrackColumnWidth = 280;

    /// <summary>
    /// Loaded during field initialization, before the constructor body runs, so the player setup
    /// and BuildLayout already see the saved values; the Closing handler writes it back.
    /// </summary>
    readonly AppSettings _settings = AppSettings.Load();
    readonly LibraryStore _store;
    readonly Player _player;
    readonly string? _shotsFolder;
    readonly string? _shotsMusic;
    readonly bool _siteShots;
    /// <summary>
    /// Cancelled in the Closing handler.
    /// </summary>
    CancellationTokenSource _background = new();
    readonly Button _prev = IconButton(Icons.Filled(Icons.Prev, 16), "Previous");
    readonly Control _playIcon = Icons.Filled(Icons.Play, 24);
    readonly Control _pauseIcon = Icons.Filled(Icons.Pause, 24);
    readonly Button _play = new() { Classes = { "icon" } };
    bool _showingPause = true;
    readonly Button _next = IconButton(Icons.Filled(Icons.Next, 16), "Next");
    readonly Image _barArt = new() { Width = 46, Height = 46, Stretch = Stretch.UniformToFill };
    readonly TextBlock _barTitle = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _barArtist = new()
    { Opacity = 0.6, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Its range starts at 0 to 1; OnTick then sets the maximum to the track's length, so its value
    /// is the position in seconds that Seek receives.
    /// </summary>
    readonly Slider _position = new() { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
    readonly TextBlock _elapsed = Small("", 0.6, TextAlignment.Right, 44);
    readonly TextBlock _total = Small("", 0.6, TextAlignment.Left, 44);
    readonly Button _shuffle = IconButton(
        Icons.Lines(Icons.Shuffle),
        "Play order");
    readonly TextBlock _queueTitle = new() { FontSize = 11, FontWeight = FontWeight.SemiBold, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _clearQueue = new()
    { Content = "Clear", Classes = { "quiet" }, FontSize = 11, Padding = new Thickness(6, 2), IsVisible = false };
    readonly Button _shuffleQueue = new()
    { Content = "Shuffle", Classes = { "quiet" }, FontSize = 11, Padding = new Thickness(6, 2), IsVisible = false };
    readonly Button _repeat = IconButton(Icons.Lines(Icons.Repeat), "Repeat");
    readonly Button _fadeButton = new() { Classes = { "icon" } };
    readonly TextBlock _fadeButtonText = Small("", 0.8, TextAlignment.Left, double.NaN);
    readonly Button _mute = IconButton(Icons.Lines(Icons.Waves,
        18, Icons.Speaker), "Mute");
    /// <summary>
    /// Uses the same 0 to 1 scale as _player.Mix.Volume, which the constructor also sets from
    /// _settings.Volume.
    /// </summary>
    readonly Slider _volume = new() { Minimum = 0, Maximum = 1, Width = 90, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Snaps to whole steps from 0 to 12 and is set from Fades.FadeSeconds, so it moves in whole
    /// seconds.
    /// </summary>
    readonly Slider _fade = new() { Minimum = 0, Maximum = 12, Width = 200, TickFrequency = 1, IsSnapToTickEnabled = true };
    readonly TextBlock _fadeLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly CheckBox _gapless = new() { Content = "Albums in order play gapless" };
    readonly CheckBox _level = new() { Content = "Even out volume between tracks" };
    readonly TextBlock _status = new() { FontSize = 12, Margin = new Thickness(16, 2), TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right };
    readonly TreeView _tree = new() { Margin = new Thickness(4, 0, 0, 8) };
    readonly TextBox _search = new() { PlaceholderText = "Search library", Margin = new Thickness(0, 0, 4, 0) };
    readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    Playlist? _beforeSearch;
    readonly Button _playList = new()
    {
        Classes = { "albumplay" }, Width = 42, Height = 42, CornerRadius = new CornerRadius(21), VerticalAlignment = VerticalAlignment.Center,
        Content = Icons.Filled(Icons.Play, 18),
    };
    readonly TextBlock _listTitle = new() { FontSize = 22, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _listInfo = Small("", 0.6, TextAlignment.Left, double.NaN);
    readonly TextBox _filter = new() { PlaceholderText = "Search this list", Width = 190, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _editSmart = new() { Content = "Edit rules", IsVisible = false, Classes = { "quiet" }, VerticalAlignment = VerticalAlignment.Center };
    readonly CheckBox _subfolders = new() { Content = "Include subfolders", VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    readonly Button _orderButton = new() { Classes = { "quiet" }, VerticalAlignment = VerticalAlignment.Center };
    ListOrder _order = default!;
    /// <summary>
    /// Seeded from Environment.TickCount, so it differs between runs; TickCount goes negative after
    /// about 24.9 days of uptime.
    /// </summary>
    int _mixSeed = Environment.TickCount;
    readonly ToggleButton _viewAlbums = new() { Content = "Albums", Classes = { "seg" } };
    readonly ToggleButton _viewTracks = new() { Content = "Tracks", Classes = { "seg" } };
    readonly ListBox _albums = new() { Classes = { "albums" } };
    /// <summary>
    /// Multiple selection, so one action can cover several tracks.
    /// </summary>
    readonly ListBox _tracks = new() { Classes = { "tracks" }, SelectionMode = SelectionMode.Multiple };
    readonly Control _trackHeadings;
    readonly TextBlock _empty = new()
    { Text = "Add a music folder to start (the + at the top left). Every folder in it becomes a playlist.",
      Opacity = 0.6, Margin = new Thickness(28, 12), TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
    readonly Image _npArt = new() { Width = 240, Height = 240, Stretch = Stretch.UniformToFill };
    readonly TextBlock _npTitle = new()
    { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 2) };
    readonly TextBlock _npArtist = new() { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
    readonly TextBlock _npAlbum = new()
    { Opacity = 0.6, FontSize = 12, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    readonly TextBlock _npComment = new()
    { Opacity = 0.7, FontSize = 12, FontStyle = FontStyle.Italic, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
      Margin = new Thickness(0, 6, 0, 0), IsVisible = false };
    readonly StackPanel _upNext = new() { Spacing = 2 };

    // What the playlist view is showing, and what the now-playing panel points at.
    Playlist? _shown;
    List<Track> _visible = new();
    readonly Dictionary<Track, List<Action<bool>>> _playingMarks = new();
    Track? _marked;
    Border? _selectedRow;
    Track? _selectedTrack;
    int _albumColumns;
    bool _draggingPosition;
    float _volumeBeforeMute = 0.8f;
    DateTime _statusUntil;
    bool _started;
    readonly bool _toolsShots;
    readonly string? _toolsMergeSource;
    Updates.Latest? _update;
    Button? _helpButton;
    readonly TextBlock _timeHeading = Small("Time", 0.5, TextAlignment.Right);
    MediaKeys? _mediaKeys;
    readonly Button _miniButton = IconButton(
        Icons.Lines(Icons.Mini), "Mini player (Ctrl+M)");
    MiniPlayer? _mini;
    bool _showingMuted = true;
    SongPopup? _popup;
    Track? _poppedUp;
    const int QueueShown = 40;
    Player.Entry? _dragEntry;
    Point _dragStart;
    bool _dragging;
    /// <summary>
    /// Starts at -1, which lies outside every valid slot index.
    /// </summary>
    int _dropSlot = -1;
    List<Track> _shownTracks = new();
    Row? _flatDragRow;
    Point _flatDragStart;
    bool _flatDragging;
    ListBoxItem? _flatMarked;
    int _flatSlot = -1;
    string _tempoListKey = default!;

    /// <summary>
    /// Win32 keybd_event synthesizes a key press or release; it exists only on Windows.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    /// <summary>
    /// Mid grey at alpha 0x30, which is 48 of 255 or about 19% opacity; used here for the column
    /// splitter.
    /// </summary>
    static readonly IBrush Hairline = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80));

    public MainWindow(string? shotsFolder, string? shotsMusic = null, bool siteShots = false,
        bool toolsShots = false, string? toolsMergeSource = null)
    {
        _shotsFolder = shotsFolder;
        _shotsMusic = shotsMusic;
        _siteShots = siteShots;
        _toolsShots = toolsShots;
        _toolsMergeSource = toolsMergeSource;
        Title = "Semplice";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MusicPlayerApp/Assets/icon.ico")));
        Width = 1360;
        Height = 820;
        MinWidth = 900;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The library database lives in the same folder as the settings.
        _store = new(Path.Combine(AppSettings.Folder, "library.db"));
        // The player gets the settings' Fades object, so fade options edited in settings and those
        // used by the player come from the same object.
        _player = new(_store, _settings.Fades, withAudio: true);
        // Screenshot mode starts silent; otherwise the saved volume applies.
        _player.Mix.Volume = _shotsFolder != null ? 0f : _settings.Volume;
        _player.Repeat = _settings.Repeat;
        _player.SetOrder(_settings.Order);
        // QueueChanged and Problem are handled through Dispatcher.UIThread.Post, so their UI work
        // is queued to run on the UI thread later rather than inside the event.
        _player.QueueChanged += RefreshUpNextLater;
        _player.TrackChanged += OnTrackChanged;
        _player.Problem += WarnLater;
        // save: false applies the stored theme without writing the settings again.
        SetTheme(_settings.Theme, save: false);
        // Readonly fields can only be assigned in the constructor, and this happens before
        // BuildLayout runs.
        _trackHeadings = TrackHeadings();
        // The layout must exist before WireUp and RefreshNavigator touch its controls. The direct
        // OnTrackChanged call then shows the player's current state before any TrackChanged event
        // fires.
        Content = BuildLayout();
        WireUp();
        RefreshNavigator();
        OnTrackChanged();
        // Ticks about five times a second. It is a local variable and is never stopped.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += OnTimerTick;
        timer.Start();
        Opened += Window_Opened;
        // Media keys are only registered on Windows outside screenshot mode.
        if (OperatingSystem.IsWindows() && _shotsFolder == null)
        {
            _mediaKeys = new MediaKeys(MediaKeyPressed);
            // Keys that could not be registered are logged rather than treated as an error, and
            // the window still opens.
            var missed = Enum.GetValues<MediaKey>().Except(_mediaKeys.Registered).ToList();
            if (missed.Count > 0)
                AppSettings.Log($"Media keys already used by another app: {string.Join(", ", missed)}");
        }
        // The player is disposed before the store it was built with, so the store is still open
        // while the player shuts down.
        Closing += Window_Closing;
    }

    /// <summary>Every static part, once.</summary>
    Control BuildLayout()
    {
        // Copies the settings into the controls first, because UpdateFadeLabels and UpdateToggles
        // read from them.
        _volume.Value = _settings.Volume;
        _fade.Value = _settings.Fades.FadeSeconds;
        _gapless.IsChecked = _settings.Fades.GaplessAlbums;
        _level.IsChecked = _settings.Fades.LevelVolume;
        _subfolders.IsChecked = _settings.IncludeSubfolders;
        _viewAlbums.IsChecked = _settings.AlbumView;
        // The two view toggles are set as opposites, so exactly one is checked to start with.
        _viewTracks.IsChecked = !_settings.AlbumView;
        UpdateFadeLabels();
        UpdateToggles();
        // Columns hold the navigator (250 px), the splitter, the middle view and the now-playing
        // panel. Rows hold the header and the content.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("250,Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        // Sets an attached grid column and row and returns the same control, so placement can be
        // written inline.
        Control Place(Control control, int column, int row)
        {
            Grid.SetColumn(control, column);
            Grid.SetRow(control, row);
            return control;
        }

        var navigator = Place(Navigator(), 0, 0);
        // The navigator and the splitter span both rows, running the full height beside the header
        // and content.
        Grid.SetRowSpan(navigator, 2);
        var splitter = Place(new GridSplitter
        {
            Width = 1, Background = Hairline, ResizeDirection = GridResizeDirection.Columns,
        }, 1, 0);
        Grid.SetRowSpan(splitter, 2);
        var header = Place(Header(), 2, 0);
        // The header spans the middle and now-playing columns, sitting above both.
        Grid.SetColumnSpan(header, 2);
        columns.Children.Add(navigator);
        columns.Children.Add(splitter);
        columns.Children.Add(header);
        columns.Children.Add(Place(Middle(), 2, 1));
        columns.Children.Add(Place(NowPlaying(), 3, 1));
        // In a DockPanel, earlier bottom-docked children sit lower down. The player bar is at the
        // very bottom with the status line above it, and the last child, the grid, fills the
        // remaining space.
        var window = new DockPanel();
        window.Children.Add(Dock(PlayerBar(), global::Avalonia.Controls.Dock.Bottom));
        window.Children.Add(Dock(_status, global::Avalonia.Controls.Dock.Bottom));
        window.Children.Add(columns);
        return window;
    }
}
