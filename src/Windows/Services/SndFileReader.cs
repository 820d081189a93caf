/*
 * Decodes audio files through libsndfile via P/Invoke as an ITrackReader float stream. The
 * constructor opens the file and fills SF_INFO, whose channel count and sample rate then drive the
 * frame/sample conversions in Read, seeking and timing. All members share one native handle; once
 * Dispose zeroes it, Read returns 0 and position access yields zero or does nothing.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace TERMinator.Windows.Services;

/// <summary>
/// Track reader over libsndfile (bundled native DLL): decodes straight to interleaved
/// 32-bit-float frames.
/// </summary>
internal sealed class SndFileReader : ITrackReader
{
    const string Lib = "sndfile";

    /// <summary>
    /// Probes once, on first IsAvailable access, whether the native library resolves for this
    /// assembly, so the constructor can throw DllNotFoundException before any P/Invoke call.
    /// </summary>
    static readonly Lazy<bool> Available = new(() => NativeLibrary.TryLoad(Lib, typeof(SndFileReader).Assembly, null, out _));
    public static bool IsAvailable => Available.Value;

    /// <summary>
    /// Field order and types must match the native SF_INFO layout, since libsndfile writes into it
    /// through the ref parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SF_INFO
    {
        public long frames;
        public int samplerate, channels, format, sections, seekable;
    }

    [DllImport(Lib, EntryPoint = "sf_wchar_open", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    static extern nint sf_wchar_open(string path, int mode, ref SF_INFO info);

    [DllImport(Lib, EntryPoint = "sf_readf_float", CallingConvention = CallingConvention.Cdecl)]
    static extern long sf_readf_float(nint sndfile, float[] ptr, long frames);

    [DllImport(Lib, EntryPoint = "sf_seek", CallingConvention = CallingConvention.Cdecl)]
    static extern long sf_seek(nint sndfile, long frames, int whence);

    [DllImport(Lib, EntryPoint = "sf_close", CallingConvention = CallingConvention.Cdecl)]
    static extern int sf_close(nint sndfile);

    [DllImport(Lib, EntryPoint = "sf_strerror", CallingConvention = CallingConvention.Cdecl)]
    static extern nint sf_strerror(nint sndfile);

    const int SFM_READ = 0x10, SEEK_SET = 0, SEEK_CUR = 1;
    readonly SF_INFO _info;
    readonly bool _seekable;
    nint _handle;
    /// <summary>
    /// Scratch buffer reused across reads; it only grows.
    /// </summary>
    float[] _buffer = [];

    public SndFileReader(string path)
    {
        if (!IsAvailable) throw new DllNotFoundException("sndfile.dll not available");
        var info = new SF_INFO();
        _handle = sf_wchar_open(path, SFM_READ, ref info);
        if (_handle == nint.Zero)
            throw new InvalidDataException("libsndfile: " + Marshal.PtrToStringAnsi(sf_strerror(nint.Zero)));
        // An open can succeed yet report no channels or sample rate; the handle is closed first so
        // it is not leaked, and later divisions rely on both being positive.
        if (info.channels <= 0 || info.samplerate <= 0)
        {
            sf_close(_handle);
            _handle = nint.Zero;
            throw new InvalidDataException("libsndfile: no audio stream");
        }
        _info = info;
        _seekable = info.seekable != 0;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(info.samplerate, info.channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        if (_handle == nint.Zero) return 0;
        // Count is in samples but libsndfile reads whole frames: with 2 channels and count 1001,
        // 500 frames (1000 samples) are read.
        int frames = count / _info.channels;
        if (frames <= 0) return 0;
        int samples = frames * _info.channels;
        if (_buffer.Length < samples) _buffer = new float[samples];
        long got = sf_readf_float(_handle, _buffer, frames); // interleaved frames
        if (got <= 0) return 0;
        int n = (int)(got * _info.channels);
        Array.Copy(_buffer, 0, buffer, offset, n);
        return n;
    }

    public TimeSpan CurrentTime
    {
        get
        {
            if (_handle == nint.Zero || !_seekable) return TimeSpan.Zero;
            long pos = sf_seek(_handle, 0, SEEK_CUR);
            return pos < 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)pos / _info.samplerate);
        }
        set
        {
            if (_handle == nint.Zero || !_seekable) return;
            // Converts to a frame index clamped to [0, frames]; 2.5 s at 44100 Hz gives frame
            // 110250.
            long frame = (long)(value.TotalSeconds * _info.samplerate);
            sf_seek(_handle, Math.Clamp(frame, 0, Math.Max(_info.frames, 0)), SEEK_SET);
        }
    }

    public TimeSpan TotalTime => TimeSpan.FromSeconds((double)Math.Max(_info.frames, 0) / _info.samplerate);

    public void Dispose()
    {
        if (_handle == nint.Zero) return;
        sf_close(_handle);
        _handle = nint.Zero;
    }
}
