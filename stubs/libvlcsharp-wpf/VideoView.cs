// STAND-IN for the LibVLCSharp.WPF package's VideoView, which no package registry serves.
// Written for this project from its callers (src/Windows Views/TerminalView.xaml(.cs)); it is
// not the package. It holds only what they use: a control with a MediaPlayer property that shows
// that player's video. LibVLC decodes each picture into a buffer of ours (video format and video
// callbacks, 32-bit RGB), which is copied into a WriteableBitmap shown in an Image.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly object _gate = new();
    private MediaPlayer? _mediaPlayer;

    // The callbacks LibVLC holds are kept here so the collector leaves them alone.
    private readonly MediaPlayer.LibVLCVideoFormatCb _format;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanup;
    private readonly MediaPlayer.LibVLCVideoLockCb _lock;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _display;

    // The picture buffer LibVLC decodes into, and a copy of the last shown picture the UI thread
    // writes into the bitmap; both are guarded by _gate.
    private unsafe void* _buffer;
    private byte[] _frame = [];
    private int _width, _height, _pitch;
    private bool _pending;

    public VideoView()
    {
        Content = _image;
        _format = OnFormat;
        _cleanup = OnCleanup;
        _lock = OnLock;
        _display = OnDisplay;
    }

    /// <summary>The player whose video this view shows; null detaches it.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(value, _mediaPlayer)) return;
            _mediaPlayer = value;
            _image.Source = null;
            if (value == null) return;
            value.SetVideoFormatCallbacks(_format, _cleanup);
            value.SetVideoCallbacks(_lock, null, _display);
        }
    }

    // LibVLC thread: picks 32-bit RGB at the video's own size and allocates the buffer for it.
    private unsafe uint OnFormat(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        uint pitch = (width * 4 + 31) & ~31u;
        uint rows = (height + 31) & ~31u;
        pitches = pitch;
        lines = rows;
        lock (_gate)
        {
            FreeBuffer();
            _buffer = NativeMemory.AlignedAlloc((nuint)(pitch * rows), 32);
            _width = (int)width;
            _height = (int)height;
            _pitch = (int)pitch;
            _frame = new byte[_pitch * _height];
        }
        int w = (int)width, h = (int)height;
        Dispatcher.BeginInvoke(() =>
        {
            if (_mediaPlayer != null)
                _image.Source = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        });
        return 1;
    }

    private unsafe void OnCleanup(ref IntPtr opaque)
    {
        lock (_gate) FreeBuffer();
    }

    private unsafe IntPtr OnLock(IntPtr opaque, IntPtr planes)
    {
        Marshal.WriteIntPtr(planes, (IntPtr)_buffer);
        return IntPtr.Zero;
    }

    // LibVLC thread, when the picture is due: copy it, and have the UI thread show the copy (one
    // request at a time, so a slow UI drops pictures instead of queueing them).
    private unsafe void OnDisplay(IntPtr opaque, IntPtr picture)
    {
        lock (_gate)
        {
            if (_buffer == null) return;
            new ReadOnlySpan<byte>(_buffer, _frame.Length).CopyTo(_frame);
            if (_pending) return;
            _pending = true;
        }
        Dispatcher.BeginInvoke(() =>
        {
            lock (_gate)
            {
                _pending = false;
                if (_image.Source is WriteableBitmap bmp && bmp.PixelWidth == _width && bmp.PixelHeight == _height)
                    bmp.WritePixels(new Int32Rect(0, 0, _width, _height), _frame, _pitch, 0);
            }
        });
    }

    private unsafe void FreeBuffer()
    {
        if (_buffer == null) return;
        NativeMemory.AlignedFree(_buffer);
        _buffer = null;
    }
}
