using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Controls;

/// <summary>
/// Hosts an engine module's surface and input. Frames are composited here through a
/// <see cref="WriteableBitmap"/>; keys come from the window (see <see cref="HandleKey"/>),
/// typed text and the mouse from this control's own events.
/// </summary>
public sealed class EngineHostLayer : Panel
{
    /// <summary>
    /// The layer whose module currently takes text input: while set, only it captures the keyboard.
    /// </summary>
    private static EngineHostLayer? s_textOwner;

    private static readonly Cursor NoCursor = new(StandardCursorType.None);

    private int _mouseMode;
    /// <summary>
    /// Mode 3's pointer: captured to this layer, its moves go out as relative motion from
    /// _relativeFrom.
    /// </summary>
    private IPointer? _captured;
    private Point _relativeFrom;
    /// <summary>The pointer captured for a press in modes 1 and 2.</summary>
    private IPointer? _pressPointer;
    private int _buttonsHeld;
    private int _wheelRemainder;

    public event Action<EngineHostLayer, int>? Closed;
    public event Action<EngineHostLayer, bool>? TextInputChanged;
    public bool TextInputOn => _textInput;

    /// <summary>
    /// When a layer owns text input, only that layer takes keys. Otherwise every exclusive layer
    /// does.
    /// </summary>
    private bool CapturesKeyboard => s_textOwner != null ? s_textOwner == this : _exclusiveInput;

    /// <summary>
    /// Suspends the layer: while on, held keys and the mouse are released and the engine
    /// loses focus; when off, text ownership and focus come back.
    /// </summary>
    public void Suspend(bool on)
    {
        if (on == _suspended) return;
        _suspended = on;
        if (on)
        {
            ReleaseHeldKeys();
            MouseLost();
            if (s_textOwner == this) s_textOwner = null;
            if (_exclusiveInput) _module.SendFocus(false);
        }
        else
        {
            // Ownership is taken back only if no other layer claimed text input meanwhile.
            if (_textInput && s_textOwner == null) s_textOwner = this;
            if (_exclusiveInput && _window?.IsActive == true) _module.SendFocus(true);
            if (Focusable) Focus();
        }
    }

    private readonly EngineModuleHost _module;
    private readonly bool _exclusiveInput;
    private bool _textInput;
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly HashSet<(int scan, bool extended, int vk)> _held = new();
    private readonly HashSet<int> _capturedButtons = new();
    private int _sentWidth, _sentHeight, _sentScale;
    private WriteableBitmap? _bitmap;
    private long _lastFrame;
    private bool _aspect43 = true;
    private int _frameWidth, _frameHeight;
    private volatile bool _frameWaiting;
    private WindowBase? _window;
    private bool _suspended;
    private bool _closed;
    private bool _shownFrame;
    /// <summary>
    /// x = int.MinValue marks "no position sent yet". Readers substitute 0 for x.
    /// </summary>
    private (int x, int y, bool over, int buttons) _lastPos = (int.MinValue, 0, false, 0);

    /// <summary>
    /// `exclusiveInput` false: the layer is neither focusable nor hit-testable and sends
    /// no engine focus, until its module asks for text or the mouse.
    /// </summary>
    public EngineHostLayer(EngineModuleHost module, bool exclusiveInput = true)
    {
        _module = module;
        _exclusiveInput = exclusiveInput;
        Background = Brushes.Black;
        Focusable = exclusiveInput;
        IsHitTestVisible = exclusiveInput;
        FocusAdorner = null;
        ClipToBounds = true;
        RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.None);
        _image.HorizontalAlignment = HorizontalAlignment.Left;
        _image.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(_image);

        // Raised on the reader thread. One post takes whatever frame is newest when it runs, so
        // frames that arrive meanwhile need no post of their own.
        _module.FrameArrived += () =>
        {
            if (_frameWaiting) return;
            _frameWaiting = true;
            Dispatcher.UIThread.Post(OnRendering, DispatcherPriority.Render);
        };
        _module.TextInputChanged += on => Dispatcher.UIThread.Post(() => SetTextInput(on));
        _module.Exited += code => Dispatcher.UIThread.Post(() => RaiseClosed(code));
        // An exit before the handler was attached would otherwise go unseen. If both paths post,
        // RaiseClosed lets only the first through.
        if (_module.HasExited)
            Dispatcher.UIThread.Post(() => RaiseClosed(_module.ExitCode));

        SizeChanged += (_, _) => { LayoutImage(); ReportSize(); };
        // LayoutUpdated runs on every layout pass; LayoutImage returns early when nothing changed.
        LayoutUpdated += (_, _) => LayoutImage();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        TextInput += OnTextInput;
        InitMouse();
    }

    /// <summary>A frozen copy of the current frame, laid out like this layer, for showing elsewhere.</summary>
    public Control? HeldSnapshot()
    {
        if (_bitmap == null || _frameWidth <= 0) return null;
        Bitmap frozen;
        using (var source = _bitmap.Lock())
            frozen = new Bitmap(source.Format, AlphaFormat.Opaque, source.Address, source.Size,
                source.Dpi, source.RowBytes);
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
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
        var held = new Panel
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
            if (TopLevel.GetTopLevel(held) is not { } top)
                return;
            double scale = top.RenderScaling;
            var (dw, dh) = FitDevice((int)Math.Round(held.Bounds.Width * scale),
                (int)Math.Round(held.Bounds.Height * scale), fw, fh, aspect);
            image.Width = dw / scale;
            image.Height = dh / scale;
            image.Margin = new Thickness(
                Math.Round((held.Bounds.Width * scale - dw) / 2) / scale,
                Math.Round((held.Bounds.Height * scale - dh) / 2) / scale, 0, 0);
        };
        return held;
    }

    private void RaiseClosed(int exitCode)
    {
        // Closed fires at most once per layer.
        if (_closed) return;
        _closed = true;
        Closed?.Invoke(this, exitCode);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        ReportSize();
        _window = TopLevel.GetTopLevel(this) as WindowBase;
        if (_window != null)
        {
            _window.Deactivated += OnWindowDeactivated;
            _window.Activated += OnWindowActivated;
            _window.ScalingChanged += OnScalingChanged;
            if (_exclusiveInput && _window.IsActive) _module.SendFocus(true);
        }
        if (_exclusiveInput) Focus();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        MouseLost();
        if (_window != null)
        {
            _window.Deactivated -= OnWindowDeactivated;
            _window.Activated -= OnWindowActivated;
            _window.ScalingChanged -= OnScalingChanged;
        }
        _window = null;
        if (s_textOwner == this) s_textOwner = null;
    }

    private void SetTextInput(bool on)
    {
        if (on == _textInput || _closed) return;
        _textInput = on;
        // Typed text reaches only the focused control, so a layer taking text takes the focus.
        Focusable = _exclusiveInput || on;
        if (on)
        {
            s_textOwner = this;
            Focus();
        }
        else if (s_textOwner == this) s_textOwner = null;
        TextInputChanged?.Invoke(this, on);
    }

    private void OnRendering()
    {
        // The flag is cleared before consuming, so a frame arriving during the copy posts again
        // and is picked up by that post.
        if (!_frameWaiting) return;
        _frameWaiting = false;
        _module.TryConsumeFrame(ref _lastFrame, (pixels, width, height, aspect) =>
        {
            if (_bitmap == null || _bitmap.PixelSize.Width != width || _bitmap.PixelSize.Height != height)
            {
                // Recreated only when the frame size changes. A frame pixel is 4 bytes, blue
                // first, and its fourth byte is unused.
                _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Opaque);
                _image.Source = _bitmap;
            }
            // Row by row, as the bitmap's rows may be wider than the frame's width*4.
            using (var target = _bitmap.Lock())
                for (int row = 0; row < height; row++)
                    Marshal.Copy(pixels, row * width * 4, target.Address + row * target.RowBytes, width * 4);
            _image.InvalidateVisual();
            if (!_shownFrame)
            {
                _shownFrame = true;
                Dispatcher.UIThread.Post(() => FirstFrame?.Invoke(this), DispatcherPriority.Render);
            }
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
        if (Bounds.Width <= 0 || Bounds.Height <= 0 || TopLevel.GetTopLevel(this) is not { } top)
            return;
        double scaling = top.RenderScaling;
        int w = (int)Math.Round(Bounds.Width * scaling);
        int h = (int)Math.Round(Bounds.Height * scaling);
        // The scale is a percentage: a render scaling of 1.5 is sent as 150. Unchanged values
        // are not re-sent.
        int scale = (int)Math.Round(scaling * 100);
        if (w == _sentWidth && h == _sentHeight && scale == _sentScale) return;
        _sentWidth = w;
        _sentHeight = h;
        _sentScale = scale;
        _module.SendResize(w, h, scale);
    }

    private void OnScalingChanged(object? sender, EventArgs e)
    {
        LayoutImage();
        ReportSize();
    }

    private void LayoutImage()
    {
        // The frame is fitted into the layer (4:3, or the frame's own aspect) and centred,
        // letterboxed rather than stretched.
        if (_frameWidth == 0 || Bounds.Width <= 0 || Bounds.Height <= 0 ||
            TopLevel.GetTopLevel(this) is not { } root)
            return;
        // Work in device pixels throughout: a fit expressed in layout units would
        // land between device pixels at fractional scaling and show the nearest-neighbour
        // scaling as dropped rows on one side.
        double scale = root.RenderScaling;
        var (w, h) = FitDevice((int)Math.Round(Bounds.Width * scale),
            (int)Math.Round(Bounds.Height * scale), _frameWidth, _frameHeight, _aspect43);
        if (w <= 0 || h <= 0) return;
        // Null when not currently in the window's visual tree.
        if (this.TranslatePoint(new Point(0, 0), root) is not { } origin) return;
        double ox = origin.X * scale, oy = origin.Y * scale;
        // Rounding the absolute device position, not the offset inside the layer, puts the image's
        // left edge on a whole device pixel wherever the layer itself sits. Example: origin 10.5,
        // spare width 485: 10.5 + 242.5 = 253, so left = 242.5.
        double left = Math.Round(ox + (Bounds.Width * scale - w) / 2) - ox;
        double top = Math.Round(oy + (Bounds.Height * scale - h) / 2) - oy;
        var margin = new Thickness(left / scale, top / scale, 0, 0);
        double width = w / scale, height = h / scale;
        // LayoutUpdated calls this on every pass, so only what changed is set.
        if (_image.Width != width) _image.Width = width;
        if (_image.Height != height) _image.Height = height;
        if (_image.Margin != margin) _image.Margin = margin;
    }

    /// <summary>
    /// Returns the largest size with the wanted aspect that fits the available device pixels, or
    /// (0,0) if any input is zero or negative. Example: 1920x1080 at 4:3 gives 1920*3 = 5760 &gt;
    /// 1080*4 = 4320, so height is the limit and the result is (1440, 1080).
    /// </summary>
    private static (int w, int h) FitDevice(int availW, int availH, int frameW, int frameH, bool aspect43)
    {
        // long keeps the cross-products below from overflowing when a frame's own size is used as
        // the aspect.
        long aspectW = aspect43 ? 4 : frameW;
        long aspectH = aspect43 ? 3 : frameH;
        if (availW <= 0 || availH <= 0 || aspectW <= 0 || aspectH <= 0) return (0, 0);
        // The width is the limit when availW/availH <= aspectW/aspectH. Integer division rounds
        // the other side down, so the result never exceeds the available area.
        if (availW * aspectH <= availH * aspectW) return (availW, (int)(availW * aspectH / aspectW));
        return ((int)(availH * aspectW / aspectH), availH);
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Text input owned by this layer goes to the engine as characters. Control characters
        // and DEL are swallowed but still marked handled.
        if (!_textInput || s_textOwner != this || !IsEffectivelyVisible || _suspended || e.Text is null)
            return;
        foreach (char ch in e.Text)
            if (ch >= 0x20 && ch != 0x7F)
                _module.SendText(ch);
        e.Handled = true;
    }

    /// <summary>
    /// A key the window hands over while the trace owns the keyboard. Key-downs are taken only
    /// when this layer has the keyboard; key-ups skip that test, so a key pressed here is always
    /// let up in the engine. Typed text follows separately, as text input.
    /// </summary>
    public void HandleKey(KeyEventArgs e, bool down)
    {
        // Keys with no PC equivalent (media keys and the like) are not forwarded.
        if (PhysicalKeyMap.Lookup(e) is not { } pc) return;
        // Stored with the scan code and extended flag so that left and right variants are
        // tracked apart.
        var key = (pc.Scan, pc.Extended, pc.Vk);
        if (down)
        {
            if (!(CapturesKeyboard && IsEffectivelyVisible && !_suspended))
                return;
            // Alt combinations are never treated as paste shortcuts.
            var mods = e.KeyModifiers;
            if (_textInput && s_textOwner == this && (mods & KeyModifiers.Alt) == 0)
            {
                bool control = (mods & KeyModifiers.Control) != 0, shift = (mods & KeyModifiers.Shift) != 0;
                // Paste shortcuts deliver the clipboard in one piece.
                if ((e.Key == Key.V && control && !shift) || (e.Key == Key.Insert && shift && !control))
                {
                    // The V or Insert press never enters _held, so its key-up is dropped too and
                    // the engine never sees the key.
                    PasteFromClipboard();
                    return;
                }
            }
            // Auto-repeat downs are already in the set and are still forwarded below.
            _held.Add(key);
        }
        else if (!_held.Remove(key))
        {
            return;
        }
        _module.SendKey(pc.Scan, pc.Extended, pc.Vk, down);
    }

    /// <summary>
    /// Clipboard text into the engine in one message.
    /// </summary>
    public async void PasteFromClipboard()
    {
        if (!_textInput || _closed) return;
        string? text = null;
        // The clipboard can be missing or fail to read. The paste is then skipped.
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                text = await clipboard.GetTextAsync();
        }
        catch { }
        if (!string.IsNullOrEmpty(text))
            _module.SendPaste(text);
    }

    private void ReleaseHeldKeys()
    {
        foreach (var (scan, extended, vk) in _held)
            _module.SendKey(scan, extended, vk, false);
        _held.Clear();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        ReleaseHeldKeys();
        MouseLost();
        if (_exclusiveInput) _module.SendFocus(false);
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (_suspended) return;
        if (_exclusiveInput) _module.SendFocus(true);
    }

    private void InitMouse()
    {
        _module.MouseModeChanged += mode => Dispatcher.UIThread.Post(() => SetMouseMode(mode));
        PointerMoved += OnLayerMouseMove;
        PointerPressed += OnLayerMouseDown;
        PointerReleased += OnLayerMouseUp;
        PointerWheelChanged += OnLayerMouseWheel;
        PointerExited += (_, _) =>
        {
            // Leaving with no button held: report the last point as outside the frame.
            if (_mouseMode is 1 or 2 && _buttonsHeld == 0)
                SendPos(_lastPos.x == int.MinValue ? 0 : _lastPos.x, _lastPos.y, false);
        };
    }

    /// <summary>A window point mapped to engine frame pixels (0,0 = top-left), for the drop path.</summary>
    public bool FramePoint(Visual root, Point p, out int x, out int y)
    {
        x = y = 0;
        if (_frameWidth <= 0 || _frameHeight <= 0 || _image.Bounds.Width <= 0 || _image.Bounds.Height <= 0
            || root.TranslatePoint(p, _image) is not { } at) return false;
        double fx = at.X * _frameWidth / _image.Bounds.Width, fy = at.Y * _frameHeight / _image.Bounds.Height;
        // Unlike ToFrame, a point outside the frame is rejected rather than clamped.
        if (fx < 0 || fy < 0 || fx >= _frameWidth || fy >= _frameHeight) return false;
        x = (int)fx;
        y = (int)fy;
        return true;
    }

    private void SetMouseMode(int mode)
    {
        if (mode == _mouseMode || _closed) return;
        // Buttons and capture from the old mode are let up before switching, so the engine is not
        // left with buttons held.
        MouseLost();
        _mouseMode = mode;
        // A non-exclusive layer takes mouse hits only while the module wants the mouse.
        IsHitTestVisible = _exclusiveInput || mode != 0;
        // Modes 2 and 3 hide the pointer over the layer.
        Cursor = mode is 2 or 3 ? NoCursor : null;
        _lastPos = (int.MinValue, 0, false, 0);
    }

    private bool ToFrame(PointerEventArgs e, out int x, out int y, out bool over)
    {
        x = y = 0;
        over = false;
        if (_frameWidth <= 0 || _frameHeight <= 0 || _image.Bounds.Width <= 0 || _image.Bounds.Height <= 0)
            return false;
        Point p = e.GetPosition(_image);
        double fx = p.X * _frameWidth / _image.Bounds.Width;
        double fy = p.Y * _frameHeight / _image.Bounds.Height;
        over = fx >= 0 && fy >= 0 && fx < _frameWidth && fy < _frameHeight;
        // Coordinates are clamped to the frame edge while `over` reports whether the point really
        // lies inside. A held drag off the frame keeps sending edge positions.
        x = Math.Clamp((int)Math.Floor(fx), 0, _frameWidth - 1);
        y = Math.Clamp((int)Math.Floor(fy), 0, _frameHeight - 1);
        return true;
    }

    private void SendPos(int x, int y, bool over)
    {
        var pos = (x, y, over, _buttonsHeld);
        if (pos == _lastPos) return;
        _lastPos = pos;
        _module.SendMousePos(x, y, over, _buttonsHeld);
    }

    private static int ButtonNumber(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 3,
        MouseButton.XButton1 => 6,
        _ => 7,
    };

    /// <summary>
    /// Only left (1), middle (2) and right (4) have bits in _buttonsHeld. The extra buttons have
    /// none, so their releases are never filtered.
    /// </summary>
    private static int HeldBit(int button) => button switch
    {
        1 => 1,
        2 => 2,
        3 => 4,
        _ => 0, // wheel/back/forward: no toggle bit
    };

    private void OnLayerMouseMove(object? sender, PointerEventArgs e)
    {
        if (_mouseMode == 3)
        {
            // Captured: motion goes out relative to the last point seen.
            if (_captured != e.Pointer) return;
            var at = e.GetPosition(this);
            int dx = (int)Math.Round(at.X - _relativeFrom.X), dy = (int)Math.Round(at.Y - _relativeFrom.Y);
            if (dx == 0 && dy == 0) return;
            _relativeFrom = new Point(_relativeFrom.X + dx, _relativeFrom.Y + dy);
            _module.SendMouseMove(dx, dy);
            e.Handled = true;
            return;
        }
        if (_mouseMode is not (1 or 2)) return;
        if (ToFrame(e, out int x, out int y, out bool over))
            SendPos(x, y, over);
        e.Handled = true;
    }

    private void OnLayerMouseDown(object? sender, PointerPressedEventArgs e)
    {
        // Keys follow the last clicked layer, even in modes that forward no mouse input.
        if (Focusable) Focus();
        int press = ButtonNumber(e.GetCurrentPoint(this).Properties.PointerUpdateKind.GetMouseButton());
        switch (_mouseMode)
        {
            case 1:
            case 2:
                if (!ToFrame(e, out int x, out int y, out bool over)) return;
                // The position is sent before the press and again after it. The second call
                // differs only in the button mask, so it reports the new mask. For buttons without
                // a bit it sends nothing.
                SendPos(x, y, over);
                _buttonsHeld |= HeldBit(press);
                _module.SendMouseButton(press, true);
                SendPos(x, y, over);
                // Keep the pointer captured for the whole press.
                _pressPointer = e.Pointer;
                e.Pointer.Capture(this);
                e.Handled = true;
                break;
            case 3:
                // The first click captures; later presses are buttons.
                if (_captured == null) CaptureRelative(e);
                else if (_capturedButtons.Add(press)) _module.SendMouseButton(press, true);
                e.Handled = true;
                break;
        }
    }

    private void OnLayerMouseUp(object? sender, PointerReleasedEventArgs e)
    {
        int button = ButtonNumber(e.InitialPressMouseButton);
        if (_mouseMode == 3)
        {
            // The set pairs releases with the presses that were forwarded.
            if (_capturedButtons.Remove(button)) _module.SendMouseButton(button, false);
            e.Handled = true;
            return;
        }
        if (_mouseMode is not (1 or 2)) return;
        int bit = HeldBit(button);
        // A bit that is clear means this layer never forwarded the press.
        if (bit != 0 && (_buttonsHeld & bit) == 0) return; // press was not seen here
        _buttonsHeld &= ~bit;
        if (ToFrame(e, out int x, out int y, out bool over))
            SendPos(x, y, over);
        _module.SendMouseButton(button, false);
        // The capture is released only once every tracked button is up.
        if (_buttonsHeld == 0) ReleasePressCapture();
        e.Handled = true;
    }

    private void OnLayerMouseWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_mouseMode is not (1 or 2)) return;
        if (ToFrame(e, out int x, out int y, out bool over))
            SendPos(x, y, over);
        // One notch is a delta of 1 here, 120 to the engine.
        SendWheel((int)Math.Round(e.Delta.Y * 120));
        e.Handled = true;
    }

    /// <summary>
    /// One notch is 120. The remainder carries smaller deltas forward, so two deltas of 60 make one
    /// click. Positive becomes button 4 and negative becomes button 5, each sent as a press and
    /// release. -240 gives two clicks of button 5.
    /// </summary>
    private void SendWheel(int delta)
    {
        _wheelRemainder += delta;
        while (Math.Abs(_wheelRemainder) >= 120)
        {
            int button = _wheelRemainder > 0 ? 4 : 5;
            _module.SendMouseButton(button, true);
            _module.SendMouseButton(button, false);
            _wheelRemainder -= Math.Sign(_wheelRemainder) * 120;
        }
    }

    private void CaptureRelative(PointerPressedEventArgs e)
    {
        // Capture needs an active window and a visible layer. Otherwise it waits for a click.
        if (_window is not { IsActive: true } || !IsEffectivelyVisible) return;
        _captured = e.Pointer;
        _relativeFrom = e.GetPosition(this);
        e.Pointer.Capture(this);
    }

    private void ReleasePressCapture()
    {
        if (_pressPointer?.Captured == this) _pressPointer.Capture(null);
        _pressPointer = null;
    }

    /// <summary>
    /// Lets up everything the mouse holds in the engine: mode 3's capture and its buttons, and
    /// the pointer buttons of modes 1 and 2.
    /// </summary>
    private void MouseLost()
    {
        if (_captured != null)
        {
            if (_captured.Captured == this) _captured.Capture(null);
            _captured = null;
            foreach (int button in _capturedButtons)
                _module.SendMouseButton(button, false);
            _capturedButtons.Clear();
        }
        foreach (int button in new[] { 1, 2, 3 })
            if ((_buttonsHeld & HeldBit(button)) != 0)
                _module.SendMouseButton(button, false);
        _buttonsHeld = 0;
        // A partial wheel delta is not carried into the next capture or mode.
        _wheelRemainder = 0;
        ReleasePressCapture();
    }
}
