/*
 * Writes a playlist into a zip holding one folder named after the playlist. Inside it go each
 * distinct, readable track file under a numbered name, then an M3U8 and a CSV with one line per
 * exported playlist position. All writing goes to a .part file. That file is renamed over zipPath
 * only on success, and it is deleted on any exception, which is then rethrown. Missing or
 * unreadable tracks are listed in the Result instead of stopping the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// Packs a playlist for USB use. The originals are the library's files, not copies,
/// and the zip is written beside the destination (<c>.part</c>, then a rename), so a
/// failure or a cancel can never cost the user the zip they already own.
///
/// The audio is stored, not compressed: MP3 and AAC do not compress, so deflating them
/// only burns CPU time.
///
/// Each entry of the M3U8 that goes with it carries the track's length and display name
/// in its EXTINF, and the file in the zip is named after the track, so a player that
/// shows the filename still shows the track. Entries are in playlist order, so a phone
/// or a simple player still plays in the chosen order.
/// </summary>
public static class PlaylistExport
{
    /// <summary>
    /// Exported counts distinct files written, and Bytes sums their on-disk sizes. Skipped gets a
    /// path once for each playlist occurrence that could not be read.
    /// </summary>
    public sealed record Result(int Exported, long Bytes, List<string> Skipped);

    public static Result Write(string zipPath, string playlistName, IReadOnlyList<Track> tracks,
        IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        var folder = SafeName(playlistName, "Playlist");
        // The number width grows with the playlist: 9 tracks give "01", and 150 give "001".
        var width = Math.Max(2, tracks.Count.ToString().Length);

        var skipped = new List<string>();
        var used = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // source -> entry
        var m3u = new StringBuilder("#EXTM3U\n");
        // The same data as the M3U, machine-readable, for anything that needs a track
        // list and is not a player: a spreadsheet, a script.
        var csv = new StringBuilder("#,Title,Artist,Album,Year,Length,BPM,Comment,File\r\n");
        long bytes = 0;
        // Counts only rows actually written to the CSV, so skipped tracks leave no gap in the "#"
        // column.
        int position = 0;

        var part = zipPath + ".part";
        try
        {
            using (var zip = ZipFile.Open(part, ZipArchiveMode.Create))
            {
                for (int i = 0; i < tracks.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    var t = tracks[i];

                    // The same file twice in the playlist is one entry in the zip and
                    // twice in the M3U, not two entries.
                    if (!used.TryGetValue(t.Path, out var entry))
                    {
                        // A missing file gets no M3U or CSV line. It is not recorded in used, so a
                        // later occurrence is checked again and listed again.
                        if (!File.Exists(t.Path)) { skipped.Add(t.Path); progress?.Report(i + 1); continue; }
                        // Numbers follow distinct files written, as used.Count + 1, so the prefix
                        // keeps names unique even when two tracks share a display name, for
                        // example "003 <display>.mp3".
                        entry = (used.Count + 1).ToString().PadLeft(width, '0') + " "
                              + SafeName(t.Display, Path.GetFileNameWithoutExtension(t.Path))
                              + Path.GetExtension(t.Path);
                        try
                        {
                            // The source is opened first, so a file that can't be read leaves no entry.
                            using var src = File.OpenRead(t.Path);
                            var e = zip.CreateEntry(folder + "/" + entry, CompressionLevel.NoCompression);
                            // The entry keeps the source file's modification time.
                            e.LastWriteTime = File.GetLastWriteTime(t.Path);
                            using (var dst = e.Open())
                                src.CopyTo(dst);
                            bytes += new FileInfo(t.Path).Length;
                        }
                        catch (IOException) { skipped.Add(t.Path); progress?.Report(i + 1); continue; } // file gone meanwhile
                        catch (UnauthorizedAccessException) { skipped.Add(t.Path); progress?.Report(i + 1); continue; }
                        // The path is recorded only after a successful copy, so a file that failed
                        // is tried again at its next occurrence.
                        used[t.Path] = entry;
                    }
                    // The length is rounded to whole seconds, so 213.6 s is written as 214.
                    m3u.Append($"#EXTINF:{(int)Math.Round(t.Seconds)},{t.Display}\n{entry}\n");
                    csv.AppendJoin(',', new[] {
                        (position++ + 1).ToString(), t.Title, t.Artist, t.Album,
                        t.Year?.ToString() ?? "", t.Length,
                        t.HasTempo ? Math.Round(t.Bpm!.Value).ToString() : "",
                        t.Comment, entry
                    }.Select(Csv)).Append("\r\n");
                    progress?.Report(i + 1);
                }
                // The M3U last, so the zip's physical order is the playlist's: a dumb
                // player that trusts OS enumeration order gets it right, and one that
                // sorts by name gets "01 ...", "02 ...".
                using (var m = new StreamWriter(zip.CreateEntry(folder + "/" + folder + ".m3u8",
                    CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                    m.Write(m3u);
                // UTF-8 needs the BOM: without it Excel opens the file in the ANSI code
                // page and every accent turns to mojibake.
                using (var c = new StreamWriter(zip.CreateEntry(
                    folder + "/" + folder + " - track list.csv", CompressionLevel.Optimal).Open(),
                    new UTF8Encoding(true)))
                    c.Write(csv);
            }
            // This is reached only when the using block has closed the archive, so the .part file
            // is complete before it replaces any existing zip.
            File.Move(part, zipPath, overwrite: true);   // atomic on one volume
        }
        catch
        {
            // This also runs on cancellation, since OperationCanceledException passes through the
            // same catch.
            try { if (File.Exists(part)) File.Delete(part); } catch { /* nothing worth a second failure */ }
            throw;
        }
        return new Result(used.Count, bytes, skipped);
    }

    /// <summary>The CSV escape: quote only what needs it.</summary>
    private static string Csv(string s) =>
        s.Length > 0 && "=+-@".Contains(s[0])
            ? Csv('\'' + s)                      // spreadsheet formula guard
            : s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
                ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>A name that will not upset FAT32: no <c>\ / : * ? " &lt; &gt; |</c>,
    /// no control characters, no trailing space or dot, and not absurdly long.</summary>
    public static string SafeName(string name, string fallback)
    {
        // Invalid characters and control characters become underscores, then edges are trimmed and
        // trailing dots dropped: "AC/DC: Live." becomes "AC_DC_ Live". A result over 120
        // characters is cut and trimmed again, and an empty result returns the fallback.
        var bad = Path.GetInvalidFileNameChars().Concat(@"\/:*?""<>|").ToHashSet();
        var chars = name.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        var clean = new string(chars).Trim().TrimEnd('.');
        if (clean.Length > 120) clean = clean[..120].Trim();   // FAT32 is 255; leave room for "0042 " + ".m4a"
        return clean.Length > 0 ? clean : fallback;
    }
}
