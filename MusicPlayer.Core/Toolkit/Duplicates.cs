/*
 * Builds a plan of redundant audio copies to recycle. Find groups tracks either by identical size
 * and hash or by a normalised artist-and-title key split into length clusters. It then passes the
 * groups to Decide, which links every copy to its partners. Decide first removes whole leaf
 * folders, weakest first, when each of their tracks has a copy at least as good in one surviving
 * folder. It then walks the remaining connected copies and keeps one per cluster, chosen by
 * Quality, then Tidiness, then shorter path.
 */
using System.Text.RegularExpressions;
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Toolkit;

/// <summary>
/// The Find duplicates tool. It reads only the files it has to in order to group them; lengths come from the
/// analysis the library already holds, and a file that was never analysed is analysed now, on the spot.
///
/// Two matching modes, deliberately separate:
///   • Exact copies: same size and the same bytes (a hash). A backup on a second drive and the original are caught;
///     the same album ripped again, which will never match, is not.
///   • Same song: artist and title agree once case, accents and remaster suffixes are set aside, AND the two clips
///     run for nearly the same length. The length check is what keeps "Intro" by one artist from matching the same
///     word off a different record.
///
/// Compilations are the one place the name rule misfires: a dozen artists on one compilation folder all carry the
/// track title "Intro", so matching by name alone would delete the compilation. A folder that mixes three or more
/// distinct artists is treated as a compilation and excluded from the name match. Exact copies are still counted
/// there, because a byte-identical file really is the same file whatever the folder says.
///
/// Nothing here deletes or moves a file. Find returns a Plan; the caller decides what to do with it.
/// </summary>
public static partial class Duplicates
{
    /// <summary>
    /// Settings read once by Find; each toggle switches one matching pass on or off.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Off by default, so tracks in folders found by CompilationFolders stay out of the name
        /// match unless this is set.
        /// </summary>
        public bool IncludeCompilations { get; set; }

        /// <summary>On by default: a byte-identical copy is certain.</summary>
        public bool ExactCopies { get; set; } = true;

        /// <summary>On by default: artist and title agree and the lengths match.</summary>
        public bool SameSong { get; set; } = true;

        /// <summary>How closely two clips must agree in length to count as one song: two seconds covers encoder padding.</summary>
        public double LengthToleranceSeconds { get; set; } = 2d;
    }

    /// <summary>
    /// Exact matching runs before name matching so that name clusters made only of already-reported
    /// exact copies can be skipped. The returned plan is empty when neither pass finds a group.
    /// </summary>
    public static Plan Find(LibraryStore store, Options o,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Tracks whose file is gone are dropped before any grouping, so no plan ever names a
        // missing path.
        var tracks = store.Tracks.Where(t => File.Exists(t.Path)).ToList();
        var compilation = CompilationFolders(tracks);
        var groups = new List<(List<Track> Tracks, bool Exact)>();
        // Ids of every track placed in an exact group, used by the name pass to spot clusters that
        // repeat one.
        var inExact = new HashSet<long>();

        // --- exact copies: same size first (free, already in the library), then a real hash ---
        if (o.ExactCopies)
        {
            // Files are hashed only inside a size bucket of two or more, and zero-size files never
            // form a bucket.
            var bySize = tracks.GroupBy(t => FileOps.Size(t.Path)).Where(g => g.Key > 0 && g.Count() > 1).ToList();
            int done = 0;
            foreach (var g in bySize)
            {
                ct.ThrowIfCancellationRequested();
                // The hash bytes are turned into a hex string because a byte array used as a
                // grouping key compares by reference, so equal hashes would never share a group.
                foreach (var same in g.GroupBy(t => Convert.ToHexString(FileOps.Hash(t.Path))).Where(h => h.Count() > 1))
                {
                    groups.Add((same.ToList(), true));
                    foreach (var t in same) inExact.Add(t.Id);
                }
                // Progress is reported once every 20 size buckets, not once per file.
                if (++done % 20 == 0) progress?.Report($"Comparing files of the same size… {done:N0} of {bySize.Count:N0}");
            }
        }

        // --- same song: artist and title, corroborated by length -------------------------------
        if (o.SameSong)
        {
            // A track needs both a title and an artist to take part, since an empty field would
            // make unrelated songs share a key.
            var byName = tracks.Where(t => t.Title.Length > 0 && t.Artist.Length > 0)
                               .Where(t => o.IncludeCompilations || !compilation.Contains(t.Folder))
                               .GroupBy(SongKey)
                               .Where(g => g.Count() > 1).ToList();
            int done = 0;
            foreach (var g in byName)
            {
                ct.ThrowIfCancellationRequested();

                // Length lives in the analysis, which has not been done for most of a fresh import.
                foreach (var t in g) LibraryScanner.EnsureAnalysis(store, t);

                // ByLength yields only clusters of two or more, so a name group whose lengths all
                // differ adds nothing.
                foreach (var cluster in ByLength(g.ToList(), o.LengthToleranceSeconds))
                {
                    // A cluster of exact copies is already reported, so do not report it twice.
                    if (cluster.All(t => inExact.Contains(t.Id)) &&
                        groups.Any(x => x.Exact && cluster.All(c => x.Tracks.Contains(c)))) continue;
                    // Name clusters may overlap exact groups or each other; Decide merges them
                    // through the partner sets.
                    groups.Add((cluster, false));
                }
                if (++done % 10 == 0) progress?.Report($"Checking songs with the same name… {done:N0} of {byName.Count:N0}");
            }
        }

        return Decide(groups, store);
    }

    /// <summary>
    /// Decides which copies are redundant, then collapses the lists into operations. A file may exist in several
    /// folders and turn up in groups of its own; each file is dealt with exactly once, because deleting the same
    /// track twice is the kind of thing that empties a folder that had no business being emptied. A complete folder
    /// is recycled only when every one of its tracks has an at least equally good copy in one other folder that is
    /// staying.
    /// </summary>
    private static Plan Decide(List<(List<Track> Tracks, bool Exact)> groups, LibraryStore store)
    {
        // With no groups there is nothing to decide, and the folder scan below is skipped.
        var plan = new Plan();
        if (groups.Count == 0) return plan;

        // Roots are stored without trailing separators and with case ignored, matching how
        // IsEmptyFolder trims the folder before looking it up.
        var roots = store.Roots().Select(r => r.TrimEnd('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Partners per copy. Built up front, because folder decisions need them and groups overlap.
        var mates = new Dictionary<long, HashSet<Track>>();
        var exactPair = new HashSet<(long, long)>();     // pairs whose size and bytes agree, measured rather than guessed
        // Each group adds every ordered pair of its members, so a partner link and an exact pair
        // are both recorded in each direction.
        foreach (var (tracks, exact) in groups)
            foreach (var t in tracks)
            {
                if (!mates.TryGetValue(t.Id, out var set)) mates[t.Id] = set = new HashSet<Track>();
                foreach (var m in tracks)
                    if (m.Id != t.Id)
                    {
                        set.Add(m);
                        if (exact) exactPair.Add((t.Id, m.Id));
                    }
            }

        // Every track in the library per folder, and how many there are, so tidiness is a dictionary lookup.
        var catalogue = groups.SelectMany(g => g.Tracks).DistinctBy(t => t.Id).ToDictionary(t => t.Id, t => t);
        // This covers the whole library, not just grouped tracks, so a folder holding even one
        // unmatched track fails AllTracksHaveMatchesElsewhere and cannot go as a whole.
        var tracksByFolder = store.Tracks.GroupBy(t => t.Folder, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Folders that are swept out as a whole, and for each of their tracks the copy it was swept into.
        var removedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each track swept out with its folder to the copy kept in its place.
        var removedTracks = new Dictionary<long, Track>();
        // Track count per folder, passed to Tidiness as evidence of an album.
        var counts = tracksByFolder.ToDictionary(f => f.Key, f => f.Value.Count, StringComparer.OrdinalIgnoreCase);

        // Only a folder with no folders inside it, and not a library root, can go as a whole.
        bool IsEmptyFolder(string folder)
        {
            // A library root is never removed, even when it has no subfolders.
            if (roots.Contains(folder.TrimEnd('\\', '/'))) return false;
            try
            {
                // A folder that has vanished or cannot be listed is treated as not removable,
                // through the catch below.
                return Directory.Exists(folder) && !Directory.EnumerateDirectories(folder).Any();
            }
            catch
            {
                return false;
            }
        }

        // A first filter only: a partner in any other folder is enough here, and quality is
        // weighed later by MatchingDuplicates.
        bool AllTracksHaveMatchesElsewhere(KeyValuePair<string, List<Track>> f) =>
            f.Value.All(t => mates.ContainsKey(t.Id) && mates[t.Id].Any(m => !m.Folder.Equals(f.Key, StringComparison.OrdinalIgnoreCase)));

        double AverageTidiness(KeyValuePair<string, List<Track>> f) => f.Value.Average(t => Tidiness(t, counts));

        // Gives 0 for a folder that holds no library tracks.
        int CountTracksInFolder(string f) => tracksByFolder.GetValueOrDefault(f)?.Count ?? 0;

        // The weakest folders are considered first, so they are the ones that go.
        var candidates = tracksByFolder.Where(f => IsEmptyFolder(f.Key)).Where(AllTracksHaveMatchesElsewhere)
            .OrderBy(f => f.Value.Average(Quality)).ThenBy(AverageTidiness).ThenBy(f => f.Value.Count)
            .ThenBy(f => f.Value.Sum(t => t.PlayCount)).Select(f => f.Key).ToList();

        // Later candidates see earlier removals through removedFolders and removedTracks. So of
        // two folders that only copy each other, the first one in order goes and the second then
        // finds no surviving cover and is skipped.
        foreach (var folder in candidates)
        {
            var mine = tracksByFolder[folder];

            // The copies a track would be put onto: ones that are at least as good and not themselves on their way
            // out. A track with one of these behind it can be swept away with the rest of its folder.
            IEnumerable<Track> MatchingDuplicates(Track t) => mates[t.Id]
                .Where(m => !m.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) && !removedFolders.Contains(m.Folder)
                         && !removedTracks.ContainsKey(m.Id)
                         && (Quality(m) > Quality(t) || (Quality(m) == Quality(t) && Tidiness(m, counts) >= Tidiness(t, counts))));

            HashSet<string> DuplicateFolders(Track t) =>
                MatchingDuplicates(t).Select(m => m.Folder).ToHashSet(StringComparer.OrdinalIgnoreCase);

            double AverageBestQualityInFolder(string f) =>
                mine.Average(t => MatchingDuplicates(t).Where(m => m.Folder.Equals(f, StringComparison.OrdinalIgnoreCase)).Max(Quality));

            double AverageBestTidinessInFolder(string f) =>
                mine.Average(t => MatchingDuplicates(t).Where(m => m.Folder.Equals(f, StringComparison.OrdinalIgnoreCase)).Max(m => Tidiness(m, counts)));

            // Intersecting each track's set of folders leaves only the folders that hold a
            // qualifying copy of every track. Example: tracks covered by {A, B} and {B} leave {B}.
            var coveredBy = mine.Select(DuplicateFolders).Aggregate((a, b) => { a.IntersectWith(b); return a; });
            // No single folder covers every track, so this folder is left for the per-file pass.
            if (coveredBy.Count == 0) continue;
            // Every folder in coveredBy has a match for every track, so the Max calls inside the
            // ranking never run on an empty sequence.
            var other = coveredBy.OrderByDescending(AverageBestQualityInFolder)
                      .ThenByDescending(AverageBestTidinessInFolder).ThenByDescending(CountTracksInFolder).First();

            // For each vanishing track, the best copy of it in the folder that stays.
            var keepers = mine.ToDictionary(t => t.Id, t => MatchingDuplicates(t)
                .Where(m => m.Folder.Equals(other, StringComparison.OrdinalIgnoreCase)).OrderByDescending(Quality).First());
            // Recorded before the next candidate is considered, so that folder and its tracks can
            // no longer serve as keepers.
            removedFolders.Add(folder);
            foreach (var t in mine) removedTracks[t.Id] = keepers[t.Id];

            bool IsExactCopyOfKeeper(Track t) => exactPair.Contains((t.Id, keepers[t.Id].Id));
            // Labels the folder as exact copies only when every track matches its own keeper byte
            // for byte.
            bool allExact = mine.All(IsExactCopyOfKeeper);
            // The operation carries a map from each removed track id to its keeper's id.
            plan.Groups.Add(new PlanGroup(
                $"Remove folder {Path.GetFileName(folder)} ({Count(mine.Count, "track")}, {(allExact ? "exact copies" : "same songs")})",
                $"{folder}\nEvery track is also in {Path.GetFileName(other)} ({other}), which stays.",
                [new FileOp(OpKind.RecycleFolder, folder, null, null, null,
                    mine.ToDictionary(t => t.Id, t => keepers[t.Id].Id))]));
        }

        // --- one removal per file -------------------------------------------------------------
        var removed = new HashSet<long>(removedTracks.Keys);
        foreach (var t in catalogue.Values.OrderBy(t => t.Path))       // path order keeps the report stable and readable
        {
            // Tracks already swept out with a folder, or taken into an earlier cluster, are
            // skipped.
            if (removed.Contains(t.Id)) continue;

            // Every copy connected to this track is one cluster. A connected cluster counts once, not once per pair
            // inside it: three identical copies are one song with two extra files in it, not three songs.
            var cluster = new List<Track>();
            // A depth-first walk over partner links gathers everything reachable from this track.
            var stack = new Stack<Track>([t]);
            while (stack.Count > 0)
            {
                var x = stack.Pop();
                // The Add both marks a track as visited and keeps it from being walked twice.
                // Tracks that left with a folder are neither added nor walked through.
                if (!removed.Add(x.Id) || removedTracks.ContainsKey(x.Id)) continue;
                cluster.Add(x);
                foreach (var m in mates.GetValueOrDefault(x.Id) ?? []) if (!removed.Contains(m.Id)) stack.Push(m);
            }
            // A track whose partners were all handled elsewhere has nothing left to compare
            // against.
            if (cluster.Count < 2) continue;

            // Lossless beats lossy first; ties go to the tidier copy, then the shorter path.
            var keep = cluster.OrderByDescending(Quality).ThenByDescending(c => Tidiness(c, counts)).ThenBy(c => c.Path.Length).First();
            foreach (var c in cluster.Where(c => c.Id != keep.Id))
            {
                // Exactness is judged against the kept copy, not against whichever partner linked
                // the track into the cluster.
                bool exact = exactPair.Contains((c.Id, keep.Id));
                plan.Groups.Add(new PlanGroup(
                    $"{keep.Display}: remove {(exact ? "an exact copy" : "a " + Describe(c) + " copy")}",
                    $"Remove {c.Path}\nKeep {keep.Path} ({Describe(keep)})",
                    [new FileOp(OpKind.Recycle, c.Path, null, c.Id, keep.Id, null)]));
            }
        }
        return plan;
    }

    /// <summary>
    /// Which of two copies to keep when they are equally good. Two copies can share a lossless format, a file size and
    /// a length and still be one a finished album and the other the dump it was pulled from; the names of the file and
    /// its folder, and how many tracks stand beside it, tell them apart.
    /// </summary>
    public static double Tidiness(Track t, IReadOnlyDictionary<string, int>? folderCounts = null)
    {
        double s = 0;
        string file = Path.GetFileNameWithoutExtension(t.Path);
        // Example: "Track 03" in a folder "Downloads" of 30 tracks with artist and album tags
        // scores 0 + 5 + 0 + 10 + 5 + min(30, 20) × 0.5 = 30.
        if (!JunkName().IsMatch(file)) s += 20;
        if (!CopyName().IsMatch(file)) s += 5;

        string folder = Path.GetFileName(t.Folder);
        // The junk pattern is tried on both the folder's own name and its full path, so a junk
        // folder anywhere above still counts.
        if (!JunkFolder().IsMatch(folder) && !JunkFolder().IsMatch(t.Folder)) s += 10;
        if (!CopyName().IsMatch(folder)) s += 10;
        if (t.Artist.Length > 0 && t.Album.Length > 0 && !t.Album.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase)) s += 5;

        // The album copy of a song lives in a folder with its siblings, a dump does not, so how many other tracks are
        // standing with this one is evidence. Capped, because a folder of 300 singles is still not an album.
        if (folderCounts != null && folderCounts.TryGetValue(t.Folder, out int n)) s += Math.Min(n, 20) * 0.5;
        return s;
    }

    /// <summary>
    /// Entries are lower case, and callers lower the extension before looking it up.
    /// </summary>
    private static readonly HashSet<string> Lossless = [".flac", ".wav", ".aif", ".aiff", ".alac", ".ape", ".wv"];

    private static double Kbps(Track t)
    {
        double sec = TrackLength(t);
        // Size in bytes times 8, divided by seconds and 1000, gives kilobits per second. For
        // example, 8,000,000 bytes over 200 s gives 320. Lengths of a second or less give 0.
        return sec > 1 ? FileOps.Size(t.Path) * 8.0 / sec / 1000.0 : 0;
    }

    /// <summary>Names that are almost certainly a ripping accident rather than anyone's album.</summary>
    [GeneratedRegex("^(unknown|track|audio\\s*track|untitled)[\\s_-]*\\d*$", RegexOptions.IgnoreCase)]
    private static partial Regex JunkName();

    /// <summary>
    /// Matches "copy" as a word, a name starting "copy of", or a trailing number in brackets such
    /// as "Song (2)".
    /// </summary>
    [GeneratedRegex(@"(\bcopy\b|^copy of\b|\(\d+\)\s*$)", RegexOptions.IgnoreCase)]
    private static partial Regex CopyName();

    [GeneratedRegex(@"(^|[\\/])(unknown (album|artist)|new folder|restore|phonerestore|backup|copy|temp|tmp|downloads?|recovered|found\.\d+)([\\/]|$)|restore", RegexOptions.IgnoreCase)]
    private static partial Regex JunkFolder();

    public static double Quality(Track t)
    {
        double s = 0;
        // The lossless bonus outweighs everything else: the other terms reach at most 5000 + 50 +
        // 40 = 5090. A lossless file therefore always outranks a lossy one.
        if (Lossless.Contains(Path.GetExtension(t.Path).ToLowerInvariant())) s += 10000;
        s += Math.Min(Kbps(t), 5000);
        if (t.Artist.Length > 0 && t.Album.Length > 0) s += 50;
        // Play count is capped at 40, so it can only tip close cases.
        s += Math.Min(t.PlayCount, 40);
        return s;
    }

    private static string Describe(Track t)
    {
        string ext = Path.GetExtension(t.Path).TrimStart('.').ToUpperInvariant();
        // Yields text such as "FLAC (lossless)" or "MP3 320 kbps".
        return Lossless.Contains("." + ext.ToLowerInvariant()) ? ext + " (lossless)" : $"{ext} {Kbps(t):0} kbps";
    }

    /// <summary>
    /// Adds an "s" for any count other than one.
    /// </summary>
    private static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n} {what}s";

    /// <summary>
    /// A folder is a compilation when it carries many different artists. Three is the line: a single album has at most
    /// one or two, a guest or two, and the "Unknown" bucket that scans get when there is no tag at all is one artist.
    /// </summary>
    public static HashSet<string> CompilationFolders(IEnumerable<Track> tracks) =>
        tracks.GroupBy(t => t.Folder, StringComparer.OrdinalIgnoreCase)
              .Where(g => g.Select(t => LibrarySearch.Fold(t.Artist)).Where(a => a.Length > 0).Distinct().Count() >= 3)
              .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Artist and title with the noise set aside, so two rips of one recording agree however they were named.</summary>
    public static string SongKey(Track t) => LibrarySearch.Fold(t.Artist).Trim() + "|" + NormaliseTitle(t.Title);

    /// <summary>
    /// The remaster suffix is removed before punctuation, because that pattern anchors on the
    /// brackets and dashes the next step turns into spaces.
    /// </summary>
    public static string NormaliseTitle(string title)
    {
        string s = LibrarySearch.Fold(title);
        s = Remaster().Replace(s, "");
        s = Punctuation().Replace(s, " ");
        return Spaces().Replace(s, " ").Trim();
    }

    /// <summary>
    /// Removes suffixes such as "- Remastered 2009" or "(2009 Digital Remaster)", from the opening
    /// bracket or dash onward.
    /// </summary>
    [GeneratedRegex(@"[\(\[\-–]\s*(\d{4}\s*)?(digital(ly)?\s*)?remaster(ed)?(\s*\d{4})?(\s*version)?\s*[\)\]]?", RegexOptions.IgnoreCase)]
    private static partial Regex Remaster();

    /// <summary>
    /// Each run of characters that is neither a letter nor a digit becomes one space.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex Punctuation();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // Length in seconds: from the analysis when there is one, otherwise from the track's own length.
    internal static double TrackLength(Track t) => t.Analysis is not null ? t.Analysis.LengthFrames / (double)Output.SampleRate : t.Seconds;

    /// <summary>
    /// Cluster tracks whose lengths all agree, without drifting: a chain of values that are each close to the next
    /// can still link a long song to a short one, so the window is anchored on the cluster's own first track rather
    /// than chained along.
    /// </summary>
    private static IEnumerable<List<Track>> ByLength(List<Track> tracks, double tolerance)
    {
        // Callers pass name groups of two or more, so sorted[0] exists.
        var sorted = tracks.OrderBy(TrackLength).ToList();
        var cluster = new List<Track> { sorted[0] };
        for (int i = 1; i < sorted.Count; i++)
        {
            // Example with tolerance 2: lengths 100, 101.5 and 103. 101.5 is within 2 of 100 and
            // joins, 103 is 3 away, so [100, 101.5] is yielded. 103 then starts a new cluster of
            // one.
            if (TrackLength(sorted[i]) - TrackLength(cluster[0]) <= tolerance) cluster.Add(sorted[i]);
            else
            {
                // A cluster of one is dropped, because a lone track has no duplicate.
                if (cluster.Count > 1) yield return cluster;
                cluster = [sorted[i]];
            }
        }
        // The last open cluster is yielded here, since the loop only yields when a later track
        // breaks the window.
        if (cluster.Count > 1) yield return cluster;
    }
}
