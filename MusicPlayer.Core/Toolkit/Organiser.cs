/*
 * Works out a destination path for each track from its tags and a folder pattern, and builds a
 * plan of moves without touching the disk. Plan picks the tracks still on disk under a root and
 * passes them to Build, which asks TargetPath (and through it Fill) for each target. Build then
 * settles name clashes with a numbered suffix and brings cover art and similar files along from
 * folders emptied of tracks. It groups the moves by destination folder and adds notes for
 * untagged, clashing and skipped tracks. The taken set is shared by every step of one Build, and
 * with the caller when passed in.
 */
using System.Text.RegularExpressions;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Toolkit;

/// <summary>
/// The one place that decides where a track should live. This returns a destination and does not
/// move it: the caller may be building a plan to show.
/// </summary>
public static partial class Organiser
{
  /// <summary>
  /// Album artist / Album / Track no. Title: the album artist is used for the artist folder so a
  /// compilation stays in one place.
  /// </summary>
  public const string DefaultPattern = "{Album artist}\\{Album}\\{Track no.} {Title}";

  /// <summary>
  /// Holding folder under the root for tracks with no artist and no album; Build also counts moves
  /// into it by finding this name as a whole path segment.
  /// </summary>
  public const string Unsorted = "_Unsorted";

  /// <summary>
  /// Nothing from the tags at all: no artist, and no album either. A track with an album but no
  /// artist is real tagging and goes through the pattern like any other.
  /// </summary>
  public static bool Untagged(Track t) => t.Artist.Trim().Length == 0 && t.Album.Trim().Length == 0;

  /// <summary>Where this file should live under root. Untagged takes priority over whether the
  /// folder is flagged as a compilation.</summary>
  public static string TargetPath(Track t, string root, string pattern, bool compilation = false,
    string? albumArtist = null)
  {
    // An untagged track ignores the pattern and goes flat into root\_Unsorted under its own file
    // name.
    if (Untagged(t))
      return Path.Combine(root, Unsorted, FileOps.SafeName(Path.GetFileName(t.Path), 120));
    // Forward slashes count as level separators too, and empty levels are dropped, so
    // "{Artist}//{Album}" gives two levels.
    var parts = pattern.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
    // An empty pattern falls back to the default's last level, "{Track no.} {Title}", so the file
    // sits directly under root.
    if (parts.Length == 0) parts = [DefaultPattern.Split('\\')[^1]];

    var levels = new List<string>();
    for (var i = 0; i < parts.Length; i++)
    {
      var last = i == parts.Length - 1;
      var filled = Fill(parts[i], t, compilation, albumArtist);
      // If the file level fills to nothing, for example "{Year}" on a track with no year, the
      // original file name is kept so the file is never nameless.
      if (last && filled.Trim().Length == 0) filled = Path.GetFileNameWithoutExtension(t.Path);
      var name = FileOps.SafeName(filled, last ? 120 : 80);
      // The extension is added after SafeName and lowercased, so it does not count against the 120
      // limit: "Song.FLAC" ends in ".flac".
      levels.Add(last ? name + Path.GetExtension(t.Path).ToLowerInvariant() : name);
    }
    return Path.Combine([root, .. levels]);
  }

  /// <summary>The A-Z folder a name belongs under: first letter of the name with a leading The/A
  /// dropped, '#' for anything that does not start with a letter.</summary>
  private static string Initial(string artist)
  {
    // "The Beatles" loses "The " and gives "B". "2Pac" gives "#", because only a folded first
    // character in a..z gets a letter.
    var sort = LibrarySearch.Fold(Regex.Replace(artist, @"^(the|a)\s+", "", RegexOptions.IgnoreCase))
      .TrimStart();
    return sort.Length > 0 && sort[0] is >= 'a' and <= 'z' ? char.ToUpperInvariant(sort[0]).ToString() : "#";
  }

  /// <summary>
  /// Every track under root that is still on disk, with the library's compilation folders.
  /// </summary>
  public static Plan Plan(LibraryStore store, string root, string pattern)
  {
    // The trailing separator stops root "D:\Music" from also matching "D:\Music2\...".
    var prefix = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    return Build(store.Tracks.Where(t => t.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
      && File.Exists(t.Path)).ToList(), root, pattern, Duplicates.CompilationFolders(store.Tracks),
      "Organise", false);
  }

  /// <summary>
  /// For each folder and album, picks the artist most of its tracks carry, with ties going to the
  /// first name in order. With eight tracks by "A" and two by "A feat. B", all ten file under "A".
  /// </summary>
  private static Dictionary<string, string> AlbumArtists(IEnumerable<Track> tracks)
    => tracks.Where(t => t.Artist.Trim().Length > 0 && t.Album.Trim().Length > 0)
      .GroupBy(AlbumKey, StringComparer.OrdinalIgnoreCase)
      .ToDictionary(g => g.Key, g => g.GroupBy(t => t.Artist.Trim()).OrderByDescending(a => a.Count())
        .ThenBy(a => a.Key).First().Key, StringComparer.OrdinalIgnoreCase);

  /// <summary>Folder, not just album name: two folders of the same album are independent tag sets.</summary>
  private static string AlbumKey(Track t) => t.Folder + "|" + LibrarySearch.Fold(t.Album.Trim());

  /// <summary>The moves that put each track where TargetPath says, grouped by destination folder,
  /// with the cover and other files of folders that are emptied of tracks.</summary>
  internal static Plan Build(IReadOnlyList<Track> tracks, string destRoot, string pattern,
    HashSet<string> compilations, string verb, bool merging,
    HashSet<string>? taken = null)
  {
    var plan = new Plan();

    // A caller merging several sources can pass one set, so destinations claimed earlier are not
    // handed out twice.
    taken ??= new(StringComparer.OrdinalIgnoreCase);
    var moves = new List<(Track T, string To)>();
    var albumArtist = AlbumArtists(tracks);
    var skipped = 0;
    // Walking in path order keeps the "(2)" and "(3)" numbering the same from run to run.
    foreach (var t in tracks.OrderBy(t => t.Path, StringComparer.OrdinalIgnoreCase))
    {
      string target;
      if (Untagged(t))
      {
        var atRoot = string.Equals(t.Folder.TrimEnd('\\', '/'), destRoot.TrimEnd('\\', '/'),
          StringComparison.OrdinalIgnoreCase);
        // When sorting in place, only untagged tracks lying directly in the root move.
        if (!merging && !atRoot) { skipped++; continue; } // sorting in place: its folder is all we know
        // When merging, the source folder's name is kept as a subfolder of _Unsorted, so untagged
        // files from different folders stay apart.
        target = merging
          ? Path.Combine(destRoot, Unsorted, FileOps.SafeName(Path.GetFileName(t.Folder), 80),
              FileOps.SafeName(Path.GetFileName(t.Path), 120))
          : Path.Combine(destRoot, Unsorted, FileOps.SafeName(Path.GetFileName(t.Path), 120));
      }
      else
        target = TargetPath(t, destRoot, pattern, compilations.Contains(t.Folder),
          albumArtist.GetValueOrDefault(AlbumKey(t)));
      // A track already in place still claims its path, so no other track is given that name.
      if (string.Equals(target, t.Path, StringComparison.OrdinalIgnoreCase)) { taken.Add(target); continue; }  // already home

      var free = target;
      // Bumps the suffix while the name is claimed, or while it exists on disk as a file that no
      // track planned so far moves away. For example "01 Song.flac" becomes "01 Song (2).flac",
      // then "(3)".
      for (var i = 2; taken.Contains(free) || File.Exists(free) && !moves.Any(
        m => string.Equals(m.T.Path, free, StringComparison.OrdinalIgnoreCase)); i++)
        free = Path.Combine(Path.GetDirectoryName(target)!,
          $"{Path.GetFileNameWithoutExtension(target)} ({i}){Path.GetExtension(target)}");
      taken.Add(free);
      moves.Add((t, free));
    }

    var companions = new List<FileOp>();
    foreach (var folder in moves.GroupBy(m => m.T.Folder, StringComparer.OrdinalIgnoreCase))
    {
      // A source folder's companions follow the destination that receives most of its tracks.
      var destFolder = folder.GroupBy(m => Path.GetDirectoryName(m.To), StringComparer.OrdinalIgnoreCase
        ).OrderByDescending(g => g.Count()).First().Key;
      if (string.Equals(destFolder, folder.Key, StringComparison.OrdinalIgnoreCase)) continue;
      // Only where every track in the folder is going: one left behind keeps its folder, and so does
      // everything else in it.
      if (tracks.Count(t => t.Folder.Equals(folder.Key, StringComparison.OrdinalIgnoreCase))
        - folder.Count() > 0) continue;

      List<string> files;
      try
      {
        // Only companion extensions are taken, and an unreadable folder is skipped without error.
        files = Directory.EnumerateFiles(folder.Key).Where(
          f => Companions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
      }
      catch { continue; }
      foreach (var f in files)
      {
        var to = Path.Combine(destFolder, Path.GetFileName(f));
        // A companion never replaces an existing or already claimed file; it stays behind instead.
        if (taken.Contains(to) || File.Exists(to)) continue;
        taken.Add(to);
        companions.Add(new FileOp(OpKind.Move, f, to));
      }
    }

    // One group per destination folder, in path order, and each companion joins the group of the
    // folder it goes to.
    foreach (var folder in moves.GroupBy(m => Path.GetDirectoryName(m.To)!,
      StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
    {
      var ops = folder.Select(m => new FileOp(OpKind.Move, m.T.Path, m.To, m.T.Id, null))
        .ToList();
      ops.AddRange(companions.Where(c => string.Equals(Path.GetDirectoryName(c.To), folder.Key,
        StringComparison.OrdinalIgnoreCase)));
      var from = folder.Select(m => m.T.Folder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // The title reads like "Artist\Album  ←  12 tracks", and the detail lists at most four
      // source folders.
      plan.Groups.Add(new PlanGroup(
        Path.GetRelativePath(destRoot, folder.Key) + "  ←  "
          + (folder.Count() == 1 ? "1 track" : $"{folder.Count()} tracks"),
        $"{verb} into {folder.Key}\nfrom {string.Join("\n     ", from.Take(4))}"
          + (from.Count > 4 ? $"\n     and {from.Count - 4} more folders" : "")
          + (ops.Count > folder.Count() ? $"\nwith {ops.Count - folder.Count()} other files "
            + "(cover, etc.)" : ""),
        ops));
    }

    var untagged = moves.Count(m => m.To.Contains(
      $"{Path.DirectorySeparatorChar}{Unsorted}{Path.DirectorySeparatorChar}",
      StringComparison.OrdinalIgnoreCase));
    if (untagged > 0)
      plan.Notes.Add($"{untagged} tracks with no artist or album go to {Unsorted} rather than being "
        + "guessed at.");
    // A name ending in "(n)" that the source did not already have means the suffix loop added it.
    var colliding = moves.Count(m => Regex.IsMatch(Path.GetFileNameWithoutExtension(m.To), @"\(\d+\)$")
      && !Regex.IsMatch(Path.GetFileNameWithoutExtension(m.T.Path), @"\(\d+\)$"));
    if (colliding > 0)
      plan.Notes.Add($"{colliding} tracks would sit beside another file of the same name (shown as "
        + "\"(2)\"): probably duplicates. Run Deduplicate first to clear them.");
    if (skipped > 0)
      plan.Notes.Add($"{skipped} tracks with no artist or album stay where they are: their folder is "
        + "all that says what they are. Tag them to have them organised.");
    return plan;
  }

  /// <summary>Braces rather than brackets: both round and square appear naturally inside tag
  /// values ("(Feat. X)", "[Remix]") and mean nothing to split on.</summary>
  public static readonly string[] Blocks =
    ["Album artist", "Artist", "Album", "Year", "Genre", "Track no.", "Title", "Initial"];

  /// <summary>
  /// Files moved along with a folder's tracks: images, cue sheets, rip logs, text and playlists.
  /// </summary>
  private static readonly HashSet<string> Companions = new(
    [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".cue", ".log", ".txt", ".nfo", ".pdf",
     ".m3u", ".m3u8"], StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Block matches a single {name} with no nested braces. Separators matches runs of two or more
  /// joiners, or of whitespace, left when a block fills empty.
  /// </summary>
  [GeneratedRegex(@"\{([^{}]+)\}")]
  private static partial Regex Block();
  [GeneratedRegex(@"(\s*[-–.,_]\s*){2,}|\s{2,}")]
  private static partial Regex Separators();

  private static string Fill(string level, Track t, bool compilation, string? albumArtistOverride)
  {
    // The artist can only be blank here when the album is set, because untagged tracks never reach
    // Fill.
    var artist = t.Artist.Trim().Length > 0 ? t.Artist.Trim() : "Unknown artist";
    // A compilation folder overrides everything; after that comes the majority artist from
    // AlbumArtists, then the track's own artist.
    var albumArtist = compilation ? "Various Artists"
      : !string.IsNullOrEmpty(albumArtistOverride) ? albumArtistOverride! : artist;

    // Block names are matched trimmed and case-insensitively. The track number is padded to two
    // digits (3 gives "03"), and a missing year or number fills empty.
    var filled = Block().Replace(level, m => m.Groups[1].Value.Trim().ToLowerInvariant() switch
    {
      "artist" => artist,
      "album artist" => albumArtist,
      "album" => t.Album.Trim().Length > 0 ? t.Album.Trim() : "Unknown album",
      "genre" => t.Genre.Trim().Length > 0 ? t.Genre.Trim() : "Unknown genre",
      "year" => t.Year is > 0 ? t.Year.Value.ToString() : "",
      "track no." or "track no" or "##" => t.TrackNumber is > 0 ? t.TrackNumber.Value.ToString("00") : "",
      "title" => t.Title.Trim().Length > 0 ? t.Title.Trim() : Path.GetFileNameWithoutExtension(t.Path),
      "initial" => Initial(albumArtist),
      _ => m.Value,                                       // unknown block: literal, not silently empty
    });

    // Joiners between blocks ARE the literal separator text: "a - b", "a, b", "a\b".
    filled = Separators().Replace(filled, m => m.Value.Contains('-') || m.Value.Contains('–') ? " - " : " ");
    // Strips joiners stranded at the ends: "{Track no.} - {Title}" with no number gives " -
    // Title", then "Title".
    return filled.Trim().Trim('-', '–', '.', ',', '_').Trim();
  }
}
