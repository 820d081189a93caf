/*
 * Loads up to eight key clicks and two space-bar clicks from application resources, then plays
 * them through a mono mixer added to AudioOutput.Effects. Each click adds one ClipProvider that
 * plays a clip once with a randomized gain. Clip loading is attempted only once. Opening the
 * output is retried on later calls after a failure.
 */
using System.IO;
using System.Windows;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TERMinator.Windows.Services;

/// <summary>
/// Plays recorded keyboard clicks for typed keys, mixed into the shared audio output.
/// </summary>
public sealed class KeyClickService : IDisposable
{
    private const int SampleRate = 44100;
    private const int KeyClipCount = 8;
    private const int SpaceClipCount = 2;

    private readonly SettingsService _settings;
    private readonly List<float[]> _keys = new();
    private readonly List<float[]> _spaces = new();
    private MixingSampleProvider? _mixer;
    private ISampleProvider? _input;
    private bool _loaded;
    /// <summary>
    /// Index of the last key clip played, so the same clip is not picked twice in a row. -1 means
    /// none has been played yet.
    /// </summary>
    private int _lastKey = -1;

    public KeyClickService(SettingsService settings) => _settings = settings;

    /// <summary>Load the clips and open the output ahead of the first click.</summary>
    public void WarmUp() => EnsureReady();

    public void Play(bool space = false)
    {
        var settings = _settings.Settings;
        // Clicks are off when disabled in settings. PlayPreview bypasses this check so a volume
        // can be heard before it is enabled.
        if (settings.KeyClicksEnabled) PlayAt(settings.KeyClickVolume, space);
    }

    public void PlayPreview(int volume) => PlayAt(volume, false);

    private void PlayAt(int volume, bool space)
    {
        if (volume <= 0 || !EnsureReady()) return;
        float[] clip;
        // With no space clips loaded, a space falls back to an ordinary key clip.
        if (space && _spaces.Count > 0)
        {
            clip = _spaces[Random.Shared.Next(_spaces.Count)];
        }
        else
        {
            // Draw keys without replaying the previous one.
            var index = Random.Shared.Next(_keys.Count);
            // A repeat is moved to the next clip, wrapping around. With eight clips, a repeated 7
            // becomes 0.
            if (index == _lastKey && _keys.Count > 1) index = (index + 1) % _keys.Count;
            _lastKey = index;
            clip = _keys[index];
        }
        // Volume maps 0..10 onto 0..1 and then varies by up to 15 percent downward. For example,
        // volume 5 gives a gain from 0.425 to 0.5.
        var gain = Math.Clamp(volume / 10f, 0f, 1f) * (0.85f + (float)Random.Shared.NextDouble() * 0.15f);
        try
        {
            _mixer!.AddMixerInput(new ClipProvider(clip, gain, _mixer.WaveFormat));
        }
        catch
        {
            // A failed add removes the mixer from the output, and the next click tries to open it
            // again.
            CloseOutput();
        }
    }

    private bool EnsureReady()
    {
        if (!_loaded)
        {
            // The flag is set before loading, so missing or bad clips are not searched for again.
            _loaded = true;
            for (var i = 1; i <= KeyClipCount; i++) TryLoad($"modelm_key{i}", _keys);
            for (var i = 1; i <= SpaceClipCount; i++) TryLoad($"modelm_space{i}", _spaces);
        }
        // At least one key clip is needed. Space clips alone play nothing.
        if (_keys.Count == 0) return false;
        if (_input != null) return true;
        try
        {
            // ReadFully keeps the mixer producing silence when no clips are playing, so it can
            // stay registered between clicks.
            _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1))
            {
                ReadFully = true
            };
            _input = AudioOutput.Conform(_mixer);
            AudioOutput.Effects.Add(_input);
            return true;
        }
        catch
        {
            CloseOutput();
            return false;
        }
    }

    private static void TryLoad(string name, List<float[]> into)
    {
        try
        {
            var info = Application.GetResourceStream(
                new Uri($"pack://application:,,,/Assets/Sounds/{name}.wav"));
            if (info == null) return;
            using var stream = info.Stream;
            using var wav = new WaveFileReader(stream);
            // Clips in any format other than 44.1 kHz mono are skipped, because they must match
            // the mixer format exactly.
            if (wav.WaveFormat.SampleRate != SampleRate || wav.WaveFormat.Channels != 1) return;
            var provider = wav.ToSampleProvider();
            var samples = new List<float>((int)wav.SampleCount);
            var buffer = new float[4096];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                for (var i = 0; i < read; i++) samples.Add(buffer[i]);
            // Any failure to read a clip, including a missing resource, simply leaves that clip
            // out.
            if (samples.Count > 0) into.Add(samples.ToArray());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unregisters from AudioOutput and drops the mixer. EnsureReady then builds a new one on the
    /// next click.
    /// </summary>
    private void CloseOutput()
    {
        if (_input != null) AudioOutput.Effects.Remove(_input);
        _input = null;
        _mixer = null;
    }

    public void Dispose() => CloseOutput();

    /// <summary>Plays one clip once at a fixed gain.</summary>
    private sealed class ClipProvider : ISampleProvider
    {
        private readonly float[] _clip;
        private readonly float _gain;
        private int _position;

        public ClipProvider(float[] clip, float gain, WaveFormat format)
        {
            _clip = clip;
            _gain = gain;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Once the clip is used up, reads return fewer samples than requested and then 0.
            var n = Math.Min(count, _clip.Length - _position);
            for (var i = 0; i < n; i++) buffer[offset + i] = _clip[_position + i] * _gain;
            _position += n;
            return n;
        }
    }
}
