/*
 * Keeps the store in step with the root folders on disk and adds per-track facts afterwards. Scan
 * walks every supported file, rereads tags for new or changed ones and saves changes in batches;
 * then tracks no longer seen under an existing root are either matched by BestMatch to a new file
 * and moved onto it, or marked missing. Only new files left unclaimed are saved as new tracks, so
 * a renamed file keeps its entry. AnalyseMissing, TempoMissing and EnsureAnalysis fill in fade
 * analysis, length and tempo later, saving through the same store.
 */
using MusicPlayer.Core.Audio;
using SoundFlow.Metadata;
using SoundFlow.Metadata.Models;

namespace MusicPlayer.Core.Library;

public static class LibraryScanner
{
    /// <summary>Tag reading uses SoundFlow's metadata reader, independent of the playback decoder:
    /// tags only, no artwork, with a fast duration estimate.</summary>
    private static readonly ReadOptions TagOptions = new()
    { ReadTags = true, ReadAlbumArt = false, ReadCueSheet = false, DurationAccuracy = DurationAccuracy.FastEstimate };

    /// <summary>Walks every root folder and brings the library in line with what is on disk:
    /// new files are added, changed ones re-read, tracks that disappeared are marked missing
    /// (and revived if they come back). Returns (added, updated, missing, revived).</summary>
    public static (int added, int updated, int missing, int revived) Scan(
        LibraryStore store, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var added = 0; var updated = 0; var missing = 0; var revived = 0;
        // Paths found on disk this pass, compared ignoring case; a stored track whose path isn't
        // here counts as gone.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // batch holds existing tracks waiting to be saved; news holds new files, kept back until
        // the rename matching below has had its pick.
        var batch = new List<Track>();
        var news = new List<Track>();

        void Flush() { if (batch.Count > 0) { store.SaveMany(batch); batch.Clear(); } }

        foreach (var root in store.Roots())
        {
            // A root that doesn't exist is skipped, and its tracks are left alone below, because
            // gone only considers roots that exist.
            if (Directory.Exists(root)) foreach (var file in Files(root))
            {
                ct.ThrowIfCancellationRequested();
                seen.Add(file);
                var info = new FileInfo(file);
                var mod = info.LastWriteTimeUtc;
                var existing = store.GetByPath(file);
                // An unchanged modification time skips the tag read; the track is saved only to
                // clear Missing or record a size it never had.
                if (existing is not null && existing.FileModified == mod)
                {
                    if (existing.Missing || existing.Size is null)
                    {
                        existing.Missing = false;
                        existing.Size = info.Length;
                        batch.Add(existing);
                    }
                }
                else if (existing is not null)
                {
                    // The file changed: analyse again, and take the header's length meanwhile.
                    existing.Analysis = null; existing.Bpm = null;
                    ReadTags(existing);
                    existing.FileModified = mod;
                    existing.Size = info.Length;
                    existing.Missing = false;
                    batch.Add(existing);
                    updated++;
                }
                else
                {
                    var t = new Track { Path = file, Added = DateTime.UtcNow, FileModified = mod, Size = info.Length };
                    ReadTags(t);
                    news.Add(t);
                    // Reports once per 500 new files, since tag reading is the slow part of an
                    // import.
                    if (news.Count % 500 == 0) progress?.Report($"Reading tags… {news.Count:N0} new files");
                }
                // Writes changed tracks in chunks of 500 rather than holding them all until the
                // end.
                if (batch.Count >= 500) Flush();
            }
        }
        Flush();

        // A file added under a new name becomes a new track on the next pass, and without this
        // the track it replaced goes missing: ratings, playlists and history lost for what IS the
        // same song. Keep the entry, move the path, take the fresh file's tags.
        var roots = store.Roots().Where(Directory.Exists).ToList();
        // Gone tracks are paths not seen this pass under a root that still exists; tracks already
        // missing qualify again, so a file that turns up later under a new name can still revive
        // them.
        var gone = store.AllTracks.Where(t => !seen.Contains(t.Path)
            && roots.Any(r => IsUnder(t.Path, r))).ToList();
        // Keeps one new file from being given to two old tracks; the earliest gone track to match
        // takes it.
        var claimed = new HashSet<Track>();
        foreach (var old in gone)
        {
            ct.ThrowIfCancellationRequested();
            var match = BestMatch(old, news, claimed);
            if (match is null)
            {
                // Only the pass that first loses a track counts it in missing and saves it.
                if (!old.Missing) { old.Missing = true; batch.Add(old); missing++; }
                continue;
            }
            claimed.Add(match);
            // The old entry keeps its id and everything attached, taking the new path and the new
            // file's tags.
            store.MovePath(old, match.Path);
            old.Title = match.Title; old.Artist = match.Artist; old.Album = match.Album;
            old.Genre = match.Genre; old.Year = match.Year; old.TrackNumber = match.TrackNumber;
            old.FileModified = match.FileModified;
            // Seconds is copied only when the old size was known and differs and no analysis
            // exists, so an analysed track keeps its measured length.
            if (old.Size is not null && old.Size != match.Size && old.Analysis is null) old.Seconds = match.Seconds;
            old.Size = match.Size;
            old.Missing = false;
            batch.Add(old);
            revived++;
        }
        Flush();

        // Claimed files are already represented by revived tracks, so added counts only genuinely
        // new ones.
        var fresh = news.Where(f => !claimed.Contains(f)).ToList();
        store.SaveMany(fresh);
        added = fresh.Count;
        return (added, updated, missing, revived);
    }

    // Only new files of the same type that no other track has claimed qualify. Same size counts 3,
    // the same file name 2, the same artist+title+album 3: any two signals together are enough.
    public static Track? BestMatch(Track old, List<Track> fresh, HashSet<Track> claimed)
    {
        var ext = Path.GetExtension(old.Path);
        var name = Path.GetFileName(old.Path);
        // Tags count as a signal only when the old track has all three of artist, title and album.
        var tagged = old.Artist.Length > 0 && old.Title.Length > 0 && old.Album.Length > 0;
        int Score(Track n)
        {
            var s = 0;
            if (old.Size is { } size && size == n.Size) s += 3;
            if (string.Equals(Path.GetFileName(n.Path), name, StringComparison.OrdinalIgnoreCase)) s += 2;
            if (tagged && string.Equals(n.Artist, old.Artist, StringComparison.OrdinalIgnoreCase)
                && string.Equals(n.Title, old.Title, StringComparison.OrdinalIgnoreCase)
                && string.Equals(n.Album, old.Album, StringComparison.OrdinalIgnoreCase)) s += 3;
            return s;
        }
        // Example: same size and same name score 5 and qualify; same name alone scores 2 and
        // doesn't. Two are kept only to detect a tie.
        var ranked = fresh.Where(n => !claimed.Contains(n)
                && string.Equals(Path.GetExtension(n.Path), ext, StringComparison.OrdinalIgnoreCase))
            .Select(n => (n, score: Score(n)))
            .Where(x => x.score >= 4) // a single signal is never enough
            .OrderByDescending(x => x.score).Take(2).ToList();
        // Two candidates with the same top score return null, leaving the track to go missing
        // rather than picking one.
        if (ranked.Count == 0 || (ranked.Count == 2 && ranked[1].score == ranked[0].score)) return null;
        return ranked[0].n;
    }

    /// <summary>Points a missing track at a file the user has located: moves the index onto the new
    /// path, re-reads its tags and keeps everything attached to it (ratings, history, playlists).
    /// Any track already registered at that path is folded into this one.</summary>
    public static void Relink(LibraryStore store, Track missing, string file)
    {
        // A different track already registered at the file is passed to ReplaceWith together with
        // this one before the path moves.
        if (store.GetByPath(file) is { } dupe && dupe.Id != missing.Id) store.ReplaceWith(dupe, missing);
        store.MovePath(missing, file);
        var info = new FileInfo(file);
        // Runs after MovePath, so the tags come from the located file.
        ReadTags(missing);
        missing.FileModified = info.LastWriteTimeUtc;
        missing.Size = info.Length;
        missing.Missing = false;
        store.Save(missing);
    }

    /// <summary>Analyses every track that doesn't have its facts yet, in path order. Returns how many
    /// were analysed this run (retrying failures would spin forever on one undecodeable file).</summary>
    public static int AnalyseMissing(LibraryStore store, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var all = store.Tracks;
        var todo = all.Where(t => t.Analysis is null)
            .OrderBy(t => t.Path).ToList();
        var total = all.Count;
        // done starts at tracks already analysed, so progress covers the whole library: 1,000
        // tracks with 600 analysed start at 600 of 1,000 (60%).
        var done = total - todo.Count;
        var analysed = 0;
        foreach (var t in todo)
        {
            ct.ThrowIfCancellationRequested();
            // A failure leaves Analysis null; it isn't retried in this run but is picked up by the
            // next one.
            if (EnsureAnalysis(store, t)) { analysed++; done++; }
            // Reports when the success count is a multiple of five, which includes zero, so
            // failures before the first success each report too.
            if (analysed % 5 == 0 || analysed == todo.Count) progress?.Report(ProgressText(done, total));
        }
        return analysed;
    }

    /// <summary>Measures the tempo of every track that doesn't have one yet. Pass tracks to limit the
    /// work (the track in the deck, for instance); without them every track is measured. Saves as it
    /// goes. Without a limit, "done" starts at the library's count of tracks with a tempo.</summary>
    public static int TempoMissing(LibraryStore store, IEnumerable<Track>? only = null,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var candidates = (only ?? store.Tracks).Where(t => t.Bpm is null).ToList();
        // Given tracks, total and done count only those; without them they count the whole
        // library, so 200 tracks with 150 measured start at 150 of 200.
        var total = only is null ? store.Tracks.Count : candidates.Count;
        var done = only is null ? total - candidates.Count : 0;
        var measured = 0;
        var batch = new List<Track>();
        foreach (var t in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // A failed estimate is stored as 0 rather than null, so the track isn't selected
            // again; without an analysis the length passed is 0.
            t.Bpm = TempoAnalyzer.Estimate(t.Path, t.Analysis?.LengthFrames ?? 0) ?? 0;
            batch.Add(t);
            measured++;
            done++;
            // Saves every 100 measured tracks, with the remainder saved after the loop.
            if (batch.Count >= 100) { store.SaveMany(batch); batch.Clear(); }
            if (measured % 10 == 0 || measured == candidates.Count)
                progress?.Report($"Measuring tempo… {done:N0} of {total:N0} tracks ({(total == 0 ? 100 : done * 100 / total)}%)");
        }
        store.SaveMany(batch);
        return measured;
    }

    /// <summary>
    /// The percentage rounds down, 2 of 3 giving 66%, and an empty library shows 100%.
    /// </summary>
    public static string ProgressText(int ready, int total)
        => $"Fades ready for {ready:N0} of {total:N0} tracks ({(total == 0 ? 100 : ready * 100 / total)}%)";

    /// <summary>
    /// Counts analysed tracks against all tracks, the same figures AnalyseMissing reports.
    /// </summary>
    public static (int done, int total) FadeProgress(LibraryStore store)
    {
        var all = store.Tracks;
        return (all.Count(t => t.Analysis is not null), all.Count);
    }

    public static bool EnsureAnalysis(LibraryStore store, Track t)
    {
        // Already analysed counts as success with no work done.
        if (t.Analysis is not null) return true;
        // Any exception returns false; when Analyze throws, Analysis stays null for a later
        // attempt.
        try
        {
            t.Analysis = TrackAnalyzer.Analyze(t.Path);
            // Replaces the tag estimate with the analysed length: 441,000 frames give 10 seconds.
            t.Seconds = t.Analysis.LengthFrames / (double)Output.SampleRate;
            store.Save(t);
            return true;
        }
        catch { return false; }
    }

    public static IEnumerable<string> Files(string root)
    {
        // Hidden, system and unreadable entries are skipped instead of stopping the walk; only
        // extensions in TrackReader.SupportedTypes, in lower case, are returned.
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        return Directory.EnumerateFiles(root, "*", opt)
            .Where(f => TrackReader.SupportedTypes.Contains(Path.GetExtension(f).ToLowerInvariant()));
    }

    /// <summary>
    /// Appending a separator keeps C:\Music from matching C:\Music2\song.mp3; trailing slashes on
    /// the root are trimmed first.
    /// </summary>
    internal static bool IsUnder(string path, string root)
        => path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static Track ReadFile(string path)
    {
        // Builds a track without saving it or recording a size.
        var t = new Track { Path = path, Added = DateTime.UtcNow, FileModified = File.GetLastWriteTimeUtc(path) };
        ReadTags(t);
        return t;
    }

    private static void ReadTags(Track t)
    {
        (t.TrackNumber, t.Title) = TagCleanup.FromFileName(t.Path);
        // A read that throws or fails leaves the file-name title and number and every other field
        // as they were.
        try
        {
            var result = SoundMetadataReader.Read(t.Path, TagOptions);
            if (!result.IsSuccess || result.Value is null) return;
            var tags = result.Value.Tags;
            if (tags is not null)
            {
                if (!string.IsNullOrWhiteSpace(tags.Title)) t.Title = tags.Title.Trim();
                // Artist, album and genre are always overwritten, blank when the tag lacks them,
                // unlike title and number.
                t.Artist = tags.Artist?.Trim() ?? "";
                t.Album = tags.Album?.Trim() ?? "";
                t.Genre = TagCleanup.Genre(tags.Genre?.Trim() ?? "");
                t.Year = tags.Year is { } y ? (int?)y : null;
                if (tags.TrackNumber is > 0) t.TrackNumber = (int)tags.TrackNumber.Value;
            }
            // Runs even when the file has no tags, as long as the read itself succeeded.
            if (t.Analysis is null && result.Value is { } header)
                t.Seconds = header.Duration.TotalSeconds; // fallback until the track is analysed
        }
        catch { }
    }
}
