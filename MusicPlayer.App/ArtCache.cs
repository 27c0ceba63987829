/*
 * Returns album covers as bitmaps at one of two widths, with one cache entry per album and width.
 * Get stores the loading task itself, so callers asking for the same key get the stored task, and
 * it drops the oldest keys once there are more than 400. Load looks for a saved PNG, then for a
 * .none marker, and only then asks Artwork for the picture bytes, decoding and saving what it
 * finds; at most three loads do this at once. ForgetMissing clears the markers and the cached
 * empty results so those albums are looked up again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using MusicPlayer.Core.Library;

namespace MusicPlayer.App;

// Covers are scaled versions. Decoding and shrinking a cover for every track
// shown is the slow part, so each size is kept on disk as well as in memory.
internal static class ArtCache
{
    private static readonly string Dir = Path.Combine(AppSettings.Folder, "art");
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Memory = new();
    private const int MaxInMemory = 400;
    private static readonly ConcurrentQueue<string> Order = new();

    public static Task<Bitmap?> Get(Track t, int px)
    {
        // Any px up to 160 maps to 160 and anything larger to 600: 48 gives 160, 200 gives 600,
        // and 900 still gets a 600-wide image.
        int size = px <= 160 ? 160 : 600;
        string key = $"{Artwork.AlbumKey(t)}@{size}";
        return Memory.GetOrAdd(key, (string k) =>
        {
            // Eviction follows insertion order, not use; an evicted key is reloaded from disk on
            // its next request, and a task already returned stays usable.
            Order.Enqueue(k);
            while (Order.Count > MaxInMemory && Order.TryDequeue(out string? old))
            {
                Memory.TryRemove(old, out Task<Bitmap?>? _);
            }
            // Decoding runs on the thread pool so callers on the UI thread only await.
            return Task.Run(() => Load(t, size));
        });
    }

    private static readonly SemaphoreSlim Gate = new(3);

    private static async Task<Bitmap?> Load(Track t, int size)
    {
        // The first 20 hex characters of the SHA-1 of the album key name the files, so both sizes
        // of one album share a prefix.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Artwork.AlbumKey(t)))).Substring(0, 20);
        string file = Path.Combine(Dir, $"{hash}-{size}.png");
        // The marker carries no size because a missing picture is missing at both widths.
        string none = Path.Combine(Dir, hash + ".none");
        // Callers past the third wait here, which caps parallel disk reads and decodes.
        await Gate.WaitAsync();
        try
        {
            if (File.Exists(file)) return new Bitmap(file);
            if (File.Exists(none)) return null;
            byte[]? data = Artwork.Find(t);
            Directory.CreateDirectory(Dir);
            // The marker is written only when Artwork returns null; an exception goes to the catch
            // below, so nothing is written and the album is tried again once its entry leaves
            // memory.
            if (data == null) { File.WriteAllText(none, ""); return null; }
            using var ms = new MemoryStream(data);
            // Scales to the target width and keeps the aspect ratio.
            Bitmap src = Bitmap.DecodeToWidth(ms, size);
            // A failed save still returns the decoded bitmap; only the disk copy is lost.
            try { src.Save(file); } catch { }
            return src;
        }
        catch { return null; }
        finally { Gate.Release(); }
    }

    // "No picture" is remembered as a marker so the folder isn't walked on
    // every look. When new art is added the marker is forgotten here.
    public static void ForgetMissing()
    {
        // Pending tasks and bitmaps are kept; only finished tasks whose result is null are
        // removed, which includes loads that failed in the catch.
        try { foreach (string f in Directory.EnumerateFiles(Dir, "*.none")) File.Delete(f); } catch { }
        foreach (string k in Memory.Keys)
        {
            if (Memory.TryGetValue(k, out Task<Bitmap?>? task) && task.IsCompletedSuccessfully && task.Result is null)
                Memory.TryRemove(k, out Task<Bitmap?>? _);
        }
    }
}
