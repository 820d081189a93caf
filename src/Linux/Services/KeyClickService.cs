/*
 * Plays randomized keyboard click sounds through the native audio bridge. On first use the bundled
 * WAV assets are parsed and handed to the bridge as 16-bit PCM clips, with key clips numbered from
 * id 0 and space-bar clips from id 8. Each click picks a clip at random, avoids repeating the same
 * key clip, and varies the gain slightly below the chosen volume. Play follows the saved settings,
 * while PlayPreview uses the slider value directly.
 */
using Avalonia.Platform;

namespace TERMinator.Linux.Services;

/// <summary>Keyboard click sounds: eight key clips and two space-bar clips, decoded from
/// the WAV assets here and played through the native bridge's clip player.</summary>
public sealed class KeyClickService
{
    private const int KeyClipCount = 8;
    private const int SpaceClipCount = 2;
    /// <summary>
    /// Space clips always start at id 8, after room for every key clip, even when some key clips
    /// fail to load.
    /// </summary>
    private const int FirstSpaceClipId = KeyClipCount;

    private readonly SettingsService _settings;
    /// <summary>
    /// Loading runs only once, so failed clips are never retried; the two counts are also the next
    /// free ids.
    /// </summary>
    private bool _loaded;
    private int _keysLoaded;
    private int _spacesLoaded;
    /// <summary>
    /// The key clip played last, so that a repeat pick can be moved to its neighbour.
    /// </summary>
    private int _lastKey = -1;

    public KeyClickService(SettingsService settings) => _settings = settings;

    /// <summary>Loads the clips up front so the first keypress doesn't pay for it.</summary>
    public void WarmUp() => EnsureLoaded();

    public void Play(bool space = false)
    {
        var settings = _settings.Settings;
        if (!settings.KeyClicksEnabled)
        {
            return;
        }
        PlayAt(settings.KeyClickVolume, space);
    }

    /// <summary>Preview from the settings slider, before the change is saved.</summary>
    public void PlayPreview(int volume) => PlayAt(volume, false);

    private void PlayAt(int volume, bool space)
    {
        if (volume <= 0 || !EnsureLoaded())
        {
            return;
        }
        int clip;
        if (space && _spacesLoaded > 0)
        {
            // With no space clip loaded, a space plays an ordinary key clip.
            clip = FirstSpaceClipId + Random.Shared.Next(_spacesLoaded);
        }
        else
        {
            var pick = Random.Shared.Next(_keysLoaded);
            if (pick == _lastKey && _keysLoaded > 1)
            {
                // With 8 clips, a repeat of 3 becomes 4 and a repeat of 7 wraps to 0.
                pick = (pick + 1) % _keysLoaded;
            }
            _lastKey = pick;
            clip = pick;
        }
        // Volume runs 0..10. A volume of 7 gives 0.7, which the random factor of 0.85..1.0 turns
        // into 0.595..0.7.
        var gain = Math.Clamp(volume / 10f, 0f, 1f) * (0.85f + 0.15f * (float)Random.Shared.NextDouble());
        try
        {
            // Any exception from the bridge is swallowed, so a click never throws into typing.
            NativeBridge.audio_bridge_play_clip(clip, gain);
        }
        catch
        {
        }
    }

    private bool EnsureLoaded()
    {
        if (_loaded)
        {
            return _keysLoaded > 0;
        }
        _loaded = true;
        for (var i = 1; i <= KeyClipCount; i++)
        {
            // Passing the current count as the id keeps key ids contiguous for Random.Next; if
            // key2 is missing, key3 gets id 1.
            if (TryLoad($"modelm_key{i}", _keysLoaded))
            {
                _keysLoaded++;
            }
        }
        for (var i = 1; i <= SpaceClipCount; i++)
        {
            if (TryLoad($"modelm_space{i}", FirstSpaceClipId + _spacesLoaded))
            {
                _spacesLoaded++;
            }
        }
        return _keysLoaded > 0;
    }

    private static bool TryLoad(string name, int clipId)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://TERMinator/Assets/Sounds/{name}.wav"));
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            {
                return false;
            }
            var channels = 0;
            var rate = 0;
            var bits = 0;
            // Chunks follow the 12-byte RIFF header; each is a 4-byte id, a 32-bit size and a body
            // padded to an even length.
            var offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                var size = BitConverter.ToInt32(bytes, offset + 4);
                var body = offset + 8;
                // A negative or overlong size is clamped to the bytes that remain.
                if (size < 0 || body + size > bytes.Length)
                {
                    size = bytes.Length - body;
                }
                if (id == "fmt " && size >= 16)
                {
                    // Channels, sample rate and bits per sample come from their fmt offsets 2, 4
                    // and 14.
                    channels = BitConverter.ToInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToInt16(bytes, body + 14);
                }
                else if (id == "data")
                {
                    // A fmt chunk describing 16-bit mono or stereo must come before data.
                    if (bits != 16 || channels is < 1 or > 2 || rate <= 0)
                    {
                        return false;
                    }
                    // An odd trailing byte is dropped, and frames counts samples per channel: 4000
                    // bytes of stereo give 2000 samples and 1000 frames.
                    var pcm = new short[size / 2];
                    Buffer.BlockCopy(bytes, body, pcm, 0, pcm.Length * 2);
                    var frames = pcm.Length / channels;
                    // A zero return from the bridge counts as a failed load.
                    return frames > 0 && NativeBridge.audio_bridge_load_clip(clipId, pcm, frames, rate, channels) != 0;
                }
                offset = body + size + (size & 1);
            }
        }
        catch
        {
        }
        return false;
    }
}
