/*
 * Shows the library's folders and its missing tracks in a dialog, and sends every edit through the
 * store and the owner's callbacks. The constructor builds a fixed frame around a scrollable list.
 * Refresh rebuilds that list from scratch out of the store's roots, tracks and missing tracks each
 * time something changes. Each folder row counts the tracks whose paths sit under it, and each
 * missing-track row can be pointed at a new file or removed. After a change, the handlers call the
 * changed callback, then Refresh, then Show, which reports the outcome in the status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MusicPlayer.Core.Library;
using System.Diagnostics;

namespace MusicPlayer.App;

/// <summary>
/// The music library as named folders: add any number of folders, see what
/// each one holds, rescan them, or remove one (the music itself is never touched).
/// </summary>
internal sealed class LibraryWindow : Window
{
    /// <summary>
    /// Source of the roots, tracks and missing tracks shown here; every removal and relink in this
    /// window goes through it.
    /// </summary>
    private readonly LibraryStore _store;
    /// <summary>
    /// Called with the local path of each folder the store accepted, right after it was accepted;
    /// folders the store rejects never reach it.
    /// </summary>
    private readonly Action<string> _added;
    /// <summary>
    /// Called after every removal and relink, before the list is rebuilt.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Only the Rescan now button calls this; the window does not wait for or follow the scan.
    /// </summary>
    private readonly Action _rescan;
    /// <summary>
    /// Holds the folder rows, the missing-tracks header and their rows; Refresh clears and refills
    /// it.
    /// </summary>
    private readonly StackPanel _list = new() { Spacing = 0 };
    /// <summary>
    /// One status line shared by every action, so each Show replaces the previous message.
    /// </summary>
    private readonly TextBlock _status = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public LibraryWindow(LibraryStore store, Action<string> added, Action changed, Action rescanLibrary)
    {
        _store = store; _added = added; _changed = changed; _rescan = rescanLibrary;
        // The height follows the content up to MaxHeight, so a small library gives a short window;
        // the list's own 420 cap keeps the buttons row in view.
        Title = "Library – Semplice"; Width = 680; SizeToContent = SizeToContent.Height;
        MaxHeight = 700; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var add = new Button { Content = "Add folder…" }; add.Classes.Add("accent");
        add.Click += async (_, _) => await Add();
        var rescan = new Button { Content = "Rescan now" };
        ToolTip.SetTip(rescan, "Look for new, changed and deleted files in every folder");
        // The click returns at once, and the message points to the main window because this one
        // shows no scan progress.
        rescan.Click += (_, _) => { _rescan(); Show("Rescanning in the background; the main window shows progress."); };
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20), Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Music folders", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = "Semplice reads these folders and everything inside them. "
                         + "Removing a folder only takes it out of the library: your music files are never changed or deleted.",
                    TextWrapping = TextWrapping.Wrap, Opacity = 0.65, FontSize = 13,
                },
                new Border
                {
                    BorderBrush = Hairline, BorderThickness = new Thickness(0, 1),
                    Margin = new Thickness(0, 4),
                    Child = new ScrollViewer { Content = _list, MaxHeight = 420 },
                },
                new DockPanel
                {
                    Children =
                    {
                        Dock(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, rescan, close } }, Avalonia.Controls.Dock.Right),
                        _status,
                    },
                },
            },
        };
        // Fills the list once before the window is first shown; later changes call it again.
        Refresh();
    }

    /// <summary>
    /// Rebuilds every row instead of patching them, so counts are re-read from the store on each
    /// call and handlers captured by old rows are discarded with them.
    /// </summary>
    private void Refresh()
    {
        _list.Children.Clear();
        var roots = _store.Roots();
        var tracks = _store.Tracks;
        // The placeholder covers only the folder part; missing tracks can still be listed below
        // it.
        if (roots.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = "No music folders yet. Click \"Add folder…\" to choose where your music is.",
                Opacity = 0.6, Margin = new Thickness(4, 16), TextWrapping = TextWrapping.Wrap,
            });
        }
        foreach (var root in roots)
        {
            // Ends the root in exactly one separator so sibling folders don't match: root C:\Music
            // gives prefix C:\Music\, which matches C:\Music\a.mp3 but not C:\Music2\b.mp3,
            // comparing without regard to case.
            var prefix = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var mine = tracks.Where(t => t.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            // Tracks that carry analysis results are the ones reported as having fades ready.
            var analysed = mine.Count(t => t.Analysis != null);
            // A folder that no longer exists keeps its row and its track count, but Open is
            // disabled and the stats turn red.
            var exists = Directory.Exists(root);
            var stats = exists
                ? $"{mine.Count:N0} tracks · fades ready for {analysed:N0}"
                : $"Not found (drive unplugged or folder moved?). Its {mine.Count:N0} tracks are kept until it's back or removed.";

            var open = new Button { Content = "Open" }; open.Classes.Add("quiet"); open.IsEnabled = exists;
            open.Click += (_, _) => Reveal(root);
            var remove = new Button { Content = "Remove…" }; remove.Classes.Add("quiet");
            // The count is captured here, so the confirmation quotes the number from when the list
            // was last built.
            remove.Click += async (_, _) => await Remove(root, mine.Count);

            var statsText = new TextBlock { Text = stats, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            if (exists) statsText.Opacity = 0.6;
            else statsText.Foreground = Red;
            var text = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Spacing = 2,
                Children =
                {
                    new TextBlock { Text = root, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    statsText,
                },
            };
            var row = new DockPanel
            {
                Margin = new Thickness(4, 10),
                Children =
                {
                    Dock(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { open, remove } }, Avalonia.Controls.Dock.Right),
                    text,
                },
            };
            // The full path goes in the tooltip because the bold title is trimmed with an
            // ellipsis.
            ToolTip.SetTip(text, root);
            _list.Children.Add(new Border { Child = row, BorderBrush = Hairline, BorderThickness = new Thickness(0, 0, 0, 1) });
        }

        // Everything from here on is built only when the store reports missing tracks.
        var gone = _store.MissingTracks;
        if (gone.Count == 0) return;
        var allRemove = new Button { Content = "Remove all…" }; allRemove.Classes.Add("quiet");
        allRemove.Click += async (_, _) =>
        {
            if (!await NamePrompt.Confirm(this,
                    $"Remove all {gone.Count:N0} missing tracks from the library? They also leave any playlists. No files are touched (they're already gone).",
                    "Remove", danger: true)) return;
            // Reads MissingTracks from the store again at click time rather than reusing the
            // captured list.
            foreach (var t in _store.MissingTracks) _store.RemoveTrack(t);
            // The message quotes the count captured when this section was built.
            _changed(); Refresh(); Show($"Removed {gone.Count:N0} missing tracks from the library.", done: true);
        };
        _list.Children.Add(new DockPanel
        {
            Margin = new Thickness(4, 18, 4, 2),
            Children =
            {
                Dock(allRemove, Avalonia.Controls.Dock.Right),
                new StackPanel { Children =
                {
                    new TextBlock { Text = $"Missing tracks ({gone.Count:N0})", FontWeight = FontWeight.SemiBold, Foreground = Red },
                    new TextBlock { Text = "Their files were moved, renamed or deleted outside Semplice and couldn't be matched to a file automatically. "
                                         + "They're kept (with their playlists and play counts) in case the files come back. Find… points one at its file.",
                        TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.65 },
                } },
            },
        });
        // Builds rows for the first 200 missing tracks only; with 250 missing, 200 rows appear
        // followed by "and 50 more".
        foreach (var track in gone.Take(200))
        {
            var relink = new Button { Content = "Find…" }; relink.Classes.Add("quiet");
            relink.Click += async (_, _) =>
            {
                // Start where the file probably still is: the original folder if it exists,
                // else the first library folder that exists.
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Where is " + track.Display + "?",
                    AllowMultiple = false,
                    SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                        Directory.Exists(track.Folder) ? track.Folder : _store.Roots().FirstOrDefault(Directory.Exists) ?? ""),
                });
                // Cancelling the picker, or picking something with no local path, returns here and
                // leaves the track as it was.
                var picked = files.FirstOrDefault()?.TryGetLocalPath();
                if (picked == null) return;
                // Hands the store, the track and the chosen path to the scanner; the message
                // afterwards reads track.Display again.
                LibraryScanner.Relink(_store, track, picked);
                _changed(); Refresh(); Show("Found: " + track.Display + " is now " + picked, done: true);
            };
            var drop = new Button { Content = "Remove" }; drop.Classes.Add("quiet");
            drop.Click += (_, _) =>
            {
                // Takes just this one track out of the store; its old path is only shown, never
                // touched.
                _store.RemoveTrack(track);
                _changed(); Refresh(); Show("Removed " + track.Display + " from the library.", done: true);
            };
            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = track.Display, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = "was " + track.Path, FontSize = 11.5, Opacity = 0.55, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            };
            ToolTip.SetTip(info, track.Path);
            _list.Children.Add(new DockPanel
            {
                Margin = new Thickness(4, 5),
                Children =
                {
                    Dock(new StackPanel { Orientation = Orientation.Horizontal, Children = { relink, drop } }, Avalonia.Controls.Dock.Right),
                    info,
                },
            });
        }
        // Pairs with the Take(200) above so the hidden remainder is still counted.
        if (gone.Count > 200)
            _list.Children.Add(new TextBlock { Text = $"and {gone.Count - 200:N0} more", Opacity = 0.6, Margin = new Thickness(4, 4) });
    }

    /// <summary>
    /// The folder picker allows several choices, and each one is handled on its own, so a rejected
    /// folder doesn't stop the others.
    /// </summary>
    private async Task Add()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a music folder", AllowMultiple = true,
        });
        foreach (var folder in picked)
        {
            var path = folder.TryGetLocalPath();
            if (path == null) continue;
            // When added is false, coveredBy names the library folder already containing the path;
            // nested lists library folders that sit inside the new one.
            var (added, coveredBy, nested) = _store.AddRootSmart(path);
            if (!added)
            {
                Show(path + " is already in the library (inside " + coveredBy + ").", error: true);
                continue;
            }
            // The plural follows the count: one nested folder gives "1 folder", three give "3
            // folders".
            var note = nested.Count > 0
                ? $"Added {path}. It includes {nested.Count} folder{(nested.Count == 1 ? "" : "s")} already in the library, now listed under it."
                : "Added " + path + ". Scanning in the background…";
            Show(note, done: true);
            // Reached only for folders the store accepted, after the status message is set.
            _added(path);
        }
        // A single rebuild after the loop; it also runs when the picker was cancelled and nothing
        // was chosen.
        Refresh();
    }

    /// <summary>
    /// trackCount comes from the row that was clicked and is used only in the confirmation text.
    /// </summary>
    private async Task Remove(string root, int trackCount)
    {
        // Declining the confirmation returns before the store is changed or any callback runs.
        if (!await NamePrompt.Confirm(this,
                $"Remove {root} from the library? Its {trackCount:N0} tracks leave the library (and any playlists). "
                + "The music files themselves aren't touched.",
                "Remove", danger: true)) return;
        _store.RemoveRoot(root);
        _changed();
        Refresh();
        Show("Removed " + root + " from the library.", done: true);
    }

    /// <summary>
    /// Static brushes shared by every row and message in the window.
    /// </summary>
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#B3261E"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2E7D32"));
    /// <summary>
    /// An alpha of 36 out of 255 makes a faint grey that suits borders on either theme.
    /// </summary>
    private static readonly IBrush Hairline = new SolidColorBrush(Color.FromArgb(36, 128, 128, 128));

    /// <summary>Red for errors, green for confirmations; text colour otherwise
    /// resets to the theme's.</summary>
    private void Show(string text, bool error = false, bool done = false)
    {
        // When both flags are set, the text gets the tick but error wins the colour; with neither,
        // ClearValue drops the local colour so the theme's applies again.
        _status.Text = done ? "✓ " + text : text;
        if (error) _status.Foreground = Red;
        else if (done) _status.Foreground = Green;
        else _status.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Opens the folder in the system file manager for the Open button.
    /// </summary>
    private static void Reveal(string path)
    {
        // Launch failures are swallowed so the Open button can never throw out of its click
        // handler.
        try
        {
            // Explorer gets the path quoted inside one argument string so spaces stay together;
            // open gets it as its own list entry, which needs no quoting.
            if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", "\"" + path + "\"");
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { path });
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Sets the attached dock side and returns the same control, so it can be placed inline inside
    /// collection initializers.
    /// </summary>
    private static T Dock<T>(T c, Avalonia.Controls.Dock d) where T : Control
    {
        DockPanel.SetDock(c, d);
        return c;
    }
}
