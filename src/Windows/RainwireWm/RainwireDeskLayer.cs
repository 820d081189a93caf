/*
 * Shows a windowed desktop over the host terminal screen, laid out in character cells: it keeps
 * one frame per session window id, a one-row taskbar on the bottom cell row and a pop-up start
 * menu. It reacts to session events for start, end, open, close, title, output, suspend, theme and
 * drag info. Every pixel position comes from Metrics, which maps cells to layer pixels from the
 * native screen size and the host element's picture rectangle, or from fixed 8x16 cells. The
 * public window methods change a frame, report the change to the session and redraw the taskbar.
 * Stacking comes from ZIndex values taken from _topZ, and the open order in _opened sets taskbar
 * order and focus cycling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.RainwireWm;

/// <summary>A desktop over the full-size SyncTERM screen (window-area cell
/// coordinates): window frames, a taskbar and a start menu.</summary>
public sealed class RainwireDeskLayer : Canvas
{
    private readonly WmSession _session;
    private readonly Func<FrameworkElement> _mainScreen;
    /// <summary>
    /// Window id to frame. Only ids in here are drawn, focused, listed on the taskbar or hit by
    /// drops.
    /// </summary>
    private readonly Dictionary<int, RainwireWindowFrame> _frames = new();
    /// <summary>
    /// Window ids in the order they opened. This order sets the taskbar order and CycleFocus; an id
    /// is removed when its window closes.
    /// </summary>
    private readonly List<int> _opened = new();
    private readonly Action _focusMain;
    private readonly Func<WmFont> _terminalFont;
    private readonly WmCellView _taskbar;
    private readonly WmCellView _menu;
    private readonly WmCellView _dragLabel;
    /// <summary>
    /// Pre-incremented in Activate, so the first activated frame gets ZIndex 2. The fixed layers
    /// use int.MaxValue - 3 up to int.MaxValue.
    /// </summary>
    private int _topZ = 1;
    /// <summary>
    /// Zero means no window has focus; it is reset to zero whenever the focused window closes or is
    /// minimized.
    /// </summary>
    private int _focusedId;
    /// <summary>
    /// Half-open column ranges [x0, x1) for each taskbar entry with its window id, rebuilt on every
    /// RefreshTaskbar and read by TaskbarDown.
    /// </summary>
    private readonly List<(int x0, int x1, int id)> _taskHits = new();
    /// <summary>
    /// Half-open column range of the start button on the taskbar row.
    /// </summary>
    private (int x0, int x1) _startHit;
    /// <summary>
    /// -1 means the start menu is closed; any other value is the selected item index, so this field
    /// is also the open flag.
    /// </summary>
    private int _menuSel = -1;

    /// <summary>The graphical desktop's look, drawn over the bar and menu cells.</summary>
    private readonly WmBarChrome _barLook;
    private readonly WmMenuChrome _menuLook;
    public RainwireDeskLayer(
        WmSession session,
        Func<FrameworkElement> mainScreen,
        Action focusMain,
        Func<WmFont> font)
    {
        _session = session;
        _mainScreen = mainScreen;
        _focusMain = focusMain;
        _terminalFont = font;
        // A null background is not hit-testable in WPF, so clicks on empty desktop areas pass
        // through to the screen underneath. The layer stays collapsed until the session starts.
        Background = null;
        ClipToBounds = true;
        Visibility = Visibility.Collapsed;

        _taskbar = new WmCellView(() => FontFor(""));
        _taskbar.MouseLeftButtonDown += TaskbarDown;
        _taskbar.MouseLeftButtonUp += TaskbarUp;
        _taskbar.MouseMove += (_, e) =>
        {
            // Only the graphical bar look uses this hover state, to highlight the start button.
            var p = _taskbar.CellAt(e.GetPosition(_taskbar));
            StartHover(p.x >= _startHit.x0 && p.x < _startHit.x1);
        };
        _taskbar.MouseLeave += (_, _) => StartHover(false);
        // Z order from the top: drag label, menu and menu look, taskbar, bar look. Frames take
        // ZIndex from _topZ counting up from 2, so they always stay below these.
        Panel.SetZIndex(_taskbar, int.MaxValue - 2);
        Children.Add(_taskbar);
        // The bar look sits one ZIndex below the taskbar cells, so the cell view still takes the
        // mouse input.
        _barLook = new WmBarChrome(() => Theme);
        Panel.SetZIndex(_barLook, int.MaxValue - 3);
        Children.Add(_barLook);

        _menu = new WmCellView(() => FontFor(""))
        {
            Focusable = true,
            Visibility = Visibility.Collapsed,
        };
        _menu.MouseMove += (_, e) => MenuHover(e.GetPosition(_menu));
        _menu.MouseLeftButtonUp += (_, e) => MenuClick(e.GetPosition(_menu));
        _menu.PreviewMouseLeftButtonDown += MenuPress;
        _menu.KeyDown += MenuKey;
        _menu.LostKeyboardFocus += (_, _) => CloseMenu();
        Panel.SetZIndex(_menu, int.MaxValue - 1);
        Children.Add(_menu);
        _menuLook = new WmMenuChrome(() => Theme) { Visibility = Visibility.Collapsed };
        Panel.SetZIndex(_menuLook, int.MaxValue - 1);
        // The menu and its look share one ZIndex. WPF then orders them by child order, so
        // re-adding the menu after the look puts it on top for both drawing and hit testing.
        Children.Remove(_menu);
        Children.Add(_menuLook);
        Children.Add(_menu);
        // In the graphical look the cell views stay in the tree at opacity 0. They still take
        // mouse and keyboard input and keep their cell layout, while the chrome views do the
        // drawing.
        _taskbar.Opacity = WmLook.Graphical ? 0 : 1;
        _menu.Opacity = WmLook.Graphical ? 0 : 1;

        _dragLabel = new WmCellView(() => FontFor(""))
        {
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        Panel.SetZIndex(_dragLabel, int.MaxValue);
        Children.Add(_dragLabel);

        SizeChanged += (_, _) => Relayout();

        _session.Started += () =>
        {
            Visibility = Visibility.Visible;
            // A collapsed element has ActualWidth 0, so the layout pass is forced before Relayout
            // lets Metrics read real sizes.
            UpdateLayout();
            Relayout();
        };
        _session.ThemeChanged += () =>
        {
            // A theme change can change colours and fonts, so every cell view repaints and the
            // layout is redone.
            foreach (var f in _frames.Values)
            {
                f.Refresh();
            }

            _taskbar.Refresh();
            _menu.Refresh();
            _dragLabel.Refresh();
            Relayout();
        };
        _session.Ended += EndDesk;
        _session.Opened += OnOpened;
        _session.Closed += OnClosed;
        _session.TitleChanged += (w) =>
        {
            if (_frames.TryGetValue(w.Id, out var f))
            {
                f.SetTitle(w.Title);
            }

            // Taskbar labels include window titles, so a title change redraws the whole bar.
            RefreshTaskbar();
        };
        _session.Output += (w) =>
        {
            if (_frames.TryGetValue(w.Id, out var f))
            {
                // Output for an unknown id is ignored; for a known one the surface is only marked
                // dirty.
                f.Surface.MarkDirty();
            }
        };
        _session.SuspendChanged += OnSuspendChanged;
        _session.DragInfo += (id, ok, label) =>
        {
            if (_frames.TryGetValue(id, out var f))
            {
                f.Surface.OnDragInfo(ok, label);
            }
        };
    }

    public Func<int, int, int, string, bool>? DragOutOfWindow { get; set; }
    /// <summary>
    /// Gives the picture area inside the main screen element, in that element's coordinates. When
    /// unset or returning null, Metrics uses the whole element.
    /// </summary>
    public Func<FrameworkElement, Rect?>? PictureRect { get; set; }
    public WmTheme Theme => _session.Theme;
    /// <summary>
    /// Fallback chain: the named font, then the theme's font, then the terminal font.
    /// </summary>
    public WmFont FontFor(string name) =>
        _session.FontNamed(name) ?? _session.FontNamed(_session.Theme.Font) ?? _terminalFont();

    public void ApplyLook(bool graphical)
    {
        // A static flag, so it changes the look of every view that reads it, frames included. The
        // menu is redrawn only if it is open.
        WmLook.Graphical = graphical;
        // The cell views keep laying their cells out; only how they draw
        // changes, so the metrics are identical in either look.
        _taskbar.Opacity = graphical ? 0 : 1;
        _menu.Opacity = graphical ? 0 : 1;
        _barLook.Visibility = graphical ? Visibility.Visible : Visibility.Collapsed;
        foreach (var f in _frames.Values)
        {
            f.ApplyLook();
        }
        RefreshTaskbar();
        if (_menuSel >= 0)
        {
            DrawMenu();
        }
    }

    private void StartHover(bool over)
    {
        // MouseMove fires on every pointer step, so the chrome repaints only when the hover state
        // actually flips.
        if (_barLook.StartHover == over)
        {
            return;
        }
        _barLook.StartHover = over;
        _barLook.InvalidateVisual();
    }

    /// <summary>The WM configuration's Smooth text toggle.</summary>
    public void ApplySmoothing(bool smooth)
    {
        // Static setting; every cell view is refreshed so existing glyphs repaint with the new
        // smoothing.
        WmPaint.Smooth = smooth;
        foreach (var f in _frames.Values)
        {
            f.Refresh();
        }
        _taskbar.Refresh();
        _menu.Refresh();
        _dragLabel.Refresh();
    }

    /// <summary>Device pixel size of one terminal cell inside this layer. Without
    /// a real host screen this falls back to 8x16 cells.</summary>
    public (double cellW, double cellH) CellSize()
    {
        var m = Metrics();
        return (m.cellW, m.cellH);
    }

    /// <summary>Pixels per terminal cell, the cell origin in layer space, and the
    /// host's cell counts. Read the host cell count (screen metrics) rather than
    /// the render size of the screen element.</summary>
    private (Point origin, double cellW, double cellH, int cols, int rows) Metrics()
    {
        var main = _mainScreen();
        int cols = 0, rows = 0;
        try
        {
            // These native calls throw when the core library or its entry points are missing. cols
            // and rows then stay 0, which selects the fallback below.
            cols = NativeBridge.syncterm_get_screen_width();
            rows = NativeBridge.syncterm_get_screen_height();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // native core not loaded: fallback below
        }
        // The fallback applies when there is no host element, it has no width, it is hidden, or no
        // native size is known. For example, a 1000x20 layer gives 125 columns and Max(2, 1) = 2
        // rows.
        if (main == null || main.ActualWidth < 1 || cols <= 0 || rows <= 0 || !main.IsVisible)
        {
            // No host screen to track: fixed 8x16 cells over the layer.
            return (
                new Point(0, 0), 8, 16,
                Math.Max(1, (int)(ActualWidth / 8)),
                Math.Max(2, (int)(ActualHeight / 16)));
        }

        // Cell size is the picture size divided by the native cell counts. For example, a 640x400
        // picture with 80x25 cells gives 8x16 pixels, and the origin is the picture's top-left
        // corner translated into layer space.
        var cell = PictureRect?.Invoke(main)
            ?? new Rect(0, 0, main.ActualWidth, main.ActualHeight);
        return (
            main.TranslatePoint(cell.TopLeft, this),
            cell.Width / cols, cell.Height / rows, cols, rows);
    }

    /// <summary>Place a frame at its cell position, sized to its current cells.</summary>
    public void Place(RainwireWindowFrame frame)
    {
        var m = Metrics();
        // Example: origin X 4, CellX 10 and cellW 8 put the frame's left edge at pixel 84.
        Canvas.SetLeft(frame, m.origin.X + frame.CellX * m.cellW);
        Canvas.SetTop(frame, m.origin.Y + frame.CellY * m.cellH);
    }

    public void Relayout()
    {
        var m = Metrics();
        foreach (var f in _frames.Values)
        {
            // Frames are refitted before placing, since a cell-size change changes their pixel
            // size as well as their position.
            f.Fit(m.cellW, m.cellH);
            Place(f);
        }

        RefreshTaskbar();
        if (_menuSel >= 0)
        {
            DrawMenu();
        }
    }

    private void OnOpened(WmWindow win)
    {
        var surface = new RainwireWindowSurface(
            win, _session, this, () => FontFor(win.Font));
        var frame = new RainwireWindowFrame(surface, this);
        _frames[win.Id] = frame;
        // Registered before the resize and placement below, because RefreshTaskbar and Activate
        // look windows up in _frames and _opened.
        _opened.Add(win.Id);
        Children.Add(frame);

        var m = Metrics();
        // Keep the terminal within what the screen can show.
        int maxW = Math.Max(20, m.cols - 2), maxH = Math.Max(5, m.rows - 2);
        if (win.Terminal.Width > maxW || win.Terminal.Height > maxH)
        {
            _session.Resized(win.Id, Math.Min(win.Terminal.Width, maxW), Math.Min(win.Terminal.Height, maxH));
        }

        frame.Fit(m.cellW, m.cellH);
        // Clamped so the frame's right edge stays on screen and its bottom stays above the taskbar
        // row. With 80 columns, OuterW 30 and X 70, CellX becomes 50.
        frame.CellX = Math.Clamp(win.X, 0, Math.Max(0, m.cols - frame.OuterW));
        frame.CellY = Math.Clamp(win.Y, 0, Math.Max(0, m.rows - 1 - frame.OuterH));
        Place(frame);

        // Restore maximize/minimize state from the open event.
        var state = win.State;
        win.State = "normal"; // ToggleMaximize/Minimize below flip it for real
        if (state == "max")
        {
            ToggleMaximize(frame);
        }
        else if (state == "min")
        {
            Minimize(frame);
        }

        RefreshTaskbar();
        // A window that opens minimized is not activated, so focus stays where it was.
        if (state != "min")
        {
            Activate(win.Id);
        }
    }

    private void OnClosed(int id)
    {
        // Unknown ids are ignored, so closing twice, or EndDesk closing everything, is harmless.
        if (!_frames.TryGetValue(id, out var f))
        {
            return;
        }
        Children.Remove(f);
        _frames.Remove(id);
        _opened.Remove(id);
        RefreshTaskbar();
        // Focus moves only when the closed window held it.
        if (_focusedId == id)
        {
            _focusedId = 0;
            FocusTopmostOrMain();
        }
    }

    private void FocusTopmostOrMain()
    {
        // The topmost visible window wins; otherwise the main screen.
        var top = _frames.Values
            .Where(f => f.Visibility == Visibility.Visible)
            .OrderByDescending(f => Panel.GetZIndex(f))
            .FirstOrDefault();
        if (top != null)
        {
            Activate(top.Id);
        }
        else
        {
            _focusMain();
        }
    }

    public void Activate(int id)
    {
        if (!_frames.TryGetValue(id, out var f))
        {
            return;
        }
        if (f.Visibility != Visibility.Visible)
        {
            f.Visibility = Visibility.Visible;
            // A minimized frame keeps its Restore data, so showing it again reports "max" when it
            // was maximized before.
            _session.SetState(id, f.Restore != null ? "max" : "normal");
        }

        // Every activation raises the frame above all others; _topZ only grows.
        Panel.SetZIndex(f, ++_topZ);
        foreach (var o in _frames.Values)
        {
            o.SetFocused(o == f);
        }

        _focusedId = id;
        // Focus is requested only when needed, which avoids extra focus-change events for a window
        // that already has it.
        if (!f.Surface.IsKeyboardFocused)
        {
            f.Surface.Focus();
        }

        _session.Focused(id);
        RefreshTaskbar();
    }

    /// <summary>Cycle the windows in opening order.</summary>
    public void CycleFocus(bool forward)
    {
        // Ordered by position in _opened, since dictionary order is not the open order.
        var order = _frames.Values.OrderBy(f => _opened.IndexOf(f.Id)).ToList();
        if (order.Count == 0)
        {
            return;
        }

        int cur = order.FindIndex(f => f.Id == _focusedId);
        // With no focused window, cur is treated as 0: forward goes to the second window and
        // backward to the last. With 3 windows, cur 0 and backward gives (0 - 1 + 3) % 3 = 2.
        int next = ((cur < 0 ? 0 : cur) + (forward ? 1 : -1) + order.Count) % order.Count;
        Activate(order[next].Id);
    }

    public void Minimize(RainwireWindowFrame frame)
    {
        // Restore is left as it is, so Activate can bring a minimized window back maximized.
        frame.Visibility = Visibility.Collapsed;
        frame.SetFocused(false);
        _session.SetState(frame.Id, "min");
        if (_focusedId == frame.Id)
        {
            _focusedId = 0;
            FocusTopmostOrMain();
        }

        RefreshTaskbar();
    }

    public void ToggleMaximize(RainwireWindowFrame frame)
    {
        var m = Metrics();
        var behind = frame.Surface.Window.Terminal;
        // A non-null Restore means the frame is maximized. It holds the cell position and terminal
        // size to return to.
        if (frame.Restore is not { } restore)
        {
            // Maximize: remember the current place and terminal size, then fill
            // the screen from the top-left corner.
            frame.Restore = (frame.CellX, frame.CellY, behind.Width, behind.Height);
            // The maximized terminal is two cells smaller than the screen in each dimension.
            _session.Resized(frame.Id, m.cols - 2, m.rows - 2);
            frame.CellX = 0;
            frame.CellY = 0;
            frame.SetMaximized(true);
            _session.SetState(frame.Id, "max");
        }
        else
        {
            var (rx, ry, rw, rh) = restore;
            frame.Restore = null;
            _session.Resized(frame.Id, rw, rh);
            frame.CellX = rx;
            frame.CellY = ry;
            frame.SetMaximized(false);
            _session.SetState(frame.Id, "normal");
        }

        // Refitting uses the current cell size, so the frame matches whatever terminal size the
        // session now reports.
        frame.Fit(m.cellW, m.cellH);
        Place(frame);
        frame.Surface.MarkDirty();
    }

    /// <summary>Resize the hosted SyncTERM terminal to the given cells; a
    /// maximized window drops back to normal first.</summary>
    public void Resize(RainwireWindowFrame frame, int cols, int rows)
    {
        var (cw, ch) = CellSize();
        // Resizing a maximized frame throws away its saved place, so a later toggle maximizes
        // again instead of restoring.
        if (frame.Restore != null)
        {
            frame.Restore = null;
            frame.SetMaximized(false);
            _session.SetState(frame.Id, "normal");
        }

        _session.Resized(frame.Id, cols, rows);
        frame.Fit(cw, ch);
        Place(frame);
        frame.Surface.MarkDirty();
    }

    public void Moved(RainwireWindowFrame frame)
    {
        _session.Moved(frame.Id, frame.CellX, frame.CellY);
    }

    /// <summary>Move a frame to a cell position and report it to the session.</summary>
    public void MoveTo(RainwireWindowFrame frame, int x, int y)
    {
        frame.CellX = x;
        // Only Y is floored at 0; X is used as given, so a frame can sit partly past the left or
        // right edge.
        frame.CellY = Math.Max(0, y);
        Place(frame);
        Moved(frame);
    }

    public void RequestClose(RainwireWindowFrame frame)
    {
        _session.RequestClose(frame.Id);
    }

    private void OnSuspendChanged()
    {
        // The menu is closed first so it does not stay open on a hidden layer.
        CloseMenu();
        Visibility = _session.Suspended ? Visibility.Collapsed : Visibility.Visible;
        if (_session.Suspended)
        {
            _focusMain();
        }
        else
        {
            FocusTopmostOrMain();
        }
    }

    /// <summary>A file dialog closing hands keyboard focus back to whatever was
    /// focused before it opened; aim it at the topmost window again.</summary>
    public void RefocusAfterDialog()
    {
        if (_session.Active && !_session.Suspended)
        {
            FocusTopmostOrMain();
        }
    }

    private void EndDesk()
    {
        CloseMenu();
        // The keys are copied first because OnClosed removes entries from _frames while the loop
        // runs.
        foreach (var id in _frames.Keys.ToList())
        {
            OnClosed(id);
        }

        HideDragLabel();
        Visibility = Visibility.Collapsed;
        _focusMain();
    }

    /// <summary>The taskbar: the start button, then one entry per open window
    /// in opening order.</summary>
    private void RefreshTaskbar()
    {
        var m = Metrics();
        var origin = m.origin;
        double cw = m.cellW, ch = m.cellH;
        int cols = m.cols, rows = m.rows;
        var t = Theme;
        // The whole bottom row is cleared to bar colours each time, so stale entries from earlier
        // windows disappear.
        _taskbar.Resize(cols, 1);
        _taskbar.Width = cols * cw;
        _taskbar.Height = ch;
        Canvas.SetLeft(_taskbar, origin.X);
        Canvas.SetTop(_taskbar, origin.Y + (rows - 1) * ch);
        _taskbar.Fill(0, 0, cols, 1, t.BarFg, t.BarBg);
        _barLook.Width = _taskbar.Width;
        _barLook.Height = _taskbar.Height;
        Canvas.SetLeft(_barLook, origin.X);
        Canvas.SetTop(_barLook, origin.Y + (rows - 1) * ch);
        _barLook.Cols = cols;
        // A fresh task list each call; it is filled in the loop below in the same order as
        // _taskHits.
        _barLook.Tasks = new List<WmBarChrome.Task>();
        _barLook.InvalidateVisual();

        var startTxt = WmLook.Graphical
            ? Concat(" ", t.Start, " R ")
            : Concat(" ", t.Start, " ", t.StartText, " ");
        bool menuOpen = _menuSel >= 0;
        _taskbar.Text(0, 0, startTxt, menuOpen ? t.SelFg : t.Hot, menuOpen ? t.SelBg : t.BarBg);
        // The hit range is the start text's length in cells, counted from column 0.
        _startHit = (0, startTxt.Length);
        _barLook.Start = _startHit;
        _barLook.MenuOpen = menuOpen;

        _taskHits.Clear();
        // One blank cell separates the start button from the first entry.
        int x = startTxt.Length + 1;
        var ids = _opened.Where(_frames.ContainsKey).ToList();
        // Two columns are kept free at the right end. Example: 80 columns and a 10-cell start text
        // give x = 11 and avail = 80 - 2 - 11 = 67.
        int avail = cols - 2 - x;
        if (ids.Count == 0 || avail < 6)
        {
            return;
        }

        // Each slot is at most 22 cells. With 67 free cells and 3 windows, slot = Min(22, 22) =
        // 22; with 20 windows slot = 3, and since slot never changes inside the loop, no entries
        // are drawn at all.
        int slot = Math.Min(22, avail / ids.Count);
        for (int i = 0; i < ids.Count && slot >= 5; i++)
        {
            var f = _frames[ids[i]];
            // Entries are numbered 1 to 9; the ninth and every later entry all show '9'.
            var label = WmTheme.Cp($" {(char)('1' + Math.Min(i, 8))} {f.Surface.Window.Title}");
            // One cell of each slot is left as a gap, so the label is cut to slot - 1 cells.
            if (label.Length > slot - 1)
            {
                label = label[..(slot - 1)];
            }

            int fg = t.BarFg;
            int bg = t.BarBg;
            // Highlighted only when focused and visible; minimized entries are drawn dimmed.
            bool active = ids[i] == _focusedId && f.Visibility == Visibility.Visible;
            if (active)
            {
                bg = t.TaskBg;
                fg = t.TaskFg;
            }
            else if (f.Visibility != Visibility.Visible)
            {
                fg = t.DimFg;
            }

            _taskbar.Fill(x, 0, slot - 1, 1, fg, bg);
            _taskbar.Text(x, 0, label, fg, bg);
            // The clickable range is the drawn width, x up to x + slot - 1 exclusive, which leaves
            // the gap cell dead.
            _taskHits.Add((x, x + slot - 1, ids[i]));
            _barLook.Tasks.Add(new WmBarChrome.Task(
                x, x + slot - 1,
                $"{(char)('1' + Math.Min(i, 8))}  {f.Surface.Window.Title}", active, f.Visibility != Visibility.Visible));
            x += slot;
        }
    }

    private void TaskbarDown(object sender, MouseButtonEventArgs e)
    {
        var p = _taskbar.CellAt(e.GetPosition(_taskbar));
        e.Handled = true;
        if (p.x >= _startHit.x0 && p.x < _startHit.x1)
        {
            // Capturing the mouse lets TaskbarUp see the release even if the pointer leaves the
            // bar.
            _startArmed = true; // the menu opens on mouse up
            _taskbar.CaptureMouse();
            return;
        }

        // Clicks on the gap between entries, or past the last entry, do nothing but are still
        // marked handled.
        foreach (var (x0, x1, id) in _taskHits)
        {
            if (p.x >= x0 && p.x < x1 && _frames.TryGetValue(id, out var f))
            {
                if (id == _focusedId && f.Visibility == Visibility.Visible)
                {
                    Minimize(f); // the focused entry toggles like a real taskbar
                }
                else
                {
                    Activate(id);
                }
                return;
            }
        }
    }

    private bool _startArmed;

    private void TaskbarUp(object sender, MouseButtonEventArgs e)
    {
        if (!_startArmed)
        {
            return;
        }
        _startArmed = false;
        if (_taskbar.IsMouseCaptured)
        {
            // Capture is released before OpenMenu so the menu can take the mouse capture for
            // itself.
            _taskbar.ReleaseMouseCapture();
        }

        e.Handled = true;
        var p = e.GetPosition(_taskbar);
        var cell = _taskbar.CellAt(p);
        // The menu opens only if the button is released over the start button and the menu is not
        // already open. Dragging off the button cancels it.
        if (p.Y >= 0 && p.Y < _taskbar.ActualHeight &&
            cell.x >= _startHit.x0 && cell.x < _startHit.x1 &&
            _menuSel < 0)
        {
            OpenMenu();
        }
    }

    private static byte[] Concat(params object[] parts)
    {
        var b = new List<byte>();
        foreach (var p in parts)
        {
            // byte[] parts are copied as they are and strings go through WmTheme.Cp. Any other
            // type throws InvalidCastException.
            b.AddRange(p is byte[] raw ? raw : WmTheme.Cp((string)p));
        }

        return b.ToArray();
    }

    // ---------------------------------------------------------- start menu

    public void OpenMenu()
    {
        // With no items there is nothing to show, so the menu never opens empty.
        if (_session.Items.Count == 0)
        {
            return;
        }

        // Set before DrawMenu and RefreshTaskbar, because both read _menuSel to know the menu is
        // open.
        _menuSel = 0;
        _menu.Visibility = Visibility.Visible;
        _menuLook.Visibility = WmLook.Graphical ? Visibility.Visible : Visibility.Collapsed;
        DrawMenu();
        RefreshTaskbar();
        // The layout pass runs before focus and capture so the newly visible menu has real sizes.
        _menu.UpdateLayout();
        _menu.Focus();
        // SubTree capture sends clicks anywhere to the menu, where MenuPress closes it on outside
        // presses.
        Mouse.Capture(_menu, CaptureMode.SubTree);
    }

    private void CloseMenu()
    {
        if (_menuSel < 0)
        {
            return;
        }

        // Reset first: moving focus below raises LostKeyboardFocus, which calls CloseMenu again
        // and returns at the guard.
        _menuSel = -1;
        _menu.Visibility = Visibility.Collapsed;
        _menuLook.Visibility = Visibility.Collapsed;
        if (_menu.IsMouseCaptured)
        {
            _menu.ReleaseMouseCapture();
        }

        RefreshTaskbar();
        if (_frames.TryGetValue(_focusedId, out var f) && f.Visibility == Visibility.Visible)
        {
            f.Surface.Focus();
        }
    }

    private void DrawMenu()
    {
        var m = Metrics();
        var origin = m.origin;
        double cw = m.cellW, ch = m.cellH;
        int rows = m.rows;
        var t = Theme;
        var items = _session.Items;
        // The width is at least the title plus 4, and each item needs its label plus 8 for border,
        // key and padding.
        int w = t.MenuText.Length + 4;
        foreach (var it in items)
        {
            w = Math.Max(w, it.Label.Length + 8);
        }

        int h = items.Count + 2;
        _menu.Resize(w, h);
        _menu.Width = w * cw;
        _menu.Height = h * ch;
        Canvas.SetLeft(_menu, origin.X);
        // Sits right above the taskbar row. With 25 rows and 4 items, h = 6 and the menu covers
        // rows 18 to 23, above taskbar row 24.
        Canvas.SetTop(_menu, origin.Y + Math.Max(0, rows - 1 - h) * ch);
        _menuLook.Width = _menu.Width;
        _menuLook.Height = _menu.Height;
        Canvas.SetLeft(_menuLook, origin.X);
        Canvas.SetTop(_menuLook, origin.Y + Math.Max(0, rows - 1 - h) * ch);
        _menuLook.Cols = w;
        _menuLook.Rows = h;
        _menuLook.Selected = _menuSel;
        _menuLook.Items = items.Select(it => (it.Key, it.Label)).ToList();
        _menuLook.InvalidateVisual();
        _menu.Fill(0, 0, w, h, t.PopFg, t.PopBg);
        for (int x = 1; x < w - 1; x++)
        {
            _menu.Put(x, 0, t.H, t.FrameFocus, t.PopBg);
            _menu.Put(x, h - 1, t.H, t.FrameFocus, t.PopBg);
        }

        for (int y = 1; y < h - 1; y++)
        {
            _menu.Put(0, y, t.V, t.FrameFocus, t.PopBg);
            _menu.Put(w - 1, y, t.V, t.FrameFocus, t.PopBg);
        }

        _menu.Put(0, 0, t.TL, t.FrameFocus, t.PopBg);
        _menu.Put(w - 1, 0, t.TR, t.FrameFocus, t.PopBg);
        _menu.Put(0, h - 1, t.BL, t.FrameFocus, t.PopBg);
        _menu.Put(w - 1, h - 1, t.BR, t.FrameFocus, t.PopBg);
        _menu.Text(2, 0, Concat(" ", t.MenuText, " "), t.Hot, t.PopBg);
        for (int i = 0; i < items.Count; i++)
        {
            bool sel = i == _menuSel;
            int fg = sel ? t.SelFg : t.PopFg;
            int bg = sel ? t.SelBg : t.PopBg;
            _menu.Fill(1, 1 + i, w - 2, 1, fg, bg);
            // The item row is drawn first, then its key is painted over at column 2 in the hot
            // colour.
            _menu.Text(1, 1 + i, " " + items[i].Key + "  " + items[i].Label, fg, bg);
            _menu.Text(2, 1 + i, items[i].Key, t.Hot, bg);
        }
    }

    private int MenuItemAt(Point p)
    {
        if (p.X < 0 || p.Y < 0 || p.X >= _menu.ActualWidth || p.Y >= _menu.ActualHeight)
        {
            return -1;
        }

        var c = _menu.CellAt(p);
        // The border columns and any point outside the view give -1; rows map to items after
        // skipping the top border row.
        if (c.x <= 0 || c.x >= _menu.Cols - 1)
        {
            return -1;
        }

        int i = c.y - 1;
        return i >= 0 && i < _session.Items.Count ? i : -1;
    }

    private void MenuHover(Point p)
    {
        int i = MenuItemAt(p);
        // Redraws only when the hovered item changes.
        if (i >= 0 && i != _menuSel)
        {
            _menuSel = i;
            DrawMenu();
        }
    }

    /// <summary>Dismiss by clicking off the menu; captured clicks inside reach it normally.</summary>
    private void MenuPress(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(_menu);
        if (p.X < 0 || p.Y < 0 || p.X >= _menu.ActualWidth || p.Y >= _menu.ActualHeight)
        {
            CloseMenu();
            e.Handled = true;
        }
    }

    private void MenuClick(Point p)
    {
        int i = MenuItemAt(p);
        if (i >= 0)
        {
            Pick(i);
        }
    }

    private void MenuKey(object sender, KeyEventArgs e)
    {
        var items = _session.Items;
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Up:
                // Up wraps around: selection 0 with 4 items becomes (0 + 4 - 1) % 4 = 3.
                _menuSel = (_menuSel + items.Count - 1) % items.Count;
                DrawMenu();
                break;
            case Key.Down:
            case Key.Tab:
                _menuSel = (_menuSel + 1) % items.Count;
                DrawMenu();
                break;
            case Key.Enter:
            case Key.Space:
                Pick(_menuSel);
                break;
            case Key.Escape:
                CloseMenu();
                break;
            default:
                // Only letters and top-row digits become hotkeys; numpad digits and other keys
                // give an empty string.
                var k = e.Key is >= Key.D0 and <= Key.D9
                    ? ((char)('0' + (e.Key - Key.D0))).ToString()
                    : e.Key is >= Key.A and <= Key.Z
                        ? ((char)('A' + (e.Key - Key.A))).ToString()
                        : "";
                int hit = k.Length > 0
                    ? items.ToList().FindIndex(it => string.Equals(it.Key, k, StringComparison.OrdinalIgnoreCase))
                    : -1;
                if (hit >= 0)
                {
                    Pick(hit);
                }
                else
                {
                    e.Handled = false;
                }

                break;
        }
    }

    private void Pick(int i)
    {
        var items = _session.Items;
        if (i < 0 || i >= items.Count)
        {
            return;
        }

        // The id is read before CloseMenu and the launch happens after it, so the launched window
        // is not covered by the menu closing and refocusing.
        string id = items[i].Id;
        CloseMenu();
        _session.Launch(id);
    }

    // ---------------------------------------------------------- drag label

    public void ShowDragLabel(string text, Point at)
    {
        var t = Theme;
        var (cw, ch) = CellSize();
        // The label is converted to bytes by WmTheme.Cp, so the view's width is the converted
        // length in cells.
        var lbl = WmTheme.Cp(" » " + text + " ");
        _dragLabel.Resize(lbl.Length, 1);
        _dragLabel.Width = lbl.Length * cw;
        _dragLabel.Height = ch;
        _dragLabel.Text(0, 0, lbl, t.SelFg, t.SelBg);
        _dragLabel.Visibility = Visibility.Visible;
        MoveDragLabel(at);
    }

    public void MoveDragLabel(Point at)
    {
        var (cw, ch) = CellSize();
        // Offset one cell right and one down from the pointer. The label is not hit-testable, so
        // DropTarget still sees what lies beneath it.
        Canvas.SetLeft(_dragLabel, at.X + cw);
        Canvas.SetTop(_dragLabel, at.Y + ch);
    }

    public void HideDragLabel()
    {
        _dragLabel.Visibility = Visibility.Collapsed;
    }

    /// <summary>The visible window under a point in layer space, topmost first,
    /// and the terminal cell there. Id 0 means the point is over the main window
    /// or the wallpaper.</summary>
    public (int id, int cx, int cy) DropTarget(Point layerPoint)
    {
        foreach (var f in _frames.Values.Where(f => f.Visibility == Visibility.Visible)
                     .OrderByDescending(Panel.GetZIndex))
        {
            // The point is tested in each surface's own coordinates, and the first hit, taken in
            // descending ZIndex order, wins.
            var p = TranslatePoint(layerPoint, f.Surface);
            if (p.X >= 0 && p.Y >= 0 && p.X < f.Surface.ActualWidth && p.Y < f.Surface.ActualHeight)
            {
                var (cx, cy) = f.Surface.CellAt(p);
                return (f.Id, cx, cy);
            }
        }

        return (0, 0, 0);
    }
}
