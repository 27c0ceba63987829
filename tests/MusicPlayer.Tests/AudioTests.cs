/*
 * Checks the audio side end to end: a WAV's analysis is measured, stored and read back, a
 * resampler fills its output, a click track yields 120 beats a minute, fade plans follow albums,
 * outros and intros, and the mix engine hands over to the queued deck and then retires both.
 */
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Library;
using Xunit;

namespace MusicPlayer.Tests;

public class AudioTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose afterwards, so every test gets a
    /// fresh folder that is deleted with its contents.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("mp-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AnalysisMeasuresTheDecodedLengthAndTheStoreKeepsIt()
    {
        var db = Path.Combine(_dir, "library.db");
        var t = new Track { Path = TestFiles.Wav(Path.Combine(_dir, "a.wav"), seconds: 1.0), Added = DateTime.UtcNow };
        using (var store = new LibraryStore(db))
        {
            store.Save(t);
            Assert.True(LibraryScanner.EnsureAnalysis(store, t));
        }
        Assert.InRange(t.Analysis!.LengthFrames, 44100 - 500, 44100 + 500); // resampled from 8 kHz
        Assert.InRange(t.Analysis.LoudnessLufs, -40, -3);
        using var again = new LibraryStore(db);
        Assert.Equal(t.Analysis, again.Tracks.Single().Analysis);
        // A path with no file behind it yields false rather than an analysis.
        Assert.False(LibraryScanner.EnsureAnalysis(again, new Track { Path = Path.Combine(_dir, "none.wav") }));
        // A 384 kHz source steps more than four frames for each frame at 44.1 kHz.
        var resampler = new Resampler(384000, 44100, d => { d.Fill(0.5f); return d.Length / 2; });
        // 384000 / 44100 is about 8.7 source frames per output frame; the source always fills what
        // it is asked for, so all 44,100 stereo frames of the buffer are written.
        Assert.Equal(44100, resampler.Read(new float[44100 * 2]));
    }

    [Fact]
    public void TempoOfAClickEveryHalfSecondIs120()
    {
        // at counts frames across calls, so the bursts stay evenly spaced however the analyzer
        // slices its reads.
        long at = 0;
        int Clicks(Span<float> dst)
        {
            // A 4,410-frame burst begins every 22,050 frames, twice a second at 44,100 frames a
            // second, which is 120 per minute.
            for (var i = 0; i < dst.Length / 2; i++, at++)
                dst[2 * i] = dst[2 * i + 1] = at % 22050 < 4410 ? 0.8f * MathF.Sin(at * 0.05f) : 0f;
            return dst.Length / 2;
        }
        Assert.InRange(TempoAnalyzer.Estimate(Clicks, 20)!.Value, 119, 121);
        Assert.Null(TempoAnalyzer.Estimate(d => { d.Clear(); return d.Length / 2; }, 20)); // silence
    }

    /// <summary>
    /// Seconds become frames at 44,100 each: Analysis(300, 0, 5) has 13,230,000 frames and its
    /// outro starting at 295 s, frame 13,009,500.
    /// </summary>
    static TrackAnalysis Analysis(double seconds, double intro, double outro) => new(
        (long)(seconds * 44100), 0, (long)(seconds * 44100), (long)(intro * 44100), (long)((seconds - outro) * 44100), -20, -3);

    [Fact]
    public void FadePlansKeepAlbumsGaplessAndFollowOutroAndIntro()
    {
        var settings = new FadeSettings();
        var a = Analysis(300, 0, 5);
        var gapless = FadePlan.Make(a, Analysis(200, 10, 0), settings, sameAlbumInOrder: true);
        // Same album in order: A plays to its last frame with no fade and stops there.
        Assert.Equal((a.LengthFrames, 0L, a.LengthFrames), (gapless.OverlapStartA, gapless.FadeFrames, gapless.StopA));

        // A 5 s outro would fade over 5 s, but B's 10 s intro stretches it to the 8 s maximum.
        var plan = FadePlan.Make(a, Analysis(200, 10, 0), settings, sameAlbumInOrder: false);
        Assert.Equal(8 * 44100, plan.FadeFrames);
        Assert.False(plan.FadeInB);
        Assert.True(plan.FadeOutA);
        // After a trusted outro and no intro, B fades in quickly.
        Assert.Equal((long)(1.5 * 44100), FadePlan.Make(a, Analysis(200, 0, 0), settings, false).FadeInFrames);

        // A fade set shorter than the half-second minimum takes the setting.
        Assert.Equal(13230, FadePlan.Make(a, Analysis(200, 0, 0), new FadeSettings { FadeSeconds = 0.3 }, false).FadeFrames);

        // -20 LUFS to -14 is 6 dB, cut to 2 dB by the -3 dB peak.
        Assert.Equal(1.259, FadePlan.LevelGain(a, settings), 3);
    }

    [Fact]
    public void TheMixHandsOverToTheQueuedTrackAtThePlannedFrameAndRetiresBoth()
    {
        Deck Deck(string name, int hz) => new(new TrackReader(TestFiles.Wav(Path.Combine(_dir, name + ".wav"), 1.0, hz)), name, 1f);
        var mix = new MixEngine();
        mix.StartNow(Deck("a", 440), 0);
        // A's fade starts at frame 22,050 and A stops at 26,460, 4,410 frames later.
        mix.SetNext(Deck("b", 660), new FadePlan(OverlapStartA: 22050, FadeFrames: 4410, StopA: 26460, StartB: 0, FadeInFrames: 4410));
        var buffer = new float[4410 * 2];
        mix.Render(buffer);
        Assert.Equal("a", mix.Current!.Tag);
        Assert.Contains(buffer, s => Math.Abs(s) > 0.1f);
        // Seven buffers of 4,410 frames reach frame 30,870, past StopA, so B has become current.
        for (var i = 0; i < 6; i++) mix.Render(buffer);
        Assert.Equal("b", mix.Current!.Tag);
        Assert.Null(mix.Next);
        for (var i = 0; i < 12; i++) mix.Render(buffer);
        Assert.Null(mix.Current);
        var retired = new List<object>();
        // Finished decks come out in the order they ended, A first.
        while (mix.TryTakeFinished(out var deck)) { retired.Add(deck.Tag); deck.Dispose(); }
        Assert.Equal(["a", "b"], retired);
    }
}
