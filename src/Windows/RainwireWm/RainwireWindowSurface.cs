using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TERMinator.Windows.RainwireWm;

/// <summary>
/// The inside of one Rainwire window: its terminal's cells and pictures, drawn at
/// the desk's cell size. Keys and the mouse go back to the host as the window's
/// input; with the left button held over the cells it is a drag, which the host is
/// asked about and which is dropped on whatever window lies under the release.
/// </summary>
public sealed class RainwireWindowSurface : FrameworkElement
{
    readonly WmSession _session;
    readonly RainwireDeskLayer _layer;
    readonly Func<WmFont?> _font;
    WriteableBitmap? _bitmap;
    bool _dirty = true;
    (int Col, int Row)? _grab;
    bool _asked;
    string? _dragLabel;
    Point _dragAt;
    (int Col, int Row) _lastCell;

    public RainwireWindowSurface(WmWindow window, WmSession session, RainwireDeskLayer layer, Func<WmFont?> font)
    {
        Window = window;
        _session = session;
        _layer = layer;
        _font = font;
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
    }

    public WmWindow Window { get; }

    /// <summary>The terminal changed: paint it again.</summary>
    public void MarkDirty()
    {
        _dirty = true;
        InvalidateVisual();
    }

    /// <summary>Repaints, with the font and smoothing as they are now.</summary>
    public void Refresh() => MarkDirty();

    /// <summary>The terminal cell under a point in this element.</summary>
    public (int Col, int Row) CellAt(Point p)
    {
        var (cw, ch) = _layer.CellSize();
        return ((int)Math.Floor(p.X / cw), (int)Math.Floor(p.Y / ch));
    }

    /// <summary>The host's answer to the drag: when it takes it, the label rides with the pointer.</summary>
    public void OnDragInfo(bool ok, string label)
    {
        // An answer that comes after the release is too late.
        if (!ok || !_asked || _grab == null)
            return;
        _dragLabel = label;
        _layer.ShowDragLabel(label, _dragAt);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var term = Window.Terminal;
        var font = _font();
        var cellH = font?.Height ?? 16;
        int pw = term.Width * 8, ph = term.Height * cellH;
        if (_bitmap == null || _bitmap.PixelWidth != pw || _bitmap.PixelHeight != ph)
        {
            _bitmap = new WriteableBitmap(pw, ph, 96, 96, PixelFormats.Bgra32, null);
            _dirty = true;
        }
        if (_dirty)
        {
            var px = new int[pw * ph];
            for (var y = 0; y < term.Height; y++)
                for (var x = 0; x < term.Width; x++)
                    WmPaint.Glyph(px, pw, x, y, term[x, y].Ch, term[x, y].Fg, term[x, y].Bg, font, cellH, term[x, y].Underline);
            // Pictures are laid over the cells a pixel per font pixel; their transparent pixels
            // leave the cells showing.
            foreach (var pic in term.Pictures)
                for (var y = 0; y < pic.Height && pic.Row * cellH + y < ph; y++)
                    for (var x = 0; x < pic.Width && pic.Col * 8 + x < pw; x++)
                        if ((pic.Pixels[y * pic.Width + x] >> 24) != 0)
                            px[(pic.Row * cellH + y) * pw + pic.Col * 8 + x] = pic.Pixels[y * pic.Width + x];
            _bitmap.WritePixels(new Int32Rect(0, 0, pw, ph), px, pw * 4, 0);
            _dirty = false;
        }
        var (cw, ch) = _layer.CellSize();
        WmPaint.Cells(dc, _bitmap, new Rect(0, 0, term.Width * cw, term.Height * ch));
        if (font == null)
        {
            var cells = new WmTerminal.Cell[term.Width * term.Height];
            for (var i = 0; i < cells.Length; i++)
                cells[i] = term[i % term.Width, i / term.Width];
            WmCellView.DrawText(dc, cells, term.Width, cw, ch);
        }
        // The cursor is a bar along the bottom of its cell, shown while the window has the keys.
        if (IsKeyboardFocused && term.CursorVisible)
        {
            var bar = Math.Max(1, ch / 8);
            dc.DrawRectangle(WmLook.Solid(term[term.CursorX, term.CursorY].Fg), null,
                new Rect(term.CursorX * cw, (term.CursorY + 1) * ch - bar, cw, bar));
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var mods = Keyboard.Modifiers;
        // F10 and keys pressed with Alt arrive as Key.System, the key itself in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Ctrl+Tab passes the keys to the next window in opening order, Ctrl+Shift+Tab back.
        if (key == Key.Tab && mods.HasFlag(ModifierKeys.Control))
        {
            _layer.CycleFocus(!mods.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
            return;
        }
        var bytes = KeyBytes(key, mods);
        if (bytes == null)
            return;
        _session.Input(Window.Id, bytes);
        e.Handled = true;
    }

    /// <summary>Typed text goes as CP437; characters the code page lacks are dropped.</summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        var bytes = (e.Text ?? "").Select(Cp437.FromChar).OfType<byte>().ToArray();
        if (bytes.Length == 0)
            return;
        _session.Input(Window.Id, bytes);
        e.Handled = true;
    }

    /// <summary>The bytes an xterm sends for a key that types no text; null for the rest.</summary>
    static byte[]? KeyBytes(Key key, ModifierKeys mods)
    {
        // Ctrl with a letter is its control code: Ctrl+A is 1.
        if (mods == ModifierKeys.Control && key is >= Key.A and <= Key.Z)
            return [(byte)(key - Key.A + 1)];
        var s = key switch
        {
            Key.Enter => "\r",
            Key.Back => "\x7f",
            Key.Tab => "\t",
            Key.Escape => "\x1b",
            Key.Up => "\x1b[A",
            Key.Down => "\x1b[B",
            Key.Right => "\x1b[C",
            Key.Left => "\x1b[D",
            Key.Home => "\x1b[H",
            Key.End => "\x1b[F",
            Key.Insert => "\x1b[2~",
            Key.Delete => "\x1b[3~",
            Key.PageUp => "\x1b[5~",
            Key.PageDown => "\x1b[6~",
            >= Key.F1 and <= Key.F4 => "\x1bO" + (char)('P' + (key - Key.F1)),
            >= Key.F5 and <= Key.F12 => $"\x1b[{new[] { 15, 17, 18, 19, 20, 21, 23, 24 }[key - Key.F5]}~",
            _ => null,
        };
        return s == null ? null : Encoding.ASCII.GetBytes(s);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        _layer.Activate(Window.Id);
        var cell = Clamp(CellAt(e.GetPosition(this)));
        var button = e.ChangedButton switch
        {
            MouseButton.Left => 0,
            MouseButton.Middle => 1,
            MouseButton.Right => 2,
            _ => -1,
        };
        e.Handled = true;
        if (button < 0)
            return;
        CaptureMouse();
        _lastCell = cell;
        if (Window.Terminal.MouseReporting)
            Report(button, cell, true);
        else if (button == 0)
        {
            _grab = cell;
            _dragAt = e.GetPosition(_layer);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var cell = Clamp(CellAt(e.GetPosition(this)));
        if (Window.Terminal.MouseReporting)
        {
            // Motion is reported once per cell crossed, with the button held (3 for none).
            if (Window.Terminal.MouseMotion && cell != _lastCell)
                Report(32 + (e.LeftButton == MouseButtonState.Pressed ? 0 : e.MiddleButton == MouseButtonState.Pressed ? 1
                    : e.RightButton == MouseButtonState.Pressed ? 2 : 3), cell, true);
            _lastCell = cell;
            return;
        }
        if (_grab is not { } grab)
            return;
        _dragAt = e.GetPosition(_layer);
        // Leaving the grabbed cell asks the host whether the cell can be dragged; it answers
        // through OnDragInfo.
        if (!_asked && cell != grab)
        {
            _asked = true;
            _session.Drag(Window.Id, grab.Col, grab.Row);
        }
        if (_dragLabel == null)
            return;
        _layer.MoveDragLabel(_dragAt);
        // Past the edge of the program's window the drag is the host's to carry on, if it will.
        if (RainwireFileDrops.PointerOutsideWindow(this)
            && _layer.DragOutOfWindow?.Invoke(Window.Id, grab.Col, grab.Row, _dragLabel) == true)
            EndGrab();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        e.Handled = true;
        if (Window.Terminal.MouseReporting)
        {
            var button = e.ChangedButton switch
            {
                MouseButton.Left => 0,
                MouseButton.Middle => 1,
                MouseButton.Right => 2,
                _ => -1,
            };
            if (button >= 0 && Window.Terminal.MouseMotion)
                Report(button, Clamp(CellAt(e.GetPosition(this))), false);
            ReleaseMouseCapture();
            return;
        }
        // Only a drag the host took is dropped: on the window under the pointer, or on the
        // host (0) away from every window.
        if (_grab is { } grab && _dragLabel != null)
        {
            var (to, tx, ty) = _layer.DropTarget(e.GetPosition(_layer));
            _session.Drop(Window.Id, grab.Col, grab.Row, to, tx, ty);
        }
        EndGrab();
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndGrab();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!Window.Terminal.MouseReporting || e.Delta == 0)
            return;
        Report(e.Delta > 0 ? 64 : 65, Clamp(CellAt(e.GetPosition(this))), true);
        e.Handled = true;
    }

    void EndGrab()
    {
        _grab = null;
        _asked = false;
        if (_dragLabel != null)
            _layer.HideDragLabel();
        _dragLabel = null;
    }

    (int Col, int Row) Clamp((int Col, int Row) c) =>
        (Math.Clamp(c.Col, 0, Window.Terminal.Width - 1), Math.Clamp(c.Row, 0, Window.Terminal.Height - 1));

    /// <summary>
    /// A mouse report as xterm sends it: SGR (mode 1006) writes the numbers out and ends a
    /// release with 'm'; the older form adds 32 to each, caps the cell at 223 and reports
    /// every release as button 3.
    /// </summary>
    void Report(int code, (int Col, int Row) cell, bool press)
    {
        var s = Window.Terminal.MouseSgr
            ? $"\x1b[<{code};{cell.Col + 1};{cell.Row + 1}{(press ? 'M' : 'm')}"
            : $"\x1b[M{(char)(32 + (press ? code : 3))}{(char)(32 + Math.Min(cell.Col + 1, 223))}{(char)(32 + Math.Min(cell.Row + 1, 223))}";
        _session.Input(Window.Id, Encoding.Latin1.GetBytes(s));
    }
}
