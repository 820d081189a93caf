using System;

namespace TERMinator.Linux.Services;

/// <summary>
/// Per-trace-instance jitter buffer for remote audio. Network jitter and host-resume bursts
/// are absorbed here and drained into the local mix instead of piling up as latency.
///
/// Capacity is 22050 stereo FRAMES = 44100 int16 samples; writes beyond capacity drop the tail.
///
/// The producer calls Write and the audio callback thread calls MixInto — all access to the
/// ring is lock-guarded.
/// </summary>
public sealed class TraceAudioStream
{
    /// <summary>Jitter-buffer depth in stereo frames (44100 int16 samples).</summary>
    public const int CapacityFrames = 22050;

    // Source gain (fade + master volume), sampled per MixInto call OUTSIDE the lock —
    // providers may acquire their own locks, so calling it while holding _lock could invert
    // lock order across threads.
    private readonly Func<float> _gain;
    /// <summary>Interleaved stereo PCM ring; int16 = 2 bytes/sample, so 44100 samples = 88200 bytes.</summary>
    private readonly short[] _ring = new short[CapacityFrames * 2];
    private readonly object _lock = new();
    private int _read;
    private int _count; // samples (not frames) held

    public TraceAudioStream(Func<float> gain) => _gain = gain;

    /// <summary>Free room in stereo frames (EmuThread uses this to cap bytes queued per cycle).</summary>
    public int RoomFrames { get { lock (_lock) return (_ring.Length - _count) / 2; } }

    /// <summary>Append samples at the write cursor, clipping at capacity. Returns frames accepted.</summary>
    public int Write(ReadOnlySpan<short> samples)
    {
        lock (_lock)
        {
            // Only free room is copied and the rest of the input is dropped; an odd sample count
            // can leave half a frame.
            int n = Math.Min(samples.Length, _ring.Length - _count);
            // Write position is the read cursor plus held samples, wrapped; with _read at 44000
            // and 200 held, writing starts at 100.
            int w = (_read + _count) % _ring.Length;
            for (int i = 0; i < n; i++)
            {
                _ring[w] = samples[i];
                w = w + 1 == _ring.Length ? 0 : w + 1;
            }
            _count += n;
            // Returns whole frames, so one odd leftover sample is stored but not counted in the
            // result.
            return n / 2;
        }
    }

    /// <summary>Drop everything and start fresh.</summary>
    public void Clear() { lock (_lock) { _read = 0; _count = 0; } }

    /// <summary>
    /// Read up to <paramref name="count"/> samples from the read cursor and ADD them (scaled by
    /// the gain, saturated) into <paramref name="mix"/> — the trace stream's additive contribution
    /// on top of whatever the buffer already holds.
    /// </summary>
    public void MixInto(short[] mix, int count)
    {
        // Sample gain OUTSIDE the stream lock (provider may lock its own state — see _gain note).
        float gain = _gain();
        lock (_lock)
        {
            // When fewer samples are held than requested, the tail of mix stays untouched rather
            // than being zeroed.
            int n = Math.Min(count, _count);
            for (int i = 0; i < n; i++)
            {
                if (gain > 0f) // zero gain must be true silence; the backlog is still consumed
                {
                    // Widened to int before adding so the sum can exceed the int16 range and be
                    // clamped instead of wrapping.
                    int sum = mix[i] + (int)(_ring[_read] * gain);
                    mix[i] = (short)Math.Clamp(sum, short.MinValue, short.MaxValue);
                }
                // The read cursor advances even when gain is zero, so muted audio does not build
                // up latency.
                _read = _read + 1 == _ring.Length ? 0 : _read + 1;
            }
            _count -= n;
        }
    }
}
