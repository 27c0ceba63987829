/*
 * Defines what every playable list shares: an id fixed at construction, a name that can change,
 * and a Tracks method each subclass overrides to produce its tracks from a LibraryStore.
 * InAlbumOrder sorts by folder, then by track number, then by filename. Folder and filename are
 * compared ordinally, ignoring case. A track without a number is treated as int.MaxValue, so it
 * follows the numbered tracks of its own folder.
 */
using System.IO;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// A playable, ordered list of tracks. Some are fixed (a folder, a search); others live in the
/// database (custom).
///
/// This is the architectural seam of the app: the transport, the list UI and the box talk to a
/// <see cref="Playlist"/>, never to “a folder” or “a query”. Adding a new kind of list is adding
/// a class here — nothing downstream needs to change.
/// </summary>
public abstract class Playlist
{
    /// <summary>
    /// Only subclasses can construct a list; lists with no database row pass 0 as the id.
    /// </summary>
    protected Playlist(long id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>Database id, or 0 for fixed lists that exist only implicitly.</summary>
    public long Id { get; }

    /// <summary>
    /// The name can be changed after construction, unlike Id; ToString returns it.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The tracks, in the order the playlist decided. This is the default order — the list UI
    /// overlays its own sort but does not rewrite this, so a custom playlist keeps the order it
    /// was saved in no matter how you look at it.
    /// </summary>
    public abstract List<Track> Tracks(LibraryStore store);

    public override string ToString() => Name;

    /// <summary>
    /// The order an album is played in: grouped by folder, then by the number on the file, then by
    /// filename. Shared by the folder lists and the shuffle pool.
    /// </summary>
    public static List<Track> InAlbumOrder(IEnumerable<Track> tracks) =>
        tracks
            .OrderBy(t => t.Folder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.TrackNumber ?? int.MaxValue)
            .ThenBy(t => Path.GetFileName(t.Path), StringComparer.OrdinalIgnoreCase)
            .ToList();
}
