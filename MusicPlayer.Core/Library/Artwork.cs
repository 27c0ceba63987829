/*
 * Locates cover art for a track: Find tries an image in the track's own folder first and reads the
 * file's embedded picture only when the folder gives nothing. Both lookups swallow any exception
 * and return null, so a caller gets either bytes or null.
 */
using SoundFlow.Metadata;
using SoundFlow.Metadata.Models;

namespace MusicPlayer.Core.Library;

/// <summary>Finds an album's cover: the image files usually shipped next to the music, and failing
/// that the art embedded in the track's tags.</summary>
public static class Artwork
{
    /// <summary>
    /// Preferred base names, best first; each name's position becomes its rank in Rank.
    /// </summary>
    private static readonly string[] Names =
        ["cover", "folder", "front", "album", "albumart", "albumartsmall", "artwork"];
    private static readonly string[] Types = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];

    /// <summary>The grouping key for album artwork: the track's folder plus its album tag.</summary>
    public static string AlbumKey(Track t) => (t.Folder + "|" + t.Album).ToLowerInvariant();

    /// <summary>Tag and artwork reads with a fast duration estimate: an import can cover thousands of files.</summary>
    private static readonly ReadOptions EmbeddedOnly = new()
    { ReadTags = true, ReadAlbumArt = true, ReadCueSheet = false, DurationAccuracy = DurationAccuracy.FastEstimate };

    /// <summary>
    /// Only a null falls through, so even an empty image file in the folder wins over embedded art.
    /// </summary>
    public static byte[]? Find(Track t) => FromFolder(t.Folder) ?? Embedded(t.Path);

    /// <summary>An image sitting in the folder: the classic cover.jpg, otherwise the largest image.</summary>
    public static byte[]? FromFolder(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return null;
            // Only the folder itself is searched, not its subfolders, and extensions match
            // regardless of case.
            var images = Directory.EnumerateFiles(folder)
                .Where(f => Types.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();
            if (images.Count == 0) return null;
            // Lowest rank wins and ties go to the larger file: front.png (rank 2) beats
            // coverscan.jpg (7 + 0 = 7), and two unrelated images both rank 100, so the bigger one
            // is read.
            var best = images
                .Select(f => (f, rank: Rank(Path.GetFileNameWithoutExtension(f).ToLowerInvariant())))
                .OrderBy(x => x.rank).ThenByDescending(x => new FileInfo(x.f).Length)
                .First().f;
            return File.ReadAllBytes(best);
        }
        catch { return null; }
    }

    /// <summary>
    /// An exact name ranks 0 to 6, a name starting with one ranks 7 to 13 by the first prefix
    /// found, anything else 100; albumart2 hits "album" first and ranks 10.
    /// </summary>
    private static int Rank(string name)
    {
        for (var i = 0; i < Names.Length; i++)
            if (name == Names[i]) return i;
        for (var i = 0; i < Names.Length; i++)
            if (name.StartsWith(Names[i])) return Names.Length + i;
        return 100;
    }

    /// <summary>The picture embedded in the file's own tags, if it carries one.</summary>
    public static byte[]? Embedded(string path)
    {
        try
        {
            var read = SoundMetadataReader.Read(path, EmbeddedOnly);
            // A failed read, absent tags or zero-length art all give null, the same answer
            // FromFolder gives when nothing is found.
            return read.IsSuccess && read.Value?.Tags?.AlbumArt is { Length: > 0 } art ? art : null;
        }
        catch { return null; }
    }
}
