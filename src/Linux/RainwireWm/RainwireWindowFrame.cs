/*
 * Stacks a drawn frame, a cell-painted frame and the window surface in one canvas, and shows one
 * frame or the other depending on the graphical look. Pointer events on the cell chrome drive a
 * small drag state: a press on the title row starts a button press or a move, a press on the right
 * or bottom edge starts a resize with a floating outline, and the release either runs the button
 * or hands the move or new size to the desk layer. Fit must give the cell size before Redraw can
 * paint the cell chrome.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TERMinator.Linux.Controls;

namespace TERMinator.Linux.RainwireWm;

/// <summary>
/// One Rainwire window on the desk: the frame, title bar and buttons around the
/// window's drawing. Focus, moving, resizing and the title buttons are handled
/// here; the desk layer carries them out.
/// </summary>
public sealed class RainwireWindowFrame : Canvas
{
    readonly RainwireDeskLayer _layer;
    readonly WmCellView _chrome;
    readonly WmFrameChrome _look;
    WmOutlineChrome? _lookOutline;
    bool _focused;
    bool _max;
    bool _resizeW;
    bool _resizeH;
    /// <summary>
    /// Pixel position of the frame when a move began; the graphical look moves in pixels during the
    /// drag.
    /// </summary>
    double _startLeft;
    double _startTop;
    Drag _drag;
    Point _dragStart;
    /// <summary>
    /// Cell position when a move began; compared on release to decide whether the window moved.
    /// </summary>
    int _startX;
    int _startY;
    int _button;
    WmCellView? _outline;
    /// <summary>
    /// Kept so EndDrag can release the capture taken on press.
    /// </summary>
    IPointer? _pointer;
    (int cols, int rows) _outlineSize;

    public RainwireWindowSurface Surface { get; }
    public int Id => Surface.Window.Id;

    /// <summary>Where the window sits on the desk's cell board.</summary>
    public int CellX { get; set; }
    public int CellY { get; set; }
    /// <summary>The cell position and size before the last maximize.</summary>
    public (int X, int Y, int Cols, int Rows)? Restore { get; set; }

    /// <summary>The window's size in cells, with its title and border.</summary>
    public int OuterW => Surface.Window.Terminal.Width + 2;
    public int OuterH => Surface.Window.Terminal.Height + 1;

    public RainwireWindowFrame(RainwireWindowSurface surface, RainwireDeskLayer layer)
    {
        Surface = surface;
        _layer = layer;
        _chrome = new(() => layer.FontFor(""));
        _chrome.PointerPressed += ChromeDown;
        _chrome.PointerMoved += ChromeMove;
        _chrome.PointerReleased += ChromeUp;
        // A lost capture ends the drag without committing: a move still snaps to cells but is not
        // reported, and a resize is dropped.
        _chrome.PointerCaptureLost += (_, _) => EndDrag(false);
        _chrome.PointerExited += (_, _) => SetHover(-1);
        _look = new WmFrameChrome(() => _layer.Theme);
        // Child order puts the drawn frame lowest, the cell chrome above it and the surface on
        // top.
        Children.Add(_look);
        Children.Add(_chrome);
        Children.Add(Surface);
        ApplyLook();
    }

    /// <summary>Picks which chrome is drawn: the drawn frame in the graphical
    /// look, the cell-painted frame otherwise.</summary>
    public void ApplyLook()
    {
        var l = WmLook.Graphical;
        if (l)
        {
            // Opacity rather than IsVisible hides the cell chrome, so it stays in place to carry
            // the pointer handlers.
            _chrome.Opacity = 0;
            _look.IsVisible = true;
        }
        else
        {
            _chrome.Opacity = 1;
            _look.IsVisible = false;
        }
        Redraw();
    }

    /// <summary>Redraws the title; the text comes from the window.</summary>
    public void SetTitle(string title)
    {
        Redraw();
    }

    public void SetFocused(bool focused)
    {
        _focused = focused;
        Redraw();
    }

    public void SetMaximized(bool max)
    {
        _max = max;
        Redraw();
    }

    /// <summary>
    /// Sizes the chrome cells to the window's placed size, plus the drawn shadow
    /// under its lower and right edges when the theme has one; call when the
    /// layer's cell size is known.
    /// </summary>
    public void Fit(double cellW, double cellH)
    {
        var term = Surface.Window.Terminal;
        // One extra column and row for the shadow; an 82x25 window with a shadow gets an 83x26
        // chrome grid.
        var s = _layer.Theme.Shadow.HasValue ? 1 : 0;
        _chrome.Resize(OuterW + s, OuterH + s);
        _chrome.Width = (OuterW + s) * cellW;
        _chrome.Height = (OuterH + s) * cellH;
        Width = _chrome.Width;
        Height = _chrome.Height;
        Surface.Width = term.Width * cellW;
        Surface.Height = (term.Height - 1) * cellH;
        // The surface sits one cell in from the left border and one cell below the title row.
        SetLeft(Surface, cellW);
        SetTop(Surface, cellH);
        // The drawn frame covers the window only, not the shadow cells.
        _look.Width = OuterW * cellW;
        _look.Height = OuterH * cellH;
        Redraw();
    }

    /// <summary>Repaints the widget after the node has drawn into the terminal.</summary>
    public void Refresh()
    {
        _chrome.Refresh();
        Surface.Refresh();
    }

    /// <summary>Repaints the window's own frame.</summary>
    public void Redraw()
    {
        _look.Cols = OuterW;
        _look.Rows = OuterH;
        _look.Focused = _focused;
        _look.Max = _max;
        _look.Title = Surface.Window.Title;
        _look.InvalidateVisual();
        var th = _layer.Theme;
        var cols = OuterW;
        var rows = OuterH;
        // Redraw runs from the constructor before Fit has sized the chrome, so the cell painting
        // is skipped until the grid is large enough.
        if (_chrome.Cols < cols || _chrome.Rows < rows)
            return;
        _chrome.Clear(0);
        var line = _focused ? th.FrameFocus : th.Frame;
        var fg = _focused ? th.FocusFg : th.TitleFg;
        var bg = _focused ? th.FocusBg : th.TitleBg;
        // The shadow under the lower and right edges.
        if (th.Shadow is { } shadow)
        {
            // The shadow is offset by one cell: a column just right of the frame from row 1 down,
            // and a row just below it from column 1 across.
            for (var y = 1; y <= rows; y++)
                _chrome.Put(cols, y, 32, shadow, shadow);
            for (var x = 1; x <= cols; x++)
                _chrome.Put(x, rows, 32, shadow, shadow);
        }
        // The frame: side edges below the title row, and the bottom edge with
        // the grip in its right corner unless maximized.
        for (var y = 1; y < rows - 1; y++)
        {
            _chrome.Put(0, y, th.V, line, th.Bg);
            _chrome.Put(cols - 1, y, th.V, line, th.Bg);
        }
        _chrome.Put(0, rows - 1, th.BL, line, th.Bg);
        for (var x = 1; x < cols - 1; x++)
            _chrome.Put(x, rows - 1, th.H, line, th.Bg);
        // The grip glyph marks the resize corner; a maximized window gets a plain corner.
        _chrome.Put(cols - 1, rows - 1, _max ? th.BR : th.Grip[0], line, th.Bg);
        // The title bar: the title, cut to fit, and the buttons.
        _chrome.Fill(0, 0, cols, 1, fg, bg);
        var buttons = Buttons(th);
        var title = WmTheme.Cp(" " + (Surface.Window.Title.Length > 0 ? Surface.Window.Title : "Rainwire"));
        // Leaves the nine button cells plus one gap; with 82 columns the title is cut to 72 bytes.
        var room = Math.Max(0, cols - buttons.Length - 1);
        _chrome.Text(0, 0, title.AsSpan(0, Math.Min(title.Length, room)), fg, bg);
        _chrome.Text(cols - buttons.Length, 0, buttons, fg, bg);
        // The close glyph is repainted in the hot colour; cols-2 is the middle cell of the last
        // three-cell slot.
        _chrome.Put(cols - 2, 0, th.Buttons[2], th.Hot, bg);
    }

    /// <summary>
    /// Three glyphs, each centred in a three-cell slot, nine cells in all, matching ButtonAt's
    /// OuterW - 9.
    /// </summary>
    static byte[] Buttons(WmTheme th) =>
    [
        32,
        th.Buttons[0],
        32,
        32,
        th.Buttons[1],
        32,
        32,
        th.Buttons[2],
        32,
    ];

    /// <summary>Which of the three title buttons a cell column is over.</summary>
    int ButtonAt(int x)
    {
        // With OuterW 82, columns 73-75 are button 0, 76-78 button 1, 79-81 button 2; the Min also
        // maps the shadow column 82 to button 2.
        var start = OuterW - 9;
        return x < start ? -1 : Math.Min((x - start) / 3, 2);
    }

    void SetHover(int button)
    {
        // ChromeMove calls this on every move, so an unchanged hover skips the repaint.
        if (_look.Hover == button)
            return;
        _look.Hover = button;
        _look.InvalidateVisual();
    }

    /// <summary>The resize handles: the right edge, the bottom edge, or the
    /// corner with both; none on a maximized window or the title row.</summary>
    (bool w, bool h) EdgeAt(int x, int y)
    {
        if (_max || y == 0)
            return (false, false);
        // Only the last frame column and row count; the shadow cells beyond them are not handles.
        var w = x == OuterW - 1;
        var h = y == OuterH - 1;
        return (w, h);
    }

    void ChromeDown(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(_chrome).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            return;
        _layer.Activate(Id);
        var (cx, cy) = _chrome.CellAt(e.GetPosition(_chrome));
        // Kept in layer coordinates, so deltas stay correct while the frame moves under the
        // pointer.
        _dragStart = e.GetPosition(_layer);
        if (cy == 0 && ButtonAt(cx) is var hit && hit >= 0)
        {
            _drag = Drag.Button;
            _button = hit;
        }
        else if (cy == 0)
        {
            // A double click on the title toggles maximize without starting a drag or taking
            // capture.
            if (e.ClickCount == 2)
            {
                _layer.ToggleMaximize(this);
                e.Handled = true;
                return;
            }
            _drag = Drag.Move;
            _startX = CellX;
            _startY = CellY;
            _startLeft = GetLeft(this);
            _startTop = GetTop(this);
        }
        else if (EdgeAt(cx, cy) is var (w, h) && (w || h))
        {
            (_resizeW, _resizeH) = EdgeAt(cx, cy);
            _drag = Drag.Resize;
            // The outline starts at the current terminal size; it changes only in ChromeMove.
            _outlineSize = (Surface.Window.Terminal.Width, Surface.Window.Terminal.Height);
            if (WmLook.Graphical)
            {
                // Top ZIndex so the outline draws above every window on the layer.
                _lookOutline = new WmOutlineChrome(() => _layer.Theme) { ZIndex = int.MaxValue };
                _layer.Children.Add(_lookOutline);
            }
            else
            {
                _outline = new WmCellView(() => _layer.FontFor(""))
                {
                    IsHitTestVisible = false,
                    ZIndex = int.MaxValue,
                };
                _layer.Children.Add(_outline);
            }
            DrawOutline();
        }
        else
        {
            // Presses on other chrome cells, such as the left border or the shadow, are swallowed
            // without starting anything.
            e.Handled = true;
            return;
        }
        _pointer = e.Pointer;
        e.Pointer.Capture(_chrome);
        e.Handled = true;
    }

    void ChromeMove(object? sender, PointerEventArgs e)
    {
        // With no drag, movement only updates the button hover and the resize cursor.
        if (_drag == Drag.None)
        {
            var (cx, cy) = _chrome.CellAt(e.GetPosition(_chrome));
            SetHover(cy == 0 ? ButtonAt(cx) : -1);
            _chrome.Cursor = EdgeAt(cx, cy) switch
            {
                (true, true) => SizeNwse,
                (true, false) => SizeWe,
                (false, true) => SizeNs,
                _ => null,
            };
            return;
        }
        // A button press ignores movement; only the release position matters.
        if (_drag is not (Drag.Move or Drag.Resize))
            return;
        var p = e.GetPosition(_layer);
        var (unitW, unitH) = _layer.CellSize();
        // Deltas round to whole cells; with 9-pixel cells a 14-pixel move gives 1.56, so 2 cells.
        var dx = (int)Math.Round((p.X - _dragStart.X) / unitW);
        var dy = (int)Math.Round((p.Y - _dragStart.Y) / unitH);
        if (_drag == Drag.Move)
        {
            CellX = _startX + dx;
            // The title may not go above row 0; X may go negative.
            CellY = Math.Max(0, _startY + dy);
            if (WmLook.Graphical)
            {
                // The graphical look follows the cursor in pixels; the cells
                // snap when the drag ends.
                SetLeft(this, _startLeft + p.X - _dragStart.X);
                // The floor is the pixel top of cell row 0, matching the clamp on CellY.
                SetTop(this, Math.Max(_startTop - _startY * unitH, _startTop + p.Y - _dragStart.Y));
                return;
            }
            // The cell look re-places the frame on each move, so it jumps a cell at a time.
            _layer.Place(this);
        }
        else
        {
            // Right/bottom only, between 20x5 and 500x300 cells.
            var t = Surface.Window.Terminal;
            // Width 80 dragged by -70 cells clamps to 20.
            var cols = _resizeW ? Math.Clamp(t.Width + dx, 20, 500) : t.Width;
            var rows = _resizeH ? Math.Clamp(t.Height + dy, 5, 300) : t.Height;
            _outlineSize = (cols, rows);
            // Only the outline changes here; the terminal is resized on release.
            DrawOutline();
        }
    }

    void ChromeUp(object? sender, PointerReleasedEventArgs e)
    {
        // Only the left button's release, over the button it was pressed on.
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        // The button fires only if the pointer is still inside the chrome and over the same
        // button; otherwise EndDrag with commit only drops the capture.
        if (_drag == Drag.Button &&
            _chrome.CellAt(e.GetPosition(_chrome)) is var (cx, cy) &&
            e.GetPosition(_chrome) is var p && p.X >= 0 && p.Y >= 0 &&
            p.X < _chrome.Bounds.Width && p.Y < _chrome.Bounds.Height &&
            cy == 0 && ButtonAt(cx) == _button)
        {
            var b = _button;
            EndDrag(false);
            if (b == 0)
                _layer.Minimize(this);
            else if (b == 1)
                _layer.ToggleMaximize(this);
            else
                _layer.RequestClose(this);
        }
        else
        {
            EndDrag(commit: true);
        }
        e.Handled = true;
    }

    void EndDrag(bool commit)
    {
        // _drag is cleared before the capture is released, so the PointerCaptureLost handler's
        // nested EndDrag(false) finds no drag and does nothing.
        var was = _drag;
        _drag = Drag.None;
        if (_pointer?.Captured == _chrome)
            _pointer.Capture(null);
        _pointer = null;
        if (was == Drag.Move)
            _layer.Place(this);
        // Moved is reported only on commit and only when the cell position actually changed.
        if (was == Drag.Move && commit && (CellX != _startX || CellY != _startY))
            _layer.Moved(this);
        if (was == Drag.Resize && _lookOutline != null)
        {
            _layer.Children.Remove(_lookOutline);
            _lookOutline = null;
        }
        if (was == Drag.Resize && _outline != null)
        {
            _layer.Children.Remove(_outline);
            _outline = null;
        }
        if (was == Drag.Resize)
        {
            var term = Surface.Window.Terminal;
            if (commit)
            {
                // An unchanged size makes no Resize call.
                if (_outlineSize != (term.Width, term.Height))
                    _layer.Resize(this, _outlineSize.cols, _outlineSize.rows);
            }
        }
    }

    void DrawOutline()
    {
        var (unitW, unitH) = _layer.CellSize();
        var (cols, rows) = _outlineSize;
        // Same outer size rule as OuterW and OuterH, applied to the outline's cell size.
        var outerW = cols + 2;
        var outerH = rows + 1;
        // The graphical outline draws itself from Cols and Rows; only its size and position are
        // set here.
        if (_lookOutline != null)
        {
            _lookOutline.Cols = cols;
            _lookOutline.Rows = rows;
            _lookOutline.Width = outerW * unitW;
            _lookOutline.Height = outerH * unitH;
            SetLeft(_lookOutline, GetLeft(this));
            SetTop(_lookOutline, GetTop(this));
            _lookOutline.InvalidateVisual();
            return;
        }
        if (_outline == null)
            return;
        var th = _layer.Theme;
        _outline.Resize(outerW, outerH);
        _outline.Width = outerW * unitW;
        _outline.Height = outerH * unitH;
        // Edges first, then the four corners over their ends, all on background 0.
        for (var x = 1; x < outerW - 1; x++)
        {
            _outline.Put(x, 0, th.H, th.Outline, 0);
            _outline.Put(x, outerH - 1, th.H, th.Outline, 0);
        }
        for (var y = 1; y < outerH - 1; y++)
        {
            _outline.Put(0, y, th.V, th.Outline, 0);
            _outline.Put(outerW - 1, y, th.V, th.Outline, 0);
        }
        _outline.Put(0, 0, th.TL, th.Outline, 0);
        _outline.Put(outerW - 1, 0, th.TR, th.Outline, 0);
        _outline.Put(0, outerH - 1, th.BL, th.Outline, 0);
        _outline.Put(outerW - 1, outerH - 1, th.BR, th.Outline, 0);
        // The outline is pinned to the frame's current top-left corner and grows right and down.
        SetLeft(_outline, GetLeft(this));
        SetTop(_outline, GetTop(this));
    }

    /// <summary>
    /// The corner handle uses the bottom-right corner cursor.
    /// </summary>
    static readonly Cursor SizeNwse = new(StandardCursorType.BottomRightCorner);
    static readonly Cursor SizeWe = new(StandardCursorType.SizeWestEast);
    static readonly Cursor SizeNs = new(StandardCursorType.SizeNorthSouth);

    enum Drag
    {
        None,
        Move,
        Resize,
        Button,
    }
}
