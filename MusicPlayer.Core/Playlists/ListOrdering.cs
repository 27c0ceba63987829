/*
 * Names the ways a list can be shown and puts a track list into that order. Apply handles the key
 * sorts and the tempo orders, and returns AsIs and Mine unchanged; ApplyMine places tracks by a
 * saved id order instead. Move turns a dragged row into a new id order for that saved list.
 * TempoFlow uses TempoPhase to place tracks on a circle where doubling the BPM lands on the same
 * spot. Label, UsesTempo and KeepsAlbums describe each order.
 */
using System.IO;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// How a list is shown.
/// </summary>
public enum ListOrder
{
    /// <summary>The order the list itself defines — album order for a folder, the saved order for a
    /// custom playlist.</summary>
    AsIs,
    Artist,
    Album,
    Year,
    Title,

    /// <summary>When the file joined the library, newest first.</summary>
    RecentlyAdded,

    /// <summary>Most plays first. Zeros are still shown, after the played ones.</summary>
    MostPlayed,

    /// <summary>Longest first — the two-hour mix at the top.</summary>
    Longest,

    /// <summary>No pattern at all. Reshuffles when you ask it to again, which is why it takes a
    /// seed from the caller instead of making one itself.</summary>
    Mixed,

    /// <summary>The user's saved order. Tracks not in it keep their own place after it.</summary>
    Mine,

    /// <summary>Tempo flow: tracks follow each other round the tempo-doubling circle, then by
    /// loudness. Tracks without a BPM go at the end rather than being guessed at.</summary>
    TempoFlow,

    /// <summary>Slowest tempo first. Tracks without a BPM trail.</summary>
    TempoRising
}

public static class ListOrdering
{
    /// <summary>
    /// Any value without its own arm, Mixed included, falls to the default and reads "Mixed".
    /// </summary>
    public static string Label(ListOrder o) => o switch
    {
        ListOrder.AsIs => "Album order",
        ListOrder.Artist => "Artist",
        ListOrder.Album => "Album",
        ListOrder.Year => "Year",
        ListOrder.Title => "Title",
        ListOrder.RecentlyAdded => "Recently added",
        ListOrder.MostPlayed => "Most played",
        ListOrder.Longest => "Longest first",
        ListOrder.Mine => "My order",
        ListOrder.TempoFlow => "DJ flow (tempo)",
        ListOrder.TempoRising => "Tempo, slow to fast",
        _ => "Mixed"
    };

    /// <summary>True for the sorts that read the tempo.</summary>
    public static bool UsesTempo(this ListOrder o) => o is ListOrder.TempoFlow or ListOrder.TempoRising;

    /// <summary>Tempo-flow ordering.
    ///
    /// Tempos are compared as a phase on the doubling circle, so a half-time track (70) sits beside
    /// a full-time one (140). The first track with a tempo sets the start; the rest follow by how far
    /// round the circle they are from it, then by loudness.</summary>
    public static List<Track> TempoFlow(List<Track> tracks)
    {
        // Only tracks with a tempo go round the circle; if there are none, the input list itself
        // comes back, not a copy.
        var withTempo = tracks.Where(t => t.HasTempo).ToList();
        if (withTempo.Count == 0) return tracks;

        // The phase of the first tempo track in input order becomes the zero point: that track's
        // key is (p − p + 1) % 1 = 0, shared by any track of the same phase.
        double start = TempoPhase(withTempo[0].Bpm!.Value);

        // The key is the distance going up the circle from the start, kept in [0, 1) by adding 1
        // before the modulo. Example: a 105 BPM start has phase ≈0.585, so a 70 BPM track (phase
        // 0) gets (0 − 0.585 + 1) % 1 ≈ 0.415, and 140 BPM gets the same. Ties go lowest LUFS
        // first, and a track with no analysis counts as 0.
        var ordered = withTempo
            .OrderBy(t => (TempoPhase(t.Bpm!.Value) - start + 1) % 1)
            .ThenBy(t => t.Analysis?.LoudnessLufs ?? 0)
            .ToList();
        var flow = new List<Track>();
        flow.AddRange(ordered);
        // Tracks without a tempo trail at the end rather than being guessed at: a wrong BPM is an
        // audible mistake.
        flow.AddRange(tracks.Where(t => !t.HasTempo));
        return flow;
    }

    public static bool KeepsAlbums(this ListOrder o) => o is ListOrder.AsIs or ListOrder.Artist or ListOrder.Album or ListOrder.Year or ListOrder.Mine;

    /// <summary>Put the tracks into the saved order — <paramref name="saved"/> is the playlist's
    /// own order. Anything in the list that was never placed keeps its own place at the end.</summary>
    public static List<Track> ApplyMine(List<Track> tracks, IReadOnlyList<long> saved)
    {
        var rank = new Dictionary<long, int>();
        // TryAdd keeps the first position of an id saved twice, so a duplicate never moves a track
        // later.
        for (int i = 0; i < saved.Count; i++) rank.TryAdd(saved[i], i);
        // Unplaced tracks rank saved.Count plus their own index, so they come after every saved
        // position and keep their relative order. Example: saved [7, 3] and tracks [3, 9, 7] give
        // ranks 1, 3 and 0, and the result is [7, 3, 9].
        return tracks.Select((t, i) => (t, order: rank.TryGetValue(t.Id, out int r) ? r : saved.Count + i))
            .OrderBy(x => x.order).Select(x => x.t).ToList();
    }

    /// <summary>Where a moved row lands. Hands the caller the ids in their new order so they can
    /// rewrite the playlist. <paramref name="toIndex"/> is an index into what is being shown, the
    /// way a drop position is.</summary>
    public static List<long> Move(IReadOnlyList<Track> shown, Track t, int toIndex)
    {
        var ids = shown.Select(x => x.Id).ToList();
        // A track that isn't among the shown rows leaves the shown order as it is.
        int from = ids.IndexOf(t.Id);
        if (from < 0) return ids;
        ids.RemoveAt(from);
        // toIndex counts positions after the row has been taken out, and is clamped to the ends.
        // Example: for ids [1, 2, 3, 4], moving 1 to index 2 gives [2, 3, 1, 4], and index 9 gives
        // [2, 3, 4, 1].
        ids.Insert(Math.Clamp(toIndex, 0, ids.Count), t.Id);
        return ids;
    }

    /// <summary>
    /// AsIs, Mine and any other value without an arm get the input list back untouched. Every sort
    /// here is a stable LINQ ordering, so tracks with equal keys keep their input order.
    /// </summary>
    public static List<Track> Apply(List<Track> tracks, ListOrder order, int seed = 0)
    {
        // Within the same key: album, then folder, then the number on the file, then filename.
        static IOrderedEnumerable<Track> AlbumThen(IOrderedEnumerable<Track> q) =>
            q.ThenBy(t => t.Album, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(t => t.Folder, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.TrackNumber ?? int.MaxValue)
                .ThenBy(t => Path.GetFileName(t.Path), StringComparer.OrdinalIgnoreCase);

        // An empty artist or album is compared as the character U+FFFF instead of an empty string,
        // and a missing year as int.MaxValue, which puts undated tracks after dated ones. Mixed
        // orders by a hash of the seed with each track's id and path. HashCode is seeded per
        // process, so the same seed repeats the order only within one run.
        return order switch
        {
            ListOrder.Artist => AlbumThen(tracks.OrderBy(t => t.Artist.Length == 0 ? "\uFFFF" : t.Artist, StringComparer.CurrentCultureIgnoreCase)).ToList(),
            ListOrder.Album => AlbumThen(tracks.OrderBy(t => t.Album.Length == 0 ? "\uFFFF" : t.Album, StringComparer.CurrentCultureIgnoreCase)).ToList(),
            ListOrder.Year => AlbumThen(tracks.OrderBy(t => t.Year ?? int.MaxValue)).ToList(),
            ListOrder.Title => tracks.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            ListOrder.RecentlyAdded => tracks.OrderByDescending(t => t.Added).ThenBy(t => t.Folder).ThenBy(t => t.TrackNumber).ToList(),
            ListOrder.MostPlayed => tracks.OrderByDescending(t => t.PlayCount).ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            ListOrder.Longest => tracks.OrderByDescending(t => t.Seconds).ToList(),
            ListOrder.Mixed => tracks.OrderBy(t => HashCode.Combine(seed, t.Id, t.Path)).ToList(),
            ListOrder.TempoFlow => TempoFlow(tracks),
            ListOrder.TempoRising =>
                // Slow before fast by BPM; tracks without a tempo trail.
                tracks.Where(t => t.HasTempo).OrderBy(t => t.Bpm)
                    .Concat(tracks.Where(t => !t.HasTempo))
                    .ToList(),
            _ => tracks
        };
    }

    /// <summary>
    /// Maps a BPM to its place on the doubling circle, from 0 up to but not including 1, with 70
    /// BPM at 0.
    /// </summary>
    internal static double TempoPhase(double bpm)
    {
        double l = Math.Log2(bpm / 70);
        // Keeps the fractional part of log2(bpm / 70). Example: 70 and 140 both give 0 and 105
        // gives about 0.585; 35 gives −1 minus floor −1, which is 0.
        return l - Math.Floor(l);
    }
}
