/*
 * Writes minimal WAV files to disk, and supplies a base class that opens a LibraryStore in a fresh
 * temporary folder for every test.
 */
using MusicPlayer.Core.Library;

namespace MusicPlayer.Tests;

/// <summary>Writes short mono 16-bit PCM WAV files for the tests.</summary>
static class TestFiles
{
    public static string Wav(string path, double seconds = 0.3, int hz = 440)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        const int rate = 8000;
        // At 8000 Hz the default 0.3 s gives n = 2400 samples, 4800 data bytes and a RIFF size of
        // 36 + 4800 = 4836.
        var n = (int)(rate * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8);
        // The fmt chunk: size 16, PCM format 1, one channel, byte rate 16000, block align 2, 16
        // bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(n * 2);
        // An amplitude of 8000 stays well inside the short range.
        for (var i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate)));
        return path;
    }
}

/// <summary>A temporary folder with a library.db open in it, removed after each test.</summary>
public abstract class LibraryFolderTests : IDisposable
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("mp-").FullName;
    protected readonly LibraryStore _store;

    protected LibraryFolderTests() => _store = new LibraryStore(Path.Combine(_dir, "library.db"));

    /// <summary>
    /// The store is disposed first so that library.db is closed before its folder is deleted.
    /// </summary>
    public void Dispose() { _store.Dispose(); Directory.Delete(_dir, true); }

    protected string Root => Path.Combine(_dir, "music");
}
