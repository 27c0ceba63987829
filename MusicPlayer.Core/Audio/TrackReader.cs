/*
 * Opens a file, picks a decoder by its lowercased extension and hands out interleaved stereo float
 * frames at 44100 Hz. Decoded samples pass through ReadStereoSource, which folds any channel count
 * to two. When the source rate differs, they then go through a Resampler that pulls from it.
 * PositionFrames counts output frames and is set by Seek, which also resets the resampler.
 */
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Codecs.FFMpeg;
using SoundFlow.Interfaces;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// Decodes a file to interleaved stereo float at <see cref="Output.SampleRate"/>.
/// MiniAudio for mp3/flac/wav (fast, in-process); FFmpeg for the rest.
/// </summary>
public sealed class TrackReader : IDisposable
{
    /// <summary>
    /// Checked against the lowercased extension; every other extension goes to FFmpeg.
    /// </summary>
    static readonly HashSet<string> MiniAudioTypes = [".mp3", ".flac", ".wav"];
    public static readonly HashSet<string> SupportedTypes = [".mp3", ".flac", ".wav", ".m4a", ".aac", ".alac",
        ".ogg", ".oga", ".opus", ".wma", ".aif", ".aiff", ".ape", ".wv"];
    static readonly MiniAudioCodecFactory MiniAudio = new();
    static readonly FFmpegCodecFactory FFmpeg = new();

    readonly System.IO.Stream _stream;
    readonly ISoundDecoder _decoder;
    readonly int _srcChannels;
    readonly Resampler? _resampler;
    float[] _scratch = [];

    public string Path { get; }
    public long PositionFrames { get; private set; }
    public TrackReader(string path)
    {
        Path = path;
        // Opened read-only, with reading shared and a 64 KiB buffer.
        _stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 65536);
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        SoundFlow.Structs.AudioFormat fmt = default;
        try
        {
            _decoder = MiniAudioTypes.Contains(ext)
                ? MiniAudio.CreateDecoder(_stream, ext.TrimStart('.'), Output.Format) ?? throw new System.IO.InvalidDataException($"Can't read {System.IO.Path.GetFileName(path)}")
                : FFmpeg.TryCreateDecoder(_stream, out fmt, Output.Format) ?? throw new System.IO.InvalidDataException($"Can't read {System.IO.Path.GetFileName(path)}");
        }
        catch { _stream.Dispose(); throw; }
        // A reported channel count below one is treated as mono.
        _srcChannels = Math.Max(1, _decoder.Channels);
        if (_decoder.SampleFormat != SoundFlow.Enums.SampleFormat.F32)
            throw new System.IO.InvalidDataException($"Decoder returned {_decoder.SampleFormat}, expected F32");
        if (_decoder.SampleRate != Output.SampleRate)
            _resampler = new Resampler(_decoder.SampleRate, Output.SampleRate, ReadStereoSource);
    }

    /// <summary>Next frames at the output rate into <paramref name="dst"/> (stereo interleaved); returns frames read.</summary>
    public int Read(Span<float> dst)
    {
        // PositionFrames advances by output frames, whichever path produced them.
        int n = _resampler != null ? _resampler.Read(dst) : ReadStereoSource(dst);
        PositionFrames += n;
        return n;
    }

    /// <summary>Seek to an absolute frame at the output rate. False if the underlying decoder can't.</summary>
    public bool Seek(long frame)
    {
        frame = Math.Max(0, frame);
        // Output frames are scaled to the source rate, e.g. frame 44100 becomes 48000 for a 48 kHz
        // source.
        long srcFrame = _resampler != null ? (long)(frame * (double)_decoder.SampleRate / Output.SampleRate) : frame;
        // The decoder seeks by sample count across all channels, so a 6-channel source at frame
        // 1000 gets 6000.
        long samples = srcFrame * _srcChannels;
        // A position beyond int range can't be passed to the decoder, so the seek fails.
        if (samples > int.MaxValue) return false;
        if (!_decoder.Seek((int)samples)) return false;
        _resampler?.Reset();
        PositionFrames = frame;
        return true;
    }

    /// <summary>
    /// Source frames as stereo at the source rate: mono is duplicated, more channels keep the first two.
    /// </summary>
    int ReadStereoSource(Span<float> dst)
    {
        int wantFrames = dst.Length / 2;
        if (_srcChannels == 2)
            return _decoder.Decode(dst[..(wantFrames * 2)]) / 2;
        // The scratch buffer grows to hold the requested frames in the source channel count.
        int wantSamples = wantFrames * _srcChannels;
        if (_scratch.Length < wantSamples) _scratch = new float[wantSamples];
        // Dividing by the channel count turns samples into whole frames, dropping any partial
        // frame.
        int got = _decoder.Decode(_scratch.AsSpan(0, wantSamples)) / _srcChannels;
        for (int i = 0; i < got; i++)
        {
            if (_srcChannels == 1) dst[i * 2] = dst[i * 2 + 1] = _scratch[i];
            else { dst[i * 2] = _scratch[i * _srcChannels]; dst[i * 2 + 1] = _scratch[i * _srcChannels + 1]; }
        }
        return got;
    }

    /// <summary>
    /// Errors from disposing the decoder are swallowed so the stream is still closed.
    /// </summary>
    public void Dispose() { try { _decoder.Dispose(); } catch { } _stream.Dispose(); }
}
