/*
 * Checks that LibraryStore keeps tracks, playlists and smart rules in its database file by writing
 * through one instance, disposing it and reading through a second one. Also checks that
 * AddRootSmart keeps nested folders out of the root list. Each test gets its own temporary folder,
 * deleted in Dispose.
 */
using MusicPlayer.Core.Library;
using MusicPlayer.Core.Playlists;
using Xunit;

namespace MusicPlayer.Tests;

public class LibraryStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("mp-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TracksPlaylistsAndSmartRulesSurviveReopening()
    {
        var db = Path.Combine(_dir, "library.db");
        long listId;
        // The first store is disposed at the end of this block, before the second opens the same
        // file.
        using (var store = new LibraryStore(db))
        {
            var a = new Track { Path = Path.Combine(_dir, "a.mp3"), Title = "A", Genre = "Rock", Bpm = 120, Added = DateTime.UtcNow };
            var b = new Track { Path = Path.Combine(_dir, "b.mp3"), Title = "B", Genre = "Jazz", Missing = true, Added = DateTime.UtcNow };
            store.SaveMany([a, b]);
            var list = store.CreatePlaylist("Mix");
            store.AddToPlaylist(list.Id, [b.Id, a.Id]);
            listId = list.Id;
            store.SaveSmart(0, "Rock", new SmartRules { Rules = [new SmartRule { Field = RuleField.Genre, Op = RuleOp.Is, Value = "rock" }] });
        }
        using var again = new LibraryStore(db);
        // b is flagged Missing, so Tracks leaves it out while AllTracks still counts both.
        Assert.Equal(["A"], again.Tracks.Select(t => t.Title));
        Assert.Equal(2, again.AllTracks.Count);
        // The lookup uses an upper-cased file name and still finds a, so path matching ignores
        // case here.
        Assert.Equal(120, again.GetByPath(Path.Combine(_dir, "A.MP3"))!.Bpm);
        var custom = again.Playlists().OfType<CustomPlaylist>().Single();
        Assert.Equal(listId, custom.Id);
        Assert.Equal(["A"], custom.Tracks(again).Select(t => t.Title)); // the missing one is skipped
        // The rule's value "rock" matches the genre "Rock", while B's Jazz genre and missing flag
        // keep it out.
        Assert.Equal(["A"], again.Playlists().OfType<SmartPlaylist>().Single().Tracks(again).Select(t => t.Title));
    }

    [Fact]
    public void AddRootSmartRefusesAFolderInsideARootAndAbsorbsNestedOnes()
    {
        using var store = new LibraryStore(Path.Combine(_dir, "library.db"));
        var inner = Path.Combine(_dir, "music", "jazz");
        store.AddRoot(inner);
        // Adding the parent succeeds and reports the already registered inner folder in the third
        // slot.
        var (added, _, nested) = store.AddRootSmart(Path.Combine(_dir, "music"));
        Assert.True(added);
        Assert.Equal([inner], nested);
        // Adding the inner folder again is refused, and the second slot names the root that covers
        // it.
        var (again, coveredBy, _) = store.AddRootSmart(inner);
        Assert.False(again);
        Assert.Equal(Path.Combine(_dir, "music"), coveredBy);
    }
}
