/*
 * Reads a user-built list back from the store by its database id.
 */
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// A saved, ordered list the user built.
///
/// Stores track ids rather than paths, and drops any id the library no longer has or whose file is
/// missing — so a file that went away leaves a hole in a playlist rather than breaking it.
/// </summary>
public sealed class CustomPlaylist : Playlist
{
    public CustomPlaylist(long id, string name) : base(id, name) { }

    /// <summary>
    /// Ids come back in stored order. OfType drops any null that Get returns, and tracks flagged
    /// Missing are skipped, so the result can be shorter than the saved list.
    /// </summary>
    public override List<Track> Tracks(LibraryStore store) =>
        store.PlaylistTrackIds(Id)
            .Select(store.Get)
            .OfType<Track>()
            .Where(t => !t.Missing)
            .ToList();
}
