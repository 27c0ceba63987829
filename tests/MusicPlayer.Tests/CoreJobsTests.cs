/*
 * Exercises the core jobs against a real LibraryStore in the temporary folder that
 * LibraryFolderTests provides: scans, smart rules, list ordering, search, folder playlists,
 * playlist import, zip export and the Player's queue. Tests that touch files write real WAV files
 * through TestFiles. Rule and ordering tests build in-memory tracks with the T helper instead.
 * Player tests run with withAudio false and poll Mix in short sleeps, because its current and next
 * slots may still be empty when Play or Tick returns.
 */
using System.IO.Compression;
using MusicPlayer.Core;
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;
using Xunit;

namespace MusicPlayer.Tests;

public class CoreJobsTests : LibraryFolderTests
{
    [Fact]
    public void ScanAddsNewFilesMarksDeletedOnesMissingAndFollowsMovedOnes()
    {
        var a = TestFiles.Wav(Path.Combine(Root, "Album", "01 First Song.wav"));
        TestFiles.Wav(Path.Combine(Root, "Album", "02 Second Song.wav"), hz: 660);
        _store.AddRoot(Root);
        // The whole tuple from Scan is compared: the first scan counts the two new files in its
        // first slot, a deletion shows in the third slot and a move in the fourth.
        Assert.Equal((2, 0, 0, 0), LibraryScanner.Scan(_store));
        Assert.Contains(_store.Tracks, t => t.Title == "First Song");

        File.Delete(a);
        Assert.Equal((0, 0, 1, 0), LibraryScanner.Scan(_store));
        // After the delete only the second song is listed, so Single checks that and also fetches
        // it for the move below.
        var second = Assert.Single(_store.Tracks);

        // A file moved elsewhere under the root keeps its entry rather than becoming a new track.
        var moved = Path.Combine(Root, "Moved", "02 Second Song.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        File.Move(second.Path, moved);
        Assert.Equal((0, 0, 0, 1), LibraryScanner.Scan(_store));
        // Looking the track up by its Id from before the move proves the same entry was updated in
        // place.
        Assert.Equal(moved, _store.Get(second.Id)!.Path);
    }

    /// <summary>
    /// Builds an in-memory track under "/m" that is never written to disk; with the default empty
    /// album, Path.Combine skips the empty segment, so T("x") gets the path /m/x.mp3.
    /// </summary>
    static Track T(string title, int? year = null, int plays = 0, DateTime? added = null, string album = "") =>
        new() { Path = Path.Combine("/m", album, title + ".mp3"), Title = title, Year = year, PlayCount = plays,
            Album = album, Added = added ?? DateTime.UtcNow };

    [Fact]
    public void SmartRulesMatchAllOrAnyAndCutAfterSorting()
    {
        // A single now is passed to every Evaluate call, so the day windows are measured from the
        // same instant the Added dates were made from.
        var now = DateTime.UtcNow;
        var old = T("Old", 1970, 5, now.AddDays(-100));
        var newer = T("New", 2020, 9, now.AddDays(-2));
        var undated = T("Undated", null, 1, now.AddDays(-1));
        var tracks = new[] { old, newer, undated };
        SmartRule Rule(RuleField f, RuleOp op, string v) => new() { Field = f, Op = op, Value = v };

        // With the default MatchAll both rules must hold: Old fails the 30-day window (added 100
        // days ago), and Undated passes it but fails on its null year, which leaves only New.
        var recentAndNot1970 = new SmartRules { Rules = [Rule(RuleField.Added, RuleOp.InLastDays, "30"), Rule(RuleField.Year, RuleOp.IsNot, "1970")] };
        Assert.Equal([newer], SmartPlaylist.Evaluate(tracks, recentAndNot1970, now)); // a null year fails IsNot
        recentAndNot1970.MatchAll = false;
        // With MatchAll false either rule is enough, so Undated, added a day ago, joins; Old fails
        // both, being 100 days old and from 1970.
        Assert.Equal([newer, undated], SmartPlaylist.Evaluate(tracks, recentAndNot1970, now));

        var top2 = new SmartRules { Sort = SmartSort.MostPlayed, Limit = 2 };
        // With no rules every track qualifies; MostPlayed orders them 9, 5, 1 plays, and the limit
        // of 2 is applied after that sort, keeping New then Old.
        Assert.Equal([newer, old], SmartPlaylist.Evaluate(tracks, top2, now));
        // A day count that isn't a number ("x") makes this rule match nothing, even as
        // NotInLastDays.
        Assert.Empty(SmartPlaylist.Evaluate(tracks, new SmartRules { Rules = [Rule(RuleField.Added, RuleOp.NotInLastDays, "x")] }, now));
    }

    [Fact]
    public void YearOrderPutsUndatedTracksLastInAlbumOrder()
    {
        var b2 = T("b2", album: "B"); b2.TrackNumber = 2;
        var b1 = T("b1", album: "B"); b1.TrackNumber = 1;
        var a = T("a", album: "A");
        var y = T("y", 1999, album: "Z");
        // The input b2, b1, a, y is the exact reverse of the expected order: the dated track
        // first, then undated ones by album (A before B), and within B by track number.
        Assert.Equal([y, a, b1, b2], ListOrdering.Apply([b2, b1, a, y], ListOrder.Year));
    }

    [Fact]
    public void SearchAndFolderListsFindTheirTracks()
    {
        Track Save(string folder, string title, string artist, int year)
        {
            var t = new Track { Path = Path.Combine(Root, folder, title + ".mp3"), Title = title, Artist = artist, Year = year, Added = DateTime.UtcNow };
            _store.Save(t);
            return t;
        }
        var so = Save("Jazz", "So What", "Miles Davis", 1959);
        var birds = Save("Jazz Fusion", "Birds of Fire", "Mahavishnu Orchestra", 1973);
        var voodoo = Save(Path.Combine("Jazz", "Live"), "Miles Runs the Voodoo Down", "Miles Davis", 1970);

        // A leading minus excludes tracks matching that term: both Miles Davis tracks match miles,
        // and -voodoo drops the live one.
        Assert.Equal([so.Path], new SearchResults("miles -voodoo").Tracks(_store).Select(t => t.Path));
        // 1970 matches, so the low end of the range is included; 1959 falls outside it.
        Assert.Equal([birds.Path, voodoo.Path], LibrarySearch.Search(_store.Tracks, "year:1970-1979").Select(t => t.Path));
        // A field prefix limits the match to that field: So What is by Miles Davis, but only
        // Voodoo has miles in its title.
        Assert.Equal([voodoo.Path], LibrarySearch.Search(_store.Tracks, "title:miles").Select(t => t.Path));
        // An empty quoted phrase matches nothing rather than everything.
        Assert.Empty(LibrarySearch.Search(_store.Tracks, " \"\" "));

        var jazz = new FolderPlaylist(Path.Combine(Root, "Jazz") + "/", "Jazz"); // not Jazz Fusion
        // The paths are sorted before comparing because only the set is fixed here; with
        // subfolders included, the Live folder's track is among them.
        Assert.Equal([voodoo.Path, so.Path], jazz.Tracks(_store).Select(t => t.Path).Order());
        jazz.IncludeSubfolders = false;
        Assert.Equal([so.Path], jazz.Tracks(_store).Select(t => t.Path));

        // Jazz Live sits under Jazz in the tree, not under Jazz Fusion.
        _store.AddRoot(Root);
        // This is a depth-first walk from the root: an ordinal string sort would put Jazz Fusion
        // before Jazz/Live, because a space sorts below either separator.
        Assert.Equal([Root, Path.GetDirectoryName(so.Path), Path.GetDirectoryName(voodoo.Path), Path.GetDirectoryName(birds.Path)],
            FolderPlaylist.Tree(_store).Select(r => r.Path));
    }

    [Fact]
    public void ImportResolvesRelativeMovedAndRemoteEntries()
    {
        var here = TestFiles.Wav(Path.Combine(Root, "lists", "here.wav"));
        // here.wav is on disk but not in the store, while moved is in the store only at its new
        // location.
        var moved = new Track { Path = TestFiles.Wav(Path.Combine(Root, "new", "moved.wav")), Title = "moved", Added = DateTime.UtcNow };
        _store.Save(moved);
        var m3u = Path.Combine(Root, "lists", "mix.m3u");
        // The entries are one relative path, one absolute path that no longer exists and one URL.
        File.WriteAllLines(m3u, ["#EXTM3U", "here.wav", "D:\\old\\moved.wav", "http://radio.example/stream"]);

        // Passing the playlist's own path lets the relative entry resolve against the lists
        // folder.
        var result = PlaylistImport.Resolve(PlaylistImport.Read(m3u), _store, m3u);
        // Found keeps playlist order; the dead absolute path is matched to the stored track by its
        // file name, hence ByName 1, and the URL ends up in Missing.
        Assert.Equal([here, moved.Path], result.Found.Select(t => t.Path));
        Assert.Equal(["http://radio.example/stream"], result.Missing);
        Assert.Equal(1, result.ByName);
        // here.wav was found on disk but was unknown to the store, so resolving it also added it,
        // which GetByPath then confirms.
        Assert.Equal(1, result.AddedToLibrary);
        Assert.NotNull(_store.GetByPath(here));
    }

    [Fact]
    public void ExportZipsNumberedFilesWithTheListsAndSkipsMissingOnes()
    {
        var a = new Track { Path = TestFiles.Wav(Path.Combine(Root, "a.wav")), Title = "Alpha", Artist = "X" };
        var gone = new Track { Path = Path.Combine(Root, "gone.wav"), Title = "Gone" };
        var zip = Path.Combine(_dir, "out.zip");

        // a is listed twice and gone has no file, so Exported counts a once and Skipped holds
        // gone's path.
        var result = PlaylistExport.Write(zip, "Road: Trip", [a, gone, a]);
        Assert.Equal(1, result.Exported);
        Assert.Equal([gone.Path], result.Skipped);
        using var archive = ZipFile.OpenRead(zip);
        // Everything sits in a folder named after the playlist with its colon replaced by an
        // underscore; the audio file is numbered and named artist – title, and the list comes as
        // both m3u8 and csv.
        Assert.Equal(["Road_ Trip/01 X – Alpha.wav", "Road_ Trip/Road_ Trip.m3u8", "Road_ Trip/Road_ Trip - track list.csv"],
            archive.Entries.Select(e => e.FullName));
        using var m3u = new StreamReader(archive.GetEntry("Road_ Trip/Road_ Trip.m3u8")!.Open());
        // Both occurrences of a point at the same exported file; counting exact matches after
        // splitting on \n also needs those lines to carry no trailing \r.
        Assert.Equal(2, m3u.ReadToEnd().Split('\n').Count(l => l == "01 X – Alpha.wav"));
    }

    [Fact]
    public void PlayerStartsAtTheChosenTrackAndPinsPlayNextAheadOfTheQueue()
    {
        var tracks = Enumerable.Range(1, 3).Select(i => new Track
            { Path = TestFiles.Wav(Path.Combine(Root, $"{i}.wav")), Title = $"T{i}", Album = "A", TrackNumber = i }).ToList();
        var extra = new Track { Path = TestFiles.Wav(Path.Combine(Root, "x.wav")), Title = "X" };
        var end = new Track { Path = TestFiles.Wav(Path.Combine(Root, "e.wav")), Title = "E" };
        using var player = new Player(_store, new FadeSettings(), withAudio: false);

        // Starting at index 1 plays T2; PlayNext goes ahead of the rest of the list while
        // AddToQueue goes after it, giving extra, T3, end.
        player.Play(tracks, 1);
        player.AddToQueue([end]);
        player.PlayNext([extra]);
        Assert.Equal([extra, tracks[2], end], player.Upcoming().Select(e => e.Track));
        // Waits up to 100 × 50 ms for the mixer to load the first track before Tick reads it.
        for (var i = 0; i < 100 && player.Mix.Current is null; i++) Thread.Sleep(50);
        player.Tick();
        Assert.Equal(tracks[1], player.NowPlaying);

        // The playing file changed and can't be analysed again: the next track still follows it.
        tracks[1].Analysis = null;
        File.Delete(tracks[1].Path);
        player.Tick();
        // Waits up to five seconds for Mix.Next; its Tag carries the Player.Entry, whose track
        // must be the one pinned by PlayNext.
        for (var i = 0; i < 100 && player.Mix.Next is null; i++) Thread.Sleep(50);
        Assert.Equal(extra, (player.Mix.Next?.Tag as Player.Entry)?.Track);

        // A chosen first row plays first in album shuffle too.
        var albums = Enumerable.Range(1, 10).Select(i => new Track { Path = Path.Combine(Root, $"{i}.mp3"), Album = $"A{i}" }).ToList();
        player.SetOrder(PlayOrder.ShuffleAlbums);
        player.Play(albums, 0);
        // Had any other album started, albums[0] would still be waiting in Upcoming, so its
        // absence shows that the chosen row is the one playing.
        Assert.DoesNotContain(albums[0], player.Upcoming().Select(e => e.Track));
    }

    [Fact]
    public void QueueEditsMoveAndRemoveOnlyWhatIsAheadAndRepeatWrapsAround()
    {
        var tracks = Enumerable.Range(1, 4).Select(i => new Track { Path = Path.Combine(Root, $"{i}.wav"), Title = $"T{i}" }).ToList();
        using var player = new Player(_store, new FadeSettings(), withAudio: false);
        // Starting at index 1 makes T2 current and leaves T3 and T4 ahead; T1 lies behind and
        // isn't listed.
        player.Play(tracks, 1);
        List<string> Titles() => player.Upcoming().Select(e => e.Track.Title).ToList();

        player.Move(player.Upcoming()[1], 0);
        Assert.Equal(["T4", "T3"], Titles());
        // Removal affects only the upcoming list, and the removed T4 doesn't come back when repeat
        // wraps around below.
        player.Remove(player.Upcoming()[0]);
        Assert.Equal(["T3"], Titles());
        player.Repeat = true;
        // Repeat lists the whole list again from its start after the remaining entries: T3, then
        // T1 and T2.
        Assert.Equal(["T3", "T1", "T2"], Titles());
        player.ClearUpcoming();
        // Clearing empties what was ahead, but with repeat on, the wrap-around part T1, T2 is
        // still listed.
        Assert.Equal(["T1", "T2"], Titles());
    }
}
