/*
 * Hosts an external engine module inside a WPF grid and relays its picture and input. Frames
 * announced by the module are pulled on the next render tick into a WriteableBitmap and fitted,
 * letterboxed, in device pixels. When the module requests a direct surface, the window handle and
 * the image rectangle are sent to it instead. Keyboard messages are taken from the thread's
 * message loop before WPF routes them, and recorded so that each forwarded release matches a
 * forwarded press. When this layer owns text input, key-downs are also turned into characters or
 * clipboard pastes. Mouse input follows a mode the module chooses: absolute positions in frame
 * pixels, or relative raw-input motion with the cursor clipped to the layer, and suspension,
 * deactivation and unloading release held keys and buttons to the engine.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Hosts an engine module's surface and input. Software frames are composited here
/// through a <see cref="WriteableBitmap"/>; a direct surface is placed over the same
/// spot instead when the module asks for it (see <see cref="UpdateDirect"/>).
/// </summary>
public sealed class EngineHostLayer : Grid
{
    /// <summary>
    /// Win32 keyboard message ids examined in the preprocess hook; the SYS variants arrive when Alt
    /// is involved.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int WM_CHAR = 0x0102;
    private const int WM_DEADCHAR = 0x0103;
    /// <summary>
    /// Virtual-key codes used to spot Alt+Enter and the paste shortcuts, and to query modifier
    /// state.
    /// </summary>
    private const int VK_RETURN = 0x0D;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_INSERT = 0x2D;
    private const int VK_V = 0x56;

    /// <summary>
    /// TranslateMessage queues WM_CHAR messages for a key-down; GetKeyState reports key state as of
    /// the message being processed.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern short GetKeyState(int virtualKey);

    /// <summary>
    /// The layer whose module currently takes text input: while set, only it captures the keyboard.
    /// </summary>
    private static EngineHostLayer? s_textOwner;

    /// <summary>
    /// Passed to RegisterRawInputDevices; Target is the window that receives WM_INPUT, and zero
    /// when removing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
    /// <summary>
    /// Called twice in RawInputHook: first with a null buffer to learn the packet size, then to
    /// fill the buffer.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Confines the cursor to a screen rectangle; the second import passes null to lift the
    /// confinement.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ClipCursor(ref RECT rect);
    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    private static extern bool ClipCursorOff(nint rect);
    private const int WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const ushort MOUSE_MOVE_ABSOLUTE = 0x01;
    private const ushort RI_MOUSE_WHEEL = 0x0400;
    /// <summary>
    /// Each row pairs the raw-input down and up transition flags of one button with its engine
    /// button number, which matches ButtonNumber: left 1, right 3, middle 2, then 6 and 7.
    /// </summary>
    private static readonly (ushort Down, ushort Up, int Button)[] RawButtons =
    {
        (0x0001, 0x0002, 1), (0x0004, 0x0008, 3), (0x0010, 0x0020, 2),
        (0x0040, 0x0080, 6), (0x0100, 0x0200, 7),
    };

    /// <summary>
    /// 0 forwards no pointer input, 1 and 2 send absolute frame positions (2 hides the cursor), 3
    /// captures relative motion through raw input.
    /// </summary>
    private int _mouseMode;
    /// <summary>
    /// True while raw input is registered, the hook is attached and the cursor is clipped; set in
    /// CaptureRelative, cleared in ReleaseMouse.
    /// </summary>
    private bool _captured;
    private HwndSource? _rawSource;
    /// <summary>
    /// Mask of buttons pressed over the layer in modes 1 and 2 (1 left, 2 middle, 4 right, see
    /// HeldBit), also sent with every position report.
    /// </summary>
    private int _buttonsHeld;
    /// <summary>
    /// Wheel delta accumulated but not yet worth a whole notch of 120.
    /// </summary>
    private int _wheelRemainder;
    /// <summary>
    /// Unmanaged buffer reused across WM_INPUT packets, grown when a larger one arrives and freed
    /// in FreeMouse.
    /// </summary>
    private nint _rawBuffer = nint.Zero;
    private uint _rawBufferSize;

    /// <summary>
    /// The high bit of GetKeyState is set while the key is down.
    /// </summary>
    private static bool Down(int vk) => (GetKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Raised at most once, with the module's exit code, because RaiseClosed checks _closed.
    /// </summary>
    public event Action<EngineHostLayer, int>? Closed;
    public event Action<EngineHostLayer, bool>? TextInputChanged;
    public bool TextInputOn => _textInput;

    /// <summary>
    /// Once any layer owns text input, only that layer takes keys; otherwise each exclusive-input
    /// layer qualifies, subject to the further checks in the preprocess hook.
    /// </summary>
    private bool CapturesKeyboard => s_textOwner != null ? s_textOwner == this : _exclusiveInput;

    public EngineModuleHost Module => _module;

    /// <summary>
    /// Suspends the layer: while on, held keys and the mouse are released and the engine
    /// loses focus; when off, text ownership, focus and the mouse capture come back.
    /// </summary>
    public void Suspend(bool on)
    {
        // Repeated calls with the same value return here, so keys are not re-released and focus is
        // not re-sent.
        if (on == _suspended) return;
        _suspended = on;
        // UpdateDirect reads the new _suspended flag and parks or restores the direct surface.
        UpdateDirect();
        if (on)
        {
            ReleaseHeldKeys();
            MouseLost();
            if (s_textOwner == this) s_textOwner = null;
            if (_exclusiveInput) _module.SendFocus(false);
        }
        else
        {
            // Ownership is taken back only if no other layer claimed text input in the meantime.
            if (_textInput && s_textOwner == null) s_textOwner = this;
            if (_exclusiveInput)
            {
                // Focus is reported only if the window is active; otherwise OnWindowActivated
                // reports it later.
                if (_window?.IsActive == true) _module.SendFocus(true);
                Keyboard.Focus(this);
            }
            // Relative capture resumes only in mode 3 with the pointer over the layer.
            MouseRegained();
        }
    }

    public bool Suspended => _suspended;

    private readonly EngineModuleHost _module;
    private readonly bool _exclusiveInput;
    private bool _textInput;
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// Keys whose press was forwarded, keyed by scan code, extended flag and virtual key, so only
    /// matching releases are forwarded and all can be released at once.
    /// </summary>
    private readonly HashSet<(int scan, bool extended, int vk)> _held = new();
    /// <summary>
    /// Buttons reported down by raw input in mode 3; ReleaseMouse sends their releases.
    /// </summary>
    private readonly HashSet<int> _capturedButtons = new();
    /// <summary>
    /// Last device size and DPI percentage sent through SendResize, kept so identical reports are
    /// skipped.
    /// </summary>
    private int _sentWidth, _sentHeight, _sentScale;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Passed by reference to TryConsumeFrame, which can update it between frames.
    /// </summary>
    private long _lastFrame;
    /// <summary>
    /// True fits frames to 4:3; false fits them to the frame's own width-to-height ratio.
    /// </summary>
    private bool _aspect43 = true;
    private int _frameWidth, _frameHeight;
    /// <summary>
    /// Volatile because FrameArrived is not marshalled and may set it off the UI thread while
    /// OnRendering reads and clears it.
    /// </summary>
    private volatile bool _frameWaiting;
    private Window? _window;
    private bool _suspended;
    private bool _closed;
    private bool _shownFrame;
    private bool _directWanted;
    /// <summary>
    /// Geometry last passed to SendSurface; the default value means parked or nothing sent yet.
    /// </summary>
    private (ulong handle, int x, int y, int w, int h) _directSent;
    /// <summary>
    /// Last position report including the button mask; x = int.MinValue marks that nothing has been
    /// sent, which also lets the next report through.
    /// </summary>
    private (int x, int y, bool over, int buttons) _lastPos = (int.MinValue, 0, false, 0);

    /// <summary>
    /// `exclusiveInput` false: the layer is neither focusable nor hit-testable and sends
    /// no engine focus.
    /// </summary>
    public EngineHostLayer(EngineModuleHost module, bool exclusiveInput = true)
    {
        _module = module;
        _exclusiveInput = exclusiveInput;
        Background = Brushes.Black;
        // Without exclusive input the layer takes neither focus nor clicks; SetMouseMode can still
        // make it hit-testable.
        Focusable = exclusiveInput;
        IsHitTestVisible = exclusiveInput;
        FocusVisualStyle = null;
        ClipToBounds = true;
        // Nearest-neighbour scaling keeps engine pixels sharp when enlarged.
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        // Top-left alignment lets LayoutImage place the image entirely through its Margin.
        _image.HorizontalAlignment = HorizontalAlignment.Left;
        _image.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(_image);

        // Only a flag is set here; OnRendering pulls the frame on the next render tick.
        _module.FrameArrived += () => _frameWaiting = true;
        // The request may arrive on another thread: re-evaluate once marshalled.
        _module.DirectRequested += on => Dispatcher.BeginInvoke(() =>
        {
            _directWanted = on;
            UpdateDirect();
        });
        _module.TextInputChanged += on => Dispatcher.BeginInvoke(() => SetTextInput(on));
        // RaiseClosed ignores repeats, so this handler and the HasExited check below cannot raise
        // Closed twice.
        _module.Exited += code => Dispatcher.BeginInvoke(() => RaiseClosed(code));
        // Covers a module that had already exited when the layer was built.
        if (_module.HasExited)
            Dispatcher.BeginInvoke(() => RaiseClosed(_module.ExitCode));

        // LayoutImage refits the frame to the new size, and ReportSize tells the module the new
        // device size.
        SizeChanged += (_, _) => { LayoutImage(); ReportSize(); };
        // LayoutUpdated runs on every layout pass; both calls return early when nothing changed.
        LayoutUpdated += (_, _) =>
        {
            LayoutImage();
            UpdateDirect();
        };
        IsVisibleChanged += (_, _) => UpdateDirect();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        InitMouse();
    }

    /// <summary>A frozen copy of the current frame, laid out like this layer, for showing elsewhere.</summary>
    public FrameworkElement? HeldSnapshot()
    {
        // There is nothing to copy before the first frame has arrived.
        if (_bitmap == null || _frameWidth <= 0) return null;
        // The clone is detached from later WritePixels calls on _bitmap, and freezing makes it
        // unmodifiable.
        BitmapSource frozen = _bitmap.Clone();
        frozen.Freeze();
        var image = new Image
        {
            Source = frozen,
            Stretch = Stretch.Fill,
            Width = _image.Width,
            Height = _image.Height,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = _image.Margin,
            Opacity = 0.6,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        // The container takes this layer's alignment, margin and explicit size, so it occupies the
        // same slot in a parent.
        var held = new Grid
        {
            Background = Brushes.Black,
            ClipToBounds = true,
            IsHitTestVisible = true,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment,
            VerticalAlignment = VerticalAlignment,
            Margin = Margin,
            Width = Width,
            Height = Height,
        };
        held.Children.Add(image);
        // The same fit as LayoutImage (FitDevice), for the copy's own size.
        bool aspect = _aspect43;
        int fw = _frameWidth, fh = _frameHeight;
        held.SizeChanged += (_, _) =>
        {
            // Without a presentation source the DPI is unknown, so fitting waits for the next size
            // change.
            if (PresentationSource.FromVisual(held)?.CompositionTarget is not { } target)
                return;
            double dpiX = target.TransformToDevice.M11, dpiY = target.TransformToDevice.M22;
            var (dw, dh) = FitDevice((int)Math.Round(held.ActualWidth * dpiX),
                (int)Math.Round(held.ActualHeight * dpiY), fw, fh, aspect);
            image.Width = dw / dpiX;
            image.Height = dh / dpiY;
            // Centred in device pixels and rounded to whole pixels, then converted back to layout
            // units.
            image.Margin = new Thickness(
                Math.Round((held.ActualWidth * dpiX - dw) / 2) / dpiX,
                Math.Round((held.ActualHeight * dpiY - dh) / 2) / dpiY, 0, 0);
        };
        return held;
    }

    private void RaiseClosed(int exitCode)
    {
        // Guards against a second Closed when both the exit event and the HasExited check arrive.
        if (_closed) return;
        _closed = true;
        Closed?.Invoke(this, exitCode);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The render hook is attached only while loaded; OnUnloaded removes it again.
        CompositionTarget.Rendering += OnRendering;
        ReportSize();
        // ThreadPreprocessMessage sees keyboard messages before WPF routes them, which is where
        // keys are taken for the engine.
        ComponentDispatcher.ThreadPreprocessMessage += OnThreadPreprocessMessage;
        _window = Window.GetWindow(this);
        if (_window != null)
        {
            _window.Deactivated += OnWindowDeactivated;
            _window.Activated += OnWindowActivated;
            // Focus is reported on load only when the window is already active.
            if (_exclusiveInput && _window.IsActive) _module.SendFocus(true);
        }
        if (_exclusiveInput) Keyboard.Focus(this);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Cleared so that, after a later load, UpdateDirect sends the geometry again instead of
        // matching stale values.
        _directSent = default;
        if (_directWanted && !_closed) _module.SendSurface(0, 0, 0, 0, 0, 0); // park the surface
        // FreeMouse also releases held buttons and frees the raw-input buffer.
        FreeMouse();
        CompositionTarget.Rendering -= OnRendering;
        ComponentDispatcher.ThreadPreprocessMessage -= OnThreadPreprocessMessage;
        if (_window != null)
        {
            _window.Deactivated -= OnWindowDeactivated;
            _window.Activated -= OnWindowActivated;
        }
        _window = null;
        // Drops text ownership so that no other layer stays locked out of the keyboard.
        if (s_textOwner == this) s_textOwner = null;
    }

    private void SetTextInput(bool on)
    {
        // Ignored after close and when unchanged, so TextInputChanged fires only on real
        // transitions.
        if (on == _textInput || _closed) return;
        _textInput = on;
        // Turning text input on takes ownership from any other layer; turning it off clears
        // ownership only if this layer held it.
        if (on) s_textOwner = this;
        else if (s_textOwner == this) s_textOwner = null;
        TextInputChanged?.Invoke(this, on);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Ticks with no announced frame return at once; the flag is cleared before consuming, so a
        // frame that arrives during the copy sets it again.
        if (!_frameWaiting) return;
        _frameWaiting = false;
        _module.TryConsumeFrame(ref _lastFrame, (pixels, width, height, aspect) =>
        {
            // The bitmap is reallocated only when the frame size changes; Bgr32 has 4 bytes per
            // pixel, so a 640x480 frame has a stride of 2560 bytes.
            if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                _image.Source = _bitmap;
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            if (!_shownFrame)
            {
                _shownFrame = true;
                // Queued at Render priority rather than raised from inside the frame callback.
                Dispatcher.BeginInvoke(() => FirstFrame?.Invoke(this), DispatcherPriority.Render);
            }
            // The image is refitted only when the frame's size or aspect mode changes.
            if (width != _frameWidth || height != _frameHeight || aspect != _aspect43)
            {
                _frameWidth = width;
                _frameHeight = height;
                _aspect43 = aspect;
                LayoutImage();
            }
        });
    }

    /// <summary>
    /// Fires once, after the first frame has been drawn.
    /// </summary>
    public event Action<EngineHostLayer>? FirstFrame;
    private void ReportSize()
    {
        // Nothing is sent until the layer has a positive size and a presentation source.
        if (ActualWidth <= 0 || ActualHeight <= 0 ||
            PresentationSource.FromVisual(this)?.CompositionTarget is not { } target)
            return;
        Matrix m = target.TransformToDevice;
        int w = (int)Math.Round(ActualWidth * m.M11);
        int h = (int)Math.Round(ActualHeight * m.M22);
        // The scale is the horizontal DPI factor as a percentage, so a factor of 1.5 gives 150.
        int scale = (int)Math.Round(m.M11 * 100);
        if (w == _sentWidth && h == _sentHeight && scale == _sentScale) return;
        _sentWidth = w;
        _sentHeight = h;
        _sentScale = scale;
        _module.SendResize(w, h, scale);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        LayoutImage();
        ReportSize();
    }

    /// <summary>
    /// Direct surface: sends the host window handle and the image's rect in device pixels,
    /// only while this layer is the exclusive host, visible and not suspended; otherwise
    /// the surface is parked. Unchanged geometry is not re-sent.
    /// </summary>
    private void UpdateDirect()
    {
        // Does nothing until the module asks for a direct surface, and nothing after the module
        // has closed.
        if (!_directWanted || _closed) return;
        (ulong handle, int x, int y, int w, int h) wanted = default;
        // Geometry is computed only when all of these conditions hold; otherwise wanted stays
        // default, which parks the surface below.
        if (_exclusiveInput && !_suspended && IsVisible && _image.Width > 0 && _image.Height > 0 &&
            PresentationSource.FromVisual(this) is HwndSource window &&
            window.CompositionTarget is { } target &&
            window.RootVisual is { } root)
        {
            try
            {
                Matrix m = target.TransformToDevice;
                // The image rectangle is taken relative to the window's root visual and then
                // scaled to device pixels.
                Rect rect = _image.TransformToAncestor(root).TransformBounds(
                    new Rect(0, 0, _image.Width, _image.Height));
                // At a DPI factor of 1.5, an image at (10,20) units sized 400x300 gives
                // (15,30,600,450).
                wanted = ((ulong)window.Handle,
                    (int)Math.Round(rect.X * m.M11), (int)Math.Round(rect.Y * m.M22),
                    (int)Math.Round(rect.Width * m.M11), (int)Math.Round(rect.Height * m.M22));
            }
            catch (InvalidOperationException) { } // mid-teardown: not in a visual tree
        }
        // Unchanged geometry, including a surface that is still parked, sends nothing.
        if (wanted == _directSent) return;
        _directSent = wanted;
        // Mode 1 with geometry shows the surface; all zeros parks it.
        if (wanted.handle == 0 || wanted.w <= 0 || wanted.h <= 0)
            _module.SendSurface(0, 0, 0, 0, 0, 0);
        else
            _module.SendSurface(1, wanted.handle, wanted.x, wanted.y, wanted.w, wanted.h);
    }

    private void LayoutImage()
    {
        // The frame is fitted into the layer (4:3, or the frame's own aspect) and centred,
        // letterboxed rather than stretched.
        if (_frameWidth == 0 || ActualWidth <= 0 || ActualHeight <= 0 ||
            PresentationSource.FromVisual(this)?.CompositionTarget is not { } target ||
            target.RootVisual is not Visual root)
            return;
        // Work in device pixels throughout: a fit expressed in typographic units would
        // land between device pixels at fractional DPI and show the nearest-neighbour
        // scaling as dropped rows on one side.
        Matrix m = target.TransformToDevice;
        double dpiX = m.M11, dpiY = m.M22;
        var (w, h) = FitDevice((int)Math.Round(ActualWidth * dpiX),
            (int)Math.Round(ActualHeight * dpiY), _frameWidth, _frameHeight, _aspect43);
        // A zero fit from FitDevice leaves the previous layout in place.
        if (w <= 0 || h <= 0) return;
        Point origin;
        // The layer's origin relative to the root lets rounding be done on absolute device
        // positions.
        try { origin = TransformToAncestor(root).Transform(new Point(0, 0)); }
        catch (InvalidOperationException) { return; } // not currently in a visual tree
        double ox = origin.X * dpiX, oy = origin.Y * dpiY;
        // The image's absolute left edge is rounded to a device pixel and the origin subtracted:
        // with ox 10.5, a layer 801 device pixels wide and w 800, Math.Round(11) - 10.5 gives a
        // left of 0.5.
        double left = Math.Round(ox + (ActualWidth * dpiX - w) / 2) - ox;
        double top = Math.Round(oy + (ActualHeight * dpiY - h) / 2) - oy;
        var margin = new Thickness(left / dpiX, top / dpiY, 0, 0);
        double width = w / dpiX, height = h / dpiY;
        // LayoutUpdated calls this on every pass, so only what changed is set.
        if (_image.Width != width) _image.Width = width;
        if (_image.Height != height) _image.Height = height;
        if (_image.Margin != margin) _image.Margin = margin;
    }

    private static (int w, int h) FitDevice(int availW, int availH, int frameW, int frameH, bool aspect43)
    {
        // Long values keep the cross products below from overflowing int.
        long aspectW = aspect43 ? 4 : frameW;
        long aspectH = aspect43 ? 3 : frameH;
        // Any non-positive input gives (0,0), which callers treat as nothing to lay out.
        if (availW <= 0 || availH <= 0 || aspectW <= 0 || aspectH <= 0) return (0, 0);
        // The cross-multiplication compares availW/availH with aspectW/aspectH: for 1000x1000 at
        // 4:3, 3000 <= 4000 gives (1000,750); for 1600x900, 4800 > 3600 gives (1200,900).
        if (availW * aspectH <= availH * aspectW) return (availW, (int)(availW * aspectH / aspectW));
        return ((int)(availH * aspectW / aspectH), availH);
    }

    private void OnThreadPreprocessMessage(ref MSG msg, ref bool handled)
    {
        // Characters are taken only when this layer owns text input, is visible, is not suspended
        // and the message targets its window.
        if (msg.message is WM_CHAR or WM_DEADCHAR)
        {
            // Text input owned by this layer goes to the engine as characters.
            if (_textInput && s_textOwner == this && IsVisible && !_suspended &&
                PresentationSource.FromVisual(this) is HwndSource source && source.Handle == msg.hwnd)
            {
                char ch = (char)msg.wParam.ToInt64();
                // Control characters below space and DEL are dropped, and dead characters are
                // swallowed without being sent.
                if (msg.message == WM_CHAR && ch >= 0x20 && ch != 0x7F)
                    _module.SendText(ch);
                handled = true;
            }
            return; // not ours: left untouched
        }

        bool down;
        switch (msg.message)
        {
            case WM_KEYDOWN:
            case WM_SYSKEYDOWN:
                down = true;
                break;
            case WM_KEYUP:
            case WM_SYSKEYUP:
                down = false;
                break;
            default:
                return;
        }
        // Bits 16 to 23 of lParam hold the scan code, and bit 24 is the extended-key flag.
        long lp = msg.lParam.ToInt64();
        int vk = (int)msg.wParam.ToInt64();
        int scan = (int)((lp >> 16) & 0xFF);
        bool extended = ((lp >> 24) & 1) != 0;
        (int, bool, int) key = (scan, extended, vk);
        // Messages addressed to other windows on this thread are not taken.
        bool toThisModule = PresentationSource.FromVisual(this) is HwndSource hs && hs.Handle == msg.hwnd;
        if (down)
        {
            // A press is taken only under all of these conditions; a release is matched against
            // _held instead, so it is forwarded even if focus moved after the press.
            if (!(CapturesKeyboard && IsVisible && !_suspended && toThisModule && _window?.IsActive == true))
                return;
            // Alt+Enter is left to the host window.
            if (vk == VK_RETURN && msg.message == WM_SYSKEYDOWN)
                return;
            // Paste shortcuts apply only to plain key-downs without Alt while this layer owns text
            // input.
            if (_textInput && s_textOwner == this && msg.message == WM_KEYDOWN && !Down(VK_MENU))
            {
                // Paste shortcuts deliver the clipboard in one piece.
                if ((vk == VK_V && Down(VK_CONTROL) && !Down(VK_SHIFT)) ||
                    (vk == VK_INSERT && Down(VK_SHIFT) && !Down(VK_CONTROL)))
                {
                    PasteFromClipboard();
                    handled = true;
                    return;
                }
            }
            // An auto-repeated key-down leaves the set unchanged but is still forwarded.
            _held.Add(key);
        }
        else if (!_held.Remove(key))
        {
            return;
        }
        // Releases not recorded in _held returned above, so they are left to WPF.
        _module.SendKey(scan, extended, vk, down);
        // Text input also needs the translated characters.
        if (down && _textInput && msg.message == WM_KEYDOWN)
            TranslateMessage(ref msg); // queues the WM_CHARs
        handled = true; // consumed
    }

    /// <summary>
    /// Clipboard text into the engine in one message.
    /// </summary>
    public void PasteFromClipboard()
    {
        if (!_textInput || _closed) return;
        string? text = null;
        // Any exception from clipboard access is swallowed, leaving text null so nothing is sent.
        try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
        if (!string.IsNullOrEmpty(text))
            _module.SendPaste(text!);
    }

    private void ReleaseHeldKeys()
    {
        // Each recorded key is released to the engine before the set is emptied.
        foreach (var (scan, extended, vk) in _held)
            _module.SendKey(scan, extended, vk, false);
        _held.Clear();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Releases keys and buttons so the engine does not keep them down while the window lacks
        // input.
        ReleaseHeldKeys();
        MouseLost();
        if (_exclusiveInput) _module.SendFocus(false);
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // A suspended layer stays inactive; Suspend(false) restores focus and capture itself.
        if (_suspended) return;
        if (_exclusiveInput) _module.SendFocus(true);
        MouseRegained();
    }

    public int MouseMode => _mouseMode;

    private void InitMouse()
    {
        _module.MouseModeChanged += mode => Dispatcher.BeginInvoke(() => SetMouseMode(mode));
        MouseMove += OnLayerMouseMove;
        MouseDown += OnLayerMouseDown;
        MouseUp += OnLayerMouseUp;
        MouseWheel += OnLayerMouseWheel;
        MouseLeave += (_, _) =>
        {
            // Leaving with no button held: report the last point as outside the frame.
            if (_mouseMode is 1 or 2 && _buttonsHeld == 0)
                SendPos(_lastPos.x == int.MinValue ? 0 : _lastPos.x, _lastPos.y, false);
        };
        // Re-clips the cursor when the layer is resized while captured.
        SizeChanged += (_, _) => ClipToLayer();
    }

    public event Action<EngineHostLayer>? PointerLeftWindow;

    /// <summary>
    /// True while an external drag is in flight; pointer moves are then not forwarded.
    /// </summary>
    private bool _externalDrag;
    /// <summary>
    /// True in absolute modes when the left button is held, no external drag is running and
    /// PointerOutsideWindow reports the pointer outside the window.
    /// </summary>
    public bool LeftHeldOutsideWindow() =>
        _mouseMode is 1 or 2 && !_externalDrag && (_buttonsHeld & 1) != 0 &&
        TERMinator.Windows.RainwireWm.RainwireFileDrops.PointerOutsideWindow(this);

    /// <summary>
    /// An external drag is in flight: the mouse capture is released so the pointer can
    /// reach the drop target.
    /// </summary>
    public void BeginExternalDrag()
    {
        _externalDrag = true;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    public void EndExternalDrag()
    {
        _externalDrag = false;
        // With left still held, the engine receives a release at the last reported point, sent as
        // outside the frame.
        if ((_buttonsHeld & 1) == 0) return;
        _buttonsHeld &= ~1;
        int x = _lastPos.x == int.MinValue ? 0 : _lastPos.x, y = _lastPos.y;
        SendPos(x, y, false);
        _module.SendMouseButton(1, false);
    }

    /// <summary>A drag point mapped to engine frame pixels (0,0 = top-left), for the drop path.</summary>
    public bool FramePoint(DragEventArgs e, out int x, out int y)
    {
        x = y = 0;
        if (_frameWidth <= 0 || _frameHeight <= 0 || _image.ActualWidth <= 0 || _image.ActualHeight <= 0) return false;
        Point p = e.GetPosition(_image);
        // Scales image units to frame pixels: with an image 800 units wide and a frame 320 pixels
        // wide, p.X 400 maps to 160.
        double fx = p.X * _frameWidth / _image.ActualWidth, fy = p.Y * _frameHeight / _image.ActualHeight;
        // Unlike ToFrame, points outside the frame are rejected rather than clamped.
        if (fx < 0 || fy < 0 || fx >= _frameWidth || fy >= _frameHeight) return false;
        x = (int)fx;
        y = (int)fy;
        return true;
    }

    private void SetMouseMode(int mode)
    {
        if (mode == _mouseMode || _closed) return;
        // Capture and held buttons from the previous mode are released before switching modes.
        ReleaseMouse();
        ReleasePointerButtons();
        _mouseMode = mode;
        // A non-exclusive layer becomes hit-testable only while a mouse mode is active.
        IsHitTestVisible = _exclusiveInput || mode != 0;
        Cursor = mode is 2 or 3 ? System.Windows.Input.Cursors.None : null;
        // Resets deduplication so the first report in the new mode is sent.
        _lastPos = (int.MinValue, 0, false, 0);
        // Relative mode chosen while the pointer is already over the layer captures at once.
        if (mode == 3 && _exclusiveInput && IsMouseOver)
            CaptureRelative();
    }

    private bool ToFrame(MouseEventArgs e, out int x, out int y, out bool over)
    {
        x = y = 0;
        over = false;
        if (_frameWidth <= 0 || _frameHeight <= 0 || _image.ActualWidth <= 0 || _image.ActualHeight <= 0)
            return false;
        Point p = e.GetPosition(_image);
        double fx = p.X * _frameWidth / _image.ActualWidth;
        double fy = p.Y * _frameHeight / _image.ActualHeight;
        // Points outside the image are clamped to an edge pixel and flagged: for a 320x200 frame,
        // fx -3.2 gives x 0 with over false.
        over = fx >= 0 && fy >= 0 && fx < _frameWidth && fy < _frameHeight;
        x = Math.Clamp((int)Math.Floor(fx), 0, _frameWidth - 1);
        y = Math.Clamp((int)Math.Floor(fy), 0, _frameHeight - 1);
        return true;
    }

    private void SendPos(int x, int y, bool over)
    {
        // Because the button mask is part of the comparison, a press at an unchanged point still
        // produces a report.
        var pos = (x, y, over, _buttonsHeld);
        if (pos == _lastPos) return;
        _lastPos = pos;
        _module.SendMousePos(x, y, over, _buttonsHeld);
    }

    /// <summary>
    /// Numbers 4 and 5 are left free for the wheel clicks sent by SendWheel.
    /// </summary>
    private static int ButtonNumber(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 3,
        MouseButton.XButton1 => 6,
        _ => 7,
    };

    private static int HeldBit(int button) => button switch
    {
        1 => 1,
        2 => 2,
        3 => 4,
        _ => 0, // wheel/back/forward: no toggle bit
    };

    private void OnLayerMouseMove(object sender, MouseEventArgs e)
    {
        if (_mouseMode is not (1 or 2) || _externalDrag) return; // 3 = captured, see RawInputHook
        if (ToFrame(e, out int x, out int y, out bool over))
            SendPos(x, y, over);
        e.Handled = true;
        // While the left button is held, PointerLeftWindow fires each time a move lands outside
        // the window.
        if ((_buttonsHeld & 1) != 0 && PointerLeftWindow != null &&
            TERMinator.Windows.RainwireWm.RainwireFileDrops.PointerOutsideWindow(this))
            PointerLeftWindow(this);
    }

    private void OnLayerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_exclusiveInput) Keyboard.Focus(this); // keys follow the last clicked layer
        switch (_mouseMode)
        {
            case 1:
            case 2:
                if (!ToFrame(e, out int x, out int y, out bool over)) return;
                // The first report carries the old mask; the report after the press carries the
                // new one, and for X buttons, which have no bit, the second call is skipped.
                SendPos(x, y, over);
                int press = ButtonNumber(e.ChangedButton);
                _buttonsHeld |= HeldBit(press);
                _module.SendMouseButton(press, true);
                SendPos(x, y, over);
                // Keep the pointer captured for the whole press.
                CaptureMouse();
                e.Handled = true;
                break;
            case 3:
                if (!_captured) CaptureRelative();
                e.Handled = true;
                break;
        }
    }

    private void OnLayerMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_mouseMode == 3)
        {
            e.Handled = true; // captured mode tracks buttons via raw input
            return;
        }
        if (_mouseMode is not (1 or 2)) return;
        int button = ButtonNumber(e.ChangedButton);
        int bit = HeldBit(button);
        // An up whose down was not seen here is ignored; X buttons have bit 0, so their up is
        // forwarded and the mask is unchanged.
        if (bit != 0 && (_buttonsHeld & bit) == 0) return; // press was not seen here
        _buttonsHeld &= ~bit;
        if (ToFrame(e, out int x, out int y, out bool over))
            SendPos(x, y, over);
        _module.SendMouseButton(button, false);
        // Capture ends only when no tracked button remains held.
        if (_buttonsHeld == 0 && IsMouseCaptured) ReleaseMouseCapture();
        e.Handled = true;
    }

    private void OnLayerMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_mouseMode is not (1 or 2)) return;
        if (ToFrame(e, out int x, out int y, out bool over))
            SendPos(x, y, over);
        SendWheel(e.Delta);
        e.Handled = true;
    }

    private void SendWheel(int delta)
    {
        _wheelRemainder += delta;
        // Whole notches become a click of button 4 for positive deltas or 5 for negative ones:
        // deltas 60 then 90 total 150, giving one click of 4 and a remainder of 30.
        while (Math.Abs(_wheelRemainder) >= 120)
        {
            int button = _wheelRemainder > 0 ? 4 : 5;
            _module.SendMouseButton(button, true);
            _module.SendMouseButton(button, false);
            _wheelRemainder -= Math.Sign(_wheelRemainder) * 120;
        }
    }

    private void ReleaseMouse()
    {
        if (!_captured) return;
        _captured = false;
        // Lifts the clip, unregisters the raw mouse, unhooks and releases capture, then releases
        // every button raw input reported down.
        ClipCursorOff(nint.Zero);
        var release = new RAWINPUTDEVICE { UsagePage = 1, Usage = 2, Flags = RIDEV_REMOVE, Target = 0 };
        RegisterRawInputDevices(new[] { release }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        _rawSource?.RemoveHook(RawInputHook);
        _rawSource = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        foreach (int button in _capturedButtons)
            _module.SendMouseButton(button, false);
        _capturedButtons.Clear();
    }

    private void ReleasePointerButtons()
    {
        // Only left, middle and right are tracked in the mask, so only those receive a release
        // here.
        foreach (int button in new[] { 1, 2, 3 })
            if ((_buttonsHeld & HeldBit(button)) != 0)
                _module.SendMouseButton(button, false);
        _buttonsHeld = 0;
        _wheelRemainder = 0;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    private void CaptureRelative()
    {
        // Needs mode 3, an active window, visibility and an HwndSource; otherwise capture waits
        // for a later click or activation.
        if (_captured || _mouseMode != 3) return;
        if (_window is not { IsActive: true } || !IsVisible) return;
        if (PresentationSource.FromVisual(this) is not HwndSource source) return;
        // Usage page 1 with usage 2 is the HID generic-desktop mouse; Target sends WM_INPUT to
        // this window.
        var device = new RAWINPUTDEVICE { UsagePage = 1, Usage = 2, Flags = 0, Target = source.Handle };
        // On failure nothing is hooked and _captured stays false.
        if (!RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            return;
        _rawSource = source;
        source.AddHook(RawInputHook);
        _captured = true;
        CaptureMouse();
        ClipToLayer();
    }

    // Keeps the cursor inside the layer while captured.
    private void ClipToLayer()
    {
        if (!_captured || ActualWidth <= 0 || ActualHeight <= 0 ||
            PresentationSource.FromVisual(this) == null) return;
        // Ceiling on the top-left and floor on the bottom-right keep the clip rectangle inside the
        // layer on whole pixels.
        Point topLeft = PointToScreen(new Point(0, 0));
        Point bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));
        var rect = new RECT
        {
            Left = (int)Math.Ceiling(topLeft.X),
            Top = (int)Math.Ceiling(topLeft.Y),
            Right = (int)Math.Floor(bottomRight.X),
            Bottom = (int)Math.Floor(bottomRight.Y),
        };
        ClipCursor(ref rect);
    }

    private nint RawInputHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_INPUT || !_captured) return nint.Zero;
        // RAWINPUTHEADER holds two 32-bit fields and two pointer-sized ones, 24 bytes in a 64-bit
        // process.
        uint headerSize = (uint)(8 + 2 * nint.Size); // RAWINPUTHEADER
        uint size = 0;
        GetRawInputData(lParam, RID_INPUT, 0, ref size, headerSize);
        if (size == 0) return nint.Zero;
        // The buffer only grows; smaller packets reuse it.
        if (size > _rawBufferSize)
        {
            if (_rawBuffer != 0) Marshal.FreeHGlobal(_rawBuffer);
            _rawBuffer = Marshal.AllocHGlobal((int)size);
            _rawBufferSize = size;
        }
        if (GetRawInputData(lParam, RID_INPUT, _rawBuffer, ref size, headerSize) != size) return nint.Zero;
        // The header's first field is the input type, and 0 denotes a mouse.
        if (Marshal.ReadInt32(_rawBuffer) != 0) return nint.Zero; // RIM_TYPEMOUSE
        nint mouse = _rawBuffer + (int)headerSize;
        // RAWMOUSE offsets: usFlags at 0, usButtonFlags at 4, the signed wheel delta in
        // usButtonData at 6, lLastX at 12, lLastY at 16.
        ushort flags = (ushort)Marshal.ReadInt16(mouse, 0);
        ushort buttonFlags = (ushort)Marshal.ReadInt16(mouse, 4);
        short wheelDelta = Marshal.ReadInt16(mouse, 6);
        int lastX = Marshal.ReadInt32(mouse, 12);
        int lastY = Marshal.ReadInt32(mouse, 16);

        // Only relative motion is forwarded; absolute packets and zero moves are skipped.
        if ((flags & MOUSE_MOVE_ABSOLUTE) == 0 && (lastX != 0 || lastY != 0))
            _module.SendMouseMove(lastX, lastY);
        foreach (var (down, up, button) in RawButtons)
        {
            // Adding to and removing from the set turn repeated downs and unmatched ups into
            // no-ops.
            if ((buttonFlags & down) != 0 && _capturedButtons.Add(button))
                _module.SendMouseButton(button, true);
            if ((buttonFlags & up) != 0 && _capturedButtons.Remove(button))
                _module.SendMouseButton(button, false);
        }
        if ((buttonFlags & RI_MOUSE_WHEEL) != 0)
            SendWheel(wheelDelta);
        // handled stays false, so the message continues through the window's normal processing.
        return nint.Zero;
    }

    private void MouseLost()
    {
        ReleaseMouse();
        ReleasePointerButtons();
    }

    private void MouseRegained()
    {
        // Relative capture is re-taken only in mode 3 for an exclusive layer with the pointer over
        // it.
        if (_mouseMode == 3 && _exclusiveInput && IsMouseOver) CaptureRelative();
    }

    private void FreeMouse()
    {
        MouseLost();
        // The buffer is freed once here; the hook is already detached by MouseLost, so nothing
        // reads it afterwards.
        if (_rawBuffer != nint.Zero)
        {
            Marshal.FreeHGlobal(_rawBuffer);
            _rawBuffer = nint.Zero;
            _rawBufferSize = 0;
        }
    }
}
