/*
 * Turns folders into playlists using only the library index. Tracks filters the store's tracks by
 * path prefix, or by exact folder when subfolders are off, and then puts them in album order. Tree
 * collects the distinct folders that hold tracks, adds each ancestor up to its library root, and
 * emits each root's folders sorted, with a depth for each.
 */
using System.IO;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// Every track under one folder, in album order.
///
/// Does not store the file list: a folder playlist is a live view of the library, so adding music
/// in Explorer and hitting Scan puts it here without anyone having to repair a saved list. Reading
/// from the index rather than the disk is what makes that true — the copy we hold is always what
/// the last scan saw.
/// </summary>
public sealed class FolderPlaylist : Playlist
{
    /// <summary>
    /// Folder lists carry id 0 and include subfolders until a caller turns that off.
    /// </summary>
    public FolderPlaylist(string folder, string name) : base(0, name)
    {
        Folder = folder;
        IncludeSubfolders = true;
    }

    public string Folder { get; }

    public bool IncludeSubfolders { get; set; }

    public override List<Track> Tracks(LibraryStore store)
    {
        // Trimming trailing separators means a folder given with or without a final slash builds
        // the same prefix and matches the same Folder values.
        string folder = Folder.TrimEnd('\\', '/');

        // Separator-terminated: a folder called "Jazz" must not also match "Jazz Fusion".
        string prefix = folder + Path.DirectorySeparatorChar;

        // With subfolders off, a track matches only when its own Folder equals the trimmed path,
        // ignoring case.
        return Playlist.InAlbumOrder(
            store.Tracks.Where(t => IncludeSubfolders
                ? t.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                : string.Equals(t.Folder, folder, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The hierarchy of every indexed folder, for the Folders tab, with a depth for each row.
    ///
    /// Folders are read from where the tracks actually sit, not from a tree on disk — a folder
    /// with music in it is a playlist whether or not something created it, and one with nothing in
    /// it is not a playlist at all however it got there. Folders outside every library root don't
    /// appear.
    /// </summary>
    public static List<(string Path, int Depth)> Tree(LibraryStore store)
    {
        var rows = new List<(string, int)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each folder that holds at least one track is recorded once, ignoring case.
        foreach (var t in store.Tracks) seen.Add(t.Folder);

        foreach (string root0 in store.Roots())
        {
            // The trim makes the root-plus-separator test and the length checks below line up
            // whether or not the root was stored with a trailing slash.
            string root = root0.TrimEnd('\\', '/');
            // The separator sorts before every other character, so a folder's subfolders follow it
            // straight away, ahead of a sibling such as "Jazz Fusion" after "Jazz".
            var chain = new SortedSet<string>(Comparer<string>.Create((x, y) => string.Compare(
                x.Replace(Path.DirectorySeparatorChar, '\0'), y.Replace(Path.DirectorySeparatorChar, '\0'), StringComparison.OrdinalIgnoreCase)));

            foreach (string f in seen)
            {
                // Only the root itself and folders beneath it count. The walk up stops once a
                // parent is shorter than the root, so the root is the last folder added.
                if (!f.Equals(root, StringComparison.OrdinalIgnoreCase)
                    && !f.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The folder and every folder between it and the root, so the tree is complete
                // even where a level above has nothing playable in it directly.
                for (string? p = f; p is not null && p.Length >= root.Length; p = Path.GetDirectoryName(p))
                    chain.Add(p);
            }

            foreach (string f in chain)
            {
                // Depth is the number of separators after the root, plus one. Example: under root
                // R, the folder R\Jazz\Live leaves Jazz\Live, which has one separator, so its
                // depth is 2; the root itself is 0.
                int depth = f.Length == root.Length ? 0 : f[(root.Length + 1)..].Count(c => c == Path.DirectorySeparatorChar) + 1;
                rows.Add((f, depth));
            }
        }

        // Roots appear in the order Roots returns them, each followed by its own folders sorted
        // ordinally by path level, ignoring case.
        return rows;
    }
}
