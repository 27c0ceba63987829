/*
 * Builds the track list and the right-click menus of the player window, and runs its playlist,
 * folder and library dialogs. ShowRows filters the shown tracks by the search text into _visible
 * and renders them either as album groups or as plain rows. Row indices point into _visible, which
 * Play and the track menu also read, so they stay valid only until _visible is rebuilt. Each menu
 * is built new on every request, and its items close over the rows or playlist they were made for.
 * Those items call the store and then refresh the navigator or the shown list, and dialog results
 * or callbacks reset _shown where the old selection may no longer apply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MusicPlayer.Core;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.App;

/// <summary>The player: a playlist browser on the left and the tracks on the right.</summary>
sealed partial class MainWindow : Window
{
    void ShowRows()
    {
        // A null or blank filter becomes empty, which keeps every track; otherwise the match is a
        // case-insensitive substring over title, artist and album joined by spaces, so "beat"
        // matches an artist "The Beatles".
        var filter = _filter.Text?.Trim() ?? "";
        _visible = [.. _shownTracks.Where(t => filter.Length == 0
            || $"{t.Title} {t.Artist} {t.Album}".Contains(filter, StringComparison.CurrentCultureIgnoreCase))];

        // Each row's index is its position in the filtered _visible list, not in _shownTracks,
        // which is what Play(row.Index) expects.
        var rows = _visible.Select((t, i) => new Row(t, i)).ToList();
        // The playing marks and the selection referred to the old row objects, so both are dropped
        // when the rows are rebuilt.
        _playingMarks.Clear();
        _selectedRow = null;

        // Album tiles need both the setting and an order that keeps albums together; otherwise
        // tracks are shown, and the view check marks follow the view actually used rather than the
        // setting.
        var asAlbums = _settings.AlbumView && _order.KeepsAlbums();
        _viewAlbums.IsChecked = asAlbums;
        _viewTracks.IsChecked = !asAlbums;
        _albums.IsVisible = asAlbums;
        _tracks.IsVisible = _trackHeadings.IsVisible = !asAlbums;

        if (asAlbums)
        {
            // Before the first layout Bounds.Width is 0, so the width is estimated from the window
            // width minus 250 and TrackColumnWidth.
            _albumColumns = ColumnsFor(_albums.Bounds.Width > 0 ? _albums.Bounds.Width : Width - 250 - TrackColumnWidth);
            // The other list's ItemsSource is cleared so only the visible control holds the rows.
            _albums.ItemsSource = Group(rows);
            _tracks.ItemsSource = null;
        }
        else
        {
            _tracks.ItemsSource = rows;
            _albums.ItemsSource = null;
        }
    }

    /// <summary>
    /// Groups consecutive rows that share an album key, so an album split by the sort order gives
    /// separate groups: keys A, A, B, A yield three groups of 2, 1 and 1 rows.
    /// </summary>
    static List<AlbumGroup> Group(List<Row> rows)
    {
        var groups = new List<AlbumGroup>();
        List<Row>? current = null;
        string? currentKey = null;
        foreach (var row in rows)
        {
            var key = Artwork.AlbumKey(row.Track);
            // The null check starts the first group even when the first key is null and so equals
            // the initial currentKey.
            if (key != currentKey || current is null)
            {
                current = [];
                currentKey = key;
                // The group is made while its list is still empty, and rows are added to that list
                // afterwards.
                groups.Add(MakeGroup(current));
            }
            current.Add(row);
        }
        // Each group is made again from its Rows once every run is complete.
        return [.. groups.Select(g => MakeGroup(g.Rows))];
    }

    void Play(int index)
    {
        // With nothing visible there is no list to start from, so the call does nothing.
        if (_visible.Count == 0) return;
        _player.Play(_visible, index);
        // Up next belongs to what is playing now, not to the selection.
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshUpNext, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Expects at least one row: the first row decides the album, the start of "Play from here" and
    /// the file that is revealed.
    /// </summary>
    void TrackMenu(List<Row> rows, Control anchor)
    {
        var ids = rows.Select(r => r.Track.Id).ToList();
        // The album is taken from the filtered _visible list, so with a search active only
        // matching tracks of that album are played or added.
        var album = _visible.Where(t => Artwork.AlbumKey(t) == Artwork.AlbumKey(rows[0].Track)).ToList();

        var menu = new ContextMenu();
        var picked = rows.Select(r => r.Track).ToList();
        // The menu label is the track's title for a single pick, otherwise a track count.
        var what = picked.Count == 1 ? picked[0].Title : Count(picked.Count, "track");
        menu.Items.Add(Item("Play from here", () => Play(rows[0].Index)));
        menu.Items.Add(Item("Play next", () => QueueNext(picked, what)));
        menu.Items.Add(Item("Add to queue", () => QueueEnd(picked, what)));
        // Album entries appear only when the album has more than one visible track.
        if (album.Count > 1) menu.Items.Add(Item("Play this album", () => PlayTracks(album, album[0].Album)));
        menu.Items.Add(new Separator());

        var addMenu = new MenuItem { Header = rows.Count == 1 ? "Add track to playlist" : $"Add {rows.Count} tracks to playlist" };
        FillAddMenu(addMenu, ids);
        menu.Items.Add(addMenu);

        if (album.Count > 1)
        {
            var addAlbum = new MenuItem { Header = "Add album to playlist" };
            FillAddMenu(addAlbum, album.Select(t => t.Id).ToList());
            menu.Items.Add(addAlbum);
        }

        if (_shown is CustomPlaylist custom)
            menu.Items.Add(Item("Remove from this playlist", () =>
            {
                // Every entry in _shownTracks equal to a picked track is left out, and the
                // remaining order is saved as the playlist's new contents.
                var drop = rows.Select(r => r.Track).ToHashSet();
                _store.SetPlaylistTracks(custom.Id, _shownTracks.Where(t => !drop.Contains(t)).Select(t => t.Id));
                Show(custom);
                Done("Removed " + Count(drop.Count, "track") + " from " + custom.Name);
            }));

        // Moving works on positions in _shownTracks, so within a custom playlist it is offered
        // only in the saved order, where those positions match the stored ones.
        if (rows.Count == 1 && CanMoveTracks && (_shown is not CustomPlaylist || _order == ListOrder.AsIs))
        {
            var track = rows[0].Track;
            // For the first of five tracks (at 0), only Down and To the bottom are added.
            var at = _shownTracks.IndexOf(track);
            var move = new MenuItem { Header = "Move" };
            if (at > 0) move.Items.Add(Item("Up", () => MoveTrackTo(track, at - 1)));
            if (at < _shownTracks.Count - 1) move.Items.Add(Item("Down", () => MoveTrackTo(track, at + 1)));
            if (at > 0) move.Items.Add(Item("To the top", () => MoveTrackTo(track, 0)));
            if (at < _shownTracks.Count - 1) move.Items.Add(Item("To the bottom", () => MoveTrackTo(track, _shownTracks.Count)));
            // A list with a single track yields no move entries, so the empty Move submenu is left
            // out.
            if (move.Items.Count > 0) menu.Items.Add(move);
        }

        if (rows.Count == 1)
        {
            var track = rows[0].Track;
            menu.Items.Add(Item(track.Comment.Length == 0 ? "Add comment…" : "Edit comment…", async () => await EditComment(track)));
        }

        menu.Items.Add(Item("Show file location", () => RevealFile(rows[0].Track.Path)));

        menu.Open(anchor);
    }

    /// <summary>
    /// Adds one entry per custom playlist, then "New playlist…"; each entry adds the same ids list.
    /// </summary>
    void FillAddMenu(MenuItem parent, List<long> ids)
    {
        foreach (var p in _store.Playlists().OfType<CustomPlaylist>())
        {
            parent.Items.Add(Item(p.Name, () =>
            {
                _store.AddToPlaylist(p.Id, ids);
                Done("Added " + Count(ids.Count, "track") + " to " + p.Name);
            }));
        }
        parent.Items.Add(Item("New playlist…", async () => await NewPlaylist(ids)));
    }

    /// <summary>A folder's tracks include its subfolders when the setting says so.</summary>
    List<Track> TracksOf(Playlist p)
    {
        // The flag is set on the playlist object before each read, so a changed setting applies
        // the next time tracks are read.
        if (p is FolderPlaylist folder) folder.IncludeSubfolders = _settings.IncludeSubfolders;
        return p.Tracks(_store);
    }

    void NavigatorMenu(ContextRequestedEventArgs e)
    {
        // Only non-header nodes that carry a playlist get this menu; for anything else the event
        // is left unhandled.
        if (e.Source is not Control { DataContext: SideNode { IsHeader: false, Playlist: { } p } }) return;
        e.Handled = true;
        PlaylistMenu(p).Open(_tree);
    }

    ContextMenu PlaylistMenu(Playlist p)
    {
        var menu = new ContextMenu();
        var splitFolder = false;
        // A folder gets two play choices instead of one when its own tracks differ in number from
        // a FolderPlaylist left at its default subfolder setting.
        if (p is FolderPlaylist { } fold)
        {
            // This own-tracks list is read once when the menu is built and is the list "this
            // folder only" plays, while "everything" reads the tracks again on click.
            var here = new FolderPlaylist(fold.Folder, fold.Name) { IncludeSubfolders = false }.Tracks(_store);
            var all = new FolderPlaylist(fold.Folder, fold.Name).Tracks(_store).Count;
            if (here.Count != all)
            {
                menu.Items.Add(Item("Play everything (with subfolders)", () => PlayTracks(OrderedTracks(fold, new FolderPlaylist(fold.Folder, fold.Name).Tracks(_store)), fold.Name + " and its subfolders")));
                var thisFolderOnly = Item(here.Count == 0 ? "Play this folder only (no tracks of its own)"
                    : "Play this folder only (" + Count(here.Count, "track") + ")", () => PlayTracks(OrderedTracks(fold, here), fold.Name + " (this folder only)"));
                // The entry stays visible but disabled when the folder has no tracks of its own.
                thisFolderOnly.IsEnabled = here.Count > 0;
                menu.Items.Add(thisFolderOnly);
                splitFolder = true;
            }
        }
        // Play, Play next and Add to queue read TracksOf through OrderedTracks, so the subfolder
        // setting decides what plays, in the list's order.
        if (!splitFolder) menu.Items.Add(Item("Play", () => PlayTracks(OrderedTracks(p), p.Name)));
        menu.Items.Add(Item("Play next", () => QueueNext(OrderedTracks(p), p.Name)));
        menu.Items.Add(Item("Add to queue", () => QueueEnd(OrderedTracks(p), p.Name)));

        // Rule editing, like renaming and deleting, is offered for smart playlists only when their
        // Id is above 0.
        if (p is SmartPlaylist sp && p.Id > 0)
            menu.Items.Add(Item("Edit rules…", async () => await EditSmart(sp)));

        if (p is CustomPlaylist importInto)
            menu.Items.Add(Item("Import playlist file…", async () => await ImportPlaylist(importInto)));
        menu.Items.Add(Item("Export as ZIP (music + track list)…", async () => await ExportZip(p)));

        if (p is CustomPlaylist or SmartPlaylist { Id: > 0 })
        {
            menu.Items.Add(Item("Rename…", async () =>
            {
                // A cancelled or blank name leaves the playlist unchanged; otherwise the name is
                // saved trimmed.
                var name = await NamePrompt.Ask(this, "Rename playlist", p.Name);
                if (string.IsNullOrWhiteSpace(name)) return;
                _store.RenamePlaylist(p.Id, name.Trim());
                // When Same matches the renamed playlist with _shown, _shown is cleared before the
                // navigator is rebuilt.
                if (Same(p, _shown)) _shown = null;
                RefreshNavigator();
                Done("Renamed to " + name.Trim());
            }));
            menu.Items.Add(Item("Delete…", async () =>
            {
                if (!await NamePrompt.Confirm(this, $"Delete the playlist \"{p.Name}\"? The music files aren't touched.", "Delete", true))
                    return;
                _store.DeletePlaylist(p.Id);
                if (Same(p, _shown)) _shown = null;
                RefreshNavigator();
                Done("Deleted playlist " + p.Name);
            }));
        }

        if (p is FolderPlaylist fp)
        {
            menu.Items.Add(Item("Open folder", () => RevealFile(fp.Folder)));
            // Removal is offered only when the folder is itself a library root, compared
            // case-insensitively and ignoring trailing slashes, so "D:\Music\" matches "d:\music".
            if (_store.Roots().Any(r => string.Equals(r.TrimEnd('\\', '/'), fp.Folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
                menu.Items.Add(Item("Remove from library…", async () =>
                {
                    if (!await NamePrompt.Confirm(this, $"Stop using {fp.Folder}? Its tracks leave the library; the files aren't touched.", "Remove", true))
                        return;
                    _store.RemoveRoot(fp.Folder);
                    // _shown is cleared whatever was shown, since any shown list may have held
                    // tracks from the removed root.
                    _shown = null;
                    RefreshNavigator();
                    Done("Removed " + fp.Folder + " from the library");
                }));
            menu.Items.Add(Item("Manage music folders…", async () => await ManageLibrary()));
        }
        return menu;
    }

    /// <summary>
    /// On Windows, Explorer opens a folder, or opens a file's folder with the file selected. On
    /// macOS, open -R reveals a file and a plain open shows a folder. Other systems get no action,
    /// and any exception is swallowed, so a failure shows nothing.
    /// </summary>
    static void RevealFile(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", Directory.Exists(path) ? "\"" + path + "\"" : "/select,\"" + path + "\"");
            else if (OperatingSystem.IsMacOS())
            {
                var open = new ProcessStartInfo("open");
                if (!Directory.Exists(path)) open.ArgumentList.Add("-R");
                open.ArgumentList.Add(path);
                Process.Start(open);
            }
        }
        catch
        {
        }
    }

    async Task AddFolder()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose a music folder", AllowMultiple = false });
        // A cancelled picker or a folder without a local path ends the call.
        if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
        // The store either refuses the folder, naming the library root that already contains it,
        // or adds it and reports the existing folders it covers.
        var (added, blocker, covers) = _store.AddRootSmart(path);
        if (!added)
        {
            Say(path + " is already in the library (inside " + blocker + ")", true);
            return;
        }
        // The message counts the covered folders, and the scan then runs in the background after
        // the navigator is refreshed.
        Say(covers.Count > 0 ? $"Adding {path} (includes {Count(covers.Count, "folder")} already in the library)…"
            : "Adding " + path + "…");
        RefreshNavigator();
        StartBackgroundScan();
    }

    /// <summary>The heavy editing tools. Playback and scanning stop while they move files;
    /// the library is refreshed when they finish.</summary>
    async Task OpenLibraryTools()
    {
        // The first callback runs before files are moved and the second after; both are posted to
        // the UI thread, so the player, the scan and the view are touched only there.
        await new LibraryTools(_store, _settings, () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _player.Stop();
            _background.Cancel();
            Say("Library tools are moving files: playback paused");
        }), () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A shown folder that no longer exists is dropped before the navigator is rebuilt, so
            // the view isn't refreshed from a missing path.
            if (_shown is FolderPlaylist f && !Directory.Exists(f.Folder)) _shown = null;
            RefreshNavigator();
            if (_shown is not null) Show(_shown);
            StartBackgroundScan();
            Done("Library tools finished; the library has been refreshed");
        })).ShowDialog(this);
    }

    async Task ManageLibrary()
    {
        // Adding a folder refreshes the navigator and starts a scan; a removal clears _shown
        // before the refresh, since the shown list may have depended on that folder.
        await new LibraryWindow(_store, added => { RefreshNavigator(); StartBackgroundScan(); }, () =>
        {
            _shown = null;
            RefreshNavigator();
        }, StartBackgroundScan).ShowDialog(this);
    }

    async Task NewPlaylist(List<long>? withTracks)
    {
        var name = await NamePrompt.Ask(this, "New playlist", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var playlist = _store.CreatePlaylist(name.Trim());
        // A null track list creates an empty playlist and changes the confirmation message.
        if (withTracks is not null) _store.AddToPlaylist(playlist.Id, withTracks);
        RefreshNavigator();
        Done(withTracks is null ? "Created playlist " + playlist.Name : "Created " + playlist.Name + " with " + Count(withTracks.Count, "track"));
    }

    /// <summary>Imports one or more playlist files. Given a playlist, the tracks join it;
    /// otherwise each file becomes a playlist of its own named after the file. Paths that
    /// don't resolve are left out and listed afterwards.</summary>
    async Task ImportPlaylist(CustomPlaylist? into)
    {
        // Several files can be picked only when importing as new playlists; importing into a
        // playlist takes one file.
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = into is null ? "Import playlists" : "Import into " + into.Name,
            AllowMultiple = into is null,
            FileTypeFilter = [new FilePickerFileType("Playlists") { Patterns = PlaylistImport.Extensions.Select(e => "*" + e).ToList() }, FilePickerFileTypes.All]
        });
        // Picked items without a local path are dropped, and an empty result ends the import.
        var files = picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (files.Count == 0) return;
        Say("Importing " + Path.GetFileName(files[0]) + (files.Count > 1 ? $" and {files.Count - 1} more" : "") + "…");

        int found = 0, total = 0, added = 0;
        var missing = new List<string>();
        CustomPlaylist? last = null;
        foreach (var file in files)
        {
            List<PlaylistImport.Entry> entries;
            PlaylistImport.Result result;
            try
            {
                // Reading and resolving run off the UI thread; a file that fails is reported and
                // skipped, and its entries don't count toward the totals.
                entries = await Task.Run(() => PlaylistImport.Read(file));
                result = await Task.Run(() => PlaylistImport.Resolve(entries, _store, file));
            }
            catch (Exception ex) { Say("Couldn't read " + Path.GetFileName(file) + ": " + ex.Message, true); continue; }
            total += entries.Count;
            found += result.Found.Count;
            added += result.AddedToLibrary;
            // When several files are imported, each missing entry is prefixed with its file's name
            // so the report shows where it came from.
            missing.AddRange(result.Missing.Select(m => files.Count > 1 ? Path.GetFileName(file) + ": " + m : m));
            // A file with no resolved tracks creates no playlist.
            if (result.Found.Count == 0) continue;

            // Without a target, each file becomes a new playlist named after the file without its
            // extension, so "Road trip.m3u" becomes "Road trip".
            var target = into ?? _store.CreatePlaylist(Path.GetFileNameWithoutExtension(file));
            _store.AddToPlaylist(target.Id, result.Found.Select(t => t.Id));
            last = target;
        }

        // No target was ever filled, because there were no entries, every file failed or nothing
        // resolved; a total of 0 gives the "no tracks" message.
        if (last is null)
        {
            Say(total == 0 ? "No tracks in that playlist file" : "None of the " + Count(total, "track") + " could be found in your library", true);
            if (missing.Count > 0) await NamePrompt.Report(this, "Import playlist", "None of these could be found in your library:", missing);
            return;
        }
        _shown = last;
        RefreshNavigator();
        Show(last);
        // The wording is "into" the given playlist, "as" the single new playlist's name, or "as" a
        // count of playlists for several files.
        var destination = into is not null ? "into " + last.Name : files.Count == 1 ? "as " + last.Name : "as " + Count(files.Count, "playlist");
        Done($"Imported {found:N0} of {Count(total, "track")} {destination}" + (added > 0 ? $" ({added} added to the library)" : ""));
        if (missing.Count > 0)
            await NamePrompt.Report(this, "Import playlist", $"{found:N0} of {Count(total, "track")} imported. These {missing.Count} couldn't be found on this computer (moved, deleted, or on a drive that isn't plugged in):", missing);
    }

    async Task EditSmart(SmartPlaylist? existing)
    {
        var saved = await new SmartEditor(existing, _store).ShowDialog<SmartPlaylist?>(this);
        // A null result means the editor was closed without saving.
        if (saved is null) return;
        _shown = saved;
        RefreshNavigator();
        Show(saved);
        // The match count is read from _shownTracks after Show(saved) has run for the saved
        // playlist.
        Done($"Saved {saved.Name}: {Count(_shownTracks.Count, "track")} match");
    }

    /// <summary>The playlist on screen, when it is one of yours.</summary>
    CustomPlaylist? SelectedPlaylist => _shown as CustomPlaylist;

    /// <summary>Moves the track in the playlist to just after the song playing now, so the
    /// playlist reaches it next.</summary>
    void PlaylistNext(CustomPlaylist? p, Track t)
    {
        if (p is null) { Say("Open one of your playlists first"); return; }
        var tracks = p.Tracks(_store);
        var at = _player.NowPlaying is { } now && now != t ? tracks.IndexOf(now) + 1 : 0;
        if (at > tracks.IndexOf(t)) at--;
        _store.SetPlaylistTracks(p.Id, ListOrdering.Move(tracks, t, at));
        Show(p);
        Done(t.Title + " comes next in " + p.Name);
    }

    void RemoveFromPlaylist(CustomPlaylist? p, Row r)
    {
        if (p is null) { Say("Open one of your playlists first"); return; }
        _store.SetPlaylistTracks(p.Id, p.Tracks(_store).Where(t => t != r.Track).Select(t => t.Id));
        Show(p);
        Done("Removed " + r.Track.Title + " from " + p.Name);
    }

    /// <summary>Takes the track out of the library and its playlists; the file stays.</summary>
    async Task RemoveTrack(Track t)
    {
        if (!await NamePrompt.Confirm(this, $"Remove \"{t.Title}\" from the library? It also leaves any playlists. The file isn't touched.", "Remove", true))
            return;
        _store.RemoveTrack(t);
        if (_shown is not null) Show(_shown);
        Done("Removed " + t.Title + " from the library");
    }

    /// <summary>Asks the site for a newer version and says so when there is one. Asked for by hand
    /// (notify), it skips the weekly wait and also says when there is nothing newer, or, when the
    /// check time stayed as it was, that the site couldn't be reached.</summary>
    async Task CheckForUpdate(bool notify = false)
    {
        var lastCheck = _settings.LastUpdateCheck;
        _update = await Updates.CheckAsync(_settings, force: notify);
        if (_update is not null) Say($"Version {_update.Version} is out: {_update.Page}", sticky: true);
        else if (notify && _settings.LastUpdateCheck == lastCheck) Say("Couldn't reach the update site to check for a newer version", error: true);
        else if (notify) Done("You have the newest version (" + Help.Version + ")");
    }
}
