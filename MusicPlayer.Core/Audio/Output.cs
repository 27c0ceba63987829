/*
 * Fixes one working format for the whole player: 32-bit float, 44100 Hz, two channels.
 */
using SoundFlow.Enums;
using SoundFlow.Structs;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// The one format the player works in: 32-bit float, 44.1 kHz stereo. Everything the decoders hand
/// us is converted to it once.
/// </summary>
public static class Output
{
    public const int SampleRate = 44100;
    public const int Channels = 2;

    /// <summary>
    /// The target format passed to both decoders.
    /// </summary>
    public static readonly AudioFormat Format = new()
    {
        Format = SampleFormat.F32,
        Channels = Channels,
        SampleRate = SampleRate,
        Layout = AudioFormat.GetLayoutFromChannels(Channels),
    };
}
