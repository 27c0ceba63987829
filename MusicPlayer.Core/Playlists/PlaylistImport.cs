/*
 * Turns a playlist file into entries and then maps those entries onto library tracks. Read picks a
 * parser by extension: the binary .mbp format is scanned straight from bytes, while each text
 * format first goes through ReadText's encoding detection and then a line, regex or XML parser
 * that yields Entry records of a path plus an optional title and artist. Resolve builds file-name,
 * title and folder lookups over the store's tracks once, then tries a fixed chain of matches for
 * each entry and counts how many succeeded by name rather than by path. Tracks read from disk
 * along the way are cached per path and saved to the store in one call at the end. Unmatched
 * entries come back as their original path text.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>Reading playlist files from other players.</summary>
public static partial class PlaylistImport
{
    /// <summary>
    /// Read's switch chooses the parser on its own, and any extension it doesn't name is read as
    /// M3U.
    /// </summary>
    public static readonly string[] Extensions = { ".m3u", ".m3u8", ".pls", ".wpl", ".zpl", ".xspf", ".asx", ".mbp" };

    public static List<Entry> Read(string file)
    {
        // The binary format is checked before ReadText, because decoding it as text would lose the
        // bytes ReadMbp needs.
        if (Path.GetExtension(file).Equals(".mbp", StringComparison.OrdinalIgnoreCase))
            return ReadMbp(File.ReadAllBytes(file));
        var text = ReadText(file);
        return Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".pls"          => ReadPls(text),
            ".wpl" or ".zpl" => ReadWpl(text),
            ".xspf"         => ReadXspf(text),
            ".asx"          => ReadAsx(text),
            _               => ReadM3u(text),   // .m3u, .m3u8
        };
    }

    /// <summary>MusicBee library playlist (.mbp): a binary dump with paths as UTF-8 strings with a 7-bit encoded length.</summary>
    static List<Entry> ReadMbp(byte[] b)
    {
        // The count is usually stored as a 4-byte int right before the first string; try offsets.
        bool LooksLikePath(string s) => s.Length > 3 && (s[1] == ':' || s.StartsWith("\\\\") || s.StartsWith('/'));
        // Each offset from 4 onward is tried as the position of the count, and the first parse
        // that holds together wins; if no offset works, the result is an empty list rather than an
        // exception.
        for (int start = 4; start + 4 <= b.Length; start++)
        {
            int count = BitConverter.ToInt32(b, start);
            if (count < 0 || count > 1_000_000) continue;
            // The capacity is capped so that a large but wrong count doesn't allocate a huge list
            // before its parse fails.
            var found = new List<Entry>(Math.Min(count, 10000));
            int p = start + 4; int pathStrings = 0; bool ok = true;
            for (int i = 0; i < count && ok; i++)
            {
                // After each string, 4 more bytes must remain so the gap marker can be read.
                ok = TryString(b, ref p, out var s) && p + 4 <= b.Length;
                if (!ok) break;
                // A marker of -1 skips just those 4 bytes; any other value skips 21.
                p += BitConverter.ToInt32(b, p) == -1 ? 4 : 21;   // gap between strings varies by version
                ok = p <= b.Length;
                // Strings that don't start like a drive path ("C:..."), a UNC path or a Unix path
                // are not kept, and pathStrings counts them instead.
                if (LooksLikePath(s)) found.Add(new Entry(s)); else pathStrings++;
            }
            // An offset is accepted when all count strings parsed and kept paths are at least as
            // many as rejected strings. A count of 0 passes only if those 4 bytes end the file
            // exactly, so a stray zero int inside the data doesn't match.
            if (ok && (count == 0 ? p == b.Length : found.Count >= pathStrings)) return found;
        }
        return new List<Entry>();
    }

    static bool TryString(byte[] b, ref int p, out string s)
    {
        s = "";
        int len = 0, shift = 0;
        // The length is a 7-bit varint with the low group first: bytes 0x85 0x01 give 5 | 1<<7 =
        // 133. Running out of bytes, or a sixth group (shift past 28), fails.
        while (true) { if (p >= b.Length || shift > 28) return false; byte c = b[p++]; len |= (c & 0x7F) << shift; if ((c & 0x80) == 0) break; shift += 7; }
        // A zero length fails as well, so an empty string never counts as a parsed entry.
        if (len <= 0 || len > b.Length - p) return false;
        // Strict UTF-8: a lenient GetString would return a path that nobody can read.
        try { s = new UTF8Encoding(false, true).GetString(b, p, len); } catch (DecoderFallbackException) { return false; }
        // p moves past the text only once decoding has succeeded.
        p += len;
        return true;
    }

    static string ReadText(string file)
    {
        var b = File.ReadAllBytes(file);
        // A byte order mark selects UTF-16, and decoding starts at byte 2 to skip the mark.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);    // UTF-16 LE
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // Without a UTF-16 mark, strict UTF-8 is tried and a leading BOM character is dropped.
        // Invalid UTF-8 falls back to Latin-1, which maps every byte to a character and so cannot
        // fail.
        try { return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(b); }   // legacy encoding; keep something readable
    }

    /// <summary>#EXTM3U: "#EXTINF:seconds,Artist - Title" then the path on the next line.</summary>
    static List<Entry> ReadM3u(string text)
    {
        var entries = new List<Entry>();
        string? title = null, artist = null;
        // Splitting on \n and trimming each line handles \r\n files too.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // An #EXTINF line only sets the pending tags, which attach to the next path line. For
            // example, "#EXTINF:200,Band - Song" gives artist "Band" and title "Song"; with no " -
            // ", the whole text becomes the title and artist stays null.
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                var comma = line.IndexOf(',');
                var info = comma >= 0 ? line[(comma + 1)..].Trim() : "";
                var dash = info.IndexOf(" - ", StringComparison.Ordinal);
                (title, artist) = dash > 0 ? (info[(dash + 3)..].Trim(), info[..dash].Trim()) : (info.Length > 0 ? info : null, null);
            }
            else if (!line.StartsWith('#'))
            {
                entries.Add(new Entry(line, title, artist));
                // The tags are cleared after each path, so a path without its own #EXTINF doesn't
                // inherit the previous entry's tags.
                title = artist = null;
            }
        }
        return entries;
    }

    static List<Entry> ReadPls(string text)
    {
        // Keys are sorted numerically, so File2 comes before File10 whatever the line order; a
        // repeated number keeps its last value.
        var files = new SortedDictionary<int, string>();
        var titles = new Dictionary<int, string>();
        foreach (var m in text.Split('\n').Select(l => PlsLine().Match(l.Trim())))
        {
            if (!m.Success) continue;
            var n = int.Parse(m.Groups[2].Value);
            if (m.Groups[1].Value.Equals("File", StringComparison.OrdinalIgnoreCase)) files[n] = m.Groups[3].Value.Trim();
            else titles[n] = m.Groups[3].Value.Trim();
        }
        // Only FileN lines create entries; a TitleN with no matching FileN is dropped.
        return files.Select(f => new Entry(f.Value, titles.GetValueOrDefault(f.Key))).ToList();
    }

    /// <summary>
    /// Elements are matched by local name, so any XML namespace is accepted. Media elements whose
    /// src is missing or blank are skipped.
    /// </summary>
    static List<Entry> ReadWpl(string text) =>
        XDocument.Parse(text).Descendants().Where(e => e.Name.LocalName == "media")
            .Select(e => (string?)e.Attribute("src")).Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => new Entry(s!)).ToList()!;

    /// <summary>
    /// Title and creator become the entry's title and artist, and tracks with a missing or empty
    /// location are dropped after the entries are built.
    /// </summary>
    static List<Entry> ReadXspf(string text) =>
        XDocument.Parse(text).Descendants().Where(e => e.Name.LocalName == "track").Select(t => new Entry(
                t.Elements().FirstOrDefault(e => e.Name.LocalName == "location")?.Value.Trim() ?? "",
                t.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value.Trim(),
                t.Elements().FirstOrDefault(e => e.Name.LocalName == "creator")?.Value.Trim()))
            .Where(e => e.Path.Length > 0).ToList();

    /// <summary>
    /// The href is HTML-decoded, so "&amp;amp;" in a path becomes "&amp;". Only double-quoted href
    /// values are found.
    /// </summary>
    static List<Entry> ReadAsx(string text) =>
        AsxRef().Matches(text).Select(m => new Entry(WebUtility.HtmlDecode(m.Groups[1].Value))).ToList();

    /// <summary>
    /// Group 1 is the key, group 2 the number and group 3 the value; for example, "File3=a.mp3"
    /// gives File, 3 and a.mp3.
    /// </summary>
    [GeneratedRegex(@"^(File|Title)(\d+)=(.*)$", RegexOptions.IgnoreCase)] private static partial Regex PlsLine();
    [GeneratedRegex("<ref\\s+href\\s*=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase)] private static partial Regex AsxRef();

    // ── Matching ──
    // Playlists written on another machine point at paths that don't exist here. We resolve in order: exact path
    // in the library, the file on disk, same filename (the file may have moved), a renamed file in the same folder,
    // and finally title+artist. Entries we can't match are kept as text so we can say "4 entries did not resolve"
    // rather than silently dropping them.

    public sealed record Entry(string Path, string? Title = null, string? Artist = null);

    /// <summary>
    /// ByName counts matches made by file name, renamed file or title. AddedToLibrary counts the
    /// distinct files read from disk.
    /// </summary>
    public sealed record Result(List<Track> Found, List<string> Missing, int ByName, int AddedToLibrary);

    public static Result Resolve(IEnumerable<Entry> entries, LibraryStore store, string playlistFile)
    {
        // Relative entry paths are resolved against the playlist's own folder.
        var baseDir = Path.GetDirectoryName(Path.GetFullPath(playlistFile)) ?? "";
        var tracks = store.Tracks;
        // The lookups are built once per call, so each entry costs a few dictionary lookups
        // instead of a scan of all tracks.
        var byFile = tracks.GroupBy(t => Path.GetFileName(t.Path), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Only named tracks.
        var byTitle = tracks.Where(t => t.Title.Length > 0).GroupBy(t => LibrarySearch.Fold(t.Title)).ToDictionary(g => g.Key, g => g.ToList());
        // The renamed-file step looks up the folder of the entry's full path here, ignoring case.
        var byFolder = tracks.GroupBy(t => t.Folder, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var found = new List<Track>();
        var missing = new List<string>();
        int byName = 0;
        var fromDisk = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);   // one scan per distinct path

        foreach (var entry in entries)
        {
            var path = ToLocalPath(entry.Path);
            if (path is null) { missing.Add(entry.Path); continue; }   // http://, smb:// and friends: we have nothing to read
            string? full = null;
            // If GetFullPath rejects the path, full stays null: the path-based steps are skipped,
            // but the name and title steps still run.
            try { full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDir, path)); } catch { }

            // An exact library path is tried first, and a match here doesn't count toward ByName.
            if (full is not null && store.GetByPath(full) is { } here) { found.Add(here); continue; }

            // A supported file on disk that the library doesn't know yet: read it.
            if (full is not null && File.Exists(full) && TrackReader.SupportedTypes.Contains(Path.GetExtension(full).ToLowerInvariant()))
            {
                // The same file listed twice is read only once, and both entries share that Track.
                if (!fromDisk.TryGetValue(full, out var t)) fromDisk[full] = t = LibraryScanner.ReadFile(full);
                found.Add(t);
                continue;
            }

            // The file may have moved: the track with the same file name and the most folders in common with the old path.
            var name = Path.GetFileName(path.Replace('\\', '/').TrimEnd('/'));
            // When several library files share the name, the one whose parent folders match most
            // deeply wins, and ties go to the first in library order.
            if (name.Length > 0 && byFile.TryGetValue(name, out var sameName))
            {
                found.Add(sameName.OrderByDescending(t => SharedFolders(t.Path, path)).First());
                byName++;
                continue;
            }

            // A file renamed since the playlist was made may still be in the same folder:
            // a track there whose title ends the old file name.
            if (full is not null && Path.GetDirectoryName(full) is { } dir && byFolder.TryGetValue(dir, out var inFolder)
                && RenamedInFolder(inFolder, Path.GetFileNameWithoutExtension(full)) is { } moved)
            {
                found.Add(moved);
                byName++;
                continue;
            }

            // Both the title and the artist are compared after Fold on each side.
            if (entry.Title is { Length: > 0 } title && byTitle.TryGetValue(LibrarySearch.Fold(title), out var titled))
            {
                // A title alone is rarely enough — plenty of albums share "Intro".
                var sameArtist = !string.IsNullOrEmpty(entry.Artist) ? titled.FirstOrDefault(t => LibrarySearch.Fold(t.Artist) == LibrarySearch.Fold(entry.Artist!)) : null;
                // Without a matching artist, a title is accepted only if exactly one library track
                // has it; two "Intro" tracks and no artist leave the entry missing.
                if ((sameArtist ?? (titled.Count == 1 ? titled[0] : null)) is { } match) { found.Add(match); byName++; continue; }
            }
            // Missing keeps the entry's original text, not its local form.
            missing.Add(entry.Path);
        }

        // Files read from disk go into the library, so the next import finds them by path instead of reading them again.
        if (fromDisk.Count > 0) store.SaveMany(fromDisk.Values);
        // Found keeps playlist order, including duplicates.
        return new Result(found, missing, byName, fromDisk.Count);
    }

    /// <summary>Lowercased words of s with no punctuation, for comparing titles across naming conventions.</summary>
    internal static string NormalizeWords(string s) => string.Join(' ', Regex.Split(LibrarySearch.Fold(s), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0));

    /// <summary>The track in inFolder whose title ends the old file name; null if none does, or if two equally long titles fit (then we don't know which one).</summary>
    static Track? RenamedInFolder(List<Track> inFolder, string oldName)
    {
        // The test is on words, so punctuation in the file name doesn't matter.
        var old = " " + NormalizeWords(oldName);
        // The leading space makes the comparison work on whole words. The old name "Band - New
        // Track" becomes " band new track", which ends with " new track" and " track" but not " ew
        // track".
        var fits = inFolder.Select(t => (t, NormalizeWords(t.Title))).Where(x => x.Item2.Length > 0 && old.EndsWith(" " + x.Item2)).ToList();
        if (fits.Count == 0) return null;
        var longest = fits.Max(x => x.Item2.Length);       // "new track" also ends with "track"; the longest fitting title wins
        var best = fits.Where(x => x.Item2.Length == longest).ToList();
        return best.Count == 1 ? best[0].Item1 : null;     // if two titles tie we don't know which one it is, and guessing would be quiet
    }

    /// <summary>A file:// or plain path to a local path, or null for other URLs. Back slashes become forward slashes where that is the separator.</summary>
    static string? ToLocalPath(string p)
    {
        // Surrounding whitespace and quotes are removed before the scheme checks.
        p = p.Trim().Trim('"');
        // For file: URIs, Uri decodes escapes such as %20; a file: string that Uri can't parse is
        // treated as remote and returns null.
        if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return Uri.TryCreate(p, UriKind.Absolute, out var u) ? u.LocalPath : null;
        if (Regex.IsMatch(p, @"^[a-z][a-z0-9+.-]+://", RegexOptions.IgnoreCase)) return null;
        return Path.DirectorySeparatorChar == '/' ? p.Replace('\\', '/') : p;
    }

    static int SharedFolders(string a, string b)
    {
        // Both separators are treated alike, so a Windows-style playlist path can be compared with
        // a Unix library path.
        var pa = a.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var pb = b.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        int n = 0;
        // Counting starts at i = 2 to skip the file names, which already match, and goes outward
        // until the first difference. "D:\Music\A\x.mp3" against "C:\Old\Music\A\x.mp3" gives 2.
        for (int i = 2; i <= Math.Min(pa.Length, pb.Length); i++)
            if (pa[^i].Equals(pb[^i], StringComparison.OrdinalIgnoreCase)) n++; else break;
        return n;
    }
}
