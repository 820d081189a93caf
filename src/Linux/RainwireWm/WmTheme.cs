/*
 * Turns a window-manager theme message into colours and CP437 glyphs, and accepts XDND file drops
 * onto an Avalonia window over a private Xlib connection. WmTheme.From starts from the built-in
 * palette and overrides only the keys that parse and have the required glyph count.
 * X11FileDropTarget marks the window as drop-aware, polls its own display connection from a
 * UI-thread timer, and answers the source's Enter, Position, Leave and Drop messages. Per-drag
 * state (_source, _accepting, _waitingData) is shared across those handlers and reset by Finish.
 * Dropped file paths reach the caller only after the selection has been converted and parsed.
 */
using System;
using System.Collections.Generic;
using TERMinator.Linux.RainwireWm;

namespace TERMinator.Linux.RainwireWm
{
    public sealed class WmTheme
    {
        /// <summary>
        /// Colours are stored as 32-bit ARGB with alpha forced opaque by Rgb, so the constructor
        /// and From both produce values like 0xFF0000AA.
        /// </summary>
        public int Bg, Frame, FrameFocus, TitleFg, TitleBg, FocusFg, FocusBg, Outline,
                   BarFg, BarBg, TaskFg, TaskBg, DimFg, Hot,
                   PopFg, PopBg, SelFg, SelBg;
        /// <summary>
        /// Optional extras stay null unless the message supplies a valid hex value, so a key's
        /// presence is what turns these effects on.
        /// </summary>
        public int? Shadow;
        public int? FocusBg2;
        public int? TaskBg2;
        public int? StartFrom, StartTo, StartFg;
        /// <summary>
        /// Box glyph order is top-left, top-right, bottom-left, bottom-right, horizontal, vertical;
        /// the TL..V properties index it and rely on it holding six bytes, which From enforces.
        /// </summary>
        public byte[] Box = Cp("╔╗╚╝═║");
        public byte[] Buttons = Cp("-■x");
        public byte[] Start = Cp("≡");
        public byte[] Grip = Cp("┘");
        public byte[] StartText = Cp("Rainwire");
        public byte[] MenuText = Cp("Start");
        public string StartLabel = "Rainwire", MenuLabel = "Start";
        public byte TL { get { return Box[0]; } }
        public byte TR { get { return Box[1]; } }
        public byte BL { get { return Box[2]; } }
        public byte BR { get { return Box[3]; } }
        public byte H { get { return Box[4]; } }
        public byte V { get { return Box[5]; } }
        public string Font = "";

        public WmTheme()
        {
            Bg = Rgb(0x000000); Frame = Rgb(0xAAAAAA); FrameFocus = Rgb(0xFFFFFF);
            TitleFg = Rgb(0xAAAAAA); TitleBg = Rgb(0x0000AA);
            FocusFg = Rgb(0xFFFFFF); FocusBg = Rgb(0x00AAAA);
            Outline = Rgb(0xFFFF55);
            BarFg = Rgb(0x000000); BarBg = Rgb(0x00AAAA);
            TaskFg = Rgb(0xFFFFFF); TaskBg = Rgb(0x0000AA);
            DimFg = Rgb(0x555555); Hot = Rgb(0xFFFF55);
            PopFg = Rgb(0xFFFFFF); PopBg = Rgb(0x0000AA);
            SelFg = Rgb(0x000000); SelBg = Rgb(0x00AAAA);
        }

        /// <summary>
        /// 0xFF000000 exceeds int.MaxValue, so the unchecked cast wraps it to a negative int before
        /// OR-ing in the 24-bit colour.
        /// </summary>
        static int Rgb(int rgb) { return unchecked((int)0xFF000000) | rgb; }

        /// <summary>
        /// Maps each char to one CP437 byte, so the result length equals the string length;
        /// characters with no CP437 code become '?'.
        /// </summary>
        public static byte[] Cp(string s)
        {
            var b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
                b[i] = Cp437.FromChar(s[i]) ?? (byte)'?';
            return b;
        }

        public static WmTheme From(WmMessage m)
        {
            var t = new WmTheme();

            // Leaves the default in place when the value does not parse, unlike the nullable
            // extras below, which are overwritten with null.
            void col(string key, ref int into)
            {
                var v = ParseRgb(m.Get(key));
                if (v != null) into = v.Value;
            }

            col("bg", ref t.Bg); col("frame", ref t.Frame); col("frame_focus", ref t.FrameFocus);
            col("title_fg", ref t.TitleFg); col("title_bg", ref t.TitleBg);
            col("focus_fg", ref t.FocusFg); col("focus_bg", ref t.FocusBg);
            col("outline", ref t.Outline);
            col("bar_fg", ref t.BarFg); col("bar_bg", ref t.BarBg);
            col("task_fg", ref t.TaskFg); col("task_bg", ref t.TaskBg);
            col("dim_fg", ref t.DimFg); col("hot", ref t.Hot);
            col("pop_fg", ref t.PopFg); col("pop_bg", ref t.PopBg);
            col("sel_fg", ref t.SelFg); col("sel_bg", ref t.SelBg);

            t.Shadow = ParseRgb(m.Get("shadow"));
            t.FocusBg2 = ParseRgb(m.Get("focus_bg2"));
            t.TaskBg2 = ParseRgb(m.Get("task_bg2"));
            t.StartFrom = ParseRgb(m.Get("start_from"));
            t.StartTo = ParseRgb(m.Get("start_to"));
            t.StartFg = ParseRgb(m.Get("start_fg"));

            // Glyph sets are replaced only when the converted length matches exactly, e.g. a
            // five-character box string keeps the default frame.
            var box = Cp(m.Get("box"));
            if (box != null && box.Length == 6) t.Box = box;
            var btn = Cp(m.Get("buttons"));
            if (btn != null && btn.Length == 3) t.Buttons = btn;
            var st = Cp(m.Get("start"));
            if (st != null && st.Length == 1) t.Start = st;
            var gr = Cp(m.Get("grip"));
            if (gr != null && gr.Length == 1) t.Grip = gr;
            var stx = m.Get("start_text");
            // Labels of 1 to 40 characters are kept twice: as CP437 bytes for drawing and as the
            // original string.
            if (stx.Length > 0 && stx.Length <= 40) { t.StartText = Cp(stx); t.StartLabel = stx; }
            var mtx = m.Get("menu_text");
            if (mtx.Length > 0 && mtx.Length <= 40) { t.MenuText = Cp(mtx); t.MenuLabel = mtx; }
            var fo = m.Get("font");
            // An empty font value is accepted and clears Font; only values longer than 64
            // characters are ignored.
            if (fo.Length <= 64) t.Font = fo;
            return t;
        }

        /// <summary>
        /// Accepts exactly six hex digits, either case, with no prefix: "00AAAA" accumulates to
        /// 0x00AAAA and returns 0xFF00AAAA, while "#00AAAA" (seven chars) returns null.
        /// </summary>
        public static int? ParseRgb(string s)
        {
            if (s.Length != 6) return null;
            int v = 0;
            foreach (char c in s)
            {
                int d = c switch
                {
                    >= '0' and <= '9' => c - '0',
                    >= 'a' and <= 'f' => c - 'a' + 10,
                    >= 'A' and <= 'F' => c - 'A' + 10,
                    _ => -1
                };
                if (d < 0) return null;
                v = v * 16 + d;
            }
            return Rgb(v);
        }
    }
}

namespace TERMinator.Linux.RainwireWm
{
    using System;
    using System.Runtime.InteropServices;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Threading;

    /// <summary>
    /// XDND drop target bolted onto an Avalonia window over raw Xlib.
    /// </summary>
    public sealed class X11FileDropTarget : IDisposable
    {
        const int XdndVersion = 5;
        /// <summary>
        /// These are the standard Xlib event type numbers for ClientMessage and SelectionNotify.
        /// </summary>
        const int ClientMessage = 33;
        const int SelectionNotify = 31;
        const int PropModeReplace = 0;

        const string LibX11 = "libX11.so.6";

        [DllImport(LibX11)] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(LibX11)] static extern int XCloseDisplay(IntPtr dpy);
        [DllImport(LibX11)] static extern IntPtr XDefaultRootWindow(IntPtr dpy);
        [DllImport(LibX11)] static extern IntPtr XInternAtom(IntPtr dpy, string name, bool onlyIfExists);
        [DllImport(LibX11)] static extern IntPtr XCreateSimpleWindow(IntPtr dpy, IntPtr parent,
            int x, int y, uint width, uint height, uint borderWidth, IntPtr border, IntPtr background);
        [DllImport(LibX11)] static extern int XDestroyWindow(IntPtr dpy, IntPtr window);
        [DllImport(LibX11)] static extern int XChangeProperty(IntPtr dpy, IntPtr window, IntPtr property,
            IntPtr type, int format, int mode, IntPtr[] data, int count);
        [DllImport(LibX11)] static extern int XDeleteProperty(IntPtr dpy, IntPtr window, IntPtr property);
        [DllImport(LibX11)] static extern int XPending(IntPtr dpy);
        [DllImport(LibX11)] static extern int XNextEvent(IntPtr dpy, out XEvent ev);
        [DllImport(LibX11)] static extern int XSendEvent(IntPtr dpy, IntPtr window, bool propagate,
            IntPtr mask, ref XEvent ev);
        [DllImport(LibX11)] static extern int XFlush(IntPtr dpy);
        [DllImport(LibX11)] static extern bool XTranslateCoordinates(IntPtr dpy, IntPtr src, IntPtr dst,
            int x, int y, out int dx, out int dy, out IntPtr child);
        [DllImport(LibX11)] static extern int XConvertSelection(IntPtr dpy, IntPtr selection, IntPtr target,
            IntPtr property, IntPtr requestor, IntPtr time);
        [DllImport(LibX11)] static extern int XGetWindowProperty(IntPtr dpy, IntPtr window, IntPtr property,
            IntPtr offset, IntPtr length, bool delete, IntPtr reqType, out IntPtr actualType,
            out int actualFormat, out IntPtr nItems, out IntPtr bytesAfter, out IntPtr prop);
        [DllImport(LibX11)] static extern int XFree(IntPtr data);

        // 192 bytes, the size of the whole XEvent union;
        // ClientMessageEvent only reaches to data.l[4].
        [StructLayout(LayoutKind.Explicit, Size = 192)]
        struct XEvent
        {
            /// <summary>
            /// Offsets follow the 64-bit Xlib layout: window at 32, message_type at 40, format at
            /// 48 and the five data longs from 56 in steps of 8.
            /// </summary>
            [FieldOffset(0)] public int type;
            [FieldOffset(32)] public IntPtr window;
            [FieldOffset(40)] public IntPtr messageType;
            [FieldOffset(48)] public int format;
            [FieldOffset(56)] public IntPtr l0;
            [FieldOffset(64)] public IntPtr l1;
            [FieldOffset(72)] public IntPtr l2;
            [FieldOffset(80)] public IntPtr l3;
            [FieldOffset(88)] public IntPtr l4;
            /// <summary>
            /// In a SelectionNotify event offset 56 holds the property field, so this aliases l0;
            /// likewise offset 32 is the requestor window.
            /// </summary>
            public readonly IntPtr selProperty => l0;
        }

        /// <summary>
        /// Predefined Xlib atom ids for the ATOM and WINDOW property types.
        /// </summary>
        static readonly IntPtr XA_ATOM = (IntPtr)4;
        static readonly IntPtr XA_WINDOW = (IntPtr)33;

        readonly Window _window;
        readonly IntPtr _toplevel;
        readonly Func<Visual, Point, bool> _canTake;
        readonly Func<Visual, Point, string[], bool> _drop;
        readonly Action _left;
        readonly DispatcherTimer _pump;

        IntPtr _dpy;
        readonly IntPtr _root;
        readonly IntPtr _proxy;
        readonly IntPtr _xdndAware, _xdndProxy, _xdndEnter, _xdndPosition, _xdndStatus,
                        _xdndLeave, _xdndDrop, _xdndFinished, _xdndSelection, _xdndTypeList,
                        _xdndActionCopy, _uriList, _dropProp;

        /// <summary>
        /// Per-drag state: the source window currently talking to us, its XDND version, whether it
        /// offers text/uri-list, whether the last position was accepted, and whether a conversion
        /// is outstanding since _dropAt.
        /// </summary>
        IntPtr _source;
        int _version;
        bool _hasUris;
        bool _accepting;
        Point _lastPoint;
        bool _waitingData;
        DateTime _dropAt;

        /// <returns>null when there is no X11 window or display to attach to.</returns>
        public static X11FileDropTarget TryAttach(Window window,
            Func<Visual, Point, bool> canTake, Func<Visual, Point, string[], bool> drop,
            Action left = null)
        {
            try
            {
                // Only an X11 window exposes an "XID" handle; on other backends null is returned
                // and no drop support is attached.
                var h = window.TryGetPlatformHandle();
                if (h == null || h.HandleDescriptor != "XID" || h.Handle == IntPtr.Zero)
                    return null;
                // A separate display connection is opened instead of sharing Avalonia's, so this
                // class can read its own event queue.
                var dpy = XOpenDisplay(IntPtr.Zero);
                if (dpy == IntPtr.Zero) return null;
                return new X11FileDropTarget(window, h.Handle, dpy, canTake, drop, left);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // A missing libX11 or entry point means no X11 here; callers get null instead of
                // an exception.
                return null;
            }
        }

        X11FileDropTarget(Window window, IntPtr toplevel, IntPtr dpy,
            Func<Visual, Point, bool> canTake,
            Func<Visual, Point, string[], bool> drop, Action left)
        {
            _window = window;
            _toplevel = toplevel;
            _dpy = dpy;
            _canTake = canTake;
            _drop = drop;
            _left = left;

            _xdndAware = Atom("XdndAware");
            _xdndProxy = Atom("XdndProxy");
            _xdndEnter = Atom("XdndEnter");
            _xdndPosition = Atom("XdndPosition");
            _xdndStatus = Atom("XdndStatus");
            _xdndLeave = Atom("XdndLeave");
            _xdndDrop = Atom("XdndDrop");
            _xdndFinished = Atom("XdndFinished");
            _xdndSelection = Atom("XdndSelection");
            _xdndTypeList = Atom("XdndTypeList");
            _xdndActionCopy = Atom("XdndActionCopy");
            _uriList = Atom("text/uri-list");
            _dropProp = Atom("TERMINATOR_XDND_DROP");

            _root = XDefaultRootWindow(_dpy);
            // A 1x1 off-screen window owned by this connection; sources send client messages to
            // it, so they arrive on this connection's queue and not on Avalonia's.
            _proxy = XCreateSimpleWindow(_dpy, _root, -10, -10, 1, 1, 0,
                IntPtr.Zero, IntPtr.Zero);

            var version = new[] { (IntPtr)XdndVersion };
            var proxy = new[] { _proxy };
            // Both windows get XdndAware and an XdndProxy pointing at the proxy window; the proxy
            // carries the property too, because the XDND protocol checks that it points to itself.
            foreach (var w in new[] { _proxy, _toplevel })
            {
                XChangeProperty(_dpy, w, _xdndAware, XA_ATOM, 32, PropModeReplace, version, 1);
                XChangeProperty(_dpy, w, _xdndProxy, XA_WINDOW, 32, PropModeReplace, proxy, 1);
            }
            XFlush(_dpy);

            // Polls every 20 ms at input priority on the UI thread, so the handlers and the drop
            // callbacks run on the same thread as the window.
            _pump = new DispatcherTimer(DispatcherPriority.Input)
                { Interval = TimeSpan.FromMilliseconds(20) };
            _pump.Tick += (_, _) => Pump();
            _pump.Start();
        }

        public void Dispose()
        {
            _pump.Stop();
            if (_dpy == IntPtr.Zero) return;
            XDeleteProperty(_dpy, _toplevel, _xdndAware);
            XDeleteProperty(_dpy, _toplevel, _xdndProxy);
            XDestroyWindow(_dpy, _proxy);
            XCloseDisplay(_dpy);
            _dpy = IntPtr.Zero;
        }

        IntPtr Atom(string name) => XInternAtom(_dpy, name, false);

        void Pump()
        {
            if (_dpy == IntPtr.Zero) return;
            try
            {
                // Drains every queued event on each tick; SelectionNotify is handled only when it
                // is addressed to the proxy, the requestor of our conversion.
                while (XPending(_dpy) > 0)
                {
                    XNextEvent(_dpy, out XEvent ev);
                    if (ev.type == ClientMessage) OnClientMessage(ref ev);
                    else if (ev.type == SelectionNotify && ev.window == _proxy)
                        OnSelectionNotify(ref ev);
                }
                // A source that crashes mid-transfer never answers the conversion.
                if (_waitingData && DateTime.UtcNow - _dropAt > TimeSpan.FromSeconds(10))
                {
                    // After 10 seconds with no SelectionNotify, the drop is reported to the source
                    // as failed and the caller's leave callback runs.
                    _waitingData = false;
                    Finish(false);
                    _left?.Invoke();
                }
            }
            catch (Exception) { }
        }

        void OnClientMessage(ref XEvent ev)
        {
            var t = ev.messageType;
            if (t == _xdndEnter)
            {
                _source = ev.l0;
                // The source's XDND version is in bits 24-31 of data.l[1]; version 1 or higher is
                // what enables the timestamp used on drop.
                _version = (int)(((long)ev.l1 >> 24) & 0xFF);
                _waitingData = false;
                _accepting = false;
                _hasUris = false;
                // Bit 0 set means the source offers more than three types, so the full
                // XdndTypeList property on the source must be read; otherwise the types are inline
                // in l2..l4.
                if (((long)ev.l1 & 1) != 0) _hasUris = TypeListHasUris(_source);
                else _hasUris = ev.l2 == _uriList || ev.l3 == _uriList || ev.l4 == _uriList;
            }
            else if (t == _xdndPosition)
            {
                // A position from an unknown source, e.g. without a preceding Enter, is tracked
                // but never accepted because _hasUris is cleared.
                if (ev.l0 != _source) { _source = ev.l0; _hasUris = false; }
                long p = (long)ev.l2;
                // Root coordinates are packed as x in the high 16 bits and y in the low 16: p =
                // 0x012C00C8 gives rx = 300, ry = 200.
                int rx = (int)((p >> 16) & 0xFFFF), ry = (int)(p & 0xFFFF);
                _accepting = false;
                if (_hasUris && XTranslateCoordinates(_dpy, _root, _toplevel, rx, ry,
                        out int dx, out int dy, out _))
                {
                    // Device pixels to Avalonia's scaled coordinates.
                    double s = _window.RenderScaling > 0 ? _window.RenderScaling : 1.0;
                    // With RenderScaling 1.5, a window-relative pixel (300, 200) becomes the
                    // Avalonia point (200, 133.33).
                    _lastPoint = new Point(dx / s, dy / s);
                    _accepting = _canTake(_window, _lastPoint);
                }
                // A status reply is sent for every position, including rejections, so the source
                // can update its cursor.
                SendStatus(_accepting);
            }
            else if (t == _xdndLeave)
            {
                // A leave during a pending conversion keeps _source so Finish can still answer
                // that source.
                if (ev.l0 == _source && !_waitingData) _source = IntPtr.Zero;
                _left?.Invoke();
            }
            else if (t == _xdndDrop)
            {
                if (ev.l0 != _source || !_accepting)
                {
                    // Rejected drops still get an XdndFinished with failure so the source is not
                    // left waiting.
                    _source = ev.l0;
                    _left?.Invoke();
                    Finish(false);
                    return;
                }
                _waitingData = true;
                _dropAt = DateTime.UtcNow;
                // Asks the source to write text/uri-list into TERMINATOR_XDND_DROP on the proxy
                // window; the answer arrives later as SelectionNotify in Pump.
                XConvertSelection(_dpy, _xdndSelection, _uriList, _dropProp, _proxy,
                    _version >= 1 ? ev.l2 : IntPtr.Zero);
                XFlush(_dpy);
            }
        }

        void OnSelectionNotify(ref XEvent ev)
        {
            if (!_waitingData) return;
            _waitingData = false;
            string[] paths = Array.Empty<string>();
            // A zero property means the source refused the conversion, which is handled like an
            // empty list.
            if (ev.selProperty != IntPtr.Zero)
                paths = ParseUriList(ReadProperty(_proxy, _dropProp));
            // The source is told the outcome before the callback runs; success means at least one
            // local path was parsed.
            Finish(paths.Length > 0);
            if (paths.Length == 0) _left?.Invoke();
            if (paths.Length != 0)
            {
                // The point is copied into a local so the posted callback uses the drop position
                // even if a later drag changes _lastPoint.
                var at = _lastPoint;
                Dispatcher.UIThread.Post(() => _drop(_window, at, paths));
            }
        }

        void SendStatus(bool accept)
        {
            // l1 bit 0 is accept and bit 1 asks for continued position messages; the zero
            // rectangle in l2/l3 sets no no-update region, and l4 names the copy action only when
            // accepting.
            var ev = new XEvent { type = ClientMessage, window = _source, messageType = _xdndStatus,
                format = 32, l0 = _toplevel, l1 = (accept ? 1 : 0) | 2 /* want position updates */,
                l2 = IntPtr.Zero, l3 = IntPtr.Zero,
                l4 = accept ? _xdndActionCopy : IntPtr.Zero };
            XSendEvent(_dpy, _source, false, IntPtr.Zero, ref ev);
            XFlush(_dpy);
        }

        void Finish(bool ok)
        {
            // Without a known source there is nobody to answer, which also makes repeated Finish
            // calls harmless.
            if (_source == IntPtr.Zero) return;
            var ev = new XEvent { type = ClientMessage, window = _source, messageType = _xdndFinished,
                format = 32, l0 = _toplevel, l1 = ok ? 1 : 0,
                l2 = ok ? _xdndActionCopy : IntPtr.Zero };
            XSendEvent(_dpy, _source, false, IntPtr.Zero, ref ev);
            XFlush(_dpy);
            // Clearing the source and acceptance ends the drag, so a later drop without a new
            // position is rejected.
            _source = IntPtr.Zero;
            _accepting = false;
        }

        bool TypeListHasUris(IntPtr source)
        {
            // Reads up to 1024 atoms; Xlib returns format-32 data as native longs, hence the
            // IntPtr.Size stride when scanning.
            if (XGetWindowProperty(_dpy, source, _xdndTypeList, IntPtr.Zero, 1024,
                    false, XA_ATOM, out _, out int fmt, out IntPtr n, out _, out IntPtr p) != 0
                || p == IntPtr.Zero) return false;
            try
            {
                if (fmt != 32) return false;
                for (long i = 0; i < (long)n; i++)
                    if (Marshal.ReadIntPtr(p, (int)(i * IntPtr.Size)) == _uriList) return true;
                return false;
            }
            finally { XFree(p); }
        }

        byte[] ReadProperty(IntPtr window, IntPtr property)
        {
            // Length is in 32-bit units, so up to 4 MiB is read; delete=true removes the property
            // after reading, and IntPtr.Zero accepts any property type.
            if (XGetWindowProperty(_dpy, window, property, IntPtr.Zero, 1 << 20, true, IntPtr.Zero,
                    out IntPtr type, out int fmt, out IntPtr n, out _, out IntPtr p) != 0
                || p == IntPtr.Zero) return Array.Empty<byte>();
            try
            {
                // Only 8-bit data is treated as text; anything else yields an empty array and
                // therefore no paths.
                if (fmt != 8 || type == IntPtr.Zero || (long)n <= 0) return Array.Empty<byte>();
                var bytes = new byte[(long)n];
                Marshal.Copy(p, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { XFree(p); }
        }

        /// <summary>text/uri-list body -> absolute local paths. Non-file
        /// schemes and other hosts are dropped rather than promoted to paths.</summary>
        internal static string[] ParseUriList(byte[] bytes)
        {
            var paths = new System.Collections.Generic.List<string>();
            string text = System.Text.Encoding.UTF8.GetString(bytes);
            // Lines are split on '\n' and trimmed of CR, NUL and blanks, so CRLF-separated lists
            // parse the same as LF ones.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim('\r', '\0', ' ', '\t');
                if (line.Length == 0 || line[0] == '#') continue;
                if (!Uri.TryCreate(line, UriKind.Absolute, out var uri) || !uri.IsFile) continue;
                string host = uri.Host;
                if (host.Length > 0
                    && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    && !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    continue;
                string p = Uri.UnescapeDataString(uri.AbsolutePath);
                if (p.Length > 0 && !paths.Contains(p)) paths.Add(p);
            }
            return paths.ToArray();
        }
    }
}
