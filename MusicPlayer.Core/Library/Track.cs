/*
 * Holds one library entry: its file path, tags, play statistics, optional analysis and tempo. It
 * derives display text from these fields. IsFollowedOnAlbumBy combines the album label, the folder
 * and the track number to decide whether two tracks are consecutive on one release.
 */
using System;
using System.IO;

namespace MusicPlayer.Core.Library;

public sealed class Track
{
    public long Id { get; set; }
    public required string Path { get; set; }

    // Display fields
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>
    /// A null directory name, as for a root path, becomes an empty string, so two such files share
    /// the same folder here.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public int? Year { get; set; }
    public int? TrackNumber { get; set; }
    public double Seconds { get; set; }
    public DateTime Added { get; set; }
    public DateTime FileModified { get; set; }
    public int PlayCount { get; set; }
    public DateTime? LastPlayed { get; set; }
    public int Rating { get; set; }
    public Audio.TrackAnalysis? Analysis { get; set; }

    public long? Size { get; set; }
    public bool Missing { get; set; }

    /// <summary>
    /// Beats per minute: file TBPM / Vorbis BPM when present, otherwise estimated by TempoAnalyzer.
    /// </summary>
    public double? Bpm { get; set; }

    /// <summary>
    /// Both a null Bpm and a zero or negative Bpm count as having no tempo.
    /// </summary>
    public bool HasTempo => Bpm is > 0;

    /// <summary>
    /// An empty artist leaves only the title, with no dangling separator.
    /// </summary>
    public string Display => !string.IsNullOrEmpty(Artist) ? Artist + " – " + Title : Title;
    public string Length
    {
        get
        {
            // Zero or negative lengths, meaning unknown, show as an empty string rather than
            // "0:00".
            if (Seconds <= 0) return "";
            var t = TimeSpan.FromSeconds(Seconds);
            // An hour or more switches to the hour format. For example, 3725 s shows as "1:02:05"
            // and 245 s shows as "4:05".
            return t.ToString(Seconds >= 3600 ? "h\\:mm\\:ss" : "m\\:ss");
        }
    }

    /// <summary>
    /// True iff <paramref name="next"/> is the actual album follow-up for
    /// this track: same album label (case-insensitive), same folder on
    /// disk, and <paramref name="next"/>'s track number exactly
    /// one greater than this one's.
    ///
    /// Looser matching by album name alone falsely fires for compilation
    /// collisions: a track with no album tag landing in the middle of a
    /// track-numbered run, or two distinct recordings that happen to share
    /// an album label, or any case where the on-disk folder isn't part of
    /// the same release. That's a poor user experience — prefer not
    /// treating tracks as an "album-followed" pair when we can't confirm it's
    /// really the same record. (Directional only; callers that need the
    /// predicate in either direction must OR it with the mirror call.)
    /// </summary>
    public bool IsFollowedOnAlbumBy(Track next)
    {
        // An untagged album never matches, even when both tracks are untagged. The folder test is
        // an ordinal string comparison.
        if (string.IsNullOrWhiteSpace(Album)) return false;
        if (!string.Equals(Album, next.Album, StringComparison.OrdinalIgnoreCase)) return false;
        if (Folder != next.Folder) return false;
        // Both track numbers must be present. Track 3 followed by 4 matches; 3 followed by 5, or 4
        // followed by 3, does not.
        if (TrackNumber is not { } a) return false;
        if (next.TrackNumber is not { } b) return false;
        return b == a + 1;
    }
}
