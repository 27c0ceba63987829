/*
 * Builds a merge plan for source folders and a destination without touching any file. Every source
 * file is read, taken from the library store when the store knows it. Each is then checked against
 * what already sits in the destination, first by size and hash and then by song key and length. A
 * duplicate becomes a trash group that keeps the better copy, and everything else becomes a move.
 * Moves are laid out by Organiser.Build when a pattern is given, or by source folder name
 * otherwise. Move groups come first in the plan, followed by duplicate groups and then notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Toolkit;

/// <summary>
/// Plans the merge of source folders into a destination folder. Nothing is moved here:
/// the result is a <see cref="Plan"/> that is shown before anything is applied.
///
/// With a pattern the tracks are laid out by <see cref="Organiser"/>; without one each
/// source folder keeps its own name and layout under the destination.
///
/// With duplicate skipping on, a track that is already at the destination (the same bytes,
/// or the same song at nearly the same length) is not merged twice: the better copy is kept
/// and the other one goes to the trash.
/// </summary>
public static class Merger
{
    public static Plan Plan(
        LibraryStore store, IReadOnlyList<string> sources, string destination,
        string pattern, bool skipDuplicates,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Paths are made absolute and stripped of trailing separators so the prefix tests compare
        // like with like. The extra separator in underDest keeps "D:\Music2" from counting as
        // inside "D:\Music".
        destination = Path.GetFullPath(destination).TrimEnd('\\', '/');
        var underDest = destination + Path.DirectorySeparatorChar;

        var tracks = new List<Track>();
        long fake = -1; // files this library has never seen need an Id; walk them off the end
        foreach (var src in sources.Select(s => Path.GetFullPath(s).TrimEnd('\\', '/')))
        {
            // A source that equals the destination, lies inside it or contains it throws when it
            // is reached, so files of earlier sources may already have been read.
            if (src.Equals(destination, StringComparison.OrdinalIgnoreCase)
                || src.StartsWith(underDest, StringComparison.OrdinalIgnoreCase)
                || underDest.StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(src + " and " + destination + " overlap; "
                    + "choose a destination outside the folders being merged.");

            foreach (var file in LibraryScanner.Files(src))
            {
                ct.ThrowIfCancellationRequested();
                var t = store.GetByPath(file) ?? LibraryScanner.ReadFile(file);
                // Unknown tracks get ids -1, -2 and so on. Every FileOp below passes an id only
                // when it is positive, so these never reach the plan as library ids.
                if (t.Id == 0) t.Id = fake--;
                tracks.Add(t);
                // Progress is reported once per 200 files read, not per file.
                if (tracks.Count % 200 == 0) progress?.Report($"Reading {tracks.Count:N0} files…");
            }
        }

        // Destination files draw from the same decreasing counter, so no negative id is shared
        // between a source track and a destination track.
        var current = Directory.Exists(destination)
            ? LibraryScanner.Files(destination).Select(f => store.GetByPath(f)
                ?? WithId(LibraryScanner.ReadFile(f), fake--)).ToList()
            : new List<Track>();

        var plan = new Plan();

        // Built from incoming and library tracks together. A track in one of these folders skips
        // the song-and-length match below and can only match by identical bytes.
        var comp = Duplicates.CompilationFolders(tracks.Concat(store.Tracks));
        var moving = new List<Track>();
        var dupes = new List<PlanGroup>();
        // The hash is only read for files whose size already matched. Both lookups are
        // built once rather than searched per file.
        var destBySongKey = current
            .Where(e => e.Artist.Length > 0 && e.Title.Length > 0)
            .GroupBy(Duplicates.SongKey)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Files are bucketed by size, so only same-size destination files are ever hashed against
        // an incoming one.
        var destBySize = current.GroupBy(e => FileOps.Size(e.Path))
                                .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var t in tracks)
        {
            ct.ThrowIfCancellationRequested();
            Track? dup = null;
            if (skipDuplicates)
            {
                // A file byte-for-byte the same as one already there is checked first.
                if (destBySize.TryGetValue(FileOps.Size(t.Path), out var bySize))
                {
                    var hash = FileOps.Hash(t.Path);
                    // Each candidate's hash is recomputed for every comparison, and the first
                    // byte-identical file wins.
                    dup = bySize.FirstOrDefault(e => FileOps.Hash(e.Path).AsSpan().SequenceEqual(hash));
                }
                // A re-encode of the same song at a similar length counts as the same song.
                // The length guard is what keeps live versions (a 7-minute take against the
                // 4-minute one) from being mistaken for one another.
                if (dup == null && t.Artist.Length > 0 && t.Title.Length > 0 && !comp.Contains(t.Folder)
                    && destBySongKey.TryGetValue(Duplicates.SongKey(t), out var bySong))
                {
                    var len = Length(t);
                    // Lengths within 2 seconds match. For example, 241.3 against 240.0 differs by
                    // 1.3 and is a duplicate, while 243.5 against 240.0 is not.
                    dup = bySong.FirstOrDefault(e => Math.Abs(Length(e) - len) <= 2);
                }
            }
            if (dup == null) { moving.Add(t); continue; }

            // The incoming copy wins only when its quality is strictly higher. On a tie the
            // destination copy stays and the incoming file is trashed. The FileOp carries the
            // trashed path, no target, then the trashed track's id and the kept track's id.
            if (Duplicates.Quality(t) > Duplicates.Quality(dup))
            {
                moving.Add(t);
                dupes.Add(new PlanGroup($"{t.Display}: better copy replaces the one already there",
                    $"Bring in {t.Path}\nRemove {dup.Path}",
                    new List<FileOp> { new(OpKind.Recycle, dup.Path, null,
                        dup.Id > 0 ? dup.Id : null, t.Id > 0 ? t.Id : null) }));
            }
            else
            {
                dupes.Add(new PlanGroup($"{t.Display}: already there, not merged twice",
                    $"Remove {t.Path}\nKeep {dup.Path}",
                    new List<FileOp> { new(OpKind.Recycle, t.Path, null,
                        t.Id > 0 ? t.Id : null, dup.Id > 0 ? dup.Id : null) }));
            }
        }

        Plan merged;
        if (pattern != null)
        {
            // Everything already at the destination is an occupant, so the plan never moves
            // a second track onto a name that is taken.
            var destPaths = new HashSet<string>(current.Select(e => e.Path),
                                                StringComparer.OrdinalIgnoreCase);
            // destPaths marks every existing destination file as occupied.
            merged = Organiser.Build(moving, destination, pattern, comp, "Merge",
                true, destPaths);
        }
        else
        {
            // Without a pattern each source folder keeps its own name and layout under
            // the destination.
            merged = new Plan();
            foreach (var src in sources)
            {
                var srcFull = Path.GetFullPath(src).TrimEnd('\\', '/');
                // The trailing separator keeps source "D:\A" from claiming "D:\AB\x.mp3".
                var srcMoving = moving.Where(t => t.Path.StartsWith(srcFull + Path.DirectorySeparatorChar,
                                                                     StringComparison.OrdinalIgnoreCase))
                                      .ToList();
                if (srcMoving.Count == 0) continue;
                var ops = new List<FileOp>();
                foreach (var t in srcMoving)
                    // FreeName: two source folders can hold the same relative path.
                    ops.Add(new FileOp(OpKind.Move, t.Path, FileOps.FreeName(Path.Combine(destination,
                        Path.GetFileName(srcFull), Path.GetRelativePath(srcFull, t.Path))),
                        t.Id > 0 ? t.Id : null));
                merged.Groups.Add(new PlanGroup(
                    $"{Path.GetFileName(srcFull)}  ←  {srcMoving.Count} tracks",
                    $"Merge {srcFull}\ninto {Path.Combine(destination, Path.GetFileName(srcFull))}",
                    ops));
            }
        }
        // Moves are listed before trash groups, and Organiser notes before the duplicate count.
        plan.Groups.AddRange(merged.Groups);
        plan.Groups.AddRange(dupes);
        plan.Notes.AddRange(merged.Notes);
        if (dupes.Count > 0)
            plan.Notes.Add(dupes.Count == 1
                ? "1 track was already in the destination; the better copy is kept."
                : $"{dupes.Count} tracks were already in the destination; the better copy of each is kept.");
        return plan;
    }

    /// <summary>
    /// Sets the id in place and returns the same track, so it fits inside the Select.
    /// </summary>
    static Track WithId(Track t, long id) { t.Id = id; return t; }

    /// <summary>
    /// The track's audio length in seconds: from its analysis when there is one, otherwise
    /// the file is analysed once and the analysis kept on the track.
    /// </summary>
    static double Length(Track t)
    {
        // TrackLength divides the frame count by 44100, so 10,584,000 frames gives 240 s. Keeping the
        // analysis on the track means a destination file compared inside FirstOrDefault is
        // analysed once, not once per incoming track.
        if (t.Analysis != null) return Duplicates.TrackLength(t);
        // Any failure to analyse falls back to the scanned Seconds.
        try { t.Analysis = Audio.TrackAnalyzer.Analyze(t.Path); return Duplicates.TrackLength(t); }
        catch { return t.Seconds; } // the length from the last scan
    }
}
