/*
 * Handles the main window's actions on tracks, lists, the play queue and settings, and reports
 * each outcome in one status line. Track notes are saved to the library store and shown in the
 * now-playing panel. A list's ZIP export uses the same track order as the list on screen and runs
 * the copy on a worker task, sending progress back to the status line. The up-next panel is
 * rebuilt from the player's upcoming entries each time the track changes. Every queue row shares
 * one set of drag fields, and every reorder ends in `_player.Move`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using MusicPlayer.Core;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;
using Track = MusicPlayer.Core.Library.Track;

namespace MusicPlayer.App;

internal sealed partial class MainWindow : Window
{
    private async Task EditComment(Track t)
    {
        // A null answer means the prompt was dismissed. The text is trimmed and compared with the
        // old note, so an unchanged note is not saved again.
        var entered = await NamePrompt.Ask(this, "Comment: " + t.Title, t.Comment,
            "Your note on this track (only in Semplice's library, not written into the file). It goes into the track list when you export a playlist.", multiline: true);
        if (entered == null) return;
        var text = entered.Trim();
        if (text == t.Comment) return;
        var old = t.Comment;
        t.Comment = text;
        // If the save fails, the old note is put back, the error is reported and the method
        // returns before any panel or list is updated.
        try { _store.Save(t); }
        catch (Exception ex) { t.Comment = old; Say("Comment not saved: " + ex.Message, error: true); return; }
        // The now-playing panel shows the note only for the track playing now. An empty note hides
        // the panel entirely.
        if (t == _player.NowPlaying)
        {
            _npComment.Text = text;
            _npComment.IsVisible = text.Length > 0;
        }
        // Re-shows the list that is open, so what it displays matches the changed note.
        if (_shown is not null) Show(_shown);
        Done(text.Length == 0 ? "Comment removed from " + t.Title : "Comment saved on " + t.Title);
    }

    /// The tracks of a list in the order it's (or would be) shown in; given tracks (a folder with
    /// or without its subfolders) are put in that list's order.
    private List<Track> OrderedTracks(Playlist p, List<Track>? tracks = null)
    {
        tracks ??= TracksOf(p);
        var key = ListKey(p);
        var order = _settings.ListOrders.GetValueOrDefault(key);
        // A Mine order uses the user's saved arrangement when one exists. Without one it falls
        // back to RecentlyAdded. The other orders take `_mixSeed`, so a seeded mix gives the same
        // sequence as the list on screen while the seed stays the same.
        return order == ListOrder.Mine && _settings.MyOrders.TryGetValue(key, out var mine)
            ? ListOrdering.ApplyMine(tracks, mine)
            : ListOrdering.Apply(tracks, order == ListOrder.Mine ? ListOrder.RecentlyAdded : order, _mixSeed);
    }

    /// Writes a list's tracks, in their shown order, into a ZIP the user picks.
    private async Task ExportZip(Playlist p)
    {
        var tracks = OrderedTracks(p);
        // An empty list is rejected before the file picker opens.
        if (tracks.Count == 0) { Say(p.Name + " has no tracks to export", error: true); return; }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export " + p.Name + " as ZIP",
            SuggestedFileName = PlaylistExport.SafeName(p.Name, "Playlist") + ".zip",
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("ZIP folder") { Patterns = ["*.zip"] }],
        });
        // Returns quietly when the picker is cancelled or the chosen file has no local path.
        if (file?.TryGetLocalPath() is not { } destination) return;

        // Each path counts once, so a file listed twice is not counted twice. A file whose size
        // can't be read adds 0. Dividing by 1048576 turns bytes into MB, so 5,242,880 bytes shows
        // as "5 MB".
        var total = tracks.DistinctBy(t => t.Path).Sum(t => { try { return new FileInfo(t.Path).Length; } catch { return 0L; } });
        Say($"Exporting {p.Name} ({Count(tracks.Count, "track")}, {total / 1048576.0:N0} MB)…", sticky: true);
        // `Progress<T>` captures the window thread's synchronization context, so counts reported
        // from the worker reach `Say` on that thread.
        var progress = new Progress<int>(n => Say($"Exporting {p.Name}: {n:N0} of {tracks.Count:N0}…", sticky: true));
        try
        {
            // `Task.Run` keeps the window responsive while the files are written.
            var result = await Task.Run(() => PlaylistExport.Write(destination, p.Name, tracks, progress));
            await Task.Delay(50); // let the last progress line paint before the outcome
            Done($"Exported {Count(result.Exported, "track")} of {p.Name} to {Path.GetFileName(destination)} ({result.Bytes / 1048576.0:N0} MB)");
            // The outcome message comes first. Unreadable tracks are then listed in a dialog.
            if (result.Skipped.Count > 0)
                await NamePrompt.Report(this, "Export as ZIP", $"{result.Exported:N0} exported. These {result.Skipped.Count} couldn't be read, so they were left out:", result.Skipped);
        }
        catch (Exception ex) { Say("Export of " + p.Name + " failed: " + ex.Message, error: true); }
    }

    private void OnTrackChanged()
    {
        var t = _player.NowPlaying;
        _barTitle.Text = t?.Title ?? "";
        _barArtist.Text = t?.Artist ?? "";

        _npTitle.Text = t?.Title ?? "Nothing playing";
        _npTitle.Opacity = t is null ? 0.5 : 1;
        _npArtist.Text = t?.Artist ?? "";
        // Joins album and year with " · " and drops any blank part, so a track with a year but no
        // album shows only the year.
        _npAlbum.Text = t is null ? "" : string.Join(" · ", new[] { t.Album, t.Year?.ToString() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        _npComment.Text = t?.Comment ?? "";
        _npComment.IsVisible = !string.IsNullOrEmpty(t?.Comment);

        LoadArt(_barArt, t, 160);
        LoadArt(_npArt, t, 600);

        Title = t is null ? "Semplice" : t.Display + " – Semplice";
        ShowSongPopup(t);

        // `_playingMarks` holds callbacks that switch a track's playing indicator. The old track
        // is unmarked and the new one marked. `_marked` remembers which track to unmark next time,
        // and is null when nothing plays.
        if (_marked is not null && _playingMarks.TryGetValue(_marked, out var previous))
            foreach (var mark in previous) mark(false);
        if (t is not null && _playingMarks.TryGetValue(t, out var current))
            foreach (var mark in current) mark(true);
        _marked = t;

        RefreshUpNext();
    }

    /// Dragging a queue row reorders it. Grab anywhere on the row;
    /// vertical movement over 6 px starts the drag. The highlighted
    /// row border shows where it'll land.
    private void WireQueueDrag(Border row, Player.Entry entry, int place)
    {
        row.PointerPressed += (_, e) =>
        {
            // Ignores other buttons and repeat clicks, so a double-click reaches `DoubleTapped`
            // and plays the entry.
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed || e.ClickCount > 1) return;
            _dragEntry = entry;
            // Positions are taken relative to `_upNext`, so every row measures against the same
            // origin.
            _dragStart = e.GetPosition(_upNext);
            _dragging = false;
            // Capturing the pointer sends move and release events to this row even while the
            // pointer is over other rows.
            e.Pointer.Capture(row);
        };
        row.PointerMoved += (_, e) =>
        {
            if (!ReferenceEquals(_dragEntry, entry)) return;
            var position = e.GetPosition(_upNext);
            // Movement under 6 px vertically counts as a click, not a drag.
            if (!_dragging && Math.Abs(position.Y - _dragStart.Y) < 6) return;
            if (!_dragging)
            {
                _dragging = true;
                row.Opacity = 0.45;
                row.Cursor = new Cursor(StandardCursorType.DragMove);
            }
            var rows = _upNext.Children.OfType<Border>().ToList();
            // The slot is the gap before the first row whose middle is below the pointer. With the
            // pointer below the middles of rows 0 and 1, the slot is 2, which is the gap above row
            // 2.
            var slot = rows.Count(r => r.Bounds.Y + r.Bounds.Height / 2 < position.Y);
            // Borders are repainted only when the target gap changes.
            if (slot == _dropSlot) return;
            _dropSlot = slot;
            for (int i = 0; i < rows.Count; i++)
                rows[i].BorderBrush = i == slot ? Accent : Brushes.Transparent;
            // At the end slot no row has that index. The last row instead gets a brush that is
            // transparent over its top 90%, so only its bottom edge shows the marker.
            if (slot >= rows.Count && rows.Count > 0) // dropping at the very end
            {
                var last = rows[^1];
                last.BorderBrush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Colors.Transparent, 0), new GradientStop(Colors.Transparent, 0.9), new GradientStop(Color.Parse("#F08A2E"), 0.9) },
                };
            }
        };
        row.PointerReleased += (_, e) =>
        {
            if (!ReferenceEquals(_dragEntry, entry)) return;
            // A release without a drag, or with no slot, is treated as a plain click.
            bool drop = _dragging && _dropSlot >= 0;
            var slot = _dropSlot;
            _dragEntry = null;
            _dragging = false;
            _dropSlot = -1;
            row.Opacity = 1;
            e.Pointer.Capture(null);
            if (!drop) return;
            // The slot is a gap (0 = first) — count the own entry out if it's below it.
            int to = slot > place ? slot - 1 : slot;
            if (to == place) { RefreshUpNext(); return; }
            _player.Move(entry, to);
        };
        // Releasing the capture in the release handler comes after `_dragEntry` is cleared, so
        // that path stops at the guard. Only an unexpected capture loss cancels the drag here.
        row.PointerCaptureLost += (_, _) =>
        {
            if (!ReferenceEquals(_dragEntry, entry)) return;
            _dragEntry = null;
            _dragging = false;
            _dropSlot = -1;
            RefreshUpNext();
        };
    }

    /// The play queue: everything after the track playing now, in order.
    /// The counter next to the heading is what's still ahead.
    private void RefreshUpNext()
    {
        _upNext.Children.Clear();
        // `int.MaxValue` fetches the whole queue, so the count and remaining time cover entries
        // beyond the rows drawn.
        var upcoming = _player.Upcoming(int.MaxValue);
        var remaining = upcoming.Sum(e => e.Track.Seconds);
        // Remaining time of 3600 seconds or more is shown in hours, anything less in minutes.
        _queueTitle.Text = upcoming.Count == 0 ? "UP NEXT" : $"UP NEXT · {upcoming.Count} · {(remaining >= 3600 ? $"{remaining / 3600:0.0} h" : $"{remaining / 60:0} min")}";
        _clearQueue.IsVisible = upcoming.Count > 0;
        // Shuffling needs at least two entries, and clearing needs at least one.
        _shuffleQueue.IsVisible = upcoming.Count > 1;

        // Only `QueueShown` rows are built. The rest are summarized in a single line further down.
        for (int i = 0; i < Math.Min(QueueShown, upcoming.Count); i++)
        {
            var entry = upcoming[i];
            var t = entry.Track;
            // A copy taken per pass, so each row's handlers and menu keep their own position.
            int place = i;
            var art = new Image { Width = 36, Height = 36, Stretch = Stretch.UniformToFill };
            LoadArt(art, t, 160);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(Place(new Border
            {
                Width = 36, Height = 36, Child = art, CornerRadius = new CornerRadius(3),
                ClipToBounds = true, Background = Placeholder,
            }, 0, 0));
            var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = t.Title, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(Small(t.Artist, 0.55));
            row.Children.Add(Place(text, 1, 0));
            row.Children.Add(Place(Small(t.Length, 0.45), 2, 0));
            var line = new Border
            {
                Child = row, Padding = new Thickness(4, 2), CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent, Margin = new Thickness(-4, 0),
                BorderThickness = new Thickness(0, 2, 0, 2), BorderBrush = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Hover highlighting is suppressed while any drag is in progress.
            line.PointerEntered += (_, _) => { if (_dragEntry is null) line.Background = Hover; };
            line.PointerExited += (_, _) => { if (_dragEntry is null) line.Background = Brushes.Transparent; };
            line.DoubleTapped += (_, _) => _player.PlayEntry(entry);
            WireQueueDrag(line, entry, place);
            line.ContextRequested += (_, e) =>
            {
                e.Handled = true;
                var menu = new ContextMenu();
                menu.Items.Add(Item("Play now", () => _player.PlayEntry(entry)));
                // Menu items appear only where they would change the position. "Move to the end"
                // passes `upcoming.Count`, the index past the last entry.
                if (place > 0) menu.Items.Add(Item("Play next", () => _player.Move(entry, 0)));
                if (place > 0) menu.Items.Add(Item("Move up", () => _player.Move(entry, place - 1)));
                if (place < upcoming.Count - 1) menu.Items.Add(Item("Move down", () => _player.Move(entry, place + 1)));
                if (place < upcoming.Count - 1) menu.Items.Add(Item("Move to the end", () => _player.Move(entry, upcoming.Count)));
                menu.Items.Add(Item("Remove from queue", () => { _player.Remove(entry); Done("Removed " + t.Title + " from the queue"); }));
                menu.Open(line);
            };
            ToolTip.SetTip(line, "Drag to move · double-click to play now · right-click for more");
            _upNext.Children.Add(line);
        }

        if (upcoming.Count > QueueShown)
            _upNext.Children.Add(Small($"and {upcoming.Count - QueueShown} more", 0.5));
        if (upcoming.Count == 0)
            _upNext.Children.Add(Small(_player.NowPlaying is null
                ? "Double-click a track or press play on an album."
                : "Nothing after this one.", 0.5));
    }

    private void SetTheme(string name, bool save = true)
    {
        _settings.Theme = name;
        // Any name other than "Light" or "Dark" maps to `ThemeVariant.Default`.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = name switch
            {
                "Light" => ThemeVariant.Light,
                "Dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        if (!save) return; // restoring at startup: no save, no chatter
        _settings.Save();
        Done(name == "System" ? "Theme follows the system" : name + " theme");
    }

    private void SetOrder(PlayOrder order)
    {
        _settings.Order = order;
        // Settings, player and toggle buttons are updated together before the order is saved.
        _player.SetOrder(order);
        UpdateToggles();
        _settings.Save();
        Done(order switch
        {
            PlayOrder.Shuffle => "Shuffling tracks",
            PlayOrder.ShuffleAlbums => "Shuffling albums (each album in order)",
            _ => "Playing in order",
        });
    }

    private void PlayList(Playlist p, Control anchor)
    {
        // A folder rule that can descend into subfolders offers the choice.
        // Otherwise it plays the one meaning there is.
        if (p is not FolderPlaylist folder)
        {
            PlayTracks(OrderedTracks(p), p.Name);
            return;
        }
        // Builds the folder's rule twice, once without and once with subfolders, to compare how
        // many tracks each finds.
        var here = new FolderPlaylist(folder.Folder, folder.Name) { IncludeSubfolders = false };
        var everything = OrderedTracks(folder, new FolderPlaylist(folder.Folder, folder.Name) { IncludeSubfolders = true }.Tracks(_store));
        var onlyHere = here.Tracks(_store);
        // Equal counts mean the subfolders add nothing, so playback starts without offering a
        // menu.
        if (onlyHere.Count == everything.Count) { PlayTracks(everything, folder.Name); return; }
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.Items.Add(Item("Play everything (" + Count(everything.Count, "track") + ")",
            () => PlayTracks(everything, folder.Name + " and its subfolders")));
        var thisFolderOnly = Item(onlyHere.Count == 0 ? "This folder only (no tracks of its own)" : "This folder only (" + Count(onlyHere.Count, "track") + ")",
            () => PlayTracks(OrderedTracks(folder, onlyHere), folder.Name + " (this folder only)"));
        // The option is greyed out when the folder has no tracks of its own.
        thisFolderOnly.IsEnabled = onlyHere.Count > 0;
        flyout.Items.Add(thisFolderOnly);
        flyout.ShowAt(anchor);
    }

    private void PlayTracks(List<Track> tracks, string what)
    {
        // An empty list does nothing and shows no message.
        if (tracks.Count == 0) return;
        // In-order play starts at the first track. Any other order passes -1.
        _player.Play(tracks, startIndex: _settings.Order == PlayOrder.Album ? 0 : -1);
        Say("Playing " + what);
    }

    private void QueueNext(List<Track> tracks, string what)
    {
        _player.PlayNext(tracks);
        Done(what + " will play next");
    }

    private void QueueEnd(List<Track> tracks, string what)
    {
        _player.AddToQueue(tracks);
        Done("Added " + what + " to the queue");
    }

    /// <summary>
    /// Negative input shows "0:00". Example: 125 gives "2:05" and 3725 gives "1:02:05".
    /// </summary>
    private static string Clock(double s) => s < 0 ? "0:00" : TimeSpan.FromSeconds(s).ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");

    /// `sticky` messages stay until the next one; the rest fade out after
    /// a few seconds so stale news doesn't linger.
    private void Say(string text, bool error = false, bool sticky = false)
    {
        _status.Text = text;
        // Clearing the value restores the theme's colour after an earlier error or `Done` turned
        // it red or green.
        if (error) _status.Foreground = Red;
        else _status.ClearValue(TextBlock.ForegroundProperty);
        _status.Opacity = error ? 1 : 0.6;
        // A sticky message sets `default` as its expiry. Otherwise errors stay 10 seconds and
        // other messages 5 seconds. Errors are also written to the log.
        _statusUntil = sticky ? default : DateTime.Now.AddSeconds(error ? 10 : 5);
        if (error) AppSettings.Log(text);
    }

    private void Done(string text)
    {
        // Success messages get a check mark, green text and full opacity, and expire after 5
        // seconds.
        _status.Text = "✓ " + text;
        _status.Foreground = Green;
        _status.Opacity = 1;
        _statusUntil = DateTime.Now.AddSeconds(5);
    }
}
