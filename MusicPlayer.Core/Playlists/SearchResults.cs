/*
 * Presents a search as a playlist: each Tracks call runs LibrarySearch.Search over all library
 * tracks with the query, returning at most 5,000.
 */
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// What a search returned, as a list you can play, shuffle and open in the box.
///
/// Capped rather than unlimited: the library is tens of thousands of tracks and a two-letter query
/// will match most of them. 5,000 is more list than anyone scrolls, and keeps everything touched
/// downstream (list controls, the box) comfortably small.
/// </summary>
public sealed class SearchResults : Playlist
{
    public SearchResults(string query) : base(0, query) => Query = query;

    public string Query { get; }

    /// <summary>
    /// Nothing is cached, so a rescan shows on the next call.
    /// </summary>
    public override List<Track> Tracks(LibraryStore store) =>
        LibrarySearch.Search(store.Tracks, Query, limit: 5000);
}
