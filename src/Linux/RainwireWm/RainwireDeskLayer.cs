/*
 * A transparent canvas that lays a desktop of app windows, a one-row taskbar, a start menu and a
 * cursor-following drag label over the terminal picture. Session events drive it: Started shows
 * the layer, Opened and Closed add and remove window frames, and theme, title, output and suspend
 * events repaint or refocus what is already there. Every layout pass calls Metrics afresh and
 * caches nothing, mapping the terminal's cell grid into layer pixels so frames, taskbar and menu
 * land on the picture's own cells. Focus lives in _focusedId, stacking order in the rising _z
 * counter, and _opened keeps open order for taskbar numbering and focus cycling. The menu counts
 * as open exactly while _menuSel is 0 or more, and several methods branch on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace TERMinator.Linux.RainwireWm
{
    public sealed class RainwireDeskLayer : Canvas
    {
        private readonly WmSession _session;
        private readonly Func<Control> _mainScreen;
        private readonly Action _focusMain;
        private readonly Func<WmFont> _terminalFont;
        private readonly WmCellView _taskbar;
        private readonly WmCellView _menu;
        private readonly WmCellView _dragLabel;
        /// <summary>
        /// Frames keyed by session window id; OnOpened adds to this, _opened and Children together,
        /// and OnClosed removes from all three.
        /// </summary>
        private readonly Dictionary<int, RainwireWindowFrame> _frames = new();
        /// <summary>
        /// Window ids in the order they opened. It fixes the taskbar's left-to-right order and the
        /// cycle order in CycleFocus.
        /// </summary>
        private readonly List<int> _opened = new();
        /// <summary>
        /// Id of the active window, or 0 when none is; DropTarget also uses 0 to mean "no window".
        /// </summary>
        private int _focusedId;
        /// <summary>
        /// Each Activate bumps this and stamps it on the frame's ZIndex, so the last activated
        /// frame sits above all others.
        /// </summary>
        private int _z = 1;
        // the start button's cell span on the taskbar row
        private (int A, int B) _startHit;

        // set by a press on the start button; the menu opens on the release
        private bool _startArmed;
        /// <summary>
        /// Taskbar column spans, each holding the start column and the end column one past it, with
        /// the owning window id. RefreshTaskbar rebuilds them and TaskbarDown hit-tests against
        /// them.
        /// </summary>
        private readonly List<(int A, int B, int Id)> _taskHits = new();
        /// <summary>
        /// The top level that holds the tunnelling press handler while the menu is open, kept so
        /// CloseMenu removes the handler from the same object.
        /// </summary>
        private TopLevel? _menuTop;
        private readonly WmBarChrome _barLook;
        private readonly WmMenuChrome _menuLook;
        /// <summary>
        /// Index of the highlighted menu item; -1 means the menu is closed.
        /// </summary>
        private int _menuSel = -1;

        public RainwireDeskLayer(WmSession session, Func<Control> mainScreen,
            Action focusMain, Func<WmFont> font)
        {
            _session = session;
            _mainScreen = mainScreen;
            _focusMain = focusMain;
            _terminalFont = font;
            Background = null;
            ClipToBounds = true;
            IsVisible = false;

            _taskbar = new WmCellView(() => FontFor(""));
            _taskbar.PointerPressed += TaskbarDown;
            _taskbar.PointerReleased += TaskbarUp;
            // Hover only feeds the start button highlight in the graphical bar chrome.
            _taskbar.PointerMoved += (_, e) =>
            {
                int cell = _taskbar.CellAt(e.GetPosition(_taskbar)).Col;
                StartHover(cell >= _startHit.A && cell < _startHit.B);
            };
            _taskbar.PointerExited += (_, _) => StartHover(false);
            // Stacking, low to high: bar chrome, taskbar cells, menu and its chrome, then the drag
            // label on top. Window frames draw below all of these because their ZIndex counts up
            // from 2.
            _taskbar.ZIndex = int.MaxValue - 2;
            Children.Add(_taskbar);

            _barLook = new WmBarChrome(() => Theme) { ZIndex = int.MaxValue - 3 };
            Children.Add(_barLook);

            _menu = new WmCellView(() => FontFor(""))
            {
                Focusable = true,
                IsVisible = false,
                FocusAdorner = null,
            };
            _menu.PointerMoved += (_, e) => MenuHover(e.GetPosition(_menu));
            _menu.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left)
                    MenuClick(e.GetPosition(_menu));
            };
            _menu.KeyDown += MenuKey;
            // Focus leaving the menu closes it, so tabbing or clicking elsewhere dismisses it
            // without any explicit handling.
            _menu.LostFocus += (_, _) => CloseMenu();
            _menu.ZIndex = int.MaxValue - 1;
            _menuLook = new WmMenuChrome(() => Theme)
            {
                IsVisible = false,
                ZIndex = int.MaxValue - 1,
            };
            Children.Add(_menuLook);
            Children.Add(_menu);
            // In graphical mode the cell views go transparent but stay visible, so they keep their
            // layout and still handle pointer and key input while the chrome controls do the
            // drawing.
            _taskbar.Opacity = WmLook.Graphical ? 0 : 1;
            _menu.Opacity = WmLook.Graphical ? 0 : 1;

            // The label rides on top of windows, following the cursor across them.
            _dragLabel = new WmCellView(() => FontFor(""))
            {
                IsHitTestVisible = false,
                IsVisible = false,
            };
            _dragLabel.ZIndex = int.MaxValue;
            Children.Add(_dragLabel);

            // Layout depends on the layer's own bounds, so any size change places everything
            // again.
            SizeChanged += (_, _) => Relayout();
            // The layer was hidden until now and has no bounds yet. UpdateLayout runs first so the
            // Bounds that Metrics reads are current before Relayout uses them.
            _session.Started += () =>
            {
                IsVisible = true;
                UpdateLayout();
                Relayout();
            };
            _session.ThemeChanged += () =>
            {
                foreach (var frame in _frames.Values) frame.Refresh();
                _taskbar.Refresh();
                _menu.Refresh();
                _dragLabel.Refresh();
                Relayout();
            };

            _session.Ended += EndDesk;
            _session.Opened += OnOpened;
            _session.Closed += OnClosed;
            _session.TitleChanged += win =>
            {
                if (_frames.TryGetValue(win.Id, out var f)) f.SetTitle(win.Title);
                RefreshTaskbar();
            };
            // Output only marks the surface dirty, so repainting is left to the surface.
            _session.Output += win =>
            {
                if (_frames.TryGetValue(win.Id, out var f)) f.Surface.MarkDirty();
            };
            _session.SuspendChanged += OnSuspendChanged;

            // the host's answer to a drag started in a window
            _session.DragInfo += (id, ok, label) =>
            {
                if (_frames.TryGetValue(id, out var f)) f.Surface.OnDragInfo(ok, label);
            };
        }

        private double ActualWidth => Bounds.Width;

        private double ActualHeight => Bounds.Height;

        /// the host's handler for a drag leaving a window
        public Func<int, int, int, string, bool>? DragOutOfWindow { get; set; }

        /// the term picture's on-screen rect, so windows track the text's actual
        /// cell size instead of splitting the canvas into a grid of their own
        public Func<Control, Rect?>? PictureRect { get; set; }

        public WmTheme Theme => _session.Theme;

        /// the named font, else the theme's font, else the terminal's own
        public WmFont FontFor(string name)
            => _session.FontNamed(name) ?? _session.FontNamed(_session.Theme.Font) ?? _terminalFont();

        /// switch between the graphical decoration and the text-cell look
        public void ApplyLook(bool graphical)
        {
            WmLook.Graphical = graphical;
            _taskbar.Opacity = graphical ? 0 : 1;
            _menu.Opacity = graphical ? 0 : 1;
            _barLook.IsVisible = graphical;
            foreach (var frame in _frames.Values) frame.ApplyLook();
            RefreshTaskbar();
            if (_menuSel >= 0) DrawMenu();
        }

        void StartHover(bool over)
        {
            if (_barLook.StartHover == over) return;
            _barLook.StartHover = over;
            _barLook.InvalidateVisual();
        }

        /// turn text anti-aliasing on or off, letting every window repaint
        public void ApplySmoothing(bool smooth)
        {
            WmPaint.Smooth = smooth;
            foreach (var frame in _frames.Values) frame.Refresh();
            _taskbar.Refresh();
            _menu.Refresh();
            _dragLabel.Refresh();
        }

        /// geometry in layer pixels, mapped through the terminal's displayed
        /// rect so the windows line up with the picture's own cells
        private (Point Origin, double CellW, double CellH, int GridW, int GridH) Metrics()
        {
            // These cell sizes apply only when the terminal grid can't be read or the main screen
            // can't be measured.
            const double DEFAULT_CW = 8, DEFAULT_CH = 16; // VGA cell size
            var main = _mainScreen();
            int cc = 0, cr = 0;
            // The native screen size may be unavailable. Both catches leave the count at 0, which
            // routes to the fallback below.
            try
            {
                cc = TERMinator.Linux.Services.NativeBridge.syncterm_get_screen_width();
                cr = TERMinator.Linux.Services.NativeBridge.syncterm_get_screen_height();
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // Fallback example: a 640 by 400 layer gives an 80 by 25 grid of 8 by 16 cells at the
            // origin. GridH stays at least 2, so the taskbar row always has a row above it.
            if (main == null || main.Bounds.Width < 1 || cc <= 0 || cr <= 0
                || !main.IsEffectivelyVisible)
            {
                return (new Point(0, 0), DEFAULT_CW, DEFAULT_CH,
                    Math.Max(1, (int)(ActualWidth / DEFAULT_CW)),
                    Math.Max(2, (int)(ActualHeight / DEFAULT_CH)));
            }
            // Cell size is the picture rect split by the terminal's cell count. A 640 by 400 rect
            // over 80 by 25 gives 8 by 16. The origin is the rect's corner translated into this
            // layer, or the untranslated corner if no translation exists.
            var r = PictureRect?.Invoke(main) ?? new Rect(0, 0, main.Bounds.Width, main.Bounds.Height);
            return (main.TranslatePoint(r.TopLeft, this) ?? r.TopLeft,
                r.Width / cc, r.Height / cr, cc, cr);
        }

        public (double CellW, double CellH) CellSize()
        {
            var g = Metrics();
            return (g.CellW, g.CellH);
        }

        /// position a window from its cell coords
        public void Place(RainwireWindowFrame frame)
        {
            var g = Metrics();
            // Cell coordinates are absolute grid positions. Frames therefore move with the picture
            // whenever Relayout runs after a size change.
            SetLeft(frame, g.Origin.X + frame.CellX * g.CellW);
            SetTop(frame, g.Origin.Y + frame.CellY * g.CellH);
        }

        public void Relayout()
        {
            var g = Metrics();
            double cw = g.CellW, ch = g.CellH;
            // Fit comes before Place so each frame takes the new cell size before it is
            // positioned.
            foreach (var frame in _frames.Values)
            {
                frame.Fit(cw, ch);
                Place(frame);
            }
            RefreshTaskbar();
            // The taskbar and menu rows are rebuilt because both hang off the grid's bottom row.
            if (_menuSel >= 0) DrawMenu(); // the menu reserves its rows off the bottom
        }

        /// a window appeared, from a launch or an app command — wherever it came from
        private void OnOpened(WmWindow win)
        {
            // The frame is registered and added to Children before sizing, so Fit, Place and the
            // state changes below all find it in _frames.
            var surface = new RainwireWindowSurface(win, _session, this, () => FontFor(win.Font));
            var frame = new RainwireWindowFrame(surface, this);
            _frames[win.Id] = frame;
            _opened.Add(win.Id);
            Children.Add(frame);
            var gc = Metrics();
            double cw = gc.CellW, ch = gc.CellH;
            int gridW = gc.GridW;
            int gridH = gc.GridH;
            // size the surface before it measures, so the first paint is right
            int cols = Math.Max(20, gridW - 2);
            int rows = Math.Max(5, gridH - 2);
            if (win.Terminal.Width > cols || win.Terminal.Height > rows)
                _session.Resized(win.Id, Math.Min(win.Terminal.Width, cols),
                    Math.Min(win.Terminal.Height, rows));
            frame.Fit(cw, ch);
            // X is clamped so the whole outer frame fits across the grid. Y also leaves the bottom
            // row free for the taskbar.
            frame.CellX = Math.Clamp(win.X, 0, Math.Max(0, gridW - frame.OuterW));
            frame.CellY = Math.Clamp(win.Y, 0, Math.Max(0, gridH - 1 - frame.OuterH));
            Place(frame);
            // a window arrives in the state its app left it in
            string state = win.State;
            win.State = "normal";  // the host must hear the flip the frame reports
            // With the state reset to normal, ToggleMaximize and Minimize see a normal window and
            // report max or min back through SetState.
            if (state == "max") ToggleMaximize(frame);
            else if (state == "min") Minimize(frame);
            RefreshTaskbar();
            // A window that opens minimized stays hidden and unfocused.
            if (state != "min") Activate(win.Id);
        }

        private void OnClosed(int id)
        {
            // Unknown ids return at once, so a second close of the same id does nothing.
            if (!_frames.Remove(id, out var frame)) return;
            Children.Remove(frame);
            _opened.Remove(id);
            RefreshTaskbar();
            if (_focusedId == id)
            {
                _focusedId = 0;
                FocusTopmostOrMain();
            }
        }

        private void FocusTopmostOrMain()
        {
            // Picks the visible frame highest in the stack; minimized frames are skipped.
            var top = _frames.Values.Where(f => f.IsVisible).OrderByDescending(f => f.ZIndex).FirstOrDefault();
            if (top != null) Activate(top.Id);
            else _focusMain();
        }

        public void Activate(int id)
        {
            if (!_frames.TryGetValue(id, out var frame)) return;
            // Showing a minimized frame reports its state again: max if it still holds a restore
            // record, otherwise normal.
            if (!frame.IsVisible)
            {
                frame.IsVisible = true;
                _session.SetState(id, frame.Restore != null ? "max" : "normal");
            }
            frame.ZIndex = ++_z;
            // Only the activated frame is drawn focused; every other frame is cleared.
            foreach (var f in _frames.Values) f.SetFocused(f == frame);
            _focusedId = id;
            if (!frame.Surface.IsFocused) frame.Surface.Focus();
            _session.Focused(id);
            RefreshTaskbar();
        }

        public void CycleFocus(bool forward)
        {
            // Cycles in open order, not stacking order, and minimized frames are included because
            // Activate unhides them.
            var order = _frames.Values.OrderBy(f => _opened.IndexOf(f.Id)).ToList();
            if (order.Count == 0) return;
            int i = order.FindIndex(f => f.Id == _focusedId);
            // With no focused window the count starts from index 0, so forward lands on index 1.
            // Example: 3 windows, focus at 0, backward gives (0 - 1 + 3) % 3 = 2.
            int n = ((i < 0 ? 0 : i) + (forward ? 1 : -1) + order.Count) % order.Count;
            Activate(order[n].Id);
        }

        public void Minimize(RainwireWindowFrame frame)
        {
            frame.IsVisible = false;
            frame.SetFocused(false);
            _session.SetState(frame.Id, "min");
            // Focus moves on only if the hidden frame held it.
            if (_focusedId == frame.Id)
            {
                _focusedId = 0;
                FocusTopmostOrMain();
            }
            RefreshTaskbar();
        }

        public void ToggleMaximize(RainwireWindowFrame frame)
        {
            var gm = Metrics();
            double cw = gm.CellW, ch = gm.CellH;
            int gridW = gm.GridW, gridH = gm.GridH;
            var term = frame.Surface.Window.Terminal;
            // Restore holds the pre-maximize cell position and terminal size; its presence is what
            // marks the frame as maximized.
            if (frame.Restore is { } r)
            {
                frame.Restore = null;
                _session.Resized(frame.Id, r.Cols, r.Rows);
                frame.CellX = r.X;
                frame.CellY = r.Y;
                frame.SetMaximized(false);
                _session.SetState(frame.Id, "normal");
            }
            else
            {
                frame.Restore = (frame.CellX, frame.CellY, term.Width, term.Height);
                // Maximized means the grid minus 2 in each direction at the top-left. On an 80 by
                // 25 grid the terminal becomes 78 by 23.
                _session.Resized(frame.Id, gridW - 2, gridH - 2);
                frame.CellX = 0;
                frame.CellY = 0;
                frame.SetMaximized(true);
                _session.SetState(frame.Id, "max");
            }
            // The frame refits after the terminal resize so its outer size follows the new column
            // and row counts.
            frame.Fit(cw, ch);
            Place(frame);
            frame.Surface.MarkDirty();
        }

        /// resize to the given cells, leaving the maximized state
        public void Resize(RainwireWindowFrame frame, int cols, int rows)
        {
            var (cw, ch) = CellSize();
            // Any explicit resize drops the maximized state and its restore record, so a later
            // toggle maximizes again instead of restoring.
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
            => _session.Moved(frame.Id, frame.CellX, frame.CellY);

        /// absolute move; only the top edge is clamped —
        /// app commands and drops arrive here too
        public void MoveTo(RainwireWindowFrame frame, int x, int y)
        {
            // X is stored as given, so a frame can sit partly off either side of the grid.
            frame.CellX = x;
            // Negative rows become 0, which keeps the title row on the grid.
            frame.CellY = Math.Max(0, y);
            Place(frame);
            Moved(frame);
        }

        /// the frame's close box — the app itself decides
        public void RequestClose(RainwireWindowFrame frame)
            => _session.RequestClose(frame.Id);

        private void OnSuspendChanged()
        {
            // The menu closes first so its tunnelling handler is gone before the layer is hidden.
            CloseMenu();
            IsVisible = !_session.Suspended;
            if (_session.Suspended) _focusMain();
            else FocusTopmostOrMain();
        }

        /// give focus back to the desktop once a dialog is answered
        public void RefocusAfterDialog()
        {
            // Nothing is refocused while the desktop is inactive or suspended, so focus stays
            // where the session left it.
            if (_session.Active && !_session.Suspended) FocusTopmostOrMain();
        }

        private void EndDesk()
        {
            CloseMenu();
            // The keys are copied first because OnClosed removes entries from _frames during the
            // loop.
            foreach (var id in _frames.Keys.ToList()) OnClosed(id);
            HideDragLabel();
            IsVisible = false;
            _focusMain();
        }

        private void RefreshTaskbar()
        {
            var m = Metrics();
            var o = m.Origin;
            double cw = m.CellW, ch = m.CellH;
            int cols = m.GridW;
            int rows = m.GridH;
            var theme = Theme;

            // The taskbar is one cell row spanning the full grid width on the grid's last row; the
            // bar chrome is given the same rectangle.
            _taskbar.Resize(cols, 1);
            _taskbar.Width = cols * cw;
            _taskbar.Height = ch;
            SetLeft(_taskbar, o.X);
            SetTop(_taskbar, o.Y + (rows - 1) * ch);
            _taskbar.Fill(0, 0, cols, 1, theme.BarFg, theme.BarBg);
            _barLook.Width = _taskbar.Width;
            _barLook.Height = _taskbar.Height;
            SetLeft(_barLook, o.X);
            SetTop(_barLook, o.Y + (rows - 1) * ch);
            _barLook.Cols = cols;
            // The chrome's task list is cleared here and refilled by the loop below, so it always
            // matches _taskHits.
            _barLook.Tasks = [];
            _barLook.InvalidateVisual();

            // The start label differs between the graphical and text looks, so its length, and
            // with it every task column after it, depends on the look.
            var start = WmLook.Graphical ? Concat(" ", theme.Start, " R ")
                : Concat(" ", theme.Start, " ", theme.StartText, " ");
            // An open menu draws the start button in the selection colours.
            bool open = _menuSel >= 0;
            _taskbar.Text(0, 0, start, open ? theme.SelFg : theme.Hot, open ? theme.SelBg : theme.BarBg);
            _startHit = (0, start.Length);
            _barLook.Start = _startHit;
            _barLook.MenuOpen = open;
            _taskHits.Clear();
            // Task buttons start one gap column after the start button, and span leaves two
            // columns free at the right edge.
            int col = start.Length + 1;
            var ids = _opened.Where(_frames.ContainsKey).ToList();
            int span = cols - 2 - col;
            if (ids.Count == 0 || span < 6) return;
            // Example: 80 columns and an 8-cell start button give col 9 and span 69. Three windows
            // get min(22, 69 / 3) = 22 cells each: a 21-cell button and one gap.
            int each = Math.Min(22, span / ids.Count);
            // If the share per window falls below 5, no task buttons are drawn.
            for (int k = 0; k < ids.Count && each >= 5; k++)
            {
                var frame = _frames[ids[k]];
                // Buttons are numbered 1 to 9 by position, and every button from the ninth on
                // shows 9.
                var label = WmTheme.Cp($" {(char)('1' + Math.Min(k, 8))} {frame.Surface.Window.Title}");
                // The label is cut to the button width; the button's last cell is the gap.
                if (label.Length > each - 1) label = label[..(each - 1)];
                int tfg = theme.BarFg, tbg = theme.BarBg;
                bool focused = ids[k] == _focusedId && frame.IsVisible;
                if (focused) { tfg = theme.TaskFg; tbg = theme.TaskBg; }
                else if (!frame.IsVisible) tfg = theme.DimFg;
                _taskbar.Fill(col, 0, each - 1, 1, tfg, tbg);
                _taskbar.Text(col, 0, label, tfg, tbg);
                _taskHits.Add((col, col + each - 1, ids[k]));
                // captions echo the task hits: numbered off the session's order
                _barLook.Tasks.Add(new WmBarChrome.Task(col, col + each - 1,
                    $"{(char)('1' + Math.Min(k, 8))}  {frame.Surface.Window.Title}", focused, !frame.IsVisible));
                col += each;
            }
        }

        /// the start button opens the menu on release, and only if the
        /// pointer is still over it
        void TaskbarUp(object? sender, PointerReleasedEventArgs e)
        {
            // Only a release that follows an armed left press on the start button counts.
            if (!_startArmed || e.InitialPressMouseButton != MouseButton.Left) return;
            _startArmed = false;
            e.Handled = true;
            var pos = e.GetPosition(_taskbar);
            int col = _taskbar.CellAt(pos).Col;
            // The release must still be inside the taskbar row and over the start span, and the
            // menu must still be closed.
            if (pos.Y >= 0 && pos.Y < _taskbar.Bounds.Height
                && col >= _startHit.A && col < _startHit.B && _menuSel < 0)
                OpenMenu();
        }

        private void TaskbarDown(object? sender, PointerPressedEventArgs e)
        {
            // Only left presses act; other buttons pass through unhandled.
            if (e.GetCurrentPoint(_taskbar).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
                return;
            var pos = e.GetPosition(_taskbar);
            int col = _taskbar.CellAt(pos).Col;
            e.Handled = true;
            if (col >= _startHit.A && col < _startHit.B)
            {
                // A press on the start button while the menu is open closes it instead of arming a
                // new open.
                if (_menuSel >= 0) CloseMenu();
                else _startArmed = true; // the menu waits for release — see TaskbarUp
                return;
            }
            foreach (var (a, b, id) in _taskHits)
            {
                if (col >= a && col < b && _frames.TryGetValue(id, out var frame))
                {
                    // Clicking the active, visible window's button minimizes it. Any other button
                    // activates its window, which also restores it from minimized.
                    if (id == _focusedId && frame.IsVisible) Minimize(frame);
                    else Activate(id);
                    return;
                }
            }
        }

        /// <summary>
        /// Joins byte arrays as they are with strings encoded by WmTheme.Cp. A part of any other
        /// type fails the string cast.
        /// </summary>
        private static byte[] Concat(params object[] parts)
        {
            var b = new List<byte>();
            foreach (var p in parts)
                b.AddRange(p is byte[] raw ? raw : WmTheme.Cp((string)p));
            return b.ToArray();
        }

        public void OpenMenu()
        {
            // With no menu items the menu never opens, which also keeps the modulo steps in
            // MenuKey off a zero count.
            if (_session.Items.Count == 0) return;
            _menuSel = 0;
            _menu.IsVisible = true;
            _menuLook.IsVisible = WmLook.Graphical;
            DrawMenu();
            RefreshTaskbar();
            _menuTop = TopLevel.GetTopLevel(this);
            // A tunnelling handler at the top level sees every press before its target does, which
            // is how presses outside the menu are caught.
            _menuTop?.AddHandler(PointerPressedEvent, MenuPress, RoutingStrategies.Tunnel);
            // Focus is posted to run after the current input finishes. The check skips it if the
            // menu closed before the post ran.
            Dispatcher.UIThread.Post(() =>
            {
                if (_menuSel >= 0) _menu.Focus();
            });
        }

        private void CloseMenu()
        {
            // Closing twice is a no-op, which matters because LostFocus, Escape, Pick and outside
            // presses can all reach here.
            if (_menuSel < 0) return;
            _menuSel = -1;
            _menu.IsVisible = false;
            _menuLook.IsVisible = false;
            _menuTop?.RemoveHandler(PointerPressedEvent, MenuPress);
            _menuTop = null;
            RefreshTaskbar();
            // Focus goes back to the active window only if it is still visible.
            if (_frames.TryGetValue(_focusedId, out var frame) && frame.IsVisible)
                frame.Surface.Focus();
        }

        private void DrawMenu()
        {
            var m = Metrics();
            var o = m.Origin;
            double cw = m.CellW, ch = m.CellH;
            int rows = m.GridH;
            var theme = Theme;
            var items = _session.Items;
            // Width is the larger of the title plus 4 and the longest label plus 8, so the key,
            // gaps and border fit.
            int width = theme.MenuText.Length + 4;
            foreach (var it in items) width = Math.Max(width, it.Label.Length + 8);
            int height = items.Count + 2; // a border row above and below the items
            _menu.Resize(width, height);
            _menu.Width = width * cw;
            _menu.Height = height * ch;
            // The box ends directly above the taskbar row. Example: 3 items give height 5, and on
            // a 25-row grid the box starts at row 19 and covers rows 19 to 23. A box taller than
            // the grid is pinned to the top.
            double menuX = o.X, menuY = o.Y + Math.Max(0, rows - 1 - height) * ch;
            SetLeft(_menu, menuX);
            SetTop(_menu, menuY);
            _menuLook.Width = _menu.Width;
            _menuLook.Height = _menu.Height;
            SetLeft(_menuLook, o.X);
            SetTop(_menuLook, o.Y + Math.Max(0, rows - 1 - height) * ch);
            _menuLook.Cols = width;
            _menuLook.Rows = height;
            _menuLook.Selected = _menuSel;
            _menuLook.Items = items.Select(it => (it.Key, it.Label)).ToList();
            _menuLook.InvalidateVisual();

            _menu.Fill(0, 0, width, height, theme.PopFg, theme.PopBg);
            for (int x = 1; x < width - 1; x++)
            {
                _menu.Put(x, 0, theme.H, theme.FrameFocus, theme.PopBg);
                _menu.Put(x, height - 1, theme.H, theme.FrameFocus, theme.PopBg);
            }
            for (int y = 1; y < height - 1; y++)
            {
                _menu.Put(0, y, theme.V, theme.FrameFocus, theme.PopBg);
                _menu.Put(width - 1, y, theme.V, theme.FrameFocus, theme.PopBg);
            }
            _menu.Put(0, 0, theme.TL, theme.FrameFocus, theme.PopBg);
            _menu.Put(width - 1, 0, theme.TR, theme.FrameFocus, theme.PopBg);
            _menu.Put(0, height - 1, theme.BL, theme.FrameFocus, theme.PopBg);
            _menu.Put(width - 1, height - 1, theme.BR, theme.FrameFocus, theme.PopBg);
            // The menu title is written into the top border, two cells in from the corner.
            _menu.Text(2, 0, Concat(" ", theme.MenuText, " "), theme.Hot, theme.PopBg);
            for (int i = 0; i < items.Count; i++)
            {
                int fg = theme.PopFg, bg = theme.PopBg;
                if (i == _menuSel) { fg = theme.SelFg; bg = theme.SelBg; }
                _menu.Fill(1, 1 + i, width - 2, 1, fg, bg);
                // Each item row is a space, the key, two spaces and the label. The next line
                // redraws only the key at column 2 in the hot colour.
                _menu.Text(1, 1 + i, " " + items[i].Key + "  " + items[i].Label, fg, bg);
                _menu.Text(2, 1 + i, items[i].Key, theme.Hot, bg);
            }
        }

        /// the menu item under a point in the menu cell view, clear of its box
        private int MenuItemAt(Point p)
        {
            // Points outside the menu's bounds miss even when CellAt would still map them to a
            // cell.
            if (p.X < 0 || p.Y < 0 || p.X >= _menu.Bounds.Width || p.Y >= _menu.Bounds.Height) return -1;
            var (col, row) = _menu.CellAt(p);
            int i = row - 1;
            // Row 0 and the last row, plus column 0 and the last column, are the border, so they
            // return -1. Row 1 maps to item 0.
            return col <= 0 || col >= _menu.Cols - 1 || i < 0 || i >= _session.Items.Count ? -1 : i;
        }

        private void MenuHover(Point p)
        {
            int hit = MenuItemAt(p);
            // Redraws only when the highlighted item changes, and a point over the border leaves
            // the highlight as it is.
            if (hit >= 0 && hit != _menuSel) { _menuSel = hit; DrawMenu(); }
        }

        private void MenuPress(object? sender, PointerPressedEventArgs e)
        {
            // a press outside the menu dismisses it
            var p = e.GetPosition(_menu);
            if (p.X < 0 || p.Y < 0 || p.X >= _menu.Bounds.Width || p.Y >= _menu.Bounds.Height)
            {
                CloseMenu();
                e.Handled = true;
            }
        }

        private void MenuClick(Point p)
        {
            int hit = MenuItemAt(p);
            // A release over the border or outside the menu does nothing and leaves the menu open.
            if (hit >= 0) Pick(hit);
        }

        private void MenuKey(object? sender, KeyEventArgs e)
        {
            var items = _session.Items;
            // Every key is consumed except an unmatched key in the default branch, which hands the
            // key back below.
            e.Handled = true;
            switch (e.Key)
            {
                // Up wraps: with 4 items, selection 0 moves to 3.
                case Key.Up: _menuSel = (_menuSel + items.Count - 1) % items.Count; DrawMenu(); break;
                case Key.Tab: case Key.Down: _menuSel = (_menuSel + 1) % items.Count; DrawMenu(); break;
                case Key.Enter: case Key.Space: Pick(_menuSel); break;
                case Key.Escape: CloseMenu(); break;
                default:
                    // Letter and digit keys map to one uppercase character. The first item whose
                    // key matches it, ignoring case, is launched.
                    string? ch = e.Key >= Key.A && e.Key <= Key.Z ? ((char)('A' + (e.Key - Key.A))).ToString()
                        : e.Key >= Key.D0 && e.Key <= Key.D9 ? ((char)('0' + (e.Key - Key.D0))).ToString()
                        : null;
                    int i = ch == null ? -1 : items.ToList().FindIndex(it => string.Equals(it.Key, ch, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) Pick(i);
                    else e.Handled = false;
                    break;
            }
        }

        private void Pick(int i)
        {
            var items = _session.Items;
            // Out-of-range indexes do nothing, including -1 from a closed menu.
            if (i < 0 || i >= items.Count) return;
            var id = items[i].Id;
            // The menu closes, and hands focus back, before the launch.
            CloseMenu();
            _session.Launch(id);
        }

        // ─── cross-window drag labels ──────────────────────────────────────

        public void ShowDragLabel(string text, Point at)
        {
            var theme = Theme;
            var (cw, ch) = CellSize();
            // The label is sized to its encoded byte count, one cell per byte, and drawn in the
            // selection colours.
            var b = WmTheme.Cp(" » " + text + " ");
            _dragLabel.Resize(b.Length, 1);
            _dragLabel.Width = b.Length * cw;
            _dragLabel.Height = ch;
            _dragLabel.Text(0, 0, b, theme.SelFg, theme.SelBg);
            _dragLabel.IsVisible = true;
            MoveDragLabel(at);
        }

        public void MoveDragLabel(Point at)
        {
            var (cw, ch) = CellSize();
            // a cell below and right of the cursor, so it never hides the drop spot
            SetLeft(_dragLabel, at.X + cw);
            SetTop(_dragLabel, at.Y + ch);
        }

        public void HideDragLabel() => _dragLabel.IsVisible = false;

        /// the visible desktop window showing `p` (a point in this layer), if any,
        /// as (window id, cell col, cell row) in its surface's own cells;
        /// (0, 0, 0) when no window is there — window id 0 means "no window".
        public (int Id, int Col, int Row) DropTarget(Point layerPoint)
        {
            // Frames are searched from the top of the stack down, so where windows overlap the one
            // drawn on top wins, and minimized frames are skipped.
            foreach (var f in _frames.Values.Where(f => f.IsVisible).OrderByDescending(f => f.ZIndex))
            {
                var inFrame = this.TranslatePoint(layerPoint, f.Surface);
                // A failed translation or a point outside the surface's bounds skips that frame.
                if (inFrame is { X: >= 0, Y: >= 0 } q
                    && q.X < f.Surface.Bounds.Width && q.Y < f.Surface.Bounds.Height)
                {
                    var (col, row) = f.Surface.CellAt(q);
                    return (f.Id, col, row);
                }
            }
            return (0, 0, 0);
        }
    }
}
