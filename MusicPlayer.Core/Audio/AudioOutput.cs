/*
 * Opens one MiniAudio playback device in Output.Format at construction, attaches a single mixer
 * component and starts the device. From then on, each device buffer is filled by MixEngine.Render.
 * Dispose undoes this in reverse order: it stops the device, detaches the component, then disposes
 * the component, the device and the engine.
 */
using System;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Structs;

namespace MusicPlayer.Core.Audio;

/// <summary>
/// The one and only audio endpoint. A playback device is opened once when this
/// object is created and left running for its whole life; <see cref="MixEngine"/>
/// generates every sample it plays. Song changes, skips, crossfades, pausing
/// and volume changes therefore never touch the device — there is nothing to
/// start, stop, attenuate or rebuild, which is what makes their timing
/// deterministic rather than dependent on driver latency.
/// </summary>
public sealed class AudioOutput : IDisposable
{
    private readonly MiniAudioEngine _engine;
    private readonly SoundFlow.Abstracts.Devices.AudioPlaybackDevice _device;
    private readonly EngineComponent _component;

    public AudioOutput(MixEngine mix)
    {
        _engine = new MiniAudioEngine();
        // No device is named here, so the engine chooses one; DeviceName reports the choice.
        _device = _engine.InitializePlaybackDevice(null, Output.Format);
        _component = new EngineComponent(_engine, Output.Format, mix);
        _device.MasterMixer.AddComponent(_component);
        _device.Start();
    }

    /// <summary>Name of the device the engine settled on (diagnostic only).</summary>
    public string DeviceName => _device.Info?.Name ?? "Default output";

    public void Dispose()
    {
        // A failing Stop is ignored so that the component, device and engine are still released.
        try { _device.Stop(); } catch { }
        _device.MasterMixer.RemoveComponent(_component);
        _component.Dispose();
        _device.Dispose();
        _engine.Dispose();
    }

    /// <summary>Mixer source handing device buffers to <see cref="MixEngine"/>.</summary>
    private sealed class EngineComponent(SoundFlow.Abstracts.AudioEngine engine, AudioFormat format,
                                         MixEngine mix)
        : SoundFlow.Abstracts.SoundComponent(engine, format)
    {
        protected override void GenerateAudio(Span<float> buffer, int channels)
        {
            // Render writes interleaved left/right pairs, so only a two-channel buffer is mixed;
            // any other layout is filled with silence.
            if (channels == 2) mix.Render(buffer);
            else buffer.Clear();
        }
    }
}
