/*
 * Turns two tracks' analyses and the fade settings into a FadePlan. The plan holds where A's fade
 * begins, how long it lasts, where A stops, where B is entered and how long B fades in. The plan
 * also supplies the equal-power curves and the loudness gain that decks apply. All frame
 * arithmetic assumes 44100 frames per second.
 */
using System;
using System.Collections.Concurrent;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// Fade settings, stored in the settings file.
/// <para/>
/// <b>Skip</b> (Next/Prev, a second Play click): the outgoing track fades
/// out over at most <see cref="SkipFadeSeconds"/> while the destination
/// fades in, so it is audible at once.
/// <para/>
/// <b>Auto</b> (track reaches its end): A fades out and stops at the planned
/// <see cref="FadePlan.StopA"/> while B enters at its own fade-in.
/// </summary>
public sealed class FadeSettings
{
    /// <summary>Seconds of fading at a track's summits. 0 disables crossfading (gapless).</summary>
    public double FadeSeconds { get; set; } = 8.0;
    /// <summary>Seconds of fade when the user skips a track. Kept short.</summary>
    public double SkipFadeSeconds { get; set; } = 2.5;
    /// <summary>Never crossfade across a track boundary that continues an album.</summary>
    public bool GaplessAlbums { get; set; } = true;
    /// <summary>Match tracks to a common loudness while crossfading.</summary>
    public bool LevelVolume { get; set; } = true;
    /// <summary>
    /// The level LevelGain pulls each track toward, in LUFS.
    /// </summary>
    public double TargetLufs { get; set; } = -14.0;
}

/// <summary>
/// <para>
/// The load-bearing idea: <see cref="FadePlan.StopA"/> is an <b>independent</b>
/// choice of where track A ends. B is simply handed to the fader at its own
/// clean entry point and the fade is cut to length. Which frame A stops at is
/// A's decision alone; nothing at the start of B is ever moved to make that
/// possible.
/// </para>
/// </summary>
public sealed record FadePlan(long OverlapStartA, long FadeFrames, long StopA, long StartB,
                              long FadeInFrames, bool FadeOutA = true)
{
    public bool FadeInB => FadeInFrames > 0;
    public const double QuickFadeInSeconds = 1.5;

    public static FadePlan Make(TrackAnalysis a, TrackAnalysis b, FadeSettings s, bool sameAlbumInOrder)
    {
        const int Hz = Output.SampleRate;
        // With the default 8 s, want is 352800 frames.
        long want = (long)(s.FadeSeconds * Hz);

        if (want <= 0 || (s.GaplessAlbums && sameAlbumInOrder))
            return new FadePlan(a.LengthFrames, 0, a.LengthFrames, 0, 0);

        long outroFrames = a.EndFrame - a.OutroStartFrame;
        // An outro of at least 2 s (88200 frames) is trusted as a natural ending.
        bool downbeat = outroFrames >= Hz * 2;
        // Half a second, or the whole fade when the setting is shorter than that.
        long minimum = Math.Min(Hz / 2, want);

        // 1. Normally A fades out and dies inside its own quiet final phrase.
        long fadeFrames = downbeat
            ? Math.Clamp(outroFrames, minimum, want)
            : Math.Clamp(want / 2, minimum, want);

        // 2. Track B's beginning opens it no faster than its own recording.
        long introFrames = b.IntroEndFrame - b.StartFrame;
        if (introFrames >= Hz * 2)
        {
            // Worked example: an outro of 5 s gives a fade of 220500 frames. If B has a 10 s
            // intro, the fade grows to min(441000, 352800) = 352800.
            fadeFrames = Math.Max(fadeFrames, Math.Min(introFrames, want));
        }

        // Never let the fade take more than a third of A's playing length.
        fadeFrames = Math.Min(fadeFrames, Math.Max(minimum, (a.EndFrame - a.StartFrame) / 3));

        long fadeStart = Math.Max(a.StartFrame, a.EndFrame - fadeFrames);
        long fadeLength = a.EndFrame - fadeStart;

        // B fades in only without a long intro of its own; after a trusted
        // outro its fade-in is capped at 1.5 s.
        long fadeIn = introFrames >= Hz * 2 ? 0
            : downbeat ? Math.Min(fadeLength, (long)(QuickFadeInSeconds * Hz))
            : fadeLength;

        // A's own quiet outro already fades it; fade A only when no outro was
        // found or the window reaches into the music before the outro.
        bool fadeA = !downbeat || fadeStart < a.OutroStartFrame;
        return new FadePlan(fadeStart, fadeLength, a.EndFrame, b.StartFrame, fadeIn, fadeA);
    }

    /// <summary>
    /// Volume gain that levels a track to the common target, in amplitude.
    /// Uses the measured LUFS; the boost is capped at 12 dB and kept below a
    /// -1 dB peak. Unmeasured tracks (at or below -69 LUFS) stay at unity.
    /// </summary>
    public static float LevelGain(TrackAnalysis t, FadeSettings s)
    {
        // Tracks measured at or below -69 LUFS are treated as unmeasured. For example, at -20 LUFS
        // with a -3 dB peak and a -14 target, the 6 dB boost is cut to 2 dB by the peak limit,
        // giving about 1.259. Tracks louder than the target, or peaking above -1 dB, get a
        // negative gain, which attenuates them.
        if (!s.LevelVolume || t.LoudnessLufs <= -69) return 1f;
        double gainDb = s.TargetLufs - t.LoudnessLufs;
        gainDb = Math.Min(gainDb, 12.0);
        gainDb = Math.Min(gainDb, -1.0 - t.PeakDb);
        return (float)Math.Pow(10.0, gainDb / 20.0);
    }

    /// <summary>Equal-power fade: wet and dry keep constant combined power.</summary>
    public static float FadeOut(double progress) =>
        (float)Math.Cos(Math.Clamp(progress, 0, 1) * (Math.PI / 2));

    public static float FadeIn(double progress) =>
        (float)Math.Sin(Math.Clamp(progress, 0, 1) * (Math.PI / 2));

    /// <summary>
    /// No overlap: A keeps playing at its level to the end of its file; no
    /// hand-off is ever triggered by this plan.
    /// </summary>
    public static readonly FadePlan None = new(long.MaxValue, 0, long.MaxValue, 0, 0);
}
