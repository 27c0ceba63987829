/*
 * Pairs a TrackReader with a caller-supplied tag, a fixed loudness gain, a stop frame and one fade
 * envelope. MixEngine starts the envelope, reads Gain once per mixed frame, advances EnvPos after
 * each frame and sets Finished when it retires the deck. Dispose closes the reader.
 */
using System;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// One piece of audio: a decoder plus where it stops. <see cref="Tag"/> is
/// opaque to the audio layer and is what Player maps back to a
/// track and a time span. The fade is a single equal-power ramp between fixed
/// gains — no feature value ever chooses or modifies it.
/// </summary>
public sealed class Deck : IDisposable
{
    /// <summary>
    /// Fixed ramp per deck: one amplitude value for the whole ramp, high and
    /// low endpoints fixed, <see cref="FadePlan.FadeOut"/>/<see cref="FadePlan.FadeIn"/>
    /// applied per frame.
    /// </summary>
    internal enum Env { None, In, Out }

    public Deck(TrackReader reader, object tag, float levelGain)
    {
        Reader = reader;
        Tag = tag;
        LevelGain = levelGain;
        StopAt = long.MaxValue; // read until the decoder reports EOF
    }

    public TrackReader Reader { get; }
    public object Tag { get; }
    public float LevelGain { get; }

    internal float Gain()
    {
        // With no envelope, or an envelope of zero length, the deck plays at its plain level gain.
        if (Envelope == Env.None || EnvLen <= 0) return LevelGain;
        double p = (double)EnvPos / EnvLen;
        if (Envelope == Env.In)
        {
            // A completed fade-in removes its own envelope, so later frames skip the ramp. A
            // fade-out is left in place and stays near zero past its end, which MixEngine tests
            // for to retire the deck.
            if (p >= 1) { Envelope = Env.None; return LevelGain; }
            return LevelGain * FadePlan.FadeIn(p);
        }
        return LevelGain * FadePlan.FadeOut(p);
    }

    internal void StartEnvelope(Env kind, long frames)
    {
        // A zero or negative length sets no envelope, so the deck is heard at full level at once.
        Envelope = frames > 0 ? kind : Env.None;
        EnvPos = 0;
        EnvLen = frames;
    }

    internal Env Envelope;
    internal long EnvPos, EnvLen;

    /// <summary>Frame at which this deck emits nothing more.</summary>
    internal long StopAt;
    /// <summary>
    /// Set when MixEngine retires the deck into its finished queue.
    /// </summary>
    internal bool Finished;

    public void Dispose() => Reader.Dispose();
}
