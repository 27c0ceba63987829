/*
 * Measures a decoded track in 100 ms blocks of 4410 frames at the output rate. Each block gives an
 * RMS level and a K-weighted power, and every sample feeds the running peak. The first and last
 * blocks above -50 dB mark where sound starts and ends. A one-second smoothed copy of the levels
 * is compared with its median over that span to set where the intro ends and the outro begins. The
 * K-weighted powers feed a gated integrated loudness, and all positions are returned in frames,
 * clamped between the audible start and end.
 */
namespace MusicPlayer.Core.Audio;

/// <summary>
/// What we learn from a track before it matters: how loud, where sound actually starts and ends, and
/// where the fades are. Fixed-width blocks of 100 ms are the resolution of every decision after this;
/// reads are filled up to block boundaries and only per-block sums are kept.
/// Only the final block may be short; everywhere that assumes full width checks first.
/// </summary>
public sealed record TrackAnalysis(long LengthFrames, long StartFrame, long EndFrame, long IntroEndFrame,
    long OutroStartFrame, double LoudnessLufs, double PeakDb)
{
    public const int Version = 2;
    /// <summary>
    /// Converts a frame count to seconds at 44100 Hz, so 66150 frames give 1.5.
    /// </summary>
    public double Seconds(long frames) => frames / (double)Output.SampleRate;
}

public static class TrackAnalyzer
{
    const int BlockFrames = 4410;            // 100 ms, the grid
    const double SilenceDb = -50;            // what "not audible" means at this resolution
    const double NormalBelowDb = 8;          // normal where the current block is within 8 dB of track median
    const double OutroBelowDb = 4;           // the outro starts where the level stays more than 4 dB below the median
    const int MaxIntroOutroBlocks = 300;     // 30 s; intros and outros are searched no further

    /// <summary>
    /// Reads the whole file through a TrackReader, which is disposed when analysis returns or
    /// throws.
    /// </summary>
    public static TrackAnalysis Analyze(string path)
    {
        using var r = new TrackReader(path);
        return Analyze(r.Read);
    }

    public static TrackAnalysis Analyze(Func<Span<float>, int> read)
    {
        var full = new List<double>();        // RMS dB per block
        var blockPowerL = new List<double>(); // BS.1770 block loudness needs K-weighted energy per block
        var kw = new KWeighting(Output.SampleRate);
        // One block of interleaved stereo, two floats per frame.
        var buf = new float[BlockFrames * 2];
        double peak = 0;
        long total = 0;
        while (true)
        {
            int n = FillBlock(read, buf);
            if (n == 0) break;
            total += n;
            double power = 0, kpower = 0;
            for (int i = 0; i < n; i++)
            {
                float l = buf[i * 2], r = buf[i * 2 + 1];
                peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
                // The mean of the two channels' squared samples, so the block RMS is one stereo
                // level; the K-weighted sum below adds both channels' energies instead.
                power += 0.5 * (l * l + r * r);
                var (kl, kr) = kw.Process(l, r);
                kpower += kl * kl + kr * kr;
            }
            full.Add(ToDb(Math.Sqrt(power / n)));
            blockPowerL.Add(kpower / n);
            // A short block only comes from the reader running dry, so it ends the loop without
            // another read.
            if (n < BlockFrames) break;
        }
        // Nothing was read: zero frames, loudness at the -70 floor and peak at the -100 dB floor.
        if (full.Count == 0)
            return new TrackAnalysis(0, 0, 0, 0, 0, -70, -100);

        int firstAudible = full.FindIndex(d => d > SilenceDb);
        // No block rises above -50 dB, so the whole length counts as start-to-end and
        // intro-to-outro, and only the peak is measured.
        if (firstAudible < 0)
            return new TrackAnalysis(total, 0, total, 0, total, -70, ToDb(peak));
        int lastAudible = full.FindLastIndex(d => d > SilenceDb);

        var db = Smooth(full, 10);            // one second of averaging; a block is too little to judge on its own
        // The median of the smoothed levels over the audible blocks; for an even count it takes
        // the upper middle, e.g. four blocks give index 2.
        double median = db.Skip(firstAudible).Take(lastAudible - firstAudible + 1).OrderBy(d => d).ToList()[(lastAudible - firstAudible + 1) / 2];
        double normalLine = median - NormalBelowDb;

        int intro = firstAudible;
        // Takes the first block, looking at most 300 blocks past the audible start, whose smoothed
        // level reaches the median minus 8 dB; if none does, the intro ends where sound starts.
        for (int i = firstAudible; i <= Math.Min(lastAudible, firstAudible + MaxIntroOutroBlocks); i++)
            if (db[i] >= normalLine) { intro = i; break; }
        int outro = lastAudible + 1;
        // Walks back from the last audible block, at most 300 blocks, to the last one within 4 dB
        // of the median; the outro starts after it, or at the audible end if none qualifies.
        for (int i = lastAudible; i >= Math.Max(firstAudible, lastAudible - MaxIntroOutroBlocks); i--)
            if (db[i] >= median - OutroBelowDb) { outro = i + 1; break; }

        long start = firstAudible * (long)BlockFrames;
        // The last block may be short, so the end is capped at the frames read; 25 blocks with a
        // final one of 1000 frames give a total of 106840, and a last audible block 24 gives
        // min(106840, 110250) = 106840.
        long end = Math.Min(total, (lastAudible + 1) * (long)BlockFrames);
        return new TrackAnalysis(total, start, end,
            Math.Clamp(intro * (long)BlockFrames, start, end),
            Math.Clamp(outro * (long)BlockFrames, start, end),
            Loudness(blockPowerL), ToDb(peak));
    }

    /// <summary>
    /// Calls read until a full block is filled or a call returns zero or less; several short reads
    /// can make up one block, so only the end of the stream yields fewer than 4410 frames.
    /// </summary>
    static int FillBlock(Func<Span<float>, int> read, float[] buf)
    {
        int n = 0;
        while (n < BlockFrames)
        {
            int r = read(buf.AsSpan(n * 2, (BlockFrames - n) * 2));
            if (r <= 0) break;
            n += r;
        }
        return n;
    }

    /// <summary>
    /// BS.1770 integrated loudness over 400 ms windows, each the mean of four consecutive 100 ms blocks.
    /// Windows below -70 LUFS are dropped, then those more than 10 LU below the mean of the rest.
    /// </summary>
    static double Loudness(List<double> p)
    {
        var windows = new List<double>();
        // A window starts at every block, so consecutive 400 ms windows share three blocks; six
        // blocks give three windows.
        for (int i = 0; i + 4 <= p.Count; i++)
            windows.Add((p[i] + p[i + 1] + p[i + 2] + p[i + 3]) / 4);
        if (windows.Count == 0)
            windows.AddRange(p);                  // shorter than a window
        var abs = windows.Where(z => PowerToLufs(z) > -70).ToList();
        if (abs.Count == 0) return -70;
        // The relative gate sits 10 LU under the loudness of the windows that passed the absolute
        // gate.
        double relGate = PowerToLufs(abs.Average()) - 10;
        var rel = abs.Where(z => PowerToLufs(z) > relGate).ToList();
        return PowerToLufs(rel.Count > 0 ? rel.Average() : abs.Average());
    }

    /// <summary>Moving average of block power over about <paramref name="width"/> blocks: a single loud transient should not open an intro.</summary>
    static List<double> Smooth(List<double> db, int width)
    {
        // Levels come from 20·log10 of an RMS, so 10^(d/10) turns them back into power before
        // averaging.
        var lin = db.Select(d => Math.Pow(10, d / 10)).ToArray();
        var o = new List<double>(db.Count);
        for (int i = 0; i < db.Count; i++)
        {
            // Half the width on each side, so a width of 10 averages eleven blocks, i-5 to i+5,
            // and fewer at the track edges.
            int a = Math.Max(0, i - width / 2), b = Math.Min(db.Count - 1, i + width / 2);
            double sum = 0;
            for (int j = a; j <= b; j++) sum += lin[j];
            // The 1e-12 floor keeps every smoothed level at or above -120 dB.
            o.Add(10 * Math.Log10(Math.Max(sum / (b - a + 1), 1e-12)));
        }
        return o;
    }

    /// <summary>
    /// Amplitudes at or below 1e-10 read as -100 dB rather than a logarithm falling toward minus
    /// infinity.
    /// </summary>
    static double ToDb(double v) => v <= 1e-10 ? -100 : 20 * Math.Log10(v);
    /// <summary>
    /// Powers are floored at 1e-12, so zero power gives -120.691 LUFS.
    /// </summary>
    internal static double PowerToLufs(double z) => -0.691 + 10 * Math.Log10(Math.Max(z, 1e-12));

    /// <summary>
    /// Each channel has its own filter pair because each Biquad keeps state between samples;
    /// sharing one pair would mix the channels' histories.
    /// </summary>
    sealed class KWeighting
    {
        readonly Biquad[] _l, _r;
        public KWeighting(int fs)
        {
            _l = [Biquad.HighShelf(fs, 1681.97, 3.9998, 0.7072), Biquad.HighPass(fs, 38.135, 0.5003)];
            _r = [Biquad.HighShelf(fs, 1681.97, 3.9998, 0.7072), Biquad.HighPass(fs, 38.135, 0.5003)];
        }
        /// <summary>
        /// Runs each channel through the shelf first, then the high-pass.
        /// </summary>
        public (double l, double r) Process(double l, double r) => (_l[1].Process(_l[0].Process(l)), _r[1].Process(_r[0].Process(r)));
    }

    sealed class Biquad
    {
        readonly double _b0, _b1, _b2, _a1, _a2;
        double _z1, _z2;
        public Biquad(double b0, double b1, double b2, double a1, double a2) => (_b0, _b1, _b2, _a1, _a2) = (b0, b1, b2, a1, a2);
        /// <summary>
        /// Transposed direct form II: _z1 and _z2 carry the delayed terms, so samples must arrive
        /// in order and only once each.
        /// </summary>
        public double Process(double x) { double y = _b0 * x + _z1; _z1 = _b1 * x - _a1 * y + _z2; _z2 = _b2 * x - _a2 * y; return y; }
        public static Biquad HighShelf(double fs, double f0, double gainDb, double q)
        {
            double a = Math.Pow(10, gainDb / 40), w = 2 * Math.PI * f0 / fs, cs = Math.Cos(w), sn = Math.Sin(w) / (2 * q), t = 2 * Math.Sqrt(a) * sn;
            double b0 = a * (a + 1 + (a - 1) * cs + t), b1 = -2 * a * (a - 1 + (a + 1) * cs), b2 = a * (a + 1 + (a - 1) * cs - t);
            double a0 = a + 1 - (a - 1) * cs + t, a1 = 2 * (a - 1 - (a + 1) * cs), a2 = a + 1 - (a - 1) * cs - t;
            // Dividing by a0 lets the recursion in Process assume a leading denominator term of 1.
            return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }
        public static Biquad HighPass(double fs, double f0, double q)
        {
            double w = 2 * Math.PI * f0 / fs, cs = Math.Cos(w), sn = Math.Sin(w) / (2 * q);
            double a0 = 1 + sn, b0 = (1 + cs) / 2, b1 = -(1 + cs), b2 = (1 + cs) / 2, a1 = -2 * cs, a2 = 1 - sn;
            return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }
    }
}
