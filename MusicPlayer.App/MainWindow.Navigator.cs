/*
 * Builds the window's side tree of playlists, smart playlists and music folders, and shows the
 * chosen list in the order kept for it. RefreshNavigator rebuilds the tree from the store and
 * reselects the node whose playlist matches _shown. Show reads that list's order from _settings
 * (ListOrders, plus MyOrders for your own order), fills the header and then calls ShowRows. The
 * order menu and track drags both write to those settings and then call Show again. Three
 * tunnelling pointer handlers share the _flat* fields from press to release, and tempo measuring
 * runs on a background task that posts a redraw back to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.App;

internal sealed partial class MainWindow
{
    private void RefreshNavigator()
    {
        // Everything stored is read once and split by type below; header nodes carry no playlist,
        // so only their children can be shown.
        var all = _store.Playlists();

        var playlists = new SideNode("Playlists", null, true) { IsExpanded = true };
        foreach (var p in all.OfType<CustomPlaylist>())
            playlists.Children.Add(new SideNode(p.Name, p));

        var smart = new SideNode("Smart playlists", null, true) { IsExpanded = true };
        // The built-in smart playlists come first, ahead of the stored ones.
        foreach (var p in BuiltInSmart().Concat(all.OfType<SmartPlaylist>()))
            smart.Children.Add(new SideNode(p.Name, p));

        // The folder tree of the music folders.
        var folders = new SideNode("Folders", null, true) { IsExpanded = true };
        // Maps each folder path to its node, ignoring case, so a subfolder can find its parent; a
        // folder whose parent is not in the map yet goes to the top level, so the nesting depends
        // on Tree yielding a parent before its subfolders.
        var nodeFor = new Dictionary<string, SideNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, depth) in FolderPlaylist.Tree(_store))
        {
            // A top folder is titled by its name; a drive root keeps its path.
            var title = depth == 0
                ? (Path.GetFileName(path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : path)
                : Path.GetFileName(path);
            var node = new SideNode(title, new FolderPlaylist(path, title))
            {
                IsExpanded = depth == 0,
                Tip = depth == 0 ? path : null,
            };
            // A repeated path replaces the earlier entry, so later subfolders attach to the newest
            // node.
            nodeFor[path] = node;
            // A top folder never looks for a parent, even when another top folder contains it.
            var parentPath = depth == 0 ? null : Path.GetDirectoryName(path);
            if (parentPath != null && nodeFor.TryGetValue(parentPath, out var parent))
                parent.Children.Add(node);
            else
                folders.Children.Add(node);
        }

        _tree.ItemsSource = new List<SideNode> { playlists, smart, folders };
        // The empty-state text shows whenever no music folder has been added.
        _empty.IsVisible = _store.Roots().Count == 0;

        // Keep the selection and the list in step with whatever was just
        // changed: the node of the playlist on screen, or the first folder.
        var allNodes = Flatten(_tree.ItemsSource!.Cast<SideNode>()).ToList();
        // Header nodes are skipped because their Playlist is null; only the first match is used.
        var current = allNodes.FirstOrDefault(n =>
            n.Playlist is { } p && _shown is not null && Same(p, _shown));
        if (current != null)
        {
            // Opens every ancestor of the node so the selection is visible in the tree.
            ExpandTo(current, allNodes);
            _tree.SelectedItem = current;
        }
        else if (_shown is null &&
                 allNodes.FirstOrDefault(n => n.Playlist is FolderPlaylist) is { } firstFolder)
            _tree.SelectedItem = firstFolder;
        else if (_shown is null && smart.Children.Count > 0)
            _tree.SelectedItem = smart.Children[0];
    }

    /// <summary>
    /// Depth first, each node before its children, so a parent always comes ahead of its subfolders
    /// in the result.
    /// </summary>
    private static IEnumerable<SideNode> Flatten(IEnumerable<SideNode> nodes)
        => nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    /// <summary>
    /// Walks up one level per call by scanning the whole flat list for the node that holds the
    /// target; it stops at a top node, which no node contains.
    /// </summary>
    private static void ExpandTo(SideNode target, List<SideNode> all)
    {
        foreach (var n in all)
            if (n.Children.Contains(target))
            {
                n.IsExpanded = true;
                ExpandTo(n, all);
            }
    }

    /// <summary>
    /// Folders match by path with an exact, case-sensitive string compare; other playlists need the
    /// same Id and name, because every built-in smart playlist has Id 0 and only its name sets them
    /// apart.
    /// </summary>
    private static bool Same(Playlist a, Playlist b)
        => b is not null && a.GetType() == b.GetType()
           && (a is FolderPlaylist fa && b is FolderPlaylist fb
                ? fa.Folder == fb.Folder
                : a.Id == b.Id && a.Name == b.Name);

    /// <summary>The smart playlists that are always there.</summary>
    private static IEnumerable<SmartPlaylist> BuiltInSmart() =>
    [
        new(0, "Recently added", new SmartRules
        {
            Rules = [new SmartRule { Field = RuleField.Added, Op = RuleOp.InLastDays, Value = "30" }],
            Sort = SmartSort.RecentlyAdded,
        }),
        new(0, "Most played", new SmartRules
        {
            Rules = [new SmartRule { Field = RuleField.PlayCount, Op = RuleOp.AtLeast, Value = "2" }],
            Sort = SmartSort.MostPlayed, Limit = 100,
        }),
        new(0, "Never played", new SmartRules
        {
            Rules = [new SmartRule { Field = RuleField.PlayCount, Op = RuleOp.Is, Value = "0" }],
            Sort = SmartSort.Random, Limit = 200,
        }),
    ];

    private void Show(Playlist p)
    {
        // Set first, because the order helpers, the tempo pass and later calls all read _shown.
        _shown = p;

        // A folder's subfolders go with the toggle now.
        if (p is FolderPlaylist f)
            f.IncludeSubfolders = _settings.IncludeSubfolders;

        // The order this list is shown in is kept per list; a plain playlist
        // defaults to the order you put it in.
        _order = _settings.ListOrders.GetValueOrDefault(ListKey(p));
        if (_order == ListOrder.Mine && !_settings.MyOrders.ContainsKey(ListKey(p)))
            _order = ListOrder.AsIs; // your own order was removed: back to the list's own order
        // The Mine branch can index MyOrders directly, since the check above has just made sure
        // the key exists; other orders go through _mixSeed, so a shuffle stays the same on every
        // redraw until a new seed is drawn.
        _shownTracks = _order == ListOrder.Mine
            ? ListOrdering.ApplyMine(p.Tracks(_store), _settings.MyOrders[ListKey(p)])
            : ListOrdering.Apply(p.Tracks(_store), _order, _mixSeed);
        _orderButton.Content = OrderLabel(p, _order) + " ▾";
        ToolTip.SetTip(_orderButton, "Order of this list (and the order it plays in)");
        _viewAlbums.IsEnabled = ListOrdering.KeepsAlbums(_order); // shuffled orders split albums up
        _timeHeading.Text = ListOrdering.UsesTempo(_order) ? "BPM · Time" : "Time";
        // Tempo is measured only for orders that use it, and only for tracks that still lack a
        // BPM.
        if (ListOrdering.UsesTempo(_order))
            MeasureTempoFor(p, _shownTracks);
        ToolTip.SetTip(_viewAlbums, _viewAlbums.IsEnabled ? null
            : "This order splits albums up, so the list shows as tracks");
        _listTitle.Text = p.Name;
        // Durations of an hour or more switch to hours; for example 2700 seconds shows as "45
        // min".
        var total = _shownTracks.Sum(t => t.Seconds);
        // Folders are counted ignoring case, and the count is shown only for a folder list
        // spanning more than one folder, as happens when subfolders are included.
        var folderCount = _shownTracks.Select(t => t.Folder).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        _listInfo.Text = Count(_shownTracks.Count, "track") + " · " +
            (total >= 3600 ? $"{total / 3600:0.0} h" : $"{total / 60:0} min") +
            (p is FolderPlaylist && folderCount > 1 ? " · " + Count(folderCount, "folder") : "");

        // Only stored smart playlists can be edited; the built-in ones have Id 0.
        _editSmart.IsVisible = p is SmartPlaylist && p.Id > 0;
        _subfolders.IsVisible = p is FolderPlaylist;

        // A missing music folder takes priority over the empty-search message; for any other list
        // the message is hidden.
        if (_store.Roots().Count == 0)
        {
            _empty.Text = "Add a music folder to start (the + at the top left). Every folder in it becomes a playlist.";
            _empty.IsVisible = true;
        }
        else if (p is SearchResults && _shownTracks.Count == 0)
        {
            _empty.Text = "Nothing matches. Hover over the search box for ways to search.";
            _empty.IsVisible = true;
        }
        else
        {
            _empty.IsVisible = false;
        }

        // Draws the rows from _shownTracks and the other state set above.
        ShowRows();
    }

    /// <summary>
    /// Formats a count with its noun; for example 1 gives "1 track" and 1234 gives "1,234 tracks",
    /// with digit grouping taken from the current culture.
    /// </summary>
    private static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n:N0} {what}s";

    /// <summary>The key a list's order is remembered under.</summary>
    private static string ListKey(Playlist p)
        => p switch
        {
            FolderPlaylist f => "folder:" + f.Folder.TrimEnd('\\', '/').ToLowerInvariant(),
            CustomPlaylist c => "playlist:" + c.Id,
            SmartPlaylist s => s.Id > 0 ? "smart:" + s.Id : "smart:" + s.Name,
            _ => "search",
        };

    /// <summary>What the order button's menu shows for the current order.</summary>
    private static string OrderLabel(Playlist p, ListOrder o) => o switch
    {
        ListOrder.AsIs when p is CustomPlaylist => "Playlist order",
        ListOrder.AsIs when p is SmartPlaylist => "Rules' order",
        ListOrder.AsIs when p is SearchResults => "Best match",
        ListOrder.AsIs => "Album order",
        _ => ListOrdering.Label(o),
    };

    /// <summary>
    /// Builds a new menu each time it opens, so the check mark and the entries follow the current
    /// list and order.
    /// </summary>
    private void OrderMenu()
    {
        if (_shown is not { } p)
            return;
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // One entry per ListOrder value, in the enum's declared order.
        foreach (var o in Enum.GetValues<ListOrder>())
        {
            // Your own order only shows up once there is one: to start keeping
            // it, you drag the tracks.
            if (o == ListOrder.Mine && (p is CustomPlaylist || !_settings.MyOrders.ContainsKey(ListKey(p))))
                continue;
            // The padding of five spaces lines up the unchecked entries with the checked one.
            var label = (o == _order ? "✓  " : "     ") + OrderLabel(p, o)
                + (o == ListOrder.Mixed && _order == ListOrder.Mixed ? " (mix again)" : "");
            // Each closure gets its own o, because foreach makes a new variable on every pass.
            menu.Items.Add(Item(label, () => SetListOrder(p, o)));
        }
        menu.Items.Add(new Separator());
        // Saves the rows as they currently stand, whatever order is chosen.
        menu.Items.Add(Item("Save this order as a playlist…", async () => await SaveOrderAsPlaylist(p)));
        menu.ShowAt(_orderButton);
    }

    private void SetListOrder(Playlist p, ListOrder o)
    {
        // A new seed is drawn whenever Mixed is picked, even when it is already the current
        // order, which is what "mix again" offers.
        if (o == ListOrder.Mixed)
            _mixSeed = Random.Shared.Next();

        // The list's own order is kept by having no entry at all, and Show reads a missing entry
        // through GetValueOrDefault.
        if (o == ListOrder.AsIs)
            _settings.ListOrders.Remove(ListKey(p));
        else
            _settings.ListOrders[ListKey(p)] = o;
        // Settings are saved before Show so the chosen order outlives the session.
        _settings.Save();
        Show(p);
        Done(p.Name + ": " + OrderLabel(p, o).ToLowerInvariant());
    }

    /// <summary>What is in the list right now, fixed in the order you see it.</summary>
    private async Task SaveOrderAsPlaylist(Playlist p)
    {
        // An empty list creates no playlist.
        if (_visible.Count == 0)
            return;
        var name = await NamePrompt.Ask(this, "Save as playlist",
            p.Name + " (" + OrderLabel(p, _order).ToLowerInvariant() + ")");
        // A cancelled or blank prompt creates nothing.
        if (string.IsNullOrWhiteSpace(name))
            return;
        var playlist = _store.CreatePlaylist(name.Trim());
        // Track ids are added in the order of _visible, which fixes the order you see into the new
        // playlist.
        _store.AddToPlaylist(playlist.Id, _visible.Select(t => t.Id));
        // Rebuilds the tree so the new playlist appears under Playlists.
        RefreshNavigator();
        Done("Saved " + Count(_visible.Count, "track") + " in this order as " + playlist.Name);
    }

    /*
     * Your own order of a list: press a track and drag it, one row is one
     * slot. A drag is told apart from a click by how far it moves: a plain
     * click never reaches the eight pixels. The handlers tunnel and also see
     * handled events, so they run before the ListBox's own.
     */

    private void WireTrackDrag()
    {
        // A press only arms a possible drag; nothing moves until the pointer travels far enough.
        _tracks.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Cleared on every press, so an ignored press leaves no drag pending.
            _flatDragRow = null;
            // A playlist can only be reordered in its own Playlist order; any other order of a
            // playlist ignores drags.
            if (!CanMoveTracks || _shown is CustomPlaylist && _order != ListOrder.AsIs)
                return;
            var point = e.GetCurrentPoint(_tracks);
            // Double-clicks and buttons other than the left one do not start a drag.
            if (!point.Properties.IsLeftButtonPressed || e.ClickCount > 1)
                return;
            // The source is usually a child of the row, so ItemAt climbs up to the ListBoxItem
            // that holds the Row.
            if (ItemAt(e.Source) is { } box && box.DataContext is Row r)
            {
                _flatDragRow = r;
                _flatDragStart = e.GetPosition(_tracks);
                _flatDragging = false;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        _tracks.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (_flatDragRow is null || !e.GetCurrentPoint(_tracks).Properties.IsLeftButtonPressed)
                return;
            var pos = e.GetPosition(_tracks);
            if (!_flatDragging)
            {
                // Only vertical travel counts; under 8 pixels the gesture is still a click.
                if (Math.Abs(pos.Y - _flatDragStart.Y) < 8)
                    return;
                _flatDragging = true;
                // Capturing the pointer keeps moves and the release coming here even when the
                // pointer leaves the rows.
                e.Pointer.Capture(_tracks);
                _tracks.Cursor = new Cursor(StandardCursorType.DragMove);
            }
            // The row under the pointer is found by hit testing, since the captured pointer
            // reports _tracks as its source.
            if (ItemAt(_tracks.InputHitTest(pos) as Visual) is not { } box
                || box.DataContext is not Row target)
                return;

            // Over a row's top half puts the track before it, the bottom half after.
            var after = e.GetPosition(box).Y > box.Bounds.Height / 2;
            // For example, the bottom half of the row at index 3 gives slot 4, and its top half
            // gives slot 3.
            var slot = target.Index + (after ? 1 : 0);
            // Skips restyling while the pointer stays on the same slot and row.
            if (slot == _flatSlot && box == _flatMarked)
                return;

            ClearFlatMark();
            _flatSlot = slot;
            _flatMarked = box;
            box.BorderBrush = Accent;
            // A 2-pixel accent line on the bottom edge marks after the row, and on the top edge
            // marks before it.
            box.BorderThickness = after ? new Avalonia.Thickness(0, 0, 0, 2) : new Avalonia.Thickness(0, 2, 0, 0);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        _tracks.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            var row = _flatDragRow;
            // It is only a drop if the threshold was passed and a slot was marked.
            var dragging = _flatDragging && _flatSlot >= 0;
            var slot = _flatSlot;
            // All drag state and the marker are reset before any early return, so every release
            // ends the gesture.
            _flatDragRow = null;
            _flatDragging = false;
            _flatSlot = -1;
            ClearFlatMark();
            _tracks.Cursor = Cursor.Default;
            if (!dragging || row is null)
                return;
            // Capture was only taken once the drag passed the threshold, so it is released only
            // here.
            e.Pointer.Capture(null);

            // The slot counts the positions of the list as it is drawn, which
            // include the row being moved: a slot after it shifts by one.
            var to = slot > row.Index ? slot - 1 : slot;
            // For example, row 2 dropped at slot 5 moves to index 4, while slots 2 and 3 both give
            // 2 and move nothing.
            if (to != row.Index)
                MoveTrackTo(row.Track, to);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void ClearFlatMark()
    {
        if (_flatMarked is null)
            return;
        // Clearing the values, rather than setting new ones, brings back the border the item's
        // style gives it.
        _flatMarked.ClearValue(ContentControl.BorderBrushProperty);
        _flatMarked.ClearValue(ContentControl.BorderThicknessProperty);
        _flatMarked = null;
    }

    /// <summary>
    /// Returns the nearest ListBoxItem at or above the source in the visual tree, or null when the
    /// source is not inside one.
    /// </summary>
    private static ListBoxItem? ItemAt(object? source)
    {
        for (var v = source as Visual; v is not null; v = v.GetVisualParent())
            if (v is ListBoxItem item)
                return item;
        return null;
    }

    /// <summary>
    /// Measures the tempo of the tracks of a list that have no BPM yet, one
    /// pass per list at a time; the list is redrawn once the pass is done.
    /// </summary>
    private void MeasureTempoFor(Playlist p, List<Track> tracks)
    {
        // Only tracks without a BPM are handed to the scanner.
        var missing = tracks.Where(t => t.Bpm is null).ToList();
        var key = ListKey(p);
        // Only one list key is remembered, so the Show calls made during a pass for the same list
        // do not start another one.
        if (missing.Count == 0 || _tempoListKey == key)
            return;
        _tempoListKey = key;
        // Progress<T> posts its reports to the context it was created on, so Say runs on the UI
        // thread.
        var progress = new Progress<string>(s => Say(s, false, true));
        Task.Run(() =>
        {
            try
            {
                LibraryScanner.TempoMissing(_store, missing, progress);
            }
            catch (Exception e)
            {
                // Errors are logged and not thrown again, so the continuation still runs.
                AppSettings.Log("Tempo for " + p.Name + ": " + e.Message);
            }
        }).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Cleared on the UI thread, so the next Show of this list may start a new pass.
            _tempoListKey = null;
            if (_shown is not null && ListKey(_shown) == key)
                Show(_shown); // the rows pick the new tempos up
            // The count is of the tracks that had no tempo when the pass began.
            Done("Tempo measured for " + Count(missing.Count, "track") + " in " + p.Name);
        }));
    }

    /// <summary>Tracks move in a playlist, a folder or a smart playlist while nothing is typed in the filter.</summary>
    private bool CanMoveTracks =>
        (_shown is CustomPlaylist or FolderPlaylist or SmartPlaylist)
        && string.IsNullOrWhiteSpace(_filter.Text);

    /// <summary>Moves a track within the list, in the order it is shown.</summary>
    private void MoveTrackTo(Track t, int toIndex)
    {
        // Checked again here, because the filter or the shown list may have changed since the drag
        // began.
        if (_shown is not { } p || !CanMoveTracks)
            return;

        // A playlist already keeps its own order: there is no second order
        // there to keep, the numbers above it are how it will be played.
        if (_shown is CustomPlaylist c && _order == ListOrder.AsIs)
        {
            // Writes the moved sequence into the stored playlist, which becomes its play order.
            _store.SetPlaylistTracks(c.Id, ListOrdering.Move(_shownTracks, t, toIndex));
            Show(c);
            return;
        }
        // A playlist in any other order is not reordered; the message points back to Playlist
        // order.
        if (_shown is CustomPlaylist)
        {
            Say("Choose Playlist order first to move tracks in your playlist", true);
            return;
        }

        // Taken before the settings change, so the hint appears only when switching into your own
        // order.
        var wasOther = _order != ListOrder.Mine;
        // The whole shown sequence with the track moved becomes the kept order for this list's
        // key.
        _settings.MyOrders[ListKey(_shown)] = ListOrdering.Move(_shownTracks, t, toIndex);
        // Making Mine the kept order sends Show down its ApplyMine branch, which reads the order
        // stored above.
        _settings.ListOrders[ListKey(_shown)] = ListOrder.Mine;
        _settings.Save();
        Show(_shown);
        if (wasOther)
            Done(_shown.Name + " is now in your own order (Order ▾ to switch back)");
    }
}
