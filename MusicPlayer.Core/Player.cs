/*
 * Keeps a playback queue and drives a mixer from it. The shown list is stored as source entries,
 * and Deal arranges them into the queue by the chosen play order, keeping play-next and
 * add-to-queue pins at their ends. Every queue edit forces PrepareNext, which analyzes and opens
 * the following track on the thread pool and hands it to the mixer with a fade plan. Tick must be
 * called regularly on the UI thread: it disposes finished decks, re-syncs the queue position when
 * the mixer's current deck changes, records the play, and keeps the next deck prepared. The
 * generation counters let background tasks that finish after a jump, stop or edit drop their decks
 * instead of mixing them in.
 */
using System.IO;
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core;

/// <summary>
/// How the queue is built: follow the album in order, shuffle album after album, or shuffle
/// everything.
/// </summary>
public enum PlayOrder
{
    Album,
    /// <summary>
    /// Albums are consecutive runs of the same album key in the source, so one album split across
    /// two runs becomes two groups.
    /// </summary>
    ShuffleAlbums,
    Shuffle,
}

/// <summary>The playback brain: a queue, a mixer, and the audio thread behind them.</summary>
public sealed class Player : IDisposable
{
    #region Entry (one queued track, with its reason for being there)

    /// <summary>
    /// Why a track is in the queue. "Play next" and "add to queue" insert: you asked for a
    /// specific thing, so better order never moves it.
    /// </summary>
    public enum Pin { None, Next, End }

    /// <summary>
    /// Entries are compared by reference, since Entry does not override equality, so the same track
    /// queued twice is two distinct entries that List.IndexOf tells apart.
    /// </summary>
    public sealed class Entry
    {
        public Entry(Track track, Pin pin = Pin.None)
        {
            Track = track;
            Pin = pin;
        }

        public Track Track { get; }
        public Pin Pin { get; }
    }

    #endregion

    private readonly LibraryStore _store;
    /// <summary>
    /// Null when the player was built without audio or when opening the output threw.
    /// </summary>
    private readonly AudioOutput? _output;

    /// <summary>What the user asked for, in the order the library showed it.</summary>
    private List<Entry> _source = [];

    /// <summary>What's actually playing and what's to come (the queue, Spotify-style).</summary>
    private List<Entry> _order = [];

    /// <summary>Index of the current (or last started) entry in <see cref="_order"/>; -1 if
    /// nothing is queued yet.</summary>
    private int _pos = -1;

    /// <summary>Bumped by every deliberate jump (<see cref="PlayAt"/>, <see cref="Stop"/>,
    /// <see cref="Dispose"/>): background work finishing after that is stale.</summary>
    private int _gen;

    /// <summary>Bumped by <see cref="PrepareNext"/>: finishing an analysis doesn't invalidate a
    /// handoff that's about to happen, but editing the queue does.</summary>
    private int _nextGen;

    /// <summary>Deck.Tag is the Entry itself: the queue can repeat a track (and a pin can land
    /// where the same track already is), so looking a deck up in the list finds the wrong one.</summary>
    private Deck? _lastCurrent;

    /// <summary>
    /// Set on the UI thread and cleared in the latest background task's finally block, so it is
    /// read across threads.
    /// </summary>
    private volatile bool _preparingNext;

    public Player(LibraryStore store, FadeSettings settings, bool withAudio = true)
    {
        _store = store;
        Settings = settings;
        if (withAudio)
        {
            // A failure here is kept in OutputError instead of propagating, and the Mix is still
            // driven by the queue.
            try { _output = new AudioOutput(Mix); }
            catch (Exception ex) { OutputError = "No audio output: " + ex.Message; }
        }
    }

    public FadeSettings Settings { get; }
    public MixEngine Mix { get; } = new();
    /// <summary>Set if the audio hardware couldn't be opened (the player still works).</summary>
    public string? OutputError { get; }

    public Track? NowPlaying => (Mix.Current?.Tag as Entry)?.Track;
    public bool HasQueue => _order.Count > 0;
    public bool IsPlaying => Mix.Current is not null && !Mix.Paused;
    /// <summary>
    /// Assumes 44100 frames per second: 88200 frames reads as 2.0 seconds.
    /// </summary>
    public double PositionSeconds => (Mix.Current?.Reader.PositionFrames ?? 0) / (double)Output.SampleRate;

    /// <summary>
    /// The track's length: the analysis's measurement, else the scanner's.
    /// </summary>
    public double LengthSeconds
    {
        get
        {
            Track? track = NowPlaying;
            if (track is null) return 0;
            // When Analysis is null the division yields a null double, so ?? falls back to the
            // scanner's Seconds.
            return track.Analysis?.LengthFrames / (double)Output.SampleRate ?? track.Seconds;
        }
    }

    public event Action? TrackChanged;
    public event Action? QueueChanged;
    public event Action<string>? Problem;

    public PlayOrder Order { get; private set; } = PlayOrder.Album;

    public bool Repeat { get; set; }

    /// <summary>Tracks still to come, in play order. Repeat wraps around to the top.</summary>
    public List<Entry> Upcoming(int max = int.MaxValue)
    {
        List<Entry> result = [];
        // With _pos at -1 this returns the whole queue. With Repeat, the wrap includes the current
        // entry last: 5 entries, _pos 2, gives 3, 4, 0, 1, 2.
        for (int i = _pos + 1; i < _order.Count && result.Count < max; i++)
            result.Add(_order[i]);
        if (Repeat)
            for (int i = 0; i <= _pos && i < _order.Count && result.Count < max; i++)
                result.Add(_order[i]);
        return result;
    }

    /// <summary>Start a new queue; <paramref name="startIndex"/> is in the list as shown and
    /// picks the track that plays first regardless of the play order (-1: first of what the
    /// order makes of it).</summary>
    public void Play(IReadOnlyList<Track> tracks, int startIndex)
    {
        // The new source holds unpinned entries only, so earlier pins are discarded with the old
        // queue.
        _source = [.. tracks.Select(t => new Entry(t))];
        _order = [];
        _pos = -1;
        if (_source.Count == 0) return;

        // An index of -1 picks a random start only in Shuffle; the other orders start from the top
        // of the list, and in ShuffleAlbums the dealt albums decide the first track.
        bool randomAlbumFirst = Order == PlayOrder.ShuffleAlbums && startIndex < 0;
        if (startIndex < 0) startIndex = Order == PlayOrder.Shuffle ? Random.Shared.Next(_source.Count) : 0;
        if (startIndex < 0 || startIndex >= _source.Count) startIndex = 0;

        Entry first = _source[startIndex];
        Deal(first, randomAlbumFirst);
        // Deal has set _pos to the starting entry's place in the new queue.
        PlayAt(_pos);
        QueueChanged?.Invoke();
    }

    /// <summary>After the current track: insert tracks to play next (Spotify semantics).
    /// Starts from the list when nothing is queued.</summary>
    public void PlayNext(IReadOnlyList<Track> tracks)
    {
        if (tracks.Count == 0) return;
        if (_order.Count == 0) { Play(tracks, 0); return; }

        List<Entry> entries = [.. tracks.Select(t => new Entry(t, Pin.Next))];
        _source.AddRange(entries);
        // Inserting right after the current entry puts the newest play-next batch ahead of earlier
        // ones.
        _order.InsertRange(_pos + 1, entries);
        AfterQueueEdit();
    }

    /// <summary>At the end of the queue (after the order's own shuffling). Starts from the list
    /// when nothing is queued.</summary>
    public void AddToQueue(IReadOnlyList<Track> tracks)
    {
        if (tracks.Count == 0) return;
        if (_order.Count == 0) { Play(tracks, 0); return; }

        List<Entry> entries = [.. tracks.Select(t => new Entry(t, Pin.End))];
        _source.AddRange(entries);
        _order.AddRange(entries);
        AfterQueueEdit();
    }

    public void Move(Entry e, int toUpcomingIndex)
    {
        int at = _order.IndexOf(e);
        // A missing entry gives -1, which also fails this test, so unknown entries are ignored.
        if (at <= _pos) return; // can't move what's playing or behind us
        _order.RemoveAt(at);
        // The target counts from just after the current entry, after removal: with _pos 2 and
        // index 0 the entry goes to 3, and any large index clamps to the end.
        int insertAt = Math.Clamp(_pos + 1 + toUpcomingIndex, _pos + 1, _order.Count);
        _order.Insert(insertAt, e);
        AfterQueueEdit();
    }

    public void Remove(Entry e)
    {
        int at = _order.IndexOf(e);
        if (at <= _pos) return;
        _order.RemoveAt(at);
        // Dropping it from the source keeps a later SetOrder from dealing it back in.
        _source.Remove(e);
        AfterQueueEdit();
    }

    public void ShuffleUpcoming()
    {
        // Needs at least two upcoming entries; with zero or one there is nothing to reorder.
        if (_pos < 0 || _pos >= _order.Count - 2) return;
        // ToList copies the upcoming entries before the range is removed. Pinned entries are
        // shuffled along with the rest.
        var upcoming = _order.Skip(_pos + 1).OrderBy(_ => Random.Shared.Next()).ToList();
        _order.RemoveRange(_pos + 1, upcoming.Count);
        _order.AddRange(upcoming);
        AfterQueueEdit();
    }

    public void ClearUpcoming()
    {
        if (_pos < 0) return;
        // Cleared entries leave the source too, so re-dealing does not restore them.
        foreach (var e in _order.Skip(_pos + 1)) _source.Remove(e);
        _order.RemoveRange(_pos + 1, _order.Count - (_pos + 1));
        AfterQueueEdit();
    }

    public void PlayEntry(Entry e)
    {
        int at = _order.IndexOf(e);
        if (at >= 0) PlayAt(at);
    }

    /// <summary>Rebuild the queue for a new order, keeping what's playing now.</summary>
    public void SetOrder(PlayOrder order)
    {
        Order = order;
        if (_order.Count == 0) return;
        Entry current = _pos >= 0 && _pos < _order.Count ? _order[_pos] : _order[0];
        // Passing false keeps the current track first and, in ShuffleAlbums, its album ahead of
        // the others.
        Deal(current, randomAlbumFirst: false);
        AfterQueueEdit();
    }

    public void PlayPause()
    {
        if (Mix.Current is null)
        {
            // Nothing loaded (launch, or the queue ended): Play starts the current entry.
            if (_order.Count > 0) PlayAt(Math.Clamp(_pos, 0, _order.Count - 1));
            return;
        }
        Mix.Paused = !Mix.Paused;
    }

    public void Next()
    {
        int pos = _pos + 1;
        if (pos >= _order.Count)
        {
            if (!Repeat || _order.Count == 0) return;
            pos = 0;
        }
        // Skip: the next track is already prepared, so a skip is instant and overlaps smoothly.
        Deck? next = Mix.Next;
        // The prepared deck is used only if it was made for this exact entry; after an edit it may
        // belong to another one. _pos catches up in Tick when the mixer's current deck changes.
        if (next is not null && ReferenceEquals(next.Tag, _order[pos]))
        {
            Mix.Paused = false;
            Mix.StartNow(next, Frames(Settings.SkipFadeSeconds), 0);
            return;
        }
        PlayAt(pos);
    }

    public void Previous()
    {
        // Past 4 seconds, or on the first entry, this restarts the track instead of going back; it
        // never wraps, even with Repeat.
        if (PositionSeconds > 4 || _pos <= 0) { Seek(0); return; }
        PlayAt(_pos - 1);
    }

    public void Seek(double seconds) => Mix.Seek(Frames(seconds));

    public void Stop()
    {
        // Pending PlayAt and PrepareNext tasks see the changed generation and dispose their decks.
        _gen++;
        Mix.Stop();
    }

    /// <summary>Settings changed: the prepared transition is re-made.</summary>
    public void SettingsChanged()
    {
        PrepareNext(force: true);
        QueueChanged?.Invoke();
    }

    private void AfterQueueEdit()
    {
        PrepareNext(force: true);
        QueueChanged?.Invoke();
    }

    /// <summary>
    /// Fills the queue. Everything is dealt first and then spliced around the current track:
    /// "play next" and "add to queue" are pins that keep their rule, so editing one of them never
    /// reshuffles the rest.
    /// </summary>
    private void Deal(Entry current, bool randomAlbumFirst)
    {
        // Only pins still ahead are carried over; the current entry is excluded so it is not
        // placed twice.
        var upcoming = _pos >= 0 ? _order.Skip(_pos + 1).ToList() : [];
        List<Entry> nextPins = [.. upcoming.Where(e => e.Pin == Pin.Next && e != current)];
        List<Entry> endPins = [.. upcoming.Where(e => e.Pin == Pin.End && e != current)];
        var baseSource = _source;
        _source = [.. _source.Where(e => e.Pin == Pin.None || e == current)];
        DealBase(current, randomAlbumFirst);
        _source = baseSource;
        // Next pins go right after the new position and End pins after everything dealt.
        _order.InsertRange(_pos + 1, nextPins);
        _order.AddRange(endPins);
    }

    private void DealBase(Entry current, bool randomAlbumFirst)
    {
        switch (Order)
        {
            case PlayOrder.Shuffle:
                // The current entry goes first with _pos 0, so tracks that were already heard come
                // round again.
                _order = [current, .. _source.Where(e => e != current).OrderBy(_ => Random.Shared.Next())];
                _pos = 0;
                break;
            case PlayOrder.ShuffleAlbums:
                // Groups keep album order inside; the groups themselves are dealt.
                List<List<Entry>> groups = [];
                string? lastKey = null;
                foreach (var e in _source)
                {
                    string key = Artwork.AlbumKey(e.Track);
                    // Grouping follows runs: keys A, A, B, A make three groups.
                    if (key != lastKey) { groups.Add([]); lastKey = key; }
                    groups[^1].Add(e);
                }
                // The shuffled list holds the same group lists as groups, so the reference test
                // against mine below still matches.
                var dealt = groups.OrderBy(_ => Random.Shared.Next()).ToList();
                if (randomAlbumFirst)
                {
                    _order = [.. dealt.SelectMany(a => a)];
                }
                else
                {
                    // Start from the current album, in album order, wherever it falls.
                    var mine = groups.First(a => a.Contains(current));
                    int inAlbum = mine.IndexOf(current);
                    _order =
                    [
                        .. mine.Skip(inAlbum),
                        .. dealt.Where(a => a != mine).SelectMany(a => a),
                        .. mine.Take(inAlbum),
                    ];
                }
                _pos = 0;
                break;
            default:
                _order = [.. _source];
                // The current entry is in the base source, so this finds it and the earlier tracks
                // lie behind the position.
                _pos = _order.IndexOf(current);
                break;
        }
    }

    /// <summary>Called regularly on the UI thread: releases finished decks, notices a new
    /// current track and keeps the next one prepared.</summary>
    public void Tick()
    {
        // Finished fade-outs: disposing a deck releases its file.
        while (Mix.TryTakeFinished(out Deck? finished)) finished!.Dispose();

        Deck? current = Mix.Current;
        // Reference comparison catches every deck change, including to null when playback stops or
        // ends, which also raises TrackChanged.
        if (!ReferenceEquals(current, _lastCurrent))
        {
            _lastCurrent = current;
            if (current?.Tag is Entry entry)
            {
                int at = _order.IndexOf(entry);
                // If the entry is no longer queued, the position stays as it was.
                if (at >= 0) _pos = at;
                // The play is counted when the track becomes current, not when it ends; saving
                // runs on the pool with the captured track.
                entry.Track.PlayCount++;
                entry.Track.LastPlayed = DateTime.UtcNow;
                Track t = entry.Track;
                _ = Task.Run(() => _store.Save(t));
            }
            TrackChanged?.Invoke();
        }

        // Unforced, this does nothing while a next deck exists or is being made.
        PrepareNext(force: false);
    }

    /// <summary>
    /// Analyzes (if needed), decodes and mixes the next track without blocking the UI. One at a
    /// time: while analysis runs on the pool, re-asking every tick would pile up duplicates.
    /// </summary>
    private void PrepareNext(bool force)
    {
        Deck? cur = Mix.Current;
        if (cur?.Tag is not Entry currentEntry) return;
        if (!force && (Mix.Next is not null || _preparingNext)) return;
        // Forcing bumps _nextGen so a deck still being made for the old queue is thrown away when
        // its task finishes, and takes the busy flag over, which that task then leaves alone.
        if (force) { _nextGen++; _preparingNext = false; }

        int pos = _pos + 1;
        if (pos >= _order.Count)
        {
            // At the end without Repeat, a previously prepared deck is cleared so the mixer
            // doesn't move on to it.
            if (!Repeat || _order.Count == 0) { Mix.ClearNext(); return; }
            pos = 0;
        }
        Track a = currentEntry.Track, b = _order[pos].Track;
        Entry nextEntry = _order[pos];
        // Album-order handoffs are passed to the fade plan in every order except full shuffle.
        bool albumInOrder = Order != PlayOrder.Shuffle && a.IsFollowedOnAlbumBy(b);
        int gen = _gen, nextGen = _nextGen;
        _preparingNext = true;
        _ = Task.Run(() =>
        {
            try
            {
                // If the next track can't be analyzed, a problem is reported and no next deck is
                // set; if the current one can't, B follows at A's end without a fade.
                bool analysedA = LibraryScanner.EnsureAnalysis(_store, a);
                if (!LibraryScanner.EnsureAnalysis(_store, b))
                {
                    Problem?.Invoke("Skipping " + Path.GetFileName(b.Path) + " (can't read it)");
                    return;
                }
                FadePlan plan = analysedA ? FadePlan.Make(a.Analysis!, b.Analysis!, Settings, albumInOrder) : FadePlan.None;
                Deck deck = Open(nextEntry);
                // During an analysis (seconds for a track nobody looked at) the user may have
                // changed course: a deck from an outdated plan is dropped, not mixed in.
                if (gen != _gen || nextGen != _nextGen || !ReferenceEquals(Mix.Current, cur)) { deck.Dispose(); return; }
                Mix.SetNext(deck, plan);
            }
            catch (Exception ex) { Problem?.Invoke("Can't open " + Path.GetFileName(b.Path) + ": " + ex.Message); }
            finally { if (nextGen == _nextGen) _preparingNext = false; }
        });
    }

    private Deck Open(Entry entry)
    {
        // One handle per deck: a track twice in a row (repeat) must not fight over one file
        // position.
        var reader = new TrackReader(entry.Track.Path);
        // Without an analysis the deck plays at unit gain.
        return new Deck(reader, entry, entry.Track.Analysis is not null ? FadePlan.LevelGain(entry.Track.Analysis, Settings) : 1f);
    }

    /// <summary>Stops playback, closes the audio output and releases finished decks.</summary>
    public void Dispose()
    {
        // Bumped first so tasks still running discard their decks rather than start them after
        // shutdown.
        _gen++; // background work finishing now is stale
        _output?.Dispose();
        Mix.Stop();
        while (Mix.TryTakeFinished(out Deck? finished)) finished!.Dispose();
    }

    private void PlayAt(int pos)
    {
        if (pos < 0 || pos >= _order.Count) return;
        // Incrementing here invalidates any earlier PlayAt and any pending preparation.
        int gen = ++_gen;
        // The position moves at once although the deck starts later; Tick confirms it when the
        // mixer switches.
        _pos = pos;
        Entry entry = _order[pos];
        Track track = entry.Track;
        // Captured now: a track that was playing fades out over the skip fade, otherwise the new
        // one starts with no fade.
        bool somethingPlaying = Mix.Current is not null && !Mix.Paused;
        _ = Task.Run(() =>
        {
            try
            {
                LibraryScanner.EnsureAnalysis(_store, track);
                var deck = Open(entry);
                if (gen != _gen) { deck.Dispose(); return; }
                Mix.Paused = false;
                // Playback starts at the analysis's trimmed start, or at the top without one.
                Mix.StartNow(deck, somethingPlaying ? Frames(Settings.SkipFadeSeconds) : 0, track.Analysis?.StartFrame ?? 0);
            }
            catch (Exception ex) { Problem?.Invoke("Can't play " + Path.GetFileName(track.Path) + ": " + ex.Message); }
        });
    }

    /// <summary>
    /// Truncates toward zero: 1.5 seconds gives 66150 frames.
    /// </summary>
    private static long Frames(double seconds) => (long)(seconds * Output.SampleRate);
}
