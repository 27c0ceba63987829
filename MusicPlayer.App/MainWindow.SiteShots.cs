/*
 * Walks the main window through a fixed run of views and saves each one as a PNG in the shots
 * folder, along with a text log of what each shot showed. Everything happens in one async method.
 * It adds and scans the demo music when needed, then for each step it selects navigator nodes,
 * sets list order or theme, or opens a secondary window, waits fixed delays for the view to
 * settle, and captures. It reads and changes shared window state (_settings, _player, _store,
 * _shownTracks) and restores some of it between steps. It ends by writing site-shots.txt and
 * closing the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.App;

// Screenshot harness for the website: walks the player through its main views
// and captures each one (album view, search, list ordering, fades, library
// manager, smart playlist editor, light theme, mini player, comments, song
// pop-up and export menu), with a log of what was shown.
partial class MainWindow
{
    async Task SiteShots()
    {
        // The null-forgiving operator means _shotsFolder must already be set when this runs.
        var folder = _shotsFolder!;
        Directory.CreateDirectory(folder);
        var log = new List<string>();

        // Add the demo music to the library if it isn't there yet.
        if (_shotsMusic != null && !_store.Roots().Contains(_shotsMusic))
        {
            _store.AddRootSmart(_shotsMusic);
            // The scan runs off the UI thread and is awaited, so the navigator is refreshed only
            // after the new tracks are in the store.
            await Task.Run(() => _store.Scan());
            RefreshNavigator();
        }

        SetTheme("Dark");
        _settings.AlbumView = true;
        await Task.Delay(500);
        // This flattened snapshot is taken once, so playlists created later in this method are not
        // in it; the party playlist step flattens the tree again for that reason.
        var flat = Flatten(_tree.ItemsSource!.Cast<SideNode>()).ToList();

        // Matches on the exact name and returns the first node found, or null, so each step that
        // uses it is skipped when its node is missing.
        SideNode? Find(string name) => flat.FirstOrDefault(n => n.Label == name);

        // The 800 ms pause gives the selected node's track list time to load before the next
        // capture or lookup.
        async Task SelectNode(SideNode node)
        {
            _tree.SelectedItem = node;
            await Task.Delay(800);
        }

        var albums = Find("ABBA");
        if (albums != null)
        {
            await SelectNode(albums);
            Play(0);
            // Polls at most 50 times at 100 ms, about five seconds, and stops as soon as something
            // is playing; OnTick is called on each pass so the display follows.
            for (var k = 0; k < 50 && _player.NowPlaying == null; k++)
            {
                await Task.Delay(100);
                OnTick();
            }

            // Queue the rest of the album in track order.
            var rest = _store.Tracks.Where(t => t.Folder.EndsWith(Path.DirectorySeparatorChar + "30", StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.TrackNumber).ToList();
            // The queue holds tracks whose folder ends in a separator followed by "30", ordered by
            // track number. For example, a folder ending in "/30" matches, while one ending in
            // "/130" does not. Nothing is queued when no folder matches.
            if (rest.Count > 0) _player.AddToQueue(rest);

            await Task.Delay(2500);
            OnTick();
            Capture(this, Path.Combine(folder, "01-albums.png"));
            log.Add($"01 albums: playing {_player.NowPlaying?.Display}");
        }

        // A quick search.
        _settings.AlbumView = false;
        // Setting the text starts the search, and the 2.2 second wait lets the result list fill
        // before it is captured and counted.
        _search.Text = "queen";
        await Task.Delay(2200);
        Capture(this, Path.Combine(folder, "02-search.png"));
        log.Add($"02 search 'queen': {_shownTracks.Count} tracks");
        _search.Text = "";
        _settings.AlbumView = true;
        await Task.Delay(500);

        // The playlist "100 Essential - 1980s" first by title, then
        // reordered by DJ flow once the tempos of its tracks are known.
        var hit = Find("100 Essential - 1980s");
        if (hit != null)
        {
            await SelectNode(hit);
            SetListOrder(hit.Playlist, ListOrder.Title);
            await Task.Delay(700);
            Capture(this, Path.Combine(folder, "03-order.png"));

            SetListOrder(hit.Playlist, ListOrder.TempoFlow);
            // Waits at most 120 × 250 ms, about 30 seconds, while a tempo pass is still pending
            // (_tempoListKey set) or any shown track still has no Bpm.
            for (var k = 0; k < 120 && (_tempoListKey != null || _shownTracks.Any(t => t.Bpm == null)); k++)
                await Task.Delay(250);
            await Task.Delay(500);
            Capture(this, Path.Combine(folder, "09-tempo.png"));
            SetListOrder(hit.Playlist, ListOrder.AsIs);  // leave it as it was
            log.Add("03 order by title, 09 DJ flow");
        }

        // The fades flyout, shown in a window of its own.
        if (_fadeButton.Flyout is Flyout flyout && flyout.Content is Control content)
        {
            // The content is detached from the flyout first because a control can have only one
            // parent at a time.
            flyout.Content = null;
            var dialog = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                ShowInTaskbar = false,
                Content = new Border { Padding = new(16), Child = content },
            };
            dialog.Show(this);
            await Task.Delay(800);
            Capture(dialog, Path.Combine(folder, "04-fades.png"));
            dialog.Content = null;                                  // hand it back to its parent
            ((Border)content.Parent!).Child = null;
            dialog.Close();
            flyout.Content = content;
            log.Add("04 fades");
        }

        // The library manager.
        var libManager = new LibraryWindow(_store, _ => { }, () => { }, () => { });
        // The library manager gets empty callbacks, so nothing done in it reaches this window.
        libManager.Show(this);
        await Task.Delay(1000);
        Capture(libManager, Path.Combine(folder, "05-library.png"));
        libManager.Close();

        // The smart playlist editor, with a sample playlist.
        var smart = new SmartPlaylist(0, "80s pop", new SmartRules
        {
            Rules =
            [
                new SmartRule { Field = RuleField.Genre, Op = RuleOp.Is, Value = "pop" },
                new SmartRule { Field = RuleField.Year, Op = RuleOp.AtLeast, Value = "1981" },
                new SmartRule { Field = RuleField.Year, Op = RuleOp.AtMost, Value = "1988" },
            ],
            Sort = SmartSort.Artist,
            Limit = 100,
        });
        // The sample playlist has id 0 and three rules: genre is pop, year after 1980 and year
        // earlier than 1989. It is sorted by artist and limited to 100 tracks. This code shows it
        // in the editor but never saves it.
        var editor = new SmartEditor(smart, _store);
        editor.Show(this);
        await Task.Delay(1000);
        Capture(editor, Path.Combine(folder, "06-smart.png"));
        editor.Close();

        // The light theme.
        if (Find("ABBA") is { } abba) await SelectNode(abba);
        SetTheme("Light");
        await Task.Delay(1500);
        Capture(this, Path.Combine(folder, "07-light.png"));
        SetTheme("Dark");

        // The mini player.
        ToggleMini();
        await Task.Delay(1500);
        OnTick();
        // _mini is checked because the capture runs only when ToggleMini has produced a mini
        // window; the second toggle then switches back.
        if (_mini != null) Capture(_mini, Path.Combine(folder, "08-mini.png"));
        ToggleMini();
        await Task.Delay(500);

        // Comments: a note on the playing track and on one more, the
        // comment dialog, then the song pop-up.
        const string blurb = "Opens the second set: everyone up dancing";
        if (Find("ABBA") is { } abba2)
        {
            var play = _player.NowPlaying;
            if (play != null)
            {
                await SelectNode(abba2);
                play.Comment = blurb;
                // Both comments are saved to the store and stay there after the run, and the party
                // playlist below relies on them.
                _store.Save(play);
                // Takes the first shown track whose display text contains "Frida", or else one
                // containing "Waterloo"; when neither is found, the dialog falls back to the
                // playing track.
                var folk = _shownTracks.FirstOrDefault(t => t.Display.Contains("Frida")) ?? _shownTracks.FirstOrDefault(t => t.Display.Contains("Waterloo"));
                folk?.Comment = "Slow it down here; dedicated to the bride's parents";
                if (folk != null) _store.Save(folk);
                _poppedUp = null;
                OnTrackChanged();
                // Showing the playlist again brings the new comments into the list before the
                // capture.
                Show(abba2.Playlist);
                await Task.Delay(1200);
                Capture(this, Path.Combine(folder, "14-comments.png"));
                var target = folk ?? play;
                // The dialog task is not awaited yet. Its window is found among the desktop
                // lifetime's windows by the "Comment:" title prefix, captured and closed, and only
                // then is the task awaited.
                var dialog = NamePrompt.Ask(this, "Comment: " + target.Title, target.Comment,
                    "Your note on this track (only in Semplice's library, not written into the file). It goes into the track list when you export a playlist.", multiline: true);
                await Task.Delay(1000);
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
                    lifetime.Windows.LastOrDefault(w => w.Title?.StartsWith("Comment:") == true) is { } dialogWindow)
                {
                    Capture(dialogWindow, Path.Combine(folder, "15-comment.png"));
                    dialogWindow.Close();
                }
                await dialog;

                var popup = new SongPopup();
                // Artwork is loaded through LoadArt at size 160.
                popup.ShowFor(play, (img, tr) => LoadArt(img, tr, 160));
                await Task.Delay(1200);
                Capture(popup, Path.Combine(folder, "13-popup.png"));
                popup.Close();
                log.Add("13 pop-up, 14 comments, 15 comment dialog: " + play.Display);
            }
        }

        // A playlist and its export menu.
        var party = _store.CreatePlaylist("Party mix");
        // Fills the new playlist with every track that has a comment, followed by the first 12
        // tracks from folders ending in "30".
        _store.AddToPlaylist(party.Id,
            _store.Tracks.Where(t => t.Comment.Length > 0)
                .Concat(_store.Tracks.Where(t => t.Folder.EndsWith(Path.DirectorySeparatorChar + "30", StringComparison.OrdinalIgnoreCase)).Take(12))
                .Select(t => t.Id));
        RefreshNavigator();
        await Task.Delay(500);
        // Flattens the tree again because the earlier snapshot was taken before this playlist
        // existed.
        var partyNode = Flatten(_tree.ItemsSource!.Cast<SideNode>()).FirstOrDefault(n => n.Playlist?.Id == party.Id);
        if (partyNode != null)
        {
            await SelectNode(partyNode);
            var menu = PlaylistMenu(partyNode.Playlist);
            // Looks for the realized tree item whose data is the party node; when none is found,
            // the tree itself is the anchor.
            var partyItem = _tree.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(i => Equals(i.DataContext, partyNode));
            menu.Open((Control?)partyItem ?? _tree);
            await Task.Delay(900);
            // The menu is a popup of its own: render it and paste it onto
            // a shot of the window around it.
            var anchor = ((Visual?)partyItem ?? _tree).TranslatePoint(new Point(60, (partyItem?.Bounds.Height ?? 0) - 4), this) ?? new Point(60, 200);
            // The anchor sits 60 px in and 4 px above the bottom of the item, in window
            // coordinates, and falls back to (60, 200) when the point can't be translated. The
            // bitmaps use the window bounds truncated to whole pixels.
            using var panelBmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
            panelBmp.Render(this);
            // The menu bitmap is at least 1 × 1, so a menu that hasn't been laid out still gives a
            // valid pixel size.
            using var menuBmp = new RenderTargetBitmap(new PixelSize(
                Math.Max(1, (int)menu.Bounds.Width), Math.Max(1, (int)menu.Bounds.Height)));
            menuBmp.Render(menu);
            using var shotBmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
            // The window shot is drawn first and the menu image is drawn on top of it at the
            // anchor.
            using (var pasteDc = shotBmp.CreateDrawingContext())
            {
                pasteDc.DrawImage(panelBmp, new Rect(0, 0, Bounds.Width, Bounds.Height));
                pasteDc.DrawImage(menuBmp, new Rect(anchor.X, anchor.Y, menu.Bounds.Width, menu.Bounds.Height));
            }
            shotBmp.Save(Path.Combine(folder, "16-export.png"));
            menu.Close();
            log.Add($"16 export menu: {menu.Bounds.Size} at {anchor}");
        }

        // The log is written only after every step has run; closing the window then ends the run.
        File.WriteAllLines(Path.Combine(folder, "site-shots.txt"), log);
        Close();
    }
}
