/*
 * Builds every output buffer under one lock that it shares with the control methods. Up to two
 * decks are mixed at once: an outgoing deck fading out and the current deck, with a queued next
 * deck whose FadePlan decides when the current deck hands over. StartNow, SetNext, ClearNext, Stop
 * and Seek only rearrange these three slots and the plan. Render, on the audio thread, finds the
 * hand-off frame or the end of a file, advances envelopes, then applies volume, the pause ramp and
 * clamping. Retired decks go to a concurrent queue that TryTakeFinished drains, so they can be
 * disposed away from the render path.
 */
using System;
using System.Collections.Concurrent;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// The whole tick, generated here. Each frame is
/// <c>clamp((A·envA + B·envB)·volume·pause)</c> where envA and envB are the
/// decks' own fade envelopes and the pause gain ramps per frame.
/// <para/>
/// Because one engine outlives any number of tracks, switching, skipping,
/// crossfading, pausing and volume changes all reduce to queuing deck slots or
/// ramps that buffer boundaries select between. Nothing is stopped, nothing
/// is faded to nothing, and the output device never stops getting data.
/// </summary>
public sealed class MixEngine
{
    private readonly object _gate = new();
    private readonly ConcurrentQueue<Deck> _finished = new();
    private Deck? _current;   // A: the deck that owns this step's ramps
    private Deck? _outgoing;  // A from a prior auto overlap, finishing alone
    private Deck? _next;      // B
    private FadePlan _plan = FadePlan.None;
    /// <summary>
    /// Scratch space for one deck's decoded frames; it is grown to the output size when a larger
    /// buffer arrives.
    /// </summary>
    private float[] _tmp = new float[8192];
    private bool _paused;
    private float _pauseGain = 1f;
    /// <summary>
    /// 1323 frames of ramp take the gain from 1 to 0, and 1323 / 44100 is 30 ms.
    /// </summary>
    private const float PauseStep = 1f / 1323f; // 30 ms pause/resume ramp at 44.1 kHz

    /// <summary>Global output volume.</summary>
    public float Volume { get; set; } = 1f;
    /// <summary>Playback clock in frames rendered so far. Monotonic.</summary>
    public long Clock { get; private set; }

    /// <summary>The deck currently feeding deck A's gain law (null when at the hand-off boundary).</summary>
    public Deck? Current { get { lock (_gate) return _current; } }
    /// <summary>The queued deck B, or null.</summary>
    public Deck? Next { get { lock (_gate) return _next; } }

    /// <summary>Pause/resume is a gain ramp, never a device stop.</summary>
    public bool Paused { get { lock (_gate) return _paused; } set { lock (_gate) _paused = value; } }

    /// <summary>Drain a deck whose slot has been consumed, so its reader can be disposed.</summary>
    public bool TryTakeFinished(out Deck deck) => _finished.TryDequeue(out deck!);

    /// <summary>Start immediately (manual). An optional ramp-in overlaps the old deck's ramp-out.</summary>
    public void StartNow(Deck deck, long fadeFrames, long fromFrame = 0)
    {
        // The decoder seek runs before the lock is taken, so the audio thread is not held up by
        // it.
        if (fromFrame > 0) deck.Reader.Seek(fromFrame);
        lock (_gate)
        {
            // Any deck still fading out from an earlier change is dropped now, so at most one
            // outgoing deck exists.
            Retire(ref _outgoing);
            // The outgoing deck gets no stop frame; it ends when its ramp completes or its data
            // runs out.
            if (_current is not null && fadeFrames > 0) { _outgoing = _current; _outgoing.StartEnvelope(Deck.Env.Out, fadeFrames); _outgoing.StopAt = long.MaxValue; }
            else Retire(ref _current);
            _current = deck;
            // The new deck ramps in only when another deck is ramping out, and over the same
            // length, so the equal-power pair lines up.
            deck.StartEnvelope(Deck.Env.In, _outgoing is not null ? fadeFrames : 0);
            // If the deck being started is the queued one, its slot is emptied first so the Retire
            // below does not mark it finished.
            if (ReferenceEquals(_next, deck)) _next = null;
            Retire(ref _next);
            _plan = FadePlan.None;
        }
    }

    /// <summary>Queue B with its automatic geometry. The new song is silent (but playing) during a blend.</summary>
    public void SetNext(Deck deck, FadePlan plan)
    {
        // B is positioned at its entry frame before it becomes visible to Render.
        if (plan.StartB > 0) deck.Reader.Seek(plan.StartB);
        lock (_gate)
        {
            // Queuing again retires the previously queued deck and replaces the plan.
            Retire(ref _next);
            _next = deck;
            _plan = plan;
        }
    }

    public void ClearNext() { lock (_gate) { Retire(ref _next); _plan = FadePlan.None; } }

    public void Stop()
    {
        // Every slot is retired, so Render produces silence until a deck is started again.
        lock (_gate) { Retire(ref _outgoing); Retire(ref _current); Retire(ref _next); _plan = FadePlan.None; }
        // The device keeps running; it renders nothing once both slots are empty.
    }

    /// <summary>Reposition the current deck (gain follows normally).</summary>
    public bool Seek(long frame) { lock (_gate) { Retire(ref _outgoing); return _current?.Reader.Seek(frame) ?? false; } }

    private void Retire(ref Deck? d)
    {
        // The slot is cleared and the deck is queued for disposal; a null slot is left as it is.
        if (d is null) return;
        d.Finished = true;
        _finished.Enqueue(d);
        d = null;
    }

    /// <summary>Render interleaved stereo frames. Called on the audio thread.</summary>
    public void Render(Span<float> output)
    {
        // The buffer is cleared first because decks add into it. Once fully paused, nothing
        // advances: no deck is read and Clock stands still.
        output.Clear();
        int total = output.Length / 2;
        lock (_gate)
        {
            if (_paused && _pauseGain <= 0f) return;
            if (_tmp.Length < output.Length) _tmp = new float[output.Length];
            // The outgoing deck is mixed across the whole buffer, independently of where the
            // current deck hands over.
            MixOutgoing(output, 0, total);

            int pos = 0;
            while (pos < total && _current is not null)
            {
                Deck b = _current;
                int frames = total - pos;
                if (_next is not null)
                {
                    // Frames the current deck has left before the overlap point. For example, an
                    // overlap at frame 1,000,000 with the deck at 999,500 mixes only 500 frames of
                    // it before HandOver.
                    long needed = _plan.OverlapStartA - b.Reader.PositionFrames;
                    // After the hand-off, the deck that just became outgoing fills the rest of
                    // this buffer. The loop then continues with B as the current deck.
                    if (needed <= 0) { HandOver(); MixOutgoing(output, pos, total - pos); continue; }
                    frames = (int)Math.Min(frames, needed);
                }
                var dst = output.Slice(pos * 2, frames * 2);
                int got = MixDeck(b, dst, frames);
                pos += got;
                // A short read means end of file or the stop frame. B then follows immediately
                // without a fade-in. With nothing queued, the loop ends and the rest of the buffer
                // stays silent.
                if (got < frames)
                {
                    // Deck decoder reached natural EOF for our dst.
                    Retire(ref _current);
                    if (_next is not null) StartQueued(fade: false); // B follows without a fade-in
                }
            }

            // Volume and pause, with the pause gain ramping per frame.
            float vol = Volume;
            for (int t = 0; t < total; t++)
            {
                // The pause ramp moves one step per frame, so a 30 ms ramp can span several
                // buffers.
                if (_paused) { _pauseGain = Math.Max(0f, _pauseGain - PauseStep); }
                else if (_pauseGain < 1f) { _pauseGain = Math.Min(1f, _pauseGain + PauseStep); }
                float g = vol * _pauseGain;
                // Clamping after volume keeps each summed sample within -1 to 1.
                output[t * 2] = Math.Clamp(output[t * 2] * g, -1f, 1f);
                output[t * 2 + 1] = Math.Clamp(output[t * 2 + 1] * g, -1f, 1f);
            }

            // Clock advances by the buffer length whether or not any deck was heard.
            Clock += total;
        }
    }

    private void MixOutgoing(Span<float> output, int offset, int frames)
    {
        if (_outgoing is null || frames <= 0) return;
        var dst = output.Slice(offset * 2, frames * 2);
        int got = MixDeck(_outgoing, dst, frames);
        // A retires once its ramp-out has run its full length or its data ends.
        bool done = _outgoing.Envelope == Deck.Env.Out && _outgoing.EnvPos >= _outgoing.EnvLen;
        if (got < frames || done) Retire(ref _outgoing);
    }

    private void HandOver()
    {
        Retire(ref _outgoing);
        _outgoing = _current!;
        // When the plan leaves A unfaded, no envelope is set and A plays at its level until StopA
        // or end of file. A plan with zero fade frames retires A at once, since A is already at
        // its end.
        _outgoing.StartEnvelope(Deck.Env.Out, _plan.FadeOutA ? _plan.FadeFrames : 0);
        _outgoing.StopAt = _plan.StopA;
        if (_plan.FadeFrames <= 0) Retire(ref _outgoing);
        _current = null;
        StartQueued(fade: true);
    }

    private void StartQueued(bool fade)
    {
        _current = _next;
        _next = null;
        // The queued deck takes the plan's fade-in length, or none when the current deck ended at
        // end of file. The plan is then spent.
        _current!.StartEnvelope(Deck.Env.In, fade ? _plan.FadeInFrames : 0);
        _plan = FadePlan.None;
    }

    /// <summary>
    /// Adds one deck's frames, scaled by its gain, into <c>dst</c>. Returns 0
    /// once the deck has reached its stop frame.
    /// </summary>
    private int MixDeck(Deck d, Span<float> dst, int frames)
    {
        // For example, a stop frame of 1,000,000 with the reader at 999,900 mixes at most 100
        // frames in this call.
        long leftInDeck = d.StopAt - d.Reader.PositionFrames;
        if (leftInDeck <= 0) return 0;
        frames = (int)Math.Min(frames, leftInDeck);
        Span<float> tmp = _tmp.AsSpan(0, frames * 2);
        int got = 0;
        // A reader can return fewer frames than requested, so reads repeat until the count is
        // filled or a read returns nothing.
        while (got < frames)
        {
            int n = d.Reader.Read(tmp.Slice(got * 2));
            if (n <= 0) break;
            got += n;
        }
        // Gain follows the deck's envelope frame by frame.
        for (int i = 0; i < got; i++)
        {
            float g = d.Gain();
            dst[i * 2] += tmp[i * 2] * g;
            dst[i * 2 + 1] += tmp[i * 2 + 1] * g;
            // EnvPos advances only while an envelope is active.
            if (d.Envelope != Deck.Env.None) d.EnvPos++;
        }
        return got;
    }
}
