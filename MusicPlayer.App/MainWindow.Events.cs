/*
 * Handles the main window's open, media key and close events, and builds album summaries for
 * display. On first open it reports any audio output error. If a shots folder is set, it renders
 * one screenshot set chosen by flags and stops. Otherwise it starts a background scan, checks for
 * updates after a delay and then every six hours. Closing cancels background work, saves settings
 * and disposes the player and store.
 */
namespace MusicPlayer.App;

using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;
using Avalonia.Input.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MusicPlayer.Core;
using Track = MusicPlayer.Core.Library.Track;

internal sealed partial class MainWindow : Window
{
    private async void Window_Opened(object? sender, EventArgs e)
    {
        // The flag keeps startup to a single run even if Opened is raised again.
        if (_started)
        {
            return;
        }

        _started = true;
        if (_player.OutputError is { } outputError)
        {
            Say(outputError, error: true);  // nothing would play, and until now nothing said so
        }

        // Screenshot modes return early, so they never start the scan or the update checks.
        if (_shotsFolder != null && _toolsShots)
        {
            await ToolsShots();
            return;
        }

        if (_shotsFolder != null)
        {
            await (_siteShots ? SiteShots() : Shots());
            return;
        }

        StartBackgroundScan();
        await Task.Delay(TimeSpan.FromSeconds(15));   // boot a while first
        await CheckForUpdate(notify: false);
        DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(6) };  // plus a timer for long uptimes
        timer.Tick += async (_, _) => await CheckForUpdate(notify: false);
        timer.Start();
    }

    /// <summary>
    /// The key is handled on the UI thread through a posted callback.
    /// </summary>
    private void MediaKeyPressed(MediaKey key) => Dispatcher.UIThread.Post(() => OnMediaKey(key));

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (OperatingSystem.IsWindows())
        {
            _mediaKeys?.Dispose();
        }
        _popup?.Close();
        // Background work is cancelled before the player and store are disposed below.
        _background.Cancel();
        _settings.Save();
        _player.Dispose();
        _store.Dispose();
    }

    private static AlbumGroup MakeGroup(List<Row> list)
    {
        // The first row's track supplies the album, folder, year and genre for the whole group.
        Track? first = list.Count > 0 ? list[0].Track : null;
        if (first == null)
        {
            // An empty list yields a group with no first track, blank text and zero length.
            return new AlbumGroup(null, "", "", 0, list);
        }

        string title = string.IsNullOrWhiteSpace(first.Album) ? Path.GetFileName(first.Folder) : first.Album;
        List<string> artists = list.Select(r => r.Track.Artist).Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Artists compare case-insensitively, so "A", "a" and "B" count as two and give "Various
        // artists".
        string by = artists.Count == 1 ? artists[0] : artists.Count > 1 ? "Various artists" : "";
        // Blank parts are dropped, so a missing year gives "Artist · Genre".
        string sub = string.Join(" · ", new[] { by, first.Year?.ToString(), first.Genre }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return new AlbumGroup(first, title, sub, list.Sum(r => r.Track.Seconds), list);
    }

    private sealed class SideNode(string label, Playlist? playlist = null, bool header = false)
    {
        public string Label { get; } = label;

        public Playlist? Playlist { get; } = playlist;    // null = plain folders node

        public bool IsHeader { get; } = header;

        public bool IsExpanded { get; set; }

        public string? Tip { get; init; }

        public List<SideNode> Children { get; } = [];
    }

    private sealed record Row(Track Track, int Index);    // Index is the row position when shown

    private sealed record AlbumGroup(
        Track? First, string Title, string Sub, double Seconds, List<Row> Rows);
}
