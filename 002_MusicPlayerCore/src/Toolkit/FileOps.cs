/*
 * File helpers the toolkit plans rest on: sizes and content hashes for finding copies, names that
 * every file system accepts, and a free name beside a file that is already there.
 */
using System.Security.Cryptography;

namespace MusicPlayer.Core.Toolkit;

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
}
