/*
 * File helpers the toolkit plans rest on: sizes and content hashes for finding copies, names that
 * every file system accepts, and a free name beside a file that is already there. Run carries out
 * a plan's operations, keeps the library in step and writes a journal that Undo reads to put moved
 * files back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Toolkit;

/// <summary>What one run did, in the order it was done; written as JSON beside the others.</summary>
public sealed record Journal(string What, DateTime When, List<FileOp> Done);

public sealed record RunResult(int Done, List<string> Problems, Journal Journal);

public static class FileOps
{
    /// <summary>The file's length in bytes, or 0 when it can't be read.</summary>
    public static long Size(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>SHA-256 of the whole file.</summary>
    public static byte[] Hash(string path)
    {
        using var f = File.OpenRead(path);
        return SHA256.HashData(f);
    }

    /// <summary>The name with characters no file system takes replaced by '_', trimmed of trailing
    /// dots and spaces and cut to <paramref name="max"/> characters.</summary>
    public static string SafeName(string name, int max)
    {
        var bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var s = new string(name.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        if (s.Length > max) s = s[..max];
        s = s.TrimEnd('.', ' ');
        return s.Length == 0 ? "_" : s;
    }

    /// <summary>The path itself when nothing is there, otherwise "name (2).ext", "name (3).ext"…</summary>
    public static string FreeName(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var candidate = path;
        for (var n = 2; File.Exists(candidate) || Directory.Exists(candidate); n++)
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
        return candidate;
    }

    /// <summary>Moves and recycles the files, moving the library entries with them: a recycled
    /// track's playlist entries go to its keeper, or it leaves the library when it has none.
    /// Folders a move or recycle leaves empty are removed, up to but not including a root. An
    /// operation that fails is listed in Problems and the rest carry on.</summary>
    public static RunResult Run(List<FileOp> ops, LibraryStore store, IRecycler recycler, string journalPath,
        string what, List<string> roots, IProgress<string>? progress = null)
    {
        var journal = new Journal(what, DateTime.Now, []);
        var problems = new List<string>();
        foreach (var op in ops)
        {
            progress?.Report($"{what}: {journal.Done.Count + problems.Count + 1:N0} of {ops.Count:N0}");
            try
            {
                var track = op.TrackId is { } id ? store.Get(id) : store.GetByPath(op.From);
                if (op.Kind == OpKind.Move)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(op.To!)!);
                    File.Move(op.From, op.To!);
                    if (track != null) store.MovePath(track, op.To!);
                }
                else
                {
                    recycler.Recycle(op.From);
                    var keepers = op.Keepers ?? (track != null && op.KeepId is { } k ? new() { [track.Id] = k } : []);
                    foreach (var (gone, keep) in keepers)
                        if (store.Get(gone) is { } g)
                        {
                            if (store.Get(keep) is { } kept) store.ReplaceWith(g, kept);
                            else store.RemoveTrack(g);
                        }
                    if (track != null && keepers.Count == 0) store.RemoveTrack(track);
                }
                journal.Done.Add(op);
                for (var dir = Path.GetDirectoryName(op.From);
                     dir != null && roots.Any(r => LibraryScanner.IsUnder(dir, r)) && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
                     dir = Path.GetDirectoryName(dir))
                    Directory.Delete(dir);
            }
            catch (Exception e) { problems.Add($"{op.From}: {e.Message}"); }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(journalPath)!);
        File.WriteAllText(journalPath, JsonSerializer.Serialize(journal));
        return new RunResult(journal.Done.Count, problems, journal);
    }

    /// <summary>Moves the journal's moved files back, newest first, and their library entries
    /// with them; an entry whose file goes back outside every root leaves the library. Recycled
    /// items can't be fetched back: they are listed in toBin.</summary>
    public static (int restored, List<string> toBin, List<string> problems) Undo(Journal journal, LibraryStore store)
    {
        var roots = store.Roots();
        var restored = 0;
        var toBin = new List<string>();
        var problems = new List<string>();
        foreach (var op in Enumerable.Reverse(journal.Done))
        {
            if (op.Kind != OpKind.Move) { toBin.Add(op.From); continue; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(op.From)!);
                File.Move(op.To!, op.From);
                if (store.GetByPath(op.To!) is { } t)
                {
                    if (roots.Any(r => LibraryScanner.IsUnder(op.From, r))) store.MovePath(t, op.From);
                    else store.RemoveTrack(t);
                }
                restored++;
            }
            catch (Exception e) { problems.Add($"{op.To}: {e.Message}"); }
        }
        return (restored, toBin, problems);
    }
}
