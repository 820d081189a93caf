using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TERMinator.Windows.Services;

/// <summary>
/// The one audio output device. Music (soundtrack channels, MOD engine, APC audio) and Effects
/// (bell, key clicks, trace-door sound) are two mixing buses in Format, both mixed into the
/// device, which opens on the first Add and plays until DisposeAll.
/// </summary>
public static class AudioOutput
{
    /// <summary>44.1 kHz stereo float: every bus input is in this format.</summary>
    public static WaveFormat Format { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public static Bus Music { get; } = new();
    public static Bus Effects { get; } = new();

    private static readonly object s_gate = new();
    private static IWavePlayer? s_device;
    private static bool s_disposed;

    /// <summary>A mixing bus; a source that reads short is taken off it by the mixer.</summary>
    public sealed class Bus
    {
        // ReadFully keeps the bus returning silence when it has no inputs.
        internal readonly MixingSampleProvider Mixer = new(Format) { ReadFully = true };

        public void Add(ISampleProvider input)
        {
            Mixer.AddMixerInput(input);
            CreateAudioDevice();
        }

        public void Remove(ISampleProvider input) => Mixer.RemoveMixerInput(input);
    }

    /// <summary>Resamples and channel-maps any provider to Format.</summary>
    public static ISampleProvider Conform(ISampleProvider source)
    {
        // More than two channels: the first two are kept.
        if (source.WaveFormat.Channels > 2)
            source = new MultiplexingSampleProvider([source], 2);
        if (source.WaveFormat.SampleRate != Format.SampleRate)
            source = new WdlResamplingSampleProvider(source, Format.SampleRate);
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        return source;
    }

    private static void CreateAudioDevice()
    {
        lock (s_gate)
        {
            if (s_device != null || s_disposed) return;
            var both = new MixingSampleProvider(Format) { ReadFully = true };
            both.AddMixerInput(Music.Mixer);
            both.AddMixerInput(Effects.Mixer);
            var device = new WaveOutEvent { DesiredLatency = 100 };
            try
            {
                device.Init(both, convertTo16Bit: true);
                device.Play();
                s_device = device;
            }
            catch (Exception)
            {
                // No usable sound device: the buses stay silent and the next Add tries again.
                device.Dispose();
            }
        }
    }

    /// <summary>Stops and releases the device; nothing reopens it afterwards.</summary>
    public static void DisposeAll()
    {
        lock (s_gate)
        {
            s_disposed = true;
            s_device?.Stop();
            s_device?.Dispose();
            s_device = null;
        }
    }
}
