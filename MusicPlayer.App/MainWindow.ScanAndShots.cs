/*
 * Rescans the music library on its own low-priority thread, then measures missing tempos and
 * analyses fades, posting each result to the window's thread as a status message. It also holds
 * two scripted screenshot runs. Each drives the real window and its dialogs step by step, saves
 * PNGs into _shotsFolder, writes its report lines to a text file and then closes the window.
 * _shotsFolder must be set before either run starts. _background is swapped for a fresh token
 * source on every scan, so only the newest scan holds a live token.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MusicPlayer.Core;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.App;

internal sealed partial class MainWindow : Window
{
    private void StartBackgroundScan()
    {
        // Cancelling first tells a scan that is still running to stop. When it throws
        // OperationCanceledException, the empty catch below ends its thread quietly.
        _background.Cancel();
        _background = new CancellationTokenSource();
        var ct = _background.Token;
        // Progress<T> captures the synchronization context of the thread that creates it, so it is
        // built here rather than inside the scan thread.
        var progress = new Progress<string>(s => Say(s, false, true));
        var thread = new Thread(() =>
        {
            try
            {
                // The four counts come back in one tuple. Here "missing" is what this scan found
                // missing, not the library's total.
                var (added, updated, missing, relinked) = LibraryScanner.Scan(_store, progress, ct);
                // The art cache is only told to forget when files came in, changed or were found
                // again; a scan with nothing new leaves it alone.
                if (added + updated + relinked > 0) ArtCache.ForgetMissing();
                // Read on the scan thread, before posting, so the message uses the store's count
                // of all missing tracks, not just this scan's.
                var allMissing = _store.MissingTracks.Count;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    RefreshNavigator();
                    var parts = new List<string>();
                    if (added > 0) parts.Add($"{added:N0} added");
                    if (updated > 0) parts.Add($"{updated:N0} updated");
                    if (relinked > 0) parts.Add($"{relinked:N0} moved or renamed files found again");
                    if (missing > 0) parts.Add($"{missing:N0} missing");
                    // Example: 3 added, nothing else, and 2 tracks missing in the store gives
                    // "Library: 3 added. " plus the missing-tracks note. With parts empty,
                    // DefaultIfEmpty supplies "up to date".
                    if (allMissing > 0)
                        // This stays until the tracks are back: it isn't an event to forget,
                        // it's a library with holes in it.
                        Say($"Library: {string.Join(", ", parts.DefaultIfEmpty("up to date"))}. " +
                            $"{Count(allMissing, "track")} can't be found: see ⋯ › Manage music folders", false, true);
                    else if (parts.Count > 0) Done("Library: " + string.Join(", ", parts));
                    else Say("");
                });
                // The tempo pass comes first: it's the one people notice.
                var noTempo = LibraryScanner.TempoMissing(_store, progress: progress, ct: ct);
                // Nothing is redrawn when the tempo pass measured nothing, so an idle rescan
                // doesn't reload the list.
                if (noTempo > 0)
                    // A list ordered by tempo is shown again once the new tempos are in.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // _shown can be null when no list is open. Only lists ordered by tempo are
                        // rebuilt, because only their order depends on the new values.
                        if (_shown is not null && _order.UsesTempo()) Show(_shown);
                    });
                // Runs after the tempo pass has returned, on the same thread, so the two passes
                // never overlap.
                var found = LibraryScanner.AnalyseMissing(_store, progress: progress, ct: ct);
                // have and total come from the whole store, so have == total means every track has
                // fades, not just the ones found now.
                var (have, total) = LibraryScanner.FadeProgress(_store);
                // Said once, so the pass that finished the run gets to announce it: on
                // every pass it would re-announce for the rest of the library's life.
                if (found > 0 && have == total)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        Done($"Fades ready for all {total:N0} tracks"));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Nobody else hears: the thread has no dispatcher to throw to.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Say("Library scan stopped: " + ex.Message, error: true));
            }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "Library scan" };
        // IsBackground lets the process exit while a scan is still running. Lowest priority keeps
        // scanning behind the UI thread.
        thread.Start();
    }

    private async Task Shots()
    {
        // The null-forgiving operator relies on _shotsFolder being set before this run starts.
        Directory.CreateDirectory(_shotsFolder!);
        var report = new List<string>();
        // Adding a music folder is the one step this tool can't click (it opens a
        // folder picker). So we add it ourselves, and let the real scan and the real
        // tree do their job.
        if (_shotsMusic != null && !_store.Roots().Contains(_shotsMusic))
        {
            // The scan awaits a pool thread so the window keeps rendering; the report gives its
            // time rounded to whole seconds.
            _store.AddRoot(_shotsMusic);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (added, _, _, _) = await Task.Run(() => LibraryScanner.Scan(_store));
            report.Add($"scan: {added} tracks added in {sw.Elapsed.TotalSeconds:F0} s");
            RefreshNavigator();
        }
        // The pauses throughout give layout, bindings and posted work time to settle before the
        // next step or capture.
        await Task.Delay(600);
        var nodes = Flatten(_tree.ItemsSource!.Cast<SideNode>()).ToList();
        // Prefers a folder node with 2 to 6 children, so the tree shows a short expanded branch.
        // Otherwise it takes any folder node, and null when there is none.
        var artist = nodes.FirstOrDefault(n => n.Playlist is FolderPlaylist
                                              && n.Children.Count >= 2 && n.Children.Count <= 6)
                     ?? nodes.FirstOrDefault(n => n.Playlist is FolderPlaylist);
        if (artist != null)
        {
            // Ancestors are expanded first; otherwise the selected node could sit inside a
            // collapsed branch.
            ExpandTo(artist, nodes);
            artist.IsExpanded = true;
            _tree.SelectedItem = artist;
        }
        await Task.Delay(400);
        // At least two visible tracks, so something stays queued behind the one played.
        if (_visible.Count >= 2)
        {
            Play(0);
            // Polls at most 50 × 100 ms = 5 s, calling OnTick each time so the window reflects the
            // player state.
            for (var i = 0; i < 50 && _player.NowPlaying is null; i++) { await Task.Delay(100); OnTick(); }
            report.Add($"playing (silently): {_player.NowPlaying?.Display ?? "nothing"}");
        }
        await Task.Delay(2500);
        OnTick();
        Capture(this, Path.Combine(_shotsFolder!, "main.png"));

        // Two tracks from the far end of the list played next, and the list's last
        // album added at the end of the queue.
        if (_visible.Count > QueueShown + 5)
        {
            // Requiring QueueShown + 5 tracks means Skip(QueueShown).Take(2) always gets two
            // tracks, and there are tracks left past them.
            QueueNext(_visible.Skip(QueueShown).Take(2).ToList(), "two tracks");
            // Every visible track whose album key equals that of the list's last track, so the
            // whole last album goes to the end.
            QueueEnd(_visible.Where(t => Artwork.AlbumKey(t) == Artwork.AlbumKey(_visible[^1])).ToList(),
                "the last album");
            await Task.Delay(300);
            var after = _player.Upcoming();
            report.Add($"queue after play next + add album: {after.Count} upcoming, first {after[0].Track.Title}, {after[1].Track.Title}; last {after[^1].Track.Title}");
            // Shuffle by album is only sampled for the report; the order is set back so later
            // steps see a plain queue.
            _player.SetOrder(PlayOrder.ShuffleAlbums);
            await Task.Delay(300);
            report.Add($"shuffle albums: next is {_player.Upcoming()[0].Track.Title} ({_player.Upcoming()[0].Track.Album})");
            _player.SetOrder(PlayOrder.Album);
            await Task.Delay(500);
            Capture(this, Path.Combine(_shotsFolder!, "queue.png"));
        }
        // Subfolders: a folder's own tracks or all of them.
        _subfolders.IsChecked = false;
        await Task.Delay(800);
        report.Add($"subfolders off: {_shownTracks.Count} tracks in {_listTitle.Text}");
        Capture(this, Path.Combine(_shotsFolder!, "subfolders-off.png"));
        _subfolders.IsChecked = true;
        // Tracks view is captured, then the artist view is restored for the search steps.
        SetView(albums: false);
        await Task.Delay(800);
        Capture(this, Path.Combine(_shotsFolder!, "tracks-view.png"));
        SetView(albums: true);
        // Search and its two gestures: `-word` takes a phrase back off, and
        // `year:1985` turns up the songs.
        _search.Text = "abba -live";
        await Task.Delay(2500);
        report.Add($"search \"abba -live\": {_shownTracks.Count} tracks");
        Capture(this, Path.Combine(_shotsFolder!, "search.png"));
        _search.Text = "year:1985 artist:\"tears for fears\"";
        await Task.Delay(800);
        report.Add($"search year:1985 artist:\"tears for fears\": {_shownTracks.Count} tracks");
        _search.Text = "";
        await Task.Delay(600);
        report.Add("search cleared: back to " + _listTitle.Text);

        // The first folder with both tracks of its own and tracks in subfolders.
        var mixed = FolderPlaylist.Tree(_store).Select(f => f.Path)
                          .Select(f => (folder: f,
                                        own: new FolderPlaylist(f, "") { IncludeSubfolders = false }.Tracks(_store),
                                        all: new FolderPlaylist(f, "").Tracks(_store)))
                          .FirstOrDefault(x => x.own.Count > 0 && x.all.Count > x.own.Count);
        // mixed is the default tuple when no folder qualifies, so its folder is null. Example: own
        // 4 and all 30 qualifies; own 0 or all equal to own does not.
        if (mixed.folder != null)
        {
            // Upcoming() leaves out the track now playing, hence the + 1 in the count reported.
            PlayTracks(mixed.own, "folder only");
            await Task.Delay(300);
            report.Add($"folder with its own tracks and subfolders: {Path.GetFileName(mixed.folder)}: " +
                $"{mixed.own.Count} here, {mixed.all.Count} with subfolders; " +
                $"'this folder only' queued {_player.Upcoming().Count + 1}");
        }
        else report.Add("no folder with both its own tracks and subfolders found");

        // The list's own order: drag, then back to album order, which keeps the
        // dragged order for next time.
        if (_shown is FolderPlaylist ordered && _shownTracks.Count > 3)
        {
            // Measured on a list with no filter.
            _filter.Text = "";
            // The third track goes to the top, so the report shows whether the custom order took
            // effect and what the order button says.
            var moved = _shownTracks[2];
            MoveTrackTo(moved, 0);
            report.Add($"my order: first is now {_shownTracks[0].Title} (moved {moved.Title}); " +
                       $"order button '{_orderButton.Content}'");
            // Going back to album order keeps the saved custom order in _settings.MyOrders, which
            // the report checks by the list's key.
            SetListOrder(ordered, ListOrder.AsIs);
            report.Add($"back to album order: first {_shownTracks[0].Title}; my order kept: {_settings.MyOrders.ContainsKey(ListKey(ordered))}");
            SetListOrder(ordered, ListOrder.Mine);
            report.Add($"my order again: first {_shownTracks[0].Title}");
            // The saved order is removed before returning to album order, so this run leaves no
            // custom order behind for the list.
            _settings.MyOrders.Remove(ListKey(ordered));
            SetListOrder(ordered, ListOrder.AsIs);
        }
        // The update check: what the site offers against the build running.
        var latest = await Updates.CheckAsync(_settings, force: true);
        // Alongside what the update check returned, IsNewer is asked whether "0.3.0" beats the
        // running version, as a check on the comparison itself.
        report.Add($"update check: this is {Help.Version}; site offers {(latest is null ? "nothing newer" : latest.Version)}; " +
                   $"0.3.0 newer than {Help.Version}: {Updates.IsNewer("0.3.0", Help.Version)}");
        // The mini player: open as the playing-now window, the music carrying on behind
        // it, the full window coming back when it closes
        ToggleMini();
        // _mini stays null if the toggle opened nothing, and then the captures below are skipped.
        await Task.Delay(1200);
        OnTick();
        if (_mini is not null)
        {
            Capture(_mini, Path.Combine(_shotsFolder!, "mini.png"));
            report.Add($"mini player: open {_mini.IsVisible}, on top {_mini.Topmost}, " +
                       $"full window hidden {!IsVisible}");
            // The song pop-up: the song by name and who made it, with artwork, with the
            // mini as its parent.
            var now = _player.NowPlaying;
            if (now is not null)
            {
                var pop = new SongPopup();
                // Shown with a comment
                var comment = now.Comment;
                now.Comment = "A test comment: shown under the title";
                // The comment is set only while the pop-up is built from the track, then the
                // track's own comment is put back.
                pop.ShowFor(now, (img, tr) => LoadArt(img, tr, 160), _mini);
                now.Comment = comment;
                await Task.Delay(800);
                Capture(pop, Path.Combine(_shotsFolder!, "popup.png"));
                report.Add($"song pop-up: shown {pop.IsVisible}, on top {pop.Topmost}, focused {pop.IsActive}, at {pop.Position} (mini at {_mini.Position}), size {pop.Bounds.Size}");
                // 800 ms plus 5600 ms is about 6.4 s after showing, which the next report line
                // calls "after 6 s".
                await Task.Delay(5600);
                report.Add($"song pop-up after 6 s: shown {pop.IsVisible}");
                pop.Close();
            }
        }
        // The same toggle closes the mini player, and the report then checks that the full window
        // is visible again.
        ToggleMini();
        await Task.Delay(600);
        report.Add($"mini closed: full window back {IsVisible}");
        // The media keys pressed for real: the key goes through the registration the
        // window made and its own handler runs, so the report says the key was seen,
        // and separately what it did.
        if (OperatingSystem.IsWindows())
        {
            var keysSeen = new List<MediaKey>();
            // The key handler posts to the UI thread, so keysSeen and OnMediaKey are only touched
            // there. The using disposes the registration when this block ends.
            using var keys = new MediaKeys(k => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                keysSeen.Add(k);
                OnMediaKey(k);
            }));
            report.Add($"media keys registered: {string.Join(", ", keys.Registered)}");
            if (keys.Registered.Contains(MediaKey.Next))
            {
                var before = _player.NowPlaying;
                PressKey(0xB0); // VK_MEDIA_NEXT_TRACK
                // Two waits of up to 3 s each: first for the key to arrive, then for NowPlaying to
                // become a different object, compared by reference.
                for (var i = 0; i < 30 && keysSeen.Count == 0; i++) await Task.Delay(100);
                for (var i = 0; i < 30 && ReferenceEquals(_player.NowPlaying, before); i++)
                { await Task.Delay(100); OnTick(); }
                report.Add($"next-track key: received {string.Join(",", keysSeen)}; now playing " +
                           $"{_player.NowPlaying?.Title} (was {before?.Title})");
            }
        }
        // The mute button: tooltip follows the state, the volume goes to 0 and back
        var wasVolume = _volume.Value;
        // Mute and unmute run back to back, so the report compares the restored volume with
        // wasVolume to two decimals.
        ToggleMute();
        report.Add($"mute: volume {_volume.Value}, tip '{ToolTip.GetTip(_mute)}'");
        ToggleMute();
        report.Add($"unmute: volume {_volume.Value:F2} (was {wasVolume:F2}), tip '{ToolTip.GetTip(_mute)}'");

        // Looks for the folder list by its exact name; when it isn't in the library, whatever list
        // is already selected is used for the width captures.
        var essentials = Flatten(_tree.ItemsSource!.Cast<SideNode>()).ToList()
                            .FirstOrDefault(n => n.Playlist is FolderPlaylist
                                                 && n.Playlist.Name == "100 Essential - 1980s");
        if (essentials != null) _tree.SelectedItem = essentials;
        // The window is captured at a width of 1000 and then 1360, to show the layout at both
        // sizes.
        Width = 1000;
        await Task.Delay(900);
        Capture(this, Path.Combine(_shotsFolder!, "narrow.png"));
        Width = 1360;
        await Task.Delay(600);
        Capture(this, Path.Combine(_shotsFolder!, "wide.png"));
        // The list's sort orders, each checked on the actual list.
        if (_shown is { } playlist)
        {
            // The report also records whether the albums view is visible while ordered by title.
            SetListOrder(playlist, ListOrder.Title);
            await Task.Delay(700);
            report.Add($"order by title: first {_visible.FirstOrDefault()?.Title}, albums view shown: {_albums.IsVisible}");
            Capture(this, Path.Combine(_shotsFolder!, "order-title.png"));
            SetListOrder(playlist, ListOrder.Mixed);
            var first = string.Join("|", _visible.Take(5).Select(t => t.Title));
            // Deliberately twice: two mixes should give different orders.
            SetListOrder(playlist, ListOrder.Mixed);
            // Only the first five titles are compared, so two shuffles that happen to start alike
            // would read as equal.
            var second = string.Join("|", _visible.Take(5).Select(t => t.Title));
            report.Add($"mixed twice gives different orders: {first != second}");
            SetListOrder(playlist, ListOrder.AsIs);
            report.Add($"back to album order: first {_visible.FirstOrDefault()?.Title}");
            // Ordered by tempo, waiting while the tracks without one are measured.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Counted before the tempo order is set, so the report says how many tracks still had
            // to be measured.
            var measuring = _shownTracks.Count(t => t.Bpm is null);
            SetListOrder(playlist, ListOrder.TempoFlow);
            // Polls every 250 ms for at most 120 rounds, about 30 s, while _tempoListKey is set or
            // any shown track lacks a tempo.
            for (var i = 0; i < 120 && (_tempoListKey != null || _shownTracks.Any(t => t.Bpm is null)); i++)
                await Task.Delay(250);
            // The first 12 tempos, rounded; tracks without one print "none". A Bpm of 0 is counted
            // separately as no beat.
            report.Add($"DJ flow on {_shownTracks.Count} tracks ({measuring} measured first) after {sw.Elapsed.TotalSeconds:F0} s: " +
                string.Join(" → ", _shownTracks.Take(12).Select(t => t.HasTempo ? $"{t.Bpm:0}" : "none")) +
                $"; no beat: {_shownTracks.Count(t => t.Bpm == 0)}");
            Capture(this, Path.Combine(_shotsFolder!, "tempo.png"));
            SetListOrder(playlist, ListOrder.AsIs);
        }
        // Shuffle Upcoming: the queue without the song that is playing
        var queued = _player.Upcoming().Count;
        // Reports the queue length after the shuffle against the length before it.
        _player.ShuffleUpcoming();
        report.Add($"queue shuffled: {_player.Upcoming().Count} of {queued} still queued");
        // The two themes, without touching the saved setting
        SetTheme("Light", save: false);
        await Task.Delay(900);
        Capture(this, Path.Combine(_shotsFolder!, "light.png"));
        SetTheme("Dark", save: false);
        // The library window and the fade pop-up
        var library = new LibraryWindow(_store, _ => { }, () => { }, () => { });
        library.Show(this);
        await Task.Delay(1200);
        Capture(library, Path.Combine(_shotsFolder!, "library.png"));
        library.Close();
        // The null-forgiving operator assumes the fade button was given a flyout when the window
        // was built.
        _fadeButton.Flyout!.ShowAt(_fadeButton);
        await Task.Delay(600);
        Capture(this, Path.Combine(_shotsFolder!, "fade-popup.png"));
        _fadeButton.Flyout.Hide();
        // The report is written only once every step above has run.
        File.WriteAllLines(Path.Combine(_shotsFolder!, "report.txt"), report);
        Close();
    }


    /// <summary>
    /// On other systems this returns without doing anything. On Windows it sends a key-down then a
    /// key-up event; the value 2 in the flags is the key-up flag.
    /// </summary>
    private static void PressKey(byte vk)
    {
        if (!OperatingSystem.IsWindows()) return;
        keybd_event(vk, 0, 0, 0);          // key down
        keybd_event(vk, 0, 2, 0);          // key up (KEYEVENTF_KEYUP)
    }

    // The library tools' own screenshots, on a library whose music folder went in
    // the smart way.
    private async Task ToolsShots()
    {
        // Unlike Shots, the music folder goes in through AddRootSmart, and the scan's counts are
        // not reported.
        Directory.CreateDirectory(_shotsFolder!);
        if (_shotsMusic is not null && !_store.Roots().Contains(_shotsMusic))
        {
            _store.AddRootSmart(_shotsMusic);
            await Task.Run(() => LibraryScanner.Scan(_store));
            RefreshNavigator();
        }
        var tools = new LibraryTools(_store, _settings, () => { }, () => { })
            { Width = 1180, Height = 760 };
        tools.Show(this);
        await Task.Delay(1000);
        // Demo takes the capture as a delegate, so the tools window saves its own screenshots; its
        // report lines go to tools-report.txt.
        var report = await tools.Demo(_shotsFolder!, _toolsMergeSource, Capture);
        File.WriteAllLines(Path.Combine(_shotsFolder!, "tools-report.txt"), report);
        tools.Close();
        Close();
    }

    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#B3261E"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2E7D32"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#F08A2E"));
    // How list rows are coloured apart: the one under the pointer, the one chosen,
    // and an empty place.
    private static readonly IBrush Hover =
        new SolidColorBrush(Color.FromArgb(22, 128, 128, 128));
    /// <summary>
    /// Alpha 48 against 22 for Hover, so a chosen row stays darker than one under the pointer;
    /// Placeholder sits between them at 28.
    /// </summary>
    private static readonly IBrush Selected =
        new SolidColorBrush(Color.FromArgb(48, 128, 128, 128));
    private static readonly IBrush Placeholder =
        new SolidColorBrush(Color.FromArgb(28, 128, 128, 128));
    // A track with a comment gets its own mark, so a glance along the list says
    // which ones have something said about them.
    private static readonly IBrush CommentMark =
        new SolidColorBrush(Color.FromArgb(150, 240, 138, 46));

    private static void Capture(Window w, string file)
    {
        // The bitmap is sized from the window's Bounds, truncated to whole pixels, and the window
        // renders into it at that size.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)w.Bounds.Width, (int)w.Bounds.Height));
        bitmap.Render(w);
        bitmap.Save(file);
    }

    // One element, for what a screenshot of the whole window does not show.
    private static void CaptureControl(Control c, string file)
    {
        // Math.Max(1, …) keeps the bitmap at least one pixel each way, for a control that has not
        // been laid out and has zero size.
        using var r = new RenderTargetBitmap(new PixelSize(
            Math.Max(1, (int)c.Bounds.Width), Math.Max(1, (int)c.Bounds.Height)));
        r.Render(c);
        r.Save(file);
    }

    /// <summary>
    /// Posts the refresh to the UI thread, so it can be called from any thread.
    /// </summary>
    private void RefreshUpNextLater() => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshUpNext);

    // System.Threading.Timer fires on a pool thread, so every announcement of a
    // finished background job waits for the window's own thread first.
    private void WarnLater(string msg) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Say(msg, error: true));

    /// <summary>
    /// Adapts the timer's event signature to OnTick, which the screenshot runs also call directly.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e) => OnTick();
}
