/*
 * Builds the main window's visual pieces in code: the bottom playback bar with its DJ fade popup,
 * album blocks (cover, hover play button, context menu, track lines spread over columns), flat
 * one-line track rows, and the column headings that sit above those rows. Each track line or row
 * is painted for the now-playing state when it is built, and registers a callback through
 * RegisterMark so it can be repainted later. Selection state lives in _selectedRow and
 * _selectedTrack, which TrackLine and Select both read and write. TrackHeadings and FlatRow share
 * one column layout, so the headings line up over the row cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;
using Track = MusicPlayer.Core.Library.Track;

namespace MusicPlayer.App;

internal sealed partial class MainWindow : Window
{
    // ----- playbar ------------------------------------------------------

    private Control PlayerBar()
    {
        // The button shows an icon followed by _fadeButtonText, so any text placed in that field
        // appears beside the icon.
        _fadeButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                Icons.Lines(Icons.Fade, 17),
                _fadeButtonText,
            }
        };
        ToolTip.SetTip(_fadeButton, "DJ fade settings");
        // The popup opens above the button, aligned to its right edge, and holds _fade with
        // _fadeLabel on one row, an explanation, then the _gapless and _level controls.
        _fadeButton.Flyout = new Flyout
        {
            Placement = PlacementMode.TopEdgeAlignedRight,
            Content = new StackPanel
            {
                Spacing = 10, Width = 300, Margin = new Thickness(4),
                Children =
                {
                    new TextBlock { Text = "DJ fade", FontWeight = FontWeight.SemiBold },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        Children = { _fade, _fadeLabel }
                    },
                    new TextBlock
                    {
                        Text = "The longest overlap between tracks. Songs that fade out by themselves hand over as their fade begins; silence at the ends is skipped. 0 plays tracks back to back.",
                        TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.65,
                    },
                    _gapless,
                    _level,
                }
            }
        };

        // Five columns: transport buttons, cover, title/artist at a fixed 230 width, the position
        // area that takes all spare width (*), and the right-hand controls.
        return new Border
        {
            BorderBrush = Hairline, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
                Margin = new Thickness(14, 10),
                Children =
                {
                    Place(new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(0, 0, 18, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { _prev, _play, _next }
                    }, 0),
                    Place(new Border
                    {
                        Width = 46, Height = 46, CornerRadius = new CornerRadius(4),
                        ClipToBounds = true, Background = Placeholder,
                        Child = new Panel { Children = { NoteGlyph(20), _barArt } },
                    }, 1),
                    Place(new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center, Width = 230,
                        Margin = new Thickness(12, 0, 0, 0),
                        Children = { _barTitle, _barArtist }
                    }, 2),
                    Place(new DockPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0),
                        Children =
                        {
                            Dock(_elapsed, Avalonia.Controls.Dock.Left),
                            Dock(_total, Avalonia.Controls.Dock.Right),
                            _position,
                        }
                    }, 3),
                    Place(new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
                        Children = { _shuffle, _repeat, _fadeButton, _mute, _volume, _miniButton }
                    }, 4),
                }
            }
        };
    }

    /// <summary>The left column: the + menu that adds folders and playlists and the ⋯ menu that
    /// manages the folders and opens the tools, over the tree of playlists, smart playlists and
    /// folders.</summary>
    private Control Navigator()
    {
        var add = IconButton(Icons.Lines(Icons.Plus), "Add a music folder or a playlist");
        add.Click += (_, _) => new ContextMenu
        {
            Items =
            {
                Item("Add music folder…", async () => await AddFolder()),
                Item("New playlist…", async () => await NewPlaylist(null)),
                Item("New smart playlist…", async () => await EditSmart(null)),
                Item("Import playlist file…", async () => await ImportPlaylist(null)),
            }
        }.Open(add);
        var more = IconButton(Icons.Filled(Icons.More), "Manage music folders and open the tools");
        more.Click += (_, _) => new ContextMenu
        {
            Items =
            {
                Item("Manage music folders…", async () => await ManageLibrary()),
                Item("Library tools…", async () => await OpenLibraryTools()),
            }
        }.Open(more);
        _tree.ItemTemplate = new FuncTreeDataTemplate<SideNode>((n, _) =>
        {
            var label = new TextBlock { Text = n.Label, FontWeight = n.IsHeader ? FontWeight.SemiBold : FontWeight.Normal, Opacity = n.IsHeader ? 0.6 : 1 };
            ToolTip.SetTip(label, n.Tip);
            return label;
        }, n => n.Children);
        _tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, new ReflectionBinding(nameof(SideNode.IsExpanded)) { Mode = BindingMode.TwoWay }) }
        });
        return new DockPanel
        {
            Children =
            {
                Dock(new DockPanel
                {
                    Margin = new Thickness(14, 10, 8, 6),
                    Children = { Dock(more, Avalonia.Controls.Dock.Right), Dock(add, Avalonia.Controls.Dock.Right), new TextBlock { Text = "Library", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center } }
                }, Avalonia.Controls.Dock.Top),
                _tree,
            }
        };
    }

    /// <summary>Across the top: the library search and the help menu, with the theme and the
    /// update check.</summary>
    private Control Header()
    {
        _helpButton = IconButton(new TextBlock { Text = "?", FontSize = 15, FontWeight = FontWeight.SemiBold }, "Help and settings");
        _helpButton.Click += (_, _) => new ContextMenu
        {
            Items =
            {
                Item("How to (F1)", () => Help.Open(Help.HowTo)),
                Item("Manual", () => Help.Open(Help.Manual)),
                new MenuItem { Header = "Theme", Items = { Item("System", () => SetTheme("System")), Item("Light", () => SetTheme("Light")), Item("Dark", () => SetTheme("Dark")) } },
                Item("Check for updates", async () => await CheckForUpdate(notify: true)),
                Item("About", async () => await Help.About().ShowDialog(this)),
            }
        }.Open(_helpButton);
        ToolTip.SetTip(_search, "Words find titles, artists, albums, genres and folders. \"A phrase\" in quotes, -word leaves out," +
            " title:, artist:, album:, genre: or folder: searches one field, and year:1985 or year:1970-1979 a year or range.");
        return new DockPanel
        {
            Margin = new Thickness(28, 10, 16, 6),
            Children = { Dock(_helpButton, Avalonia.Controls.Dock.Right), _search }
        };
    }

    /// <summary>The list in the middle: its title, play button and tools, the column headings and
    /// either the album blocks or the flat rows.</summary>
    private Control Middle()
    {
        _albums.ItemTemplate = new FuncDataTemplate<AlbumGroup>((g, _) => g is null ? null : AlbumBlock(g));
        _tracks.ItemTemplate = new FuncDataTemplate<Row>((r, _) => r is null ? null : FlatRow(r));
        var title = new DockPanel
        {
            Margin = new Thickness(28, 8, 20, 4),
            Children =
            {
                Dock(_playList, Avalonia.Controls.Dock.Left),
                new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children = { _listTitle, _listInfo } },
            }
        };
        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(28, 4, 20, 6),
            Children = { _filter, _orderButton, new StackPanel { Orientation = Orientation.Horizontal, Children = { _viewAlbums, _viewTracks } }, _subfolders, _editSmart }
        };
        return new DockPanel
        {
            Children =
            {
                Dock(title, Avalonia.Controls.Dock.Top),
                Dock(tools, Avalonia.Controls.Dock.Top),
                Dock(_empty, Avalonia.Controls.Dock.Top),
                Dock(_trackHeadings, Avalonia.Controls.Dock.Top),
                new Panel { Children = { _albums, _tracks } },
            }
        };
    }

    /// <summary>The right column: the playing song's cover and details, then what plays next.</summary>
    private Control NowPlaying()
    {
        var queueHead = new DockPanel
        {
            Margin = new Thickness(0, 18, 0, 6),
            Children = { Dock(_clearQueue, Avalonia.Controls.Dock.Right), Dock(_shuffleQueue, Avalonia.Controls.Dock.Right), _queueTitle }
        };
        return new DockPanel
        {
            Width = 272, Margin = new Thickness(16, 4, 16, 8),
            Children =
            {
                Dock(new StackPanel
                {
                    Children =
                    {
                        new Border
                        {
                            Width = 240, Height = 240, CornerRadius = new CornerRadius(6), ClipToBounds = true, Background = Placeholder,
                            HorizontalAlignment = HorizontalAlignment.Left, Child = new Panel { Children = { NoteGlyph(60), _npArt } },
                        },
                        _npTitle, _npArtist, _npAlbum, _npComment, queueHead,
                    }
                }, Avalonia.Controls.Dock.Top),
                new ScrollViewer { Content = _upNext },
            }
        };
    }

    /// <summary>
    /// Turning the tint off clears the local value rather than setting a colour, so the foreground
    /// falls back to whatever the styles or the parent provide.
    /// </summary>
    private static void Tint(TextBlock tb, bool on)
    {
        if (on) tb.Foreground = Accent;
        else tb.ClearValue(TextBlock.ForegroundProperty);
    }

    private static void Tint(TemplatedControl c, bool on)
    {
        if (on) c.Foreground = Accent;
        else c.ClearValue(TemplatedControl.ForegroundProperty);
    }

    /// <summary>The now-playing mark on a track line or row: its text in the accent colour.</summary>
    private static void Paint(Control c, bool on)
    {
        if (on) c.SetValue(TextElement.ForegroundProperty, Accent);
        else c.ClearValue(TextElement.ForegroundProperty);
    }

    // ----- library (album header, track lines) --------------------------

    private Control AlbumBlock(AlbumGroup g)
    {
        // Uniform-to-fill crops the image to the square cover instead of letterboxing it.
        var art = new Image { Width = ArtSize, Height = ArtSize, Stretch = Stretch.UniformToFill };
        var playAlbum = new Button
        {
            Classes = { "albumplay" }, Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 10, 10), Content = Icons.Filled(Icons.Play, 20),
            IsVisible = false,
        };
        ToolTip.SetTip(playAlbum, "Play album");
        // The track list is built once, and the button, double-tap and every menu entry all
        // capture this same list.
        var albumTracks = g.Rows.Select(r => r.Track).ToList();
        playAlbum.Click += (_, _) => PlayTracks(albumTracks, g.Title);

        var cover = new Border
        {
            Width = ArtSize, Height = ArtSize, CornerRadius = new CornerRadius(4), ClipToBounds = true,
            Background = Placeholder, VerticalAlignment = VerticalAlignment.Top,
            Child = new Panel { Children = { NoteGlyph(44), art, playAlbum } },
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The round play button is visible only while the pointer is over the cover.
        cover.PointerEntered += (_, _) => playAlbum.IsVisible = true;
        cover.PointerExited += (_, _) => playAlbum.IsVisible = false;
        // Marking the event handled stops it from reaching parent handlers. The menu is rebuilt on
        // every request, so its playlist submenu reflects the current playlists.
        cover.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            var menu = new ContextMenu();
            menu.Items.Add(Item("Play album", () => PlayTracks(albumTracks, g.Title)));
            menu.Items.Add(Item("Play next", () => QueueNext(albumTracks, g.Title)));
            menu.Items.Add(Item("Add to queue", () => QueueEnd(albumTracks, g.Title)));
            var albumPl = new MenuItem { Header = "Add album to playlist" };
            FillAddMenu(albumPl, albumTracks.Select(t => t.Id).ToList());
            menu.Items.Add(albumPl);
            menu.Open(cover);
        };
        cover.DoubleTapped += (_, _) => PlayTracks(albumTracks, g.Title);
        LoadArt(art, g.First, 160);

        // columns is kept at 1 or more to avoid dividing by zero. half is rounded up, so rows fill
        // each column top to bottom: 10 rows over 3 columns gives half = 4, and the columns hold
        // 4, 4 and 2 rows.
        int columns = Math.Max(1, _albumColumns);
        int half = (int)Math.Ceiling(g.Rows.Count / (double)columns);
        var tracks = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        for (int c = 0; c < columns; c++) tracks.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        for (int c = 0; c < columns; c++)
        {
            // Only the columns before the last get a 14-pixel right gap.
            var column = new StackPanel { Margin = new Thickness(0, 0, c < columns - 1 ? 14 : 0, 0) };
            // Numbering continues across columns: with half = 4, column 1 starts at c*half = 4 and
            // its first line gets ++position = 5.
            int position = c * half;
            foreach (var r in g.Rows.Skip(c * half).Take(half))
                column.Children.Add(TrackLine(r, ++position));
            tracks.Children.Add(Place(column, c));
        }

        // Math.Round rounds halves to even, so 2550 s gives 42.5 and shows as "42 min", while 2530
        // s gives 42.17, also "42 min".
        var meta = Small($"{Math.Round(g.Seconds / 60.0)} min");
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(28, 14, 20, 22),
            Children =
            {
                Place(cover, 0),
                Place(new StackPanel
                {
                    Margin = new Thickness(22, 0, 0, 0),
                    Children =
                    {
                        new DockPanel
                        {
                            // The minute count is docked right first, so the title gets the
                            // remaining width and is cut with an ellipsis instead of pushing the
                            // minutes out.
                            Children =
                            {
                                Dock(meta, Avalonia.Controls.Dock.Right),
                                new TextBlock { Text = g.Title, FontSize = 17, FontWeight = FontWeight.SemiBold,
                                                TextTrimming = TextTrimming.CharacterEllipsis },
                            }
                        },
                        Small(g.Sub, 0.55),
                        tracks,
                    }
                }, 1),
            }
        };
    }

    private Control TrackLine(Row r, int posInAlbum)
    {
        // When the tag has no track number, the line falls back to its position in the album
        // block.
        string number = (r.Track.TrackNumber ?? posInAlbum).ToString();
        var num = new TextBlock
        {
            Text = number, Opacity = 0.45, TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        var title = new TextBlock { Text = r.Track.Title, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center };
        var len = new TextBlock { Text = r.Track.Length, Opacity = 0.45, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,*,Auto"),
            Children = { Place(num, 0), Place(title, 1), Place(len, 2) }
        };
        ShowComment(title, r.Track);
        // A transparent background, unlike no background, makes the whole border respond to the
        // pointer, not just its text.
        var line = new Border
        {
            Child = grid,
            Padding = new Thickness(6, 3),
            CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The line is painted now for the current track, and the registered callback repaints it
        // when the playing state changes.
        Paint(line, r.Track == _player.NowPlaying);
        RegisterMark(r.Track, on => Paint(line, on));
        // Blocks are rebuilt as new controls, so reference equality on the track carries the
        // selection over to the new Border.
        if (ReferenceEquals(r.Track, _selectedTrack))
        {
            line.Background = Selected;
            _selectedRow = line;
        }

        // Hover effects skip the selected row so they never overwrite its highlight.
        line.PointerEntered += (_, _) => { if (!ReferenceEquals(line, _selectedRow)) line.Background = Hover; };
        line.PointerExited += (_, _) => { if (!ReferenceEquals(line, _selectedRow)) line.Background = Brushes.Transparent; };
        // Every press selects the line, and a second press within the double-click interval also
        // starts playback.
        line.PointerPressed += (_, e) => { Select(line, r.Track); if (e.ClickCount >= 2) Play(r.Index); };
        line.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            var track = r.Track;
            // A one-item list lets a single track use the same queue methods as whole albums.
            var on = new List<Track> { track };
            var menu = new ContextMenu();
            menu.Items.Add(Item("Play now", () => Play(r.Index)));
            menu.Items.Add(Item("Play next", () => QueueNext(on, track.Title)));
            menu.Items.Add(Item("Add to queue", () => QueueEnd(on, track.Title)));
            var pl = new MenuItem { Header = "Add to playlist" };
            FillAddMenu(pl, [track.Id]);
            menu.Items.Add(pl);
            menu.Items.Add(Item("Play next in playlist", () => PlaylistNext(SelectedPlaylist, track)));
            menu.Items.Add(Item("Remove from playlist", () => RemoveFromPlaylist(SelectedPlaylist, r)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Remove", () => _ = RemoveTrack(track)));
            menu.Open(line);
        };
        return line;
    }

    /// <summary>
    /// The old row is reset only when it is a different control, so pressing the selected line
    /// again keeps its highlight.
    /// </summary>
    private void Select(Border line, Track t)
    {
        if (_selectedRow is not null && !ReferenceEquals(_selectedRow, line))
            _selectedRow.Background = Brushes.Transparent;
        _selectedRow = line;
        _selectedTrack = t;
        line.Background = Selected;
    }

    private Control FlatRow(Row r)
    {
        // These column widths match TrackHeadings, so the cells line up under the headings.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,3*,2*,2*,130") };
        // Bpm 127.6 with HasTempo set shows "128 BPM". Without a tempo, a null Bpm shows "…" and
        // any other value shows "no beat".
        var tempo = r.Track.HasTempo ? $"{r.Track.Bpm:0} BPM"
                  : r.Track.Bpm is null ? "…" : "no beat";
        // Tempo is shown only when the current ordering uses it. Then it is joined with the length
        // when one exists, for example "128 BPM · 3:45", or shown alone when the length is empty.
        var info = !ListOrdering.UsesTempo(_order) ? r.Track.Length
                 : r.Track.Length.Length > 0 ? tempo + " · " + r.Track.Length : tempo;
        // Index is zero-based, so it is shown plus one. The number and info cells are dimmed to
        // 0.45, the title stays at full opacity, and artist and album sit at 0.75. Only the info
        // cell is right-aligned.
        var cells = new[] { (r.Index + 1).ToString(), r.Track.Title, r.Track.Artist,
                            r.Track.Album, info }.Select((s, i) => new TextBlock
        {
            Text = s, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 10, 0),
            Opacity = i == 0 || i == 4 ? 0.45 : i == 1 ? 1 : 0.75,
            TextAlignment = i == 4 ? TextAlignment.Right : TextAlignment.Left,
        }).ToArray();
        for (int i = 0; i < cells.Length; i++) grid.Children.Add(Place(cells[i], i));
        // cells[1] is the title cell.
        ShowComment(cells[1], r.Track);
        // Flat rows get only the now-playing paint, applied to the grid itself; they have no hover
        // or selection handling.
        Paint(grid, r.Track == _player.NowPlaying);
        RegisterMark(r.Track, on => Paint(grid, on));
        return grid;
    }

    /// <summary>Note marker for tracks with a comment; hover
    ///  shows the comment itself.</summary>
    private static void ShowComment(TextBlock title, Track t)
    {
        // With an empty comment the title stays plain text and gets no tooltip.
        if (t.Comment.Length == 0) return;
        // Setting Inlines replaces the plain text with the title plus a smaller, coloured marker
        // run.
        title.Inlines = new InlineCollection
        {
            new Run(t.Title),
            new Run("  ✎") { Foreground = CommentMark, FontSize = 11 },
        };
        ToolTip.SetTip(title, t.Comment);
    }

    /// <summary>
    /// Shares FlatRow's column definitions, and the last heading comes from the _timeHeading field
    /// rather than a fixed label.
    /// </summary>
    private Control TrackHeadings() => new Grid
    {
        Margin = new Thickness(40, 4, 32, 4),
        ColumnDefinitions = new ColumnDefinitions("34,3*,2*,2*,130"),
        Children =
        {
            Place(Small("#"), 0),
            Place(Small("Title"), 1), Place(Small("Artist"), 2), Place(Small("Album"), 3),
            Place(_timeHeading, 4),
        }
    };
}
