using NAudio.Wave;

namespace TERMinator.Windows.Services;

/// <summary>
/// The sfx ISampleProvider: a ring of interleaved 16-bit stereo samples pushed by the app and
/// pulled by the output; a starved pull emits silence.
/// </summary>
public sealed class TraceAudioStream : ISampleProvider
{
    public const int CapacityFrames = 22050;

    /// <summary>
    /// Two shorts per frame, so 22050 frames hold 44100 samples.
    /// </summary>
    readonly short[] _ring = new short[CapacityFrames * 2];
    int _read, _count;
    readonly object _lock = new();
    readonly Func<float> _gain;

    public TraceAudioStream(Func<float> gain) => _gain = gain;

    public WaveFormat WaveFormat => AudioOutput.Format;

    /// <summary>Frames that fit right now.</summary>
    public int RoomFrames
    {
        get { lock (_lock) return (_ring.Length - _count) / 2; }
    }

    /// <summary>Appends up to the free space; returns the frames taken.</summary>
    public int Write(ReadOnlySpan<short> samples)
    {
        lock (_lock)
        {
            // Counted in samples; anything past the free space is dropped so a writer never waits.
            int n = Math.Min(samples.Length, _ring.Length - _count);
            // The write position is derived from read plus count, so those two fields are the only
            // state.
            int w = (_read + _count) % _ring.Length;
            for (int i = 0; i < n; i++)
            {
                _ring[w] = samples[i];
                w = w + 1 == _ring.Length ? 0 : w + 1;
            }
            _count += n;
            return n / 2;
        }
    }

    /// <summary>Empty the ring (cancel / drop).</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Only the indices reset; old samples stay but become unreachable.
            _read = _count = 0;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Gain is fetched before taking the lock; dividing by 32768 maps a short into [-1, 1).
        float g = _gain() / 32768f;
        lock (_lock)
        {
            int n = Math.Min(count, _count);
            for (int i = 0; i < n; i++)
            {
                buffer[offset + i] = _ring[_read] * g;
                _read = _read + 1 == _ring.Length ? 0 : _read + 1;
            }
            _count -= n;
            // Missing samples are zero-filled and count is always returned, so the output never
            // sees end of stream.
            Array.Clear(buffer, offset + n, count - n);
        }
        return count;
    }
}
