/*
 * Converts a stereo stream pulled from a delegate from one sample rate to another, using
 * four-point Catmull-Rom interpolation. Read moves a fractional position through buffered source
 * frames by inRate/outRate per output frame. Whenever the four points around that position are not
 * all buffered, Read calls Refill. Refill drops consumed frames, doubles the buffer when it is
 * short of space and pulls more frames. After the source ends, Refill appends two silent frames
 * once, so the last source frames can still be interpolated.
 */
using System;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// Catmull-Rom resampler that pulls stereo frames from a producer delegate.
/// </summary>
public sealed class Resampler
{
    private readonly Func<Span<float>, int> _pull;
    private readonly double _step;
    private float[] _buf = new float[16384]; // interleaved stereo, frame-backed
    private int _frames;                      // valid frames in _buf
    private double _pos;                      // fractional read position
    private bool _ended;
    private int _tailPadded;

    public Resampler(int inRate, int outRate, Func<Span<float>, int> pull)
    {
        _pull = pull;
        // For example, 48000 Hz in and 44100 Hz out gives about 1.088 source frames per output
        // frame.
        _step = (double)inRate / outRate;
        Reset();
    }

    public void Reset()
    {
        Array.Clear(_buf);
        _frames = 1; // _buf[0] stays zero: pre-roll frame for the cubic's (i-1)
        _pos = 1;    // frame i-1 of the first output is buf[0], not a wrap
        _ended = false;
        _tailPadded = 0;
    }

    // Four-point Catmull-Rom spline interpolation, per channel.
    public int Read(Span<float> dst)
    {
        int frames = dst.Length / 2;
        int i = 0;
        while (i < frames)
        {
            int k = (int)_pos;
            // Frames k-1 through k+2 are needed, so k+2 must fall below the count of valid frames.
            if (k + 2 >= _frames)
            {
                if (!Refill()) break;
                continue;
            }

            float t = (float)(_pos - k);
            for (int c = 0; c < 2; c++)
            {
                float p0 = _buf[(k - 1) * 2 + c], p1 = _buf[k * 2 + c], p2 = _buf[(k + 1) * 2 + c], p3 = _buf[(k + 2) * 2 + c];
                // These are the Catmull-Rom cubic's coefficients for t in [0, 1); at t = 0 the
                // output is exactly p1.
                float a = 0.5f * (p2 - p0), b = p0 - 2.5f * p1 + 2 * p2 - 0.5f * p3, cc = 0.5f * (p3 - p0) + 1.5f * (p1 - p2);
                dst[i * 2 + c] = ((cc * t + b) * t + a) * t + p1;
            }
            i++;
            _pos += _step;
        }
        return i;
    }

    private bool Refill()
    {
        // Frame k-1 becomes the new frame 0, so the point before the current position survives the
        // shift. A step of more than four frames can put it past every buffered frame; then all go.
        int drop = Math.Min(_frames, Math.Max(0, (int)_pos - 1));
        if (drop > 0)
        {
            Array.Copy(_buf, drop * 2, _buf, 0, (_frames - drop) * 2);
            _frames -= drop;
            _pos -= drop;
        }
        int space = _buf.Length / 2 - _frames;
        // The buffer doubles whenever fewer than 1024 frames are free.
        if (space < 1024) { Array.Resize(ref _buf, _buf.Length * 2); space = _buf.Length / 2 - _frames; }
        if (!_ended)
        {
            int n = _pull(_buf.AsSpan(_frames * 2, space * 2));
            if (n > 0) { _frames += n; return true; }
            _ended = true;
        }
        // After this one padding, Refill returns false and Read returns fewer frames than were
        // requested.
        if (_tailPadded == 0) { Array.Clear(_buf, _frames * 2, 4); _frames += 2; _tailPadded = 2; return true; }
        return false;
    }
}
