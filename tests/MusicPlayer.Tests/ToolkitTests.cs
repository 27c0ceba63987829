/*
 * Runs the library tools (duplicates, organising, merging) as lists of FileOps carried out by
 * FileOps.Run, then checks the files on disk, the paths in the store and the undo journal. Removed
 * files go to a HoldingRecycler folder under the temporary directory, so tests can look at what
 * was recycled. The constructor registers Root first, so every track saved through Add lies inside
 * a library root.
 */
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Toolkit;
using Xunit;

namespace MusicPlayer.Tests;

public class ToolkitTests : LibraryFolderTests
{
    public ToolkitTests() => _store.AddRoot(Root);

    Track Add(string relative, string artist, string album, string title, int hz = 440)
    {
        var t = new Track { Path = TestFiles.Wav(Path.Combine(Root, relative), hz: hz), Artist = artist, Album = album,
            Title = title, TrackNumber = 1, Added = DateTime.UtcNow };
        _store.Save(t);
        return t;
    }

    /// <summary>
    /// Runs only the plan's selected ops, recycling into bin and journalling to journal.json, with
    /// Root as the only entry in the roots list.
    /// </summary>
    RunResult Run(Plan plan, string what) => FileOps.Run(plan.SelectedOps.ToList(), _store,
        new HoldingRecycler(Path.Combine(_dir, "bin")), Path.Combine(_dir, "journal.json"), what, [Root]);

    [Fact]
    public void DuplicatesRecycleTheWorseCopyAndTakeItOutOfTheStore()
    {
        Add(Path.Combine("Abba", "Gold", "01 Song.wav"), "Abba", "Gold", "Song");
        Add(Path.Combine("Downloads", "copy of song.wav"), "Abba", "Gold", "Song");
        // Both files carry the same tags, and the copy under Downloads is the one planned away.
        var plan = Duplicates.Find(_store, new Duplicates.Options());
        var op = Assert.Single(plan.SelectedOps);
        Assert.Equal(OpKind.RecycleFolder, op.Kind); // every track in it has a better copy elsewhere
        Assert.Equal(Path.Combine(Root, "Downloads"), op.From);

        var result = Run(plan, "Duplicates");
        Assert.Empty(result.Problems);
        Assert.False(Directory.Exists(op.From));
        // The recycler keeps the folder's name, so the file lands under bin/Downloads.
        Assert.True(File.Exists(Path.Combine(_dir, "bin", "Downloads", "copy of song.wav")));
        Assert.Equal(["01 Song.wav"], _store.Tracks.Select(t => Path.GetFileName(t.Path)));
    }

    [Fact]
    public void OrganiseMovesIntoArtistAlbumFoldersAndUndoPutsThemBack()
    {
        var loose = Add(Path.Combine("loose", "x.wav"), "Queen", "Hits", "Song");
        var home = Add(Path.Combine("Queen", "Hits", "Song.wav"), "Queen", "Hits", "Song", hz: 660); // a copy already in place
        var old = loose.Path;
        // The pattern sends loose x.wav to Queen/Hits/Song.wav, which home already holds, so it
        // gets the name Song (2).wav and home stays where it is.
        var result = Run(Organiser.Plan(_store, Root, "{Artist}/{Album}/{Title}"), "Organise");
        var moved = Path.Combine(Root, "Queen", "Hits", "Song (2).wav");
        Assert.Equal(1, result.Done);
        Assert.True(File.Exists(moved));
        Assert.Equal(home.Path, _store.Get(home.Id)!.Path);
        Assert.Equal(moved, _store.Get(loose.Id)!.Path);

        // Undo works here from the journal read back from disk, not from the in-memory result.
        var journal = System.Text.Json.JsonSerializer.Deserialize<Journal>(File.ReadAllText(Path.Combine(_dir, "journal.json")))!;
        var (restored, toBin, problems) = FileOps.Undo(journal, _store);
        // One file is restored, none are sent to the bin and there are no problems.
        Assert.Equal((1, 0, 0), (restored, toBin.Count, problems.Count));
        Assert.True(File.Exists(old));
        Assert.Equal(old, _store.Get(loose.Id)!.Path);
    }

    [Fact]
    public void MergeMovesSourcesIntoTheDestinationSkipsWhatIsAlreadyThereAndUndoTakesThemOutOfTheLibrary()
    {
        var dest = Path.Combine(Root, "All");
        TestFiles.Wav(Path.Combine(dest, "same.wav"));
        TestFiles.Wav(Path.Combine(_dir, "a", "same.wav"));
        TestFiles.Wav(Path.Combine(_dir, "b", "new.wav"), hz: 300);
        // Sources a and b lie outside Root, so this run passes _dir as its root.
        var plan = Merger.Plan(_store, [Path.Combine(_dir, "a"), Path.Combine(_dir, "b")], dest, null!, true);
        var result = FileOps.Run(plan.SelectedOps.ToList(), _store, new HoldingRecycler(Path.Combine(_dir, "bin")),
            Path.Combine(_dir, "journal.json"), "Merge", [_dir]);
        Assert.Empty(result.Problems);
        // Each source keeps its folder name under the destination; a's same.wav already exists in
        // dest, so it isn't moved in, yet folder a is gone afterwards.
        Assert.True(File.Exists(Path.Combine(dest, "b", "new.wav")));
        Assert.False(Directory.Exists(Path.Combine(_dir, "a")));
        Assert.False(File.Exists(Path.Combine(dest, "a", "same.wav")));

        // The merged file appears in the store only after this scan.
        _store.Scan();
        Assert.Contains(_store.Tracks, t => t.Path == Path.Combine(dest, "b", "new.wav"));
        // Undo moves new.wav back and drops it from the library, leaving only the file that was
        // already in dest.
        Assert.Equal(1, FileOps.Undo(result.Journal, _store).restored);
        Assert.True(File.Exists(Path.Combine(_dir, "b", "new.wav")));
        Assert.Equal([Path.Combine(dest, "same.wav")], _store.AllTracks.Select(t => t.Path));
    }

    [Fact]
    public void TargetPathsKeepUntaggedFilesApartAndNeverLeaveAFileNameless()
    {
        Track T(string artist, string album, string file, int? number = null) =>
            new() { Path = Path.Combine("/in", file), Artist = artist, Album = album, Title = "", TrackNumber = number };
        // A blank artist and album (a single space counts as blank) send the file to _Unsorted
        // under its own name, with its case kept.
        Assert.Equal(Path.Combine("/out", "_Unsorted", "x.MP3"), Organiser.TargetPath(T("", " ", "x.MP3"), "/out", Organiser.DefaultPattern));
        // As a compilation the artist folder becomes Various Artists; the empty title falls back
        // to the file name, and the extension is lower-cased.
        Assert.Equal(Path.Combine("/out", "Various Artists", "Hits", "03 song.flac"),
            Organiser.TargetPath(T("Abba", "Hits", "song.FLAC", 3), "/out", Organiser.DefaultPattern, compilation: true));
        // The empty segment from // is dropped, and a name part with no track number or year still
        // falls back to the file name.
        Assert.Equal(Path.Combine("/out", "Unknown artist", "song.flac"),
            Organiser.TargetPath(T("", "Hits", "song.FLAC"), "/out", "{Artist}//{Track no.} - {Year}"));

        // Song keys ignore case, a curly versus a straight apostrophe, and a trailing " -
        // Remastered 2011".
        Assert.Equal(Duplicates.SongKey(new Track { Path = "a", Artist = "Queen", Title = "Don't Stop Me Now - Remastered 2011" }),
            Duplicates.SongKey(new Track { Path = "b", Artist = "QUEEN", Title = "Don’t stop me now" }));
        // An untagged WAV outranks a tagged MP3 played 99 times.
        Assert.True(Duplicates.Quality(new Track { Path = "a.wav" }) > Duplicates.Quality(new Track { Path = "b.mp3", Artist = "Q", Album = "A", PlayCount = 99 }));
    }

    [Fact]
    public void AFailedOperationIsReportedWhileTheRestCarryOnAndUndoReportsWhatIsGone()
    {
        var real = Add("real.wav", "A", "B", "Real");
        var ops = new List<FileOp>
        {
            new(OpKind.Move, Path.Combine(Root, "gone.wav"), Path.Combine(Root, "x", "gone.wav")),
            new(OpKind.Move, real.Path, Path.Combine(Root, "y", "real.wav")),
        };
        // gone.wav doesn't exist, so its move fails while the second move still runs.
        var result = FileOps.Run(ops, _store, new HoldingRecycler(Path.Combine(_dir, "bin")), Path.Combine(_dir, "journal.json"), "Move", [Root]);
        Assert.Equal(1, result.Done);
        // The problem text begins with the failing source path and a colon.
        Assert.StartsWith(Path.Combine(Root, "gone.wav") + ":", Assert.Single(result.Problems));

        File.Delete(Path.Combine(Root, "y", "real.wav"));
        // With the moved file deleted, undo has nothing to restore and reports it as one problem.
        var (restored, _, problems) = FileOps.Undo(result.Journal, _store);
        Assert.Equal(0, restored);
        Assert.Single(problems);
    }
}
