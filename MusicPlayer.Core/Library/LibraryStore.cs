/*
 * The library database: tracks, root folders and saved playlists in one SQLite file. Every track
 * is held in memory as well, so lists read Tracks without a query; writes go to both.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.Core.Library;

/// <summary>
/// Each track lives in two dictionaries, by id and by path, beside its row; writes change the row
/// and then both dictionaries. The one SqliteConnection is shared, so every command runs under
/// _lock.
/// </summary>
public sealed class LibraryStore : IDisposable
{
    /// <summary>
    /// The constructor's SELECT reads these columns at reader indices 1 to 18 in this order, and
    /// SaveMany's VALUES list follows the same order, so keep both in step with this string.
    /// </summary>
    const string Columns = "path, title, artist, album, genre, comment, year, number, seconds, added, modified, plays, last_played, rating, analysis, size, missing, bpm";
    readonly SqliteConnection _db;
    readonly Dictionary<long, Track> _byId = new();
    /// <summary>
    /// Ignores case like the NOCASE collation on tracks.path, so "C:\Music\a.mp3" and
    /// "c:\music\A.MP3" are one track.
    /// </summary>
    readonly Dictionary<string, Track> _byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the connection and both dictionaries; the lock is re-entrant, which MovePath relies
    /// on when it calls Save while holding it.
    /// </summary>
    readonly object _lock = new();

    public LibraryStore(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
        _db.Open();
        // IF NOT EXISTS leaves an existing file as it is. playlist_tracks has no key, so a track
        // may sit at several positions of one playlist; a playlist whose rules are NULL is a
        // hand-made one.
        Run("""
            CREATE TABLE IF NOT EXISTS tracks (id INTEGER PRIMARY KEY, path TEXT NOT NULL UNIQUE COLLATE NOCASE,
              title TEXT, artist TEXT, album TEXT, genre TEXT, comment TEXT, year INTEGER, number INTEGER,
              seconds REAL, added TEXT, modified TEXT, plays INTEGER, last_played TEXT, rating INTEGER,
              analysis TEXT, size INTEGER, missing INTEGER, bpm REAL);
            CREATE TABLE IF NOT EXISTS roots (path TEXT PRIMARY KEY COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS playlists (id INTEGER PRIMARY KEY, name TEXT NOT NULL, rules TEXT);
            CREATE TABLE IF NOT EXISTS playlist_tracks (playlist INTEGER NOT NULL, pos INTEGER NOT NULL, track INTEGER NOT NULL);
            """);
        using var cmd = Command("SELECT id, " + Columns + " FROM tracks");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The year, number, last_played, analysis, size and bpm columns may be NULL and are
            // checked first; missing is stored as 0 or 1.
            var t = new Track
            {
                Id = r.GetInt64(0), Path = r.GetString(1), Title = r.GetString(2), Artist = r.GetString(3),
                Album = r.GetString(4), Genre = r.GetString(5), Comment = r.GetString(6),
                Year = r.IsDBNull(7) ? null : r.GetInt32(7), TrackNumber = r.IsDBNull(8) ? null : r.GetInt32(8),
                Seconds = r.GetDouble(9), Added = Date(r.GetString(10)), FileModified = Date(r.GetString(11)),
                PlayCount = r.GetInt32(12), LastPlayed = r.IsDBNull(13) ? null : Date(r.GetString(13)),
                Rating = r.GetInt32(14),
                Analysis = r.IsDBNull(15) ? null : JsonSerializer.Deserialize<TrackAnalysis>(r.GetString(15)),
                Size = r.IsDBNull(16) ? null : r.GetInt64(16), Missing = r.GetInt64(17) != 0,
                Bpm = r.IsDBNull(18) ? null : r.GetDouble(18)
            };
            _byId[t.Id] = t; _byPath[t.Path] = t;
        }
    }

    /// <summary>
    /// RoundtripKind reads the "O" text that SaveMany writes back with its DateTimeKind, so a UTC
    /// time stays UTC.
    /// </summary>
    static DateTime Date(string s) => DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind);

    SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // Null becomes DBNull.Value so the column gets SQL NULL, as for a track without a year.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    void Run(string sql, params (string, object?)[] args)
    {
        lock (_lock) { using var cmd = Command(sql, args); cmd.ExecuteNonQuery(); }
    }

    /// <summary>The tracks whose files are there.</summary>
    public List<Track> Tracks { get { lock (_lock) return _byId.Values.Where(t => !t.Missing).ToList(); } }
    /// <summary>
    /// Each property returns a new list, but the Track objects in it are the ones the store holds
    /// and indexes.
    /// </summary>
    public List<Track> AllTracks { get { lock (_lock) return _byId.Values.ToList(); } }
    public List<Track> MissingTracks { get { lock (_lock) return _byId.Values.Where(t => t.Missing).ToList(); } }
    public Track? Get(long id) { lock (_lock) return _byId.GetValueOrDefault(id); }
    public Track? GetByPath(string path) { lock (_lock) return _byPath.GetValueOrDefault(path); }

    public void Save(Track t) => SaveMany([t]);

    public void SaveMany(IEnumerable<Track> tracks)
    {
        lock (_lock)
        {
            // One transaction per batch: if a command throws before Commit, disposing the
            // transaction rolls the whole batch back.
            using var tx = _db.BeginTransaction();
            foreach (var t in tracks)
            {
                // An Id of 0 goes in as NULL, so SQLite picks a new rowid; dates go in as
                // round-trip text and the analysis as JSON.
                var args = new (string, object?)[]
                {
                    ("$id", t.Id == 0 ? null : t.Id), ("$path", t.Path), ("$title", t.Title), ("$artist", t.Artist),
                    ("$album", t.Album), ("$genre", t.Genre), ("$comment", t.Comment), ("$year", t.Year),
                    ("$number", t.TrackNumber), ("$seconds", t.Seconds), ("$added", t.Added.ToString("O")),
                    ("$modified", t.FileModified.ToString("O")), ("$plays", t.PlayCount),
                    ("$last", t.LastPlayed?.ToString("O")), ("$rating", t.Rating),
                    ("$analysis", t.Analysis is null ? null : JsonSerializer.Serialize(t.Analysis)),
                    ("$size", t.Size), ("$missing", t.Missing ? 1 : 0), ("$bpm", t.Bpm)
                };
                // OR REPLACE writes over the row with the same id, so a loaded track is updated in
                // place; RETURNING gives back the id of a new one.
                using var cmd = Command("INSERT OR REPLACE INTO tracks (id, " + Columns + ") VALUES ($id, $path, $title, $artist, $album, $genre, $comment, $year, $number, $seconds, $added, $modified, $plays, $last, $rating, $analysis, $size, $missing, $bpm) RETURNING id", args);
                cmd.Transaction = tx;
                // The id is set before indexing, so a new track is filed under its real id rather
                // than 0.
                t.Id = (long)cmd.ExecuteScalar()!;
                _byId[t.Id] = t; _byPath[t.Path] = t;
            }
            tx.Commit();
        }
    }

    /// <summary>Takes the track out of the library and out of every playlist; the file stays.</summary>
    public void RemoveTrack(Track t)
    {
        // Its playlist entries go in the same command, so no playlist points at the removed id.
        Run("DELETE FROM tracks WHERE id = $id; DELETE FROM playlist_tracks WHERE track = $id", ("$id", t.Id));
        lock (_lock) { _byId.Remove(t.Id); _byPath.Remove(t.Path); }
    }

    public void MovePath(Track t, string path)
    {
        lock (_lock)
        {
            // The old key must go before t.Path changes, or it could not be found again; Save then
            // rewrites the same id's row and indexes the track under the new path.
            _byPath.Remove(t.Path);
            t.Path = path;
            Save(t);
        }
    }

    /// <summary>Folds <paramref name="gone"/> into <paramref name="keep"/>: its playlist entries
    /// point at keep, and its own entry goes.</summary>
    public void ReplaceWith(Track gone, Track keep)
    {
        // Entries are repointed before the row goes; a playlist that held both tracks then holds
        // keep twice.
        Run("UPDATE playlist_tracks SET track = $keep WHERE track = $gone", ("$keep", keep.Id), ("$gone", gone.Id));
        Run("DELETE FROM tracks WHERE id = $id", ("$id", gone.Id));
        lock (_lock) { _byId.Remove(gone.Id); _byPath.Remove(gone.Path); }
    }

    public (int added, int updated, int missing, int revived) Scan() => LibraryScanner.Scan(this);

    public List<string> Roots()
    {
        lock (_lock)
        {
            using var cmd = Command("SELECT path FROM roots ORDER BY path");
            using var r = cmd.ExecuteReader();
            var roots = new List<string>();
            while (r.Read()) roots.Add(r.GetString(0));
            return roots;
        }
    }

    /// <summary>
    /// OR IGNORE on the NOCASE key makes adding a root that is already there, in any letter case,
    /// do nothing.
    /// </summary>
    public void AddRoot(string path) => Run("INSERT OR IGNORE INTO roots (path) VALUES ($p)", ("$p", path));

    /// <summary>The root itself or anything under it.</summary>
    static bool Inside(string path, string root)
        => path.TrimEnd('\\', '/').Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
           || LibraryScanner.IsUnder(path, root);

    /// <summary>Adds a root unless one already holds it; roots inside the new one give way to it.</summary>
    public (bool added, string? coveredBy, List<string> nested) AddRootSmart(string path)
    {
        var roots = Roots();
        // Already covered: with root C:\Music, adding C:\Music\Jazz or C:\Music itself changes
        // nothing and returns (false, "C:\Music", []).
        if (roots.FirstOrDefault(r => Inside(path, r)) is { } cover) return (false, cover, []);
        // Roots under the new one give way: with root C:\Music\Jazz, adding C:\Music returns
        // (true, null, ["C:\Music\Jazz"]).
        var nested = roots.Where(r => Inside(r, path)).ToList();
        foreach (var r in nested) Run("DELETE FROM roots WHERE path = $p", ("$p", r));
        AddRoot(path);
        return (true, null, nested);
    }

    /// <summary>Drops the root and the tracks under it that no other root holds.</summary>
    public void RemoveRoot(string root)
    {
        // The root goes first, so others holds only the roots that stay.
        Run("DELETE FROM roots WHERE path = $p", ("$p", root));
        var others = Roots();
        // A track, missing or not, goes only when it lies under the removed root and under no
        // other; AllTracks is a copy, so removing tracks while looping is allowed.
        foreach (var t in AllTracks.Where(t => Inside(t.Path, root) && !others.Any(o => Inside(t.Path, o))))
            RemoveTrack(t);
    }

    public List<Playlist> Playlists()
    {
        lock (_lock)
        {
            // NULL rules make a CustomPlaylist; otherwise the JSON becomes the SmartRules of a
            // SmartPlaylist.
            using var cmd = Command("SELECT id, name, rules FROM playlists ORDER BY name COLLATE NOCASE");
            using var r = cmd.ExecuteReader();
            var lists = new List<Playlist>();
            while (r.Read())
                lists.Add(r.IsDBNull(2)
                    ? new CustomPlaylist(r.GetInt64(0), r.GetString(1))
                    : new SmartPlaylist(r.GetInt64(0), r.GetString(1), JsonSerializer.Deserialize<SmartRules>(r.GetString(2))!));
            return lists;
        }
    }

    public CustomPlaylist CreatePlaylist(string name)
    {
        lock (_lock)
        {
            using var cmd = Command("INSERT INTO playlists (name) VALUES ($n) RETURNING id", ("$n", name));
            return new CustomPlaylist((long)cmd.ExecuteScalar()!, name);
        }
    }

    /// <summary>Creates the smart playlist when id is 0, otherwise replaces its name and rules.</summary>
    public SmartPlaylist SaveSmart(long id, string name, SmartRules rules)
    {
        lock (_lock)
        {
            // Both statements get all three parameters; the INSERT leaves $id unused, and
            // RETURNING id gives the new id or the same one.
            using var cmd = Command(id == 0
                    ? "INSERT INTO playlists (name, rules) VALUES ($n, $r) RETURNING id"
                    : "UPDATE playlists SET name = $n, rules = $r WHERE id = $id RETURNING id",
                ("$n", name), ("$r", JsonSerializer.Serialize(rules)), ("$id", id));
            return new SmartPlaylist((long)cmd.ExecuteScalar()!, name, rules);
        }
    }

    public void RenamePlaylist(long id, string name) => Run("UPDATE playlists SET name = $n WHERE id = $id", ("$n", name), ("$id", id));

    public void DeletePlaylist(long id) =>
        Run("DELETE FROM playlists WHERE id = $id; DELETE FROM playlist_tracks WHERE playlist = $id", ("$id", id));

    public List<long> PlaylistTrackIds(long id)
    {
        lock (_lock)
        {
            // Ordered by pos, so ids come back as SetPlaylistTracks stored them; an unknown
            // playlist gives an empty list.
            using var cmd = Command("SELECT track FROM playlist_tracks WHERE playlist = $id ORDER BY pos", ("$id", id));
            using var r = cmd.ExecuteReader();
            var ids = new List<long>();
            while (r.Read()) ids.Add(r.GetInt64(0));
            return ids;
        }
    }

    /// <summary>Appends the tracks to the end of the playlist.</summary>
    public void AddToPlaylist(long id, IEnumerable<long> tracks) => SetPlaylistTracks(id, PlaylistTrackIds(id).Concat(tracks));

    /// <summary>Replaces the playlist's tracks with these, in this order.</summary>
    public void SetPlaylistTracks(long id, IEnumerable<long> tracks)
    {
        // The sequence is read in full here, outside the lock and before the old rows are deleted.
        var list = tracks.ToList();
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // The delete and the inserts share one transaction, so a failure midway leaves the old
            // list.
            using (var del = Command("DELETE FROM playlist_tracks WHERE playlist = $id", ("$id", id))) { del.Transaction = tx; del.ExecuteNonQuery(); }
            for (var i = 0; i < list.Count; i++)
            {
                // pos counts 0, 1, 2… in list order, and duplicates are kept: [7, 3, 7] gives (0,
                // 7), (1, 3), (2, 7).
                using var cmd = Command("INSERT INTO playlist_tracks (playlist, pos, track) VALUES ($id, $pos, $t)", ("$id", id), ("$pos", i), ("$t", list[i]));
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// The lock lets a command already running finish before the connection closes.
    /// </summary>
    public void Dispose() { lock (_lock) _db.Dispose(); }
}
