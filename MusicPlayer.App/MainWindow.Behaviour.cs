/*
 * Gives the main window its behaviour. WireUp attaches handlers to the player bar, sliders,
 * navigator tree, track list, search boxes and window keys, and each one routes to the shared
 * _player and _settings, saving settings after most changes. A timer calls OnTick, which moves the
 * player on and then brings the play button, position slider, clock, status line and mini player
 * up to date. _beforeSearch holds the list that was showing before a library search, so clearing
 * the search can bring it back. The mini player hides this window while it is open and shows it
 * again when it closes, and the song pop-up appears only while neither window has focus.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using MusicPlayer.Core;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.App;

/// <summary>The things that depend only on the library: folder list on the left, track list on the right, and the player bar across the bottom.</summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>Flags <paramref name="t"/>'s row so it can be marked — and unmarked — as it plays. Rows come and go as the list is rebuilt.</summary>
    private void RegisterMark(Track t, Action<bool> mark)
    {
        // A track can have several callbacks, one for each row that registered it. The list is
        // created on the first registration, and registering the same row twice adds a duplicate.
        if (!_playingMarks.TryGetValue(t, out var list) ) _playingMarks[t] = list = [];
        list.Add(mark);
    }

    /// <summary>A small icon button with a tooltip.</summary>
    private static Button IconButton(Avalonia.Controls.Control icon, string tip)
    {
        var b = new Button { Content = icon };
        b.Classes.Add("icon");
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>A context-menu entry; <paramref name="click"/> does the work when it's picked.</summary>
    private static MenuItem Item(string header, Action click)
    {
        var m = new MenuItem { Header = header };
        // The sender and args are discarded so callers can pass a plain action.
        m.Click += (_, _) => click();
        return m;
    }

    /// <summary>Small TextBlock</summary>
    private static TextBlock Small(string s, double opacity = 0.5, TextAlignment align = TextAlignment.Left, double width = double.NaN)
        => new TextBlock
        {
            Text = s, FontSize = 12, Opacity = opacity, TextAlignment = align, Width = width,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>A faded musical note, centred — stands in for cover art that isn't there.</summary>
    private static TextBlock NoteGlyph(double size)
        => new TextBlock
        {
            Text = "♪", FontSize = size, Opacity = 0.25,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>Places a control in a row column.</summary>
    private static T Place<T>(T c, int col, int row = 0) where T : Avalonia.Controls.Control
    {
        // Returns the control itself so it can be placed inline while a child list is built. The
        // row defaults to 0.
        Grid.SetColumn(c, col); Grid.SetRow(c, row); return c;
    }

    /// <summary>Sets a dock.</summary>
    private static T Dock<T>(T c, global::Avalonia.Controls.Dock d) where T : Avalonia.Controls.Control
    {
        DockPanel.SetDock(c, d); return c;
    }

    /// <summary>Cover art, off the UI thread. Cached, so scrolling doesn't recompute anything.</summary>
    private static void LoadArt(global::Avalonia.Controls.Image image, Track? t, int px)
    {
        // Clearing the source first stops a reused Image from showing stale art while the new art
        // loads. The Tag records which track this image is waiting for.
        image.Source = null;
        image.Tag = t;
        if (t == null) return;
        // The continuation runs off the UI thread, so the assignment is posted back to it. The Tag
        // check drops a late result if the image has since been given another track, so an older
        // load can't overwrite newer art. A faulted or cancelled load leaves the image blank.
        ArtCache.Get(t, px).ContinueWith(task =>
        {
            var bmp = task.IsCompletedSuccessfully ? task.Result : null;
            Dispatcher.UIThread.Post(() => { if (ReferenceEquals(image.Tag, t)) image.Source = bmp; });
        });
    }

    /// <summary>
    /// Attaches each handler once. Calling this again would add a second copy of every handler, so
    /// one click would, for example, call Next twice.
    /// </summary>
    private void WireUp()
    {
        // With nothing playing and nothing queued, Play is called with -1. Otherwise the button
        // toggles pause, as the small player's and the media-key play buttons do.
        _play.Click += (_, _) => PlayPauseOrStart();
        _next.Click += (_, _) => _player.Next();
        _prev.Click += (_, _) => _player.Previous();

        _shuffle.Click += (_, _) =>
        {
            // The menu is rebuilt on every click so the check mark follows _settings.Order.
            // Unchecked entries get spaces so their labels line up with the checked one.
            var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
            foreach (var (order, label) in (IEnumerable<(PlayOrder, string)>)[
                (PlayOrder.Album, "In order"),
                (PlayOrder.Shuffle, "Shuffle tracks"),
                (PlayOrder.ShuffleAlbums, "Shuffle albums (tracks in order)")])
                menu.Items.Add(Item((order == _settings.Order ? "✓  " : "     ") + label, () => SetOrder(order)));
            menu.ShowAt(_shuffle);
        };
        _repeat.Click += (_, _) =>
        {
            // Flips repeat in the settings and the player in one assignment, then tells the
            // player, repaints the buttons and saves.
            _settings.Repeat = _player.Repeat = !_settings.Repeat;
            _player.SettingsChanged(); UpdateToggles(); _settings.Save();
        };
        ToolTip.SetTip(_shuffleQueue, "Mix up what's queued (the current song keeps playing)");
        _shuffleQueue.Click += (_, _) =>
        {
            _player.ShuffleUpcoming();
            // Upcoming(int.MaxValue) asks for the whole queue, so the message counts every queued
            // track.
            Done("Shuffled the " + Count(_player.Upcoming(int.MaxValue).Count, "track") + " in the queue");
        };
        _clearQueue.Click += (_, _) =>
        {
            // The count has to be read before ClearUpcoming, because afterwards the queue would
            // report zero.
            var n = _player.Upcoming(int.MaxValue).Count;
            _player.ClearUpcoming();
            Done("Cleared " + Count(n, "track") + " from the queue");
        };

        _mute.Click += (_, _) => ToggleMute();
        _volume.ValueChanged += (_, e) =>
        {
            // The volume is always stored in the settings, but it reaches the mix only while
            // _shotsFolder is null.
            _settings.Volume = (float)e.NewValue;
            if (_shotsFolder == null) _player.Mix.Volume = (float)e.NewValue;
            ShowMuteState();
        };
        // Called once here so the mute icon matches the starting slider value before any change.
        ShowMuteState();
        // Each fade control writes its own setting, and FadesChanged then pushes all of them to
        // the player and saves.
        _fade.ValueChanged += (_, e) => { _settings.Fades.FadeSeconds = e.NewValue; UpdateFadeLabels(); FadesChanged(); };
        _gapless.IsCheckedChanged += (_, _) => { _settings.Fades.GaplessAlbums = _gapless.IsChecked == true; FadesChanged(); };
        _level.IsCheckedChanged += (_, _) => { _settings.Fades.LevelVolume = _level.IsChecked == true; FadesChanged(); };
        _subfolders.IsCheckedChanged += (_, _) =>
        {
            _settings.IncludeSubfolders = _subfolders.IsChecked == true; _settings.Save();
            // Only a folder that is showing is listed again, because no other list depends on the
            // subfolder setting.
            if (_shown is FolderPlaylist f) Show(f);
        };

        // "Play all" plays whatever's in the list — or, while you're filtering, only what you can see.
        ToolTip.SetTip(_playList, "Play all");
        _playList.Click += (_, _) =>
        {
            if (_shown == null) return;
            // While a filter is typed, only the rows in _visible are played, labelled with how
            // many there are. Otherwise the whole playlist plays.
            if (!string.IsNullOrWhiteSpace(_filter.Text)) PlayTracks(_visible, Count(_visible.Count, "matching track") + " from " + _shown.Name);
            else PlayList(_shown, _playList);
        };
        _orderButton.Click += (_, _) => OrderMenu();
        _miniButton.Click += (_, _) => ToggleMini();
        WireTrackDrag();

        _viewAlbums.Click += (_, _) => SetView(true);
        _viewTracks.Click += (_, _) => SetView(false);

        // Dragging the position slider: seek on release, not on every change.
        _position.AddHandler(PointerPressedEvent, (_, _) => _draggingPosition = true, RoutingStrategies.Tunnel, true);
        // Both handlers are registered on the tunnel route with handled events included, so the
        // slider's own pointer handling can't hide them from this code. While _draggingPosition is
        // set, OnTick stops moving the slider, so the seek happens once, with the final value.
        _position.AddHandler(PointerReleasedEvent, (_, _) => { _draggingPosition = false; _player.Seek(_position.Value); }, RoutingStrategies.Tunnel, true);

        _tree.SelectionChanged += (_, _) =>
        {
            // Picking a playlist shows it and ends any search. Clearing _beforeSearch and then the
            // search text means the search timer, when it fires for that empty text, finds nothing
            // to restore. Picking a header only expands or collapses it.
            if (_tree.SelectedItem is SideNode { IsHeader: false, Playlist: { } p })
            {
                Show(p);
                _beforeSearch = null;          // the search is over
                if (!string.IsNullOrEmpty(_search.Text)) _search.Text = "";
            }
            else if (_tree.SelectedItem is SideNode { IsHeader: true } header) header.IsExpanded = !header.IsExpanded;
        };
        _tree.ContextRequested += (_, e) => NavigatorMenu(e);
        // The Row's Index is what gets played.
        _tracks.DoubleTapped += (_, _) => { if (_tracks.SelectedItem is Row r) Play(r.Index); };
        // On the tunnel route, so Enter reaches this before the ListBox takes it.
        _tracks.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && _tracks.SelectedItem is Row r) { Play(r.Index); e.Handled = true; }
        }, RoutingStrategies.Tunnel);

        // Right-click a selection, not just the row under the cursor — your selection keeps every song you picked.
        _tracks.ContextRequested += (_, e) =>
        {
            // SelectedItems can be null, which gives an empty list and no menu. The event is
            // marked handled either way, so no other context menu opens.
            var rows = _tracks.SelectedItems?.OfType<Row>().ToList() ?? [];
            if (rows.Count > 0) TrackMenu(rows, _tracks);
            e.Handled = true;
        };

        // The filter re-renders the rows on every keystroke, unlike the library search, which
        // waits.
        _filter.TextChanged += (_, _) => ShowRows();

        // The app-wide search: the list becomes the results; clearing it puts the navigator back.
        _search.TextChanged += (_, _) => { _searchDelay.Stop(); _searchDelay.Start(); };
        // Each keystroke restarts the timer, so the search runs once typing pauses. The timer
        // stops itself so that each pause gives exactly one run.
        _searchDelay.Tick += (_, _) =>
        {
            _searchDelay.Stop();
            var q = _search.Text?.Trim() ?? "";
            // An empty query only restores the earlier list if search results are what's showing.
            if (q.Length == 0)
            {
                if (_shown is SearchResults && _beforeSearch != null) { Show(_beforeSearch); _beforeSearch = null; }
                return;
            }
            // Only the first query of a search records _beforeSearch. Later refinements replace
            // the results without overwriting it, so clearing returns to the list from before the
            // search.
            if (_shown is not SearchResults) _beforeSearch = _shown;     // what to return to when we're done
            _tree.SelectedItem = null;                                   // nothing in the navigator is selected just now
            _filter.Text = "";                                           // this filters folders, not the search
            Show(new SearchResults(q));
        };
        _search.KeyDown += (_, e) =>
        {
            // Escape empties the box, and the delayed search then restores the earlier list. Enter
            // plays the first visible row.
            if (e.Key == Key.Escape) { _search.Text = ""; e.Handled = true; }
            else if (e.Key == Key.Enter && _visible.Count > 0) { Play(0); e.Handled = true; }
        };

        _editSmart.Click += async (_, _) => { if (_shown is SmartPlaylist s) await EditSmart(s); };

        _albums.SizeChanged += (_, _) =>
        {
            // Rows are rebuilt only when the number of album columns changes. ColumnsFor truncates
            // the usable width divided by the column width and clamps it to 1–3, so a quotient of
            // 0.5 gives 1 and one of 4.7 gives 3.
            if (_settings.AlbumView && ColumnsFor(_albums.Bounds.Width) != _albumColumns) ShowRows();
        };

        // Ctrl+F searches, F1 opens the help, Ctrl+M the small player; Space plays/pauses, M mutes and Ctrl+←/→ skip.
        KeyDown += (_, e) =>
        {
            // Ctrl+F, F1 and Ctrl+M are checked before the TextBox test so they work while typing.
            // Ctrl+F uses HasFlag, so Ctrl+Shift+F also matches, while Ctrl+M needs Control alone.
            if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                _search.Focus();
                _search.SelectAll();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F1) { Help.Open("https://help.example/semplice#how-to"); e.Handled = true; return; }

            if (e.Key == Key.M && e.KeyModifiers == KeyModifiers.Control) { ToggleMini(); e.Handled = true; return; }

            // Every key below this point is ignored while a text box has the key event.
            if (e.Source is TextBox) return;                              // typing in a box shouldn't skip the song
            if (e.Key == Key.Space) { _player.PlayPause(); e.Handled = true; }
            else if (e.Key == Key.M && e.KeyModifiers == KeyModifiers.None) { ToggleMute(); e.Handled = true; }
            else if (e.Key == Key.Right && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { _player.Next(); e.Handled = true; }
            else if (e.Key == Key.Left && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { _player.Previous(); e.Handled = true; }
        };
    }

    /// <summary>Shows the small player, or brings the main window back. Remembers where the small one went.</summary>
    private void ToggleMini()
    {
        // A second call just closes the mini player, and its Closed handler does the rest.
        if (_mini != null) { _mini.Close(); return; }

        _mini = new MiniPlayer(_player.Previous, PlayPauseOrStart, _player.Next, () => _mini?.Close());

        // Put it somewhere it can be seen — by the bottom-right corner, or where it was last — and nothing off a screen.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // A saved position is reused only if the point 60 px inside its top-left corner lies in
        // some screen's working area. Otherwise the window goes to the bottom-right of this
        // window's screen. Its size plus a 24 margin is scaled to pixels there: with scaling 1.5
        // and a width of 300, the left edge is 486 px in from the right.
        if (_settings.MiniX is { } mx && _settings.MiniY is { } my && Screens.All.Any(s => s.WorkingArea.Contains(new PixelPoint(mx + 60, my + 60))))
            _mini.Position = new PixelPoint(mx, my);
        else if (screen != null)
        {
            var area = screen.WorkingArea;
            var s = screen.Scaling;
            _mini.Position = new PixelPoint(area.Right - (int)((_mini.Width + 24) * s), area.Bottom - (int)((_mini.Height + 24) * s));
        }

        // The position is saved while the window is still open: once closed it reads 0,0.
        _mini.Closing += (_, _) =>
        {
            if (_mini != null) { _settings.MiniX = _mini.Position.X; _settings.MiniY = _mini.Position.Y; _settings.Save(); }
        };
        _mini.Closed += (_, _) =>
        {
            _mini = null;
            Show();                                  // closing the small player puts the big one back
            Activate();
        };

        _mini.Show();
        // Filled at once instead of waiting for the next tick, and only then is the main window
        // hidden.
        UpdateMini();
        Hide();                                      // ...and the small one takes its place
    }

    /// <summary>Play if there's nothing playing, toggle pause if there is. The small player's main button.</summary>
    private void PlayPauseOrStart()
    {
        if (_player.NowPlaying == null && !_player.HasQueue) Play(-1);
        else _player.PlayPause();
    }

    /// <summary>Keeps the small player in step — called from the tick and whenever the song changes.</summary>
    private void UpdateMini() =>
        _mini?.Update(_player.NowPlaying, _player.IsPlaying, _player.PositionSeconds, _player.LengthSeconds,
            (img, t) => LoadArt(img, t, 160));

    /// <summary>The keyboard's own media keys: play/pause, skip and stop.</summary>
    private void OnMediaKey(MediaKey key)
    {
        switch (key)
        {
            case MediaKey.PlayPause:
                PlayPauseOrStart();
                break;
            case MediaKey.Next:
                _player.Next();
                break;
            case MediaKey.Previous:
                _player.Previous();
                break;
            case MediaKey.Stop:
                // Stop only pauses, and does nothing if playback is already paused.
                if (_player.IsPlaying) _player.PlayPause();
                break;
        }
    }

    private void ToggleMute()
    {
        // Muting remembers the slider value and sets the slider to 0. Unmuting restores that value
        // unless it is 0.02 or less, in which case 0.8 is used: muting at 0.5 comes back at 0.5.
        // Setting the slider fires ValueChanged, which stores the volume and applies it to the
        // mix.
        if (_volume.Value > 0) { _volumeBeforeMute = (float)_volume.Value; _volume.Value = 0; }
        else _volume.Value = _volumeBeforeMute > 0.02f ? _volumeBeforeMute : 0.8;
    }

    /// <summary>Icon and colour follow the volume — back to normal the moment it's any higher than nothing.</summary>
    private void ShowMuteState()
    {
        var muted = _volume.Value <= 0;
        // Comparing against _showingMuted means the icon is rebuilt only when the volume crosses
        // between zero and above zero, not on every slider move.
        if (muted == _showingMuted) return;
        _showingMuted = muted;
        _mute.Content = muted ? Icons.Lines(Icons.MutedX, 18, Icons.Speaker)
                              : Icons.Lines(Icons.Waves, 18, Icons.Speaker);
        // ClearValue, not a fixed colour, so the styled foreground comes back when unmuted.
        if (muted) _mute.Foreground = Accent; else _mute.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
        ToolTip.SetTip(_mute, muted ? "Unmute (M)" : "Mute (M)");
    }

    /// <summary>Albums across, for a given width. Used to know when a resize actually changes it.</summary>
    private static int ColumnsFor(double width)
        => Math.Clamp((int)((width - 28 - 20 - ArtSize - 22) / TrackColumnWidth), 1, 3);

    /// <summary>Albums or track list — you pick. Lightweight to switch between; remembered.</summary>
    private void SetView(bool albums)
    {
        // The toggle buttons and the saved setting are brought up to date before ShowRows rebuilds
        // the list in the new view.
        _settings.AlbumView = albums;
        _viewAlbums.IsChecked = albums;
        _viewTracks.IsChecked = !albums;
        _settings.Save();
        ShowRows();
    }

    private void FadesChanged()
    {
        // The player is told first, then the settings are saved.
        _player.SettingsChanged();
        _settings.Save();
    }

    /// <summary>Shows the fade length by the slider and on its button.</summary>
    private void UpdateFadeLabels()
    {
        // The :0 format rounds to whole seconds, so 2.6 shows as "up to 3 s". Zero or less reads
        // as back to back.
        _fadeLabel.Text = _fade.Value <= 0 ? "back to back" : $"up to {_fade.Value:0} s";
        _fadeButtonText.Text = _fade.Value <= 0 ? "0 s" : $"{_fade.Value:0} s";
    }

    /// <summary>Repaints the shuffle / repeat buttons to match the settings.</summary>
    private void UpdateToggles()
    {
        // Any order other than Album counts as shuffled for the tint. The button's content is
        // rebuilt on every call.
        var shuffled = _settings.Order != PlayOrder.Album;
        Tint(_shuffle, shuffled);
        _shuffle.Opacity = shuffled ? 1 : 0.75;
        _shuffle.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                Icons.Lines(Icons.Shuffle, 17),
                new TextBlock
                {
                    Text = _settings.Order == PlayOrder.Shuffle ? "Shuffle"
                         : _settings.Order == PlayOrder.ShuffleAlbums ? "Albums shuffled" : "In order",
                    FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        ToolTip.SetTip(_shuffle, _settings.Order == PlayOrder.Shuffle ? "Play order: shuffle tracks"
            : _settings.Order == PlayOrder.ShuffleAlbums ? "Play order: shuffle albums" : "Play order: in order");
        Tint(_repeat, _settings.Repeat);
        _repeat.Opacity = _settings.Repeat ? 1 : 0.55;
    }

    /// <summary>Runs on the timer: moves the player on and keeps the play button, position slider, clock and status line in step.</summary>
    private void OnTick()
    {
        // The player ticks first, so the state read below is current.
        _player.Tick();
        UpdateMini();

        var playing = _player.IsPlaying;
        // The content is swapped only when the playing state changes, not on every tick.
        if (playing != _showingPause)
        {
            _showingPause = playing;
            _play.Content = playing ? _pauseIcon : _playIcon;
            ToolTip.SetTip(_play, playing ? "Pause" : "Play");
        }

        var len = _player.LengthSeconds;
        var pos = _player.PositionSeconds;

        if (!_draggingPosition)
        {
            // Math.Max keeps the maximum at 1 or more when there is no track or the length is 0,
            // and the value is clamped to that maximum.
            _position.Maximum = Math.Max(1, len);
            _position.Value = Math.Min(pos, _position.Maximum);
        }

        var hasTrack = _player.NowPlaying != null;
        // While dragging, the clock shows the slider value, which previews where the seek will
        // land.
        _elapsed.Text = hasTrack ? Clock(_draggingPosition ? _position.Value : pos) : "";
        _total.Text = hasTrack ? Clock(len) : "";

        // A status message goes away once its time is up.
        if (_statusUntil != default && DateTime.Now > _statusUntil)
        {
            _status.Text = "";
            _statusUntil = default;
        }
    }

    private void ShowSongPopup(Track? t)
    {
        // The track is remembered before the visibility checks, so a song that started while a
        // window had focus won't pop up later on another call for the same track.
        if (t == null || ReferenceEquals(t, _poppedUp)) return;
        _poppedUp = t;

        // Only while neither player window has the focus.
        if (!_settings.SongPopup || _shotsFolder != null || IsActive && IsVisible || (_mini?.IsActive ?? false)) return;

        // One pop-up is created on first use and then reused, and the mini player is passed along
        // to ShowFor.
        _popup ??= new SongPopup();
        _popup.ShowFor(t, (img, tr) => LoadArt(img, tr, 160), _mini);
    }
}
