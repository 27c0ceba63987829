/*
 * Estimates beats per minute from up to 40 s of audio. The audio is reduced to an onset-strength
 * envelope with one value per 220 frames. That envelope is autocorrelated, and tempos from 70 to
 * 180 BPM are scored in quarter-BPM steps. Each score adds the tempo's double and half lags, then
 * weights by a prior centred on 120 BPM. Short, sparse or flat envelopes yield null. Distance
 * compares two tempos with octave differences ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// Tempo from a short onset-energy envelope and an autocorrelation with a
/// soft log-tempo prior.
/// </summary>
public static class TempoAnalyzer
{
    private const int Hop = 220;               // ~5 ms at 44.1 kHz
    /// <summary>
    /// About 200.45 envelope values per second.
    /// </summary>
    private const double EnvelopeRate = (double)Output.SampleRate / Hop;
    private const double MinBpm = 70, MaxBpm = 180;

    /// <summary>Estimate from a file path, sampling 40 s from about a third of the way in.</summary>
    public static double? Estimate(string path, long lengthFrames = 0)
    {
        try
        {
            using var reader = new TrackReader(path);
            // Sampling starts at 35% of the known length, or 60 s in when the length is unknown;
            // if that seek fails, it starts from the beginning. Any exception gives null.
            long start = lengthFrames > 0 ? (long)(lengthFrames * 0.35) : Output.SampleRate * 60L;
            if (start > 0 && !reader.Seek(start)) reader.Seek(0);
            return Estimate(reader.Read, 40);
        }
        catch { return null; }
    }

    /// <summary>Estimate from an interleaved stereo stream.</summary>
    public static double? Estimate(Func<Span<float>, int> read, double seconds)
    {
        var env = Onsets(read, seconds);
        // At least 8 s of envelope is needed, about 1604 values.
        if (env.Length < 8.0 * EnvelopeRate) return null;
        if (env.Count(v => v > 0) < env.Length * 0.03) return null; // don't tap-track silence or a drone

        // Unbiased autocorrelation over lags 33-344 (35-360 BPM), so every
        // candidate between MinBpm and MaxBpm can also be scored at its double
        // and half lag. Lags are interpolated linearly; a log-tempo prior
        // centred on 120 BPM (sigma 0.9 octave) softens octave errors. The best
        // candidate must clear the mean score by a margin.
        int minLag = (int)(EnvelopeRate * 60 / (MaxBpm * 2));
        int maxLag = (int)Math.Ceiling(EnvelopeRate * 60 / (MinBpm / 2));
        // The top lag is also limited to half the envelope length, so each lag averages over at
        // least half the envelope.
        maxLag = Math.Min(maxLag, env.Length / 2);
        // The extra slot lets At read lag i+1 at the top of the range.
        var ac = new double[maxLag + 2];
        for (int lag = minLag; lag <= maxLag + 1 && lag < env.Length; lag++)
        {
            double s = 0;
            for (int n = 0; n + lag < env.Length; n++) s += env[n] * env[n + lag];
            ac[lag] = s / (env.Length - lag);
        }
        double At(double lag)
        {
            // A double or half lag outside the table adds nothing. At 70 BPM the double lag, about
            // 343.6, is still inside; at 180 BPM the half lag, about 33.4, is still inside.
            if (lag < minLag || lag > maxLag) return 0;
            int i = (int)lag; double f = lag - i;
            return ac[i] * (1 - f) + ac[Math.Min(i + 1, maxLag + 1)] * f;
        }

        double bestBpm = 0, bestScore = double.MinValue, sum = 0; int count = 0;
        for (double bpm = MinBpm; bpm <= MaxBpm; bpm += 0.25)
        {
            double lag = EnvelopeRate * 60 / bpm;
            double score = At(lag) + 0.5 * At(lag * 2) + 0.25 * At(lag / 2);
            // Log-tempo prior centred on 120 BPM
            double prior = Math.Exp(-0.5 * Math.Pow(Math.Log2(bpm / 120) / 0.9, 2));
            score *= 0.6 + 0.4 * prior;
            sum += score; count++;
            if (score > bestScore) { bestScore = score; bestBpm = bpm; }
        }
        // For example, with a mean score of 1.0 the best score must reach at least 1.15.
        if (bestScore <= 0 || bestScore < 1.15 * (sum / count)) return null;
        // Math.Round rounds midpoints to even, so 127.75 becomes 128 and 127.25 becomes 127.
        return Math.Round(bestBpm * 2) / 2; // 0.5 BPM steps
    }

    /// <summary>
    /// Half-wave-rectified log-energy flux on ~5 ms hops: full-band energy plus
    /// twice the energy below 160 Hz (bass kick is the strongest onset cue),
    /// each smoothed by two 25 Hz one-pole stages, with a 0.02 natural-log
    /// floor on each rise. The first half second is skipped while the filters
    /// settle, then a causal running mean over the last 200 values (~1 s) is
    /// subtracted.
    /// </summary>
    private static double[] Onsets(Func<Span<float>, int> read, double seconds)
    {
        var lowpass = new OnePole(Output.SampleRate, 160);
        var fullEnergy = new OnePole(Output.SampleRate, 25);
        var fullSmooth = new OnePole(Output.SampleRate, 25);
        var bassEnergy = new OnePole(Output.SampleRate, 25);
        var bassSmooth = new OnePole(Output.SampleRate, 25);
        var frame = new float[Hop * 2];
        var diffs = new List<double>();
        double prevFull = 0, prevBass = 0;
        // Reading stops early when a full hop cannot be filled; the partial hop is discarded.
        long total = (long)(seconds * Output.SampleRate);
        for (long at = 0; at < total;)
        {
            int got = 0;
            while (got < Hop)
            {
                int r = read(frame.AsSpan(got * 2, (Hop - got) * 2));
                if (r <= 0) break;
                got += r;
            }
            if (got < Hop) break;
            at += got;
            double full = 0, bass = 0;
            for (int i = 0; i < Hop; i++)
            {
                double mono = 0.5 * (frame[i * 2] + frame[i * 2 + 1]);
                double lo = lowpass.Process(mono);
                // The filters run over every sample, but only the state after the hop's last
                // sample is used.
                full = fullSmooth.Process(fullEnergy.Process(mono * mono));
                bass = bassSmooth.Process(bassEnergy.Process(lo * lo));
            }
            double lf = Math.Log(1e-9 + full), lb = Math.Log(1e-9 + bass);
            if (at <= 22050) { prevFull = lf; prevBass = lb; continue; } // filters settling
            // For example, log rises of 0.1 full-band and 0.05 bass give 0.08 + 2 × 0.03 = 0.14.
            diffs.Add(Math.Max(0.0, lf - prevFull - 0.02) + 2.0 * Math.Max(0.0, lb - prevBass - 0.02));
            prevFull = lf; prevBass = lb;
        }

        // Causal running baseline at ~1 s
        int mean = 200; // ~1 s at ~200 Hz envelope rate
        var env = new double[diffs.Count];
        double sum = 0;
        for (int i = 0; i < diffs.Count; i++)
        {
            sum += diffs[i];
            if (i >= mean) sum -= diffs[i - mean];
            // Early values divide by the count seen so far rather than by 200.
            double baseline = sum / Math.Min(i + 1, mean);
            // Only the part above the running baseline is kept.
            env[i] = Math.Max(0, diffs[i] - baseline);
        }
        return env;
    }

    /// <summary>BPM distance in octaves (log2 ratio fold).</summary>
    public static double Distance(double a, double b)
    {
        // The result lies in 0 to 0.5. For example, 120 against 240 gives 0, and 120 against 180
        // gives about 0.415.
        double l = Math.Abs(Math.Log2(a / b)); l -= Math.Floor(l); return Math.Min(l, 1 - l);
    }

    private sealed class OnePole
    {
        private readonly double _a;
        private double _y;
        /// <summary>
        /// For example, 25 Hz at 44100 Hz gives a coefficient of about 0.99644; a larger
        /// coefficient means slower smoothing.
        /// </summary>
        public OnePole(double fs, double cutoff) { _a = Math.Exp(-2 * Math.PI * cutoff / fs); }
        public double Process(double x) => _y = (1 - _a) * x + _a * _y;
    }
}
