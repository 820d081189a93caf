/*
 * Hosts a terminal surface in a canvas with two stacked chrome layers, a graphical overlay and a
 * cell grid, and shows one or the other depending on WmLook.Graphical, with the surface added last
 * so it draws on top. The cell grid takes all mouse input and runs a small drag state machine. A
 * press picks a title button, a move or a resize from the cell under the pointer, a move updates
 * position or a preview outline, and a release commits through the desk layer. Redraw paints cells
 * only once Fit has sized the grid to at least the outer size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TERMinator.Windows.RainwireWm;

/// <summary>
/// A program window inside a Rainwire-drawn frame: a title bar with minimize, maximize and
/// close buttons, a border and an optional cast shadow. Drag the title bar to move, the right
/// or bottom edge to resize; double-click the title bar to toggle maximize. A maximized
/// window cannot be resized.
/// </summary>
public sealed class RainwireWindowFrame : Canvas
{
    /// <summary>
    /// The desk layer supplies theme, font and cell size, and carries out activate, place,
    /// maximize, minimize, close and resize.
    /// </summary>
    readonly RainwireDeskLayer _layer;
    /// <summary>
    /// The cell grid stays hit-testable in both looks, so it is the only source of mouse input for
    /// the frame.
    /// </summary>
    readonly WmCellView _chrome;
    readonly WmFrameChrome _look;
    /// <summary>
    /// Exactly one of these preview outlines exists, and only during a resize drag; EndDrag removes
    /// it.
    /// </summary>
    WmOutlineChrome _lookOutline;
    WmCellView _outline;
    bool _focused, _max, _resizeW, _resizeH;
    /// <summary>
    /// Pixel origin of a move, used only by the graphical look, which follows the pointer smoothly
    /// instead of snapping to cells.
    /// </summary>
    double _startLeft, _startTop;

    public RainwireWindowSurface Surface { get; }
    public int Id => Surface.Window.Id;
    public int CellX { get; set; }
    public int CellY { get; set; }

    /// <summary>Normal-state cell rect (x, y, cols, rows) saved while maximized.</summary>
    public (int X, int Y, int Cols, int Rows)? Restore { get; set; }

    /// <summary>Outer width in cells: content plus a border column on each side.</summary>
    public int OuterW => Surface.Window.Terminal.Width + 2;

    /// <summary>Outer height in cells: the terminal's rows plus the bottom border row.</summary>
    public int OuterH => Surface.Window.Terminal.Height + 1;

    public RainwireWindowFrame(RainwireWindowSurface surface, RainwireDeskLayer layer)
    {
        Surface = surface;
        _layer = layer;
        _chrome = new WmCellView(() => layer.FontFor(""));
        _chrome.MouseLeftButtonDown += ChromeDown;
        _chrome.MouseMove += ChromeMove;
        _chrome.MouseLeftButtonUp += ChromeUp;
        _chrome.MouseLeave += (_, _) => SetHover(-1);
        // A lost capture cancels any drag without moving or resizing the window.
        _chrome.LostMouseCapture += (_, _) => EndDrag(commit: false);
        _look = new WmFrameChrome(() => _layer.Theme);
        Children.Add(_look);
        Children.Add(_chrome);
        Children.Add(Surface);
        ApplyLook();
    }

    /// <summary>Shows either the graphical chrome overlay or the cell-drawn chrome, depending on the current look.</summary>
    public void ApplyLook()
    {
        bool graphicalLook = WmLook.Graphical;
        _look.Visibility = graphicalLook ? Visibility.Visible : Visibility.Collapsed;
        // Opacity 0 instead of Collapsed keeps the cell chrome receiving clicks while the
        // graphical overlay is visible.
        _chrome.Opacity = graphicalLook ? 0 : 1;
        Redraw();
    }

    /// <summary>
    /// The argument is not stored; Redraw reads the title from the window itself.
    /// </summary>
    public void SetTitle(string title) => Redraw();
    public void SetFocused(bool focused) { _focused = focused; Redraw(); }
    public void SetMaximized(bool max) { _max = max; Redraw(); }

    /// <summary>Sizes the canvas and places the surface into it, both at the current cell size.</summary>
    public void Fit(double cellW, double cellH)
    {
        // Border cells sit between the title bar and the surface, so the surface is
        // placed one cell in rather than laid adjacent to the title bar.
        var term = Surface.Window.Terminal;
        // A theme shadow adds one extra column and row to the grid, drawn offset down-right.
        int shadow = _layer.Theme.Shadow is not null ? 1 : 0;
        _chrome.Resize(OuterW + shadow, OuterH + shadow);
        _chrome.Width = (OuterW + shadow) * cellW;
        _chrome.Height = (OuterH + shadow) * cellH;
        Width = _chrome.Width;
        Height = _chrome.Height;
        Surface.Width = term.Width * cellW;
        // The terminal's height counts the title row, so 25 rows give a 24-row surface at row 1
        // and an OuterH of 26.
        Surface.Height = (term.Height - 1) * cellH;  // minus the title row
        SetLeft(Surface, cellW);
        SetTop(Surface, cellH);
        // The overlay leaves out the shadow cells.
        _look.Width = OuterW * cellW;
        _look.Height = OuterH * cellH;
        Redraw();
    }

    /// <summary>Pushes the window's current cell buffer to its canvas (every repaint).</summary>
    public void Refresh()
    {
        _chrome.Refresh();
        Surface.Refresh();
    }

    /// <summary>Draws the title bar, border and shadow into the chrome canvas.</summary>
    public void Redraw()
    {
        _look.Cols = OuterW;
        _look.Rows = OuterH;
        _look.Focused = _focused;
        _look.Max = _max;
        _look.Title = Surface.Window.Title;
        _look.InvalidateVisual();

        var th = _layer.Theme;
        int w = OuterW, h = OuterH;
        // If the grid is smaller than the outer size, cell painting is skipped so no write lands
        // outside it.
        if (_chrome.Cols < w || _chrome.Rows < h)
            return;
        _chrome.Clear(0);

        int fg = _focused ? th.FrameFocus : th.Frame;
        int titleFg = _focused ? th.FocusFg : th.TitleFg;
        int titleBg = _focused ? th.FocusBg : th.TitleBg;

        if (th.Shadow is int shadow)
        {
            // With w=82 and h=26 the shadow fills column 82 over rows 1..26 and row 26 over
            // columns 1..82, one cell below and right of the frame.
            for (int y = 1; y <= h; y++)
                _chrome.Put(w, y, 32, shadow, shadow);
            for (int x = 1; x <= w; x++)
                _chrome.Put(x, h, 32, shadow, shadow);
        }
        // Side borders, then the bottom row, then the title bar repaints row 0.
        for (int y = 1; y < h - 1; y++)
        {
            _chrome.Put(0, y, th.V, fg, th.Bg);
            _chrome.Put(w - 1, y, th.V, fg, th.Bg);
        }
        _chrome.Put(0, h - 1, th.BL, fg, th.Bg);
        for (int x = 1; x < w - 1; x++)
            _chrome.Put(x, h - 1, th.H, fg, th.Bg);
        // The corner shows the resize grip unless maximized, matching EdgeAt refusing resizes
        // then.
        _chrome.Put(w - 1, h - 1, _max ? th.BR : th.Grip[0], fg, th.Bg);

        _chrome.Fill(0, 0, w, 1, titleFg, titleBg);
        var buttons = Buttons(th);
        var title = WmTheme.Cp(" " + (Surface.Window.Title.Length > 0 ? Surface.Window.Title : "Rainwire"));
        // Keeps room for the 9-cell button strip plus one cell; with w=82 the title is cut to 72
        // cells.
        int titleMax = Math.Max(0, w - buttons.Length - 1);
        _chrome.Text(0, 0, title.AsSpan(0, Math.Min(title.Length, titleMax)), titleFg, titleBg);
        // The strip covers columns w-9..w-1, including the right border column, and puts the close
        // glyph at w-2.
        _chrome.Text(w - buttons.Length, 0, buttons, titleFg, titleBg);
        _chrome.Put(w - 2, 0, th.Buttons[2], th.Hot, titleBg);   // the close glyph uses the hot color
    }

    /// <summary>
    /// Three 3-cell buttons of space, glyph, space; ButtonAt relies on this 9-cell width.
    /// </summary>
    static byte[] Buttons(WmTheme th) =>
        [32, th.Buttons[0], 32, 32, th.Buttons[1], 32, 32, th.Buttons[2], 32];

    int ButtonAt(int x)
    {
        int start = OuterW - 9;
        if (x < start) return -1;
        // With OuterW=82, start is 73: cells 73..75 give 0, 76..78 give 1, 79..81 give 2, and the
        // shadow column 82 clamps to close.
        return Math.Min((x - start) / 3, 2);
    }

    void SetHover(int button)
    {
        if (_look.Hover == button) return;
        _look.Hover = button;
        _look.InvalidateVisual();
    }

    (bool W, bool H) EdgeAt(int x, int y)
    {
        // Only the right column and bottom row resize; the bottom-right cell returns both flags.
        if (_max || y == 0) return (false, false);
        bool w = x == OuterW - 1, h = y == OuterH - 1;
        return (w, h);
    }

    enum Drag { None, Move, Resize, Button }
    Drag _drag;
    Point _dragStart;
    int _startX, _startY;
    int _button;

    void ChromeDown(object sender, MouseButtonEventArgs e)
    {
        _layer.Activate(Id);
        // The cell picks the target; the origin is taken relative to the layer because the frame
        // itself moves during a drag.
        var (cx, y) = _chrome.CellAt(e.GetPosition(_chrome));
        _dragStart = e.GetPosition(_layer);
        // A button press only records which button; the action waits for the release.
        if (y == 0 && ButtonAt(cx) is int btn and >= 0)
        {
            _drag = Drag.Button;
            _button = btn;
        }
        else if (y == 0)
        {
            // A double-click toggles maximize and starts no drag.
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
        else if (EdgeAt(cx, y) is (true, _) or (_, true))
        {
            (_resizeW, _resizeH) = EdgeAt(cx, y);
            // The preview starts at the current terminal size; the terminal is not touched until
            // release.
            _drag = Drag.Resize;
            _outlineSize = (
                Surface.Window.Terminal.Width,
                Surface.Window.Terminal.Height);
            if (WmLook.Graphical)
            {
                _lookOutline = new WmOutlineChrome(() => _layer.Theme);
                Panel.SetZIndex(_lookOutline, int.MaxValue);
                _layer.Children.Add(_lookOutline);
            }
            else
            {
                // Not hit-testable, so the outline never intercepts the drag's mouse events.
                _outline = new WmCellView(() => _layer.FontFor(""))
                {
                    IsHitTestVisible = false,
                };
                Panel.SetZIndex(_outline, int.MaxValue);
                _layer.Children.Add(_outline);
            }
            DrawOutline();
        }
        else
        {
            // Presses on the side borders are consumed without capture or drag.
            e.Handled = true;
            return;
        }
        // Capture keeps move and release events coming when the pointer leaves the frame.
        _chrome.CaptureMouse();
        e.Handled = true;
    }

    void ChromeMove(object sender, MouseEventArgs e)
    {
        if (_drag == Drag.None)
        {
            var (x, y) = _chrome.CellAt(e.GetPosition(_chrome));
            // Hover highlights only buttons on the title row.
            SetHover(y == 0 && ButtonAt(x) is { } b ? b : -1);
            _chrome.Cursor = EdgeAt(x, y) switch
            {
                (true, true) => Cursors.SizeNWSE,
                (true, _) => Cursors.SizeWE,
                (_, true) => Cursors.SizeNS,
                _ => null,
            };
            return;
        }
        // A button drag does nothing on move; ChromeUp decides on release.
        if (_drag is not (Drag.Move or Drag.Resize))
            return;
        var p = e.GetPosition(_layer);
        var (cw, ch) = _layer.CellSize();
        // Pixel deltas round to whole cells; with cw=8, a 13-pixel drag gives 1.625, so 2.
        int dx = (int)Math.Round((p.X - _dragStart.X) / cw);
        int dy = (int)Math.Round((p.Y - _dragStart.Y) / ch);
        if (_drag == Drag.Move)
        {
            CellX = _startX + dx;
            // CellY stops at 0 so the title bar cannot leave the top of the desk.
            CellY = Math.Max(0, _startY + dy);
            if (WmLook.Graphical)
            {
                SetLeft(this, _startLeft + p.X - _dragStart.X);
                // The top is held at or below the pixel row matching cell row 0; EndDrag snaps to
                // the grid through Place.
                SetTop(this, Math.Max(_startTop - _startY * ch, _startTop + p.Y - _dragStart.Y));
            }
            else
            {
                _layer.Place(this);
            }
        }
        else
        {
            var term = Surface.Window.Terminal;
            // Only the dragged axis changes, clamped to 20..500 columns and 5..300 rows.
            _outlineSize = (
                _resizeW ? Math.Clamp(term.Width + dx, 20, 500) : term.Width,
                _resizeH ? Math.Clamp(term.Height + dy, 5, 300) : term.Height);
            DrawOutline();
        }
    }

    void ChromeUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == Drag.Button)
        {
            var (cx, y) = _chrome.CellAt(e.GetPosition(_chrome));
            var pos = e.GetPosition(_chrome);
            bool releasedInside = pos.X >= 0 && pos.Y >= 0
                && pos.X < _chrome.ActualWidth
                && pos.Y < _chrome.ActualHeight;
            // Saved because EndDrag clears the drag state.
            int button = _button;
            EndDrag(commit: false);
            // Fires only if released on the same button as pressed, so dragging off a button
            // cancels it.
            if (releasedInside && y == 0 && ButtonAt(cx) == button)
            {
                if (button == 0)
                    _layer.Minimize(this);
                else if (button == 1)
                    _layer.ToggleMaximize(this);
                else
                    _layer.RequestClose(this);
            }
        }
        else
        {
            EndDrag(commit: true);
        }
        e.Handled = true;
    }

    void EndDrag(bool commit)
    {
        // Cleared before releasing capture, so the LostMouseCapture handler's reentrant EndDrag
        // sees None and does nothing.
        var was = _drag;
        _drag = Drag.None;
        if (_chrome.IsMouseCaptured)
            _chrome.ReleaseMouseCapture();
        // A move snaps to the grid even when cancelled.
        if (was == Drag.Move)
            _layer.Place(this);
        if (was is Drag.Move)
        {
            // Moved is reported only on a committed drag that changed the cell position.
            if (commit && (CellX != _startX || CellY != _startY))
                _layer.Moved(this);
        }
        if (was == Drag.Resize && _lookOutline is not null)
        {
            _layer.Children.Remove(_lookOutline);
            _lookOutline = null;
        }
        if (was == Drag.Resize && _outline is not null)
        {
            _layer.Children.Remove(_outline);
            _outline = null;
        }
        if (was is Drag.Resize)
        {
            var term = Surface.Window.Terminal;
            // The layer resizes only on commit and only if the size changed.
            if (commit && (_outlineSize.Width != term.Width || _outlineSize.Height != term.Height))
                _layer.Resize(this, _outlineSize.Width, _outlineSize.Height);
        }
    }

    (int Width, int Height) _outlineSize;

    /// <summary>Draws where the window would land if the drag were released now.</summary>
    void DrawOutline()
    {
        var (cw, ch) = _layer.CellSize();
        // Outer size is computed as OuterW and OuterH are, but from the previewed size.
        int w = _outlineSize.Width + 2, h = _outlineSize.Height + 1;
        if (_lookOutline is not null)
        {
            _lookOutline.Cols = _outlineSize.Width;
            _lookOutline.Rows = _outlineSize.Height;
            _lookOutline.Width = w * cw;
            _lookOutline.Height = h * ch;
            // The outline is anchored at the frame's current top-left.
            SetLeft(_lookOutline, GetLeft(this));
            SetTop(_lookOutline, GetTop(this));
            _lookOutline.InvalidateVisual();
            return;
        }
        if (_outline is null) return;
        var th = _layer.Theme;
        _outline.Resize(w, h);
        _outline.Width = w * cw;
        _outline.Height = h * ch;
        // Unlike the frame, the cell outline draws a full box, top row included.
        for (int x = 1; x < w - 1; x++)
        {
            _outline.Put(x, 0, th.H, th.Outline, 0);
            _outline.Put(x, h - 1, th.H, th.Outline, 0);
        }
        for (int y = 1; y < h - 1; y++)
        {
            _outline.Put(0, y, th.V, th.Outline, 0);
            _outline.Put(w - 1, y, th.V, th.Outline, 0);
        }
        _outline.Put(0, 0, th.TL, th.Outline, 0);
        _outline.Put(w - 1, 0, th.TR, th.Outline, 0);
        _outline.Put(0, h - 1, th.BL, th.Outline, 0);
        _outline.Put(w - 1, h - 1, th.BR, th.Outline, 0);
        SetLeft(_outline, GetLeft(this));
        SetTop(_outline, GetTop(this));
    }
}
