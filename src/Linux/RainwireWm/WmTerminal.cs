using System.Text;

namespace TERMinator.Linux.RainwireWm;

/// <summary>
/// A VT/xterm-compatible terminal screen: a character grid that understands the
/// subset of escape sequences real software actually uses — cursor addressing,
/// scroll regions, colour, erase, insert/delete, the xterm private modes games
/// switch on and off, and DEC sixel graphics.
/// </summary>
/// <remarks>
/// <para>Independent of Avalonia (the colour table is a constant rather than
/// <c>System.Drawing</c>, which can't be assumed on Linux) and of the compositor,
/// so it tests without a display.</para>
/// <para>Not covered, honestly: UTF-8 glyphs beyond the codepage, 132-column
/// mode, and the many attribute/charset extensions. Sixel is the exception —
/// it's what puts images into software that has no other route onto a terminal.</para>
/// </remarks>
public sealed class WmTerminal
{
    /// <summary>The default foreground (light grey), ARGB.</summary>
    public static readonly int DefaultFg = unchecked((int)0xFFAAAAAA);

    /// <summary>The default background (black), ARGB.</summary>
    public static readonly int DefaultBg = unchecked((int)0xFF000000);

    public const int MinWidth = 20, MaxWidth = 500;
    public const int MinHeight = 5, MaxHeight = 300;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool CursorVisible { get; private set; } = true;
    public int CursorX { get; private set; }
    public int CursorY { get; private set; }

    /// <summary>The 16-colour CGA palette, ARGB, dark then bright.</summary>
    private static readonly int[] Cga =
    {
        unchecked((int)0xFF000000), unchecked((int)0xFF0000AA), unchecked((int)0xFF00AA00), unchecked((int)0xFF00AAAA),
        unchecked((int)0xFFAA0000), unchecked((int)0xFFAA00AA), unchecked((int)0xFFAA5500), unchecked((int)0xFFAAAAAA),
        unchecked((int)0xFF555555), unchecked((int)0xFF5555FF), unchecked((int)0xFF55FF55), unchecked((int)0xFF55FFFF),
        unchecked((int)0xFFFF5555), unchecked((int)0xFFFF55FF), unchecked((int)0xFFFFFF55), unchecked((int)0xFFFFFFFF),
    };

    /// <summary>ANSI colour order (0=black … 7=white) → CGA order, which is red-first.</summary>
    private static readonly int[] AnsiToCga = { 0, 4, 2, 6, 1, 5, 3, 7 };

    private Cell[] _cells;
    private int _fg = DefaultFg, _bg = DefaultBg;
    private int _fgIndex = 7;                    // current CGA index, to honour "bold = bright"
    private bool _bold, _reverse, _underline;
    private bool _pendingWrap;                   // the classic last-column wrap flag
    private int _top, _bottom;                   // scroll region, inclusive
    private int _savedX, _savedY;

    /// <summary>The parser state — Ground normally; Escape mid-sequence while feeding.</summary>
    private State _state;
    private readonly StringBuilder _params = new StringBuilder();

    /// <summary>The raw DCS payload being collected, up to <see cref="DcsMax"/>.</summary>
    private readonly List<byte> _dcs = new List<byte>();

    /// <summary>A generous ceiling — a screenful of 24-bit sixel still fits well under this.</summary>
    private const int DcsMax = 4 * 1024 * 1024;
    private bool _mouse1000, _mouse1002, _mouse1003;
    public bool MouseReporting => _mouse1000 || _mouse1002 || _mouse1003;

    /// <summary>Send release/motion events too, not just presses.</summary>
    public bool MouseMotion => _mouse1002 || _mouse1003;
    public bool MouseSgr { get; private set; }    // 1006: use the SGR encoding
    public WmTerminal(int width, int height)
    {
        Width = Math.Clamp(width, MinWidth, MaxWidth);
        Height = Math.Clamp(height, MinHeight, MaxHeight);
        _cells = new Cell[Width * Height];
        // This runs before any SGR, so the initial cells get the default background.
        Blank(0, _cells.Length);
        _bottom = Height - 1;
    }

    /// <summary>Image placements, in cell coordinates. The compositor draws these.</summary>
    public List<Picture> Pictures { get; } = new List<Picture>();
    public Action<byte[]>? Reply { get; set; }

    /// <summary>Bumped on every visible change, so views know to repaint.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// No bounds check is done here. Callers keep x below Width and y below Height.
    /// </summary>
    public Cell this[int x, int y] => _cells[y * Width + x];

    public string RowText(int y)
    {
        var sb = new StringBuilder(Width);
        for (int x = 0; x < Width; x++) sb.Append(Cp437.ToChar(_cells[y * Width + x].Ch));
        // Trailing spaces and NUL cells are trimmed, so blank rows compare as empty strings.
        return sb.ToString().TrimEnd(' ', '\0');
    }

    /// <summary>The whole screen, for tests and for drawing.</summary>
    public string Text()
    {
        var rows = new string[Height];
        for (int y = 0; y < Height; y++) rows[y] = RowText(y);
        return string.Join("\n", rows);
    }

    public void Resize(int width, int height)
    {
        width = Math.Clamp(width, MinWidth, MaxWidth);
        height = Math.Clamp(height, MinHeight, MaxHeight);
        if (width == Width && height == Height) return;

        var cells = new Cell[width * height];
        // New cells use the default colours, not the current SGR background, unlike Blank.
        for (int i = 0; i < cells.Length; i++) cells[i] = new Cell { Ch = 0x20, Fg = DefaultFg, Bg = DefaultBg };
        // Keep the top-left: a game's anchor stays where the game expects it.
        for (int y = 0; y < Math.Min(height, Height); y++)
            for (int x = 0; x < Math.Min(width, Width); x++)
                cells[y * width + x] = _cells[y * Width + x];

        _cells = cells;
        Width = width;
        Height = height;
        _top = 0; _bottom = height - 1;
        // Cursor and saved positions are clamped to the new size, and the scroll region resets to
        // the full height.
        CursorX = Math.Min(CursorX, width - 1);
        CursorY = Math.Min(CursorY, height - 1);
        _savedX = Math.Min(_savedX, width - 1);
        _savedY = Math.Min(_savedY, height - 1);
        _pendingWrap = false;
        Pictures.Clear();                         // their pixel size follows the font
        Version++;
    }

    /// <summary>
    /// 256-colour indices → ARGB: 0–15 as CGA, 16–231 as the 6×6×6 cube,
    /// 232–255 as the grey ramp.
    /// </summary>
    private static int Colour256(int i)
    {
        // Indices 8 to 15 map to the bright half of the CGA table, after the same red-first
        // reorder.
        if (i < 16) return Cga[i < 8 ? AnsiToCga[i] : AnsiToCga[i - 8] + 8];
        if (i < 232)
        {
            i -= 16;
            int[] v = { 0, 95, 135, 175, 215, 255 };   // xterm's cube isn't linear
            // Worked example: 196 becomes 180 after the offset, which gives cube digits 5,0,0 and
            // so 0xFFFF0000.
            return unchecked((int)0xFF000000) | (v[(i / 36) % 6] << 16) | (v[(i / 6) % 6] << 8) | v[i % 6];
        }
        // The grey ramp runs from 8 at 232 to 238 at 255. Indices above 255 are clamped to the
        // last step.
        int g = 8 + (Math.Min(i, 255) - 232) * 10;
        return unchecked((int)0xFF000000) | (g << 16) | (g << 8) | g;
    }

    private void Blank(int from, int count)
    {
        // In reverse video, erased cells take the current foreground as their background, which
        // matches what Put would draw.
        int bg = _reverse ? _fg : _bg;
        for (int i = from; i < from + count && i < _cells.Length; i++)
            _cells[i] = new Cell { Ch = 0x20, Fg = DefaultFg, Bg = bg };
    }
    private void EraseDisplay(int how)
    {
        int at = CursorY * Width + CursorX;
        switch (how)
        {
            case 0: Blank(at, _cells.Length - at); break;
            case 1: Blank(0, at + 1); break;
            default: Blank(0, _cells.Length); Pictures.Clear(); break;
        }
    }
    private void EraseLine(int how)
    {
        int row = CursorY * Width;
        switch (how)
        {
            case 0: Blank(row + CursorX, Width - CursorX); break;
            case 1: Blank(row, CursorX + 1); break;
            default: Blank(row, Width); break;
        }
    }

    private void InsertChars(int count)
    {
        int row = CursorY * Width;
        count = Math.Min(count, Width - CursorX);
        // The copy runs right to left so that no source cell is overwritten before it is moved.
        for (int x = Width - 1; x >= CursorX + count; x--) _cells[row + x] = _cells[row + x - count];
        Blank(row + CursorX, count);
    }
    private void DeleteChars(int count)
    {
        int row = CursorY * Width;
        count = Math.Min(count, Width - CursorX);
        // The copy runs left to right for the same reason. The vacated tail is blanked afterwards.
        for (int x = CursorX; x < Width - count; x++) _cells[row + x] = _cells[row + x + count];
        Blank(row + Width - count, count);
    }

    private void ScrollUp(int count) => ScrollRegion(_top, _bottom, count);
    private void ScrollDown(int count) => ScrollRegion(_top, _bottom, -count);

    /// <summary>Positive moves content up and blanks the bottom; negative down.</summary>
    private void ScrollRegion(int top, int bottom, int count)
    {
        int rows = bottom - top + 1;
        if (count == 0 || rows <= 0) return;
        // Counts larger than the region clear it entirely. rows - n is then 0, so Array.Copy moves
        // nothing.
        int n = Math.Min(Math.Abs(count), rows);
        if (count > 0)
        {
            // Array.Copy handles overlapping source and destination correctly within the same
            // array, in either direction.
            Array.Copy(_cells, (top + n) * Width, _cells, top * Width, (rows - n) * Width);
            Blank((bottom - n + 1) * Width, n * Width);
        }
        else
        {
            Array.Copy(_cells, top * Width, _cells, (top + n) * Width, (rows - n) * Width);
            Blank(top * Width, n * Width);
        }
        Pictures.Clear();                          // their rows have moved
    }

    // ---- sixel ---------------------------------------------------------

    private void Dcs()
    {
        // The bytes before the first 'q' are the DCS parameters. Anything there other than digits
        // and ';' means it is not a sixel, and it is dropped.
        int q = _dcs.IndexOf((byte)'q');
        if (q < 0) return;
        foreach (byte c in _dcs.GetRange(0, q))
            if (c is < (byte)'0' or > (byte)'9' && c != ';') return;

        // The current background fills undrawn pixels of an opaque image, so it matches the text
        // around it.
        var pic = Sixel.Decode(_dcs.GetRange(0, q).ToArray(), _dcs.GetRange(q + 1, _dcs.Count - q - 1).ToArray(), _bg);
        if (pic == null) return;
        pic.Col = CursorX;
        pic.Row = CursorY;
        // At most 16 images are kept. The oldest is evicted first.
        if (Pictures.Count >= 16) Pictures.RemoveAt(0);
        Pictures.Add(pic);
    }

    /// <summary>A decoded image, anchored where the cursor sat when it was drawn.</summary>
    public sealed class Picture
    {
        /// <summary>ARGB, <see cref="Width" /> * <see cref="Height" />, row-major.</summary>
        public int[] Pixels = Array.Empty<int>();
        public int Col, Row, Width, Height;
    }

    /// <summary>One screen cell: a codepage character and its colours.</summary>
    public struct Cell
    {
        public byte Ch;
        public int Fg;
        public int Bg;
        public bool Underline;
    }

    /// <summary>
    /// The sixel decoder: DEC's image protocol, and about a hundred lines of
    /// one. A sixel is six vertical pixels of one colour, so the unit is the
    /// 0x3F–0x7E byte; '!' repeats it, '$' is return, '-' is the next band, and
    /// '#' selects a colour register (either RGB or HLS).
    /// </summary>
    /// <remarks>
    /// Grows to whatever it's sent, within <see cref="MaxPixels"/>.
    /// Transparent background ($&lt;P2&gt;=1) leaves the cell's own colour showing through.
    /// </remarks>
    public static class Sixel
    {
        public const int MaxPixels = 4 * 1024 * 1024;

        public static Picture? Decode(byte[] parameters, byte[] data, int background)
        {
            // P2=1 means "transparent background": pixels that get no colour
            // leave the image blank, so the text beneath them shows through —
            // exactly what stops chafa art from looking like a fill pattern.
            var p = Encoding.ASCII.GetString(parameters).Split(';');
            bool transparent = p.Length > 1 && p[1] == "1";

            var palette = new int[256];
            Array.Copy(WmTerminal.Cga, palette, 16);

            // Drawn onto a dictionary, not a fixed canvas: sixel images are
            // often preceded by a raster attribute (`"'1;1;W;H) that says how
            // big they are, so the size is a hint, not a limit.
            var pixels = new Dictionary<int, int>();
            // Colour starts as palette[0], CGA black, for sixels drawn before any '#'.
            int colour = palette[0], x = 0, band = 0, w = 0, h = 0;
            int at = 0;

            int N()
            {
                int v = 0;
                // Clamping every digit keeps a long digit run from overflowing int. The result is
                // at most 99999.
                while (at < data.Length && data[at] is >= (byte)'0' and <= (byte)'9')
                    v = Math.Min(v * 10 + (data[at++] - '0'), 99999);
                return v;
            }

            while (at < data.Length)
            {
                byte c = data[at];
                if (c == '"') // raster attributes: "Pan;Pad;Ph;Pv
                {
                    at++;
                    for (int i = 0; i < 4; i++)
                    {
                        int v = N();
                        // Ph and Pv are the third and fourth raster numbers. Pan and Pad are read
                        // only to step past them.
                        if (i == 2) { w = Math.Max(w, Math.Min(v, 2048)); }
                        if (i == 3) { h = Math.Max(h, Math.Min(v, 2048)); }
                        if (at >= data.Length || data[at] != ';') break;
                        at++;
                    }
                }
                else if (c == '#') // colour register: Pc[;Pu;Px;Py;Pz]
                {
                    at++;
                    // Register numbers wrap into the 256-entry palette, so #300 selects register
                    // 44.
                    int idx = N() & 255;
                    if (at < data.Length && data[at] == ';')
                    {
                        at++;
                        // Any kind other than 1 is treated as RGB. Missing components stay 0.
                        int kind = N();          // 2 = RGB 0–100, 1 = HLS
                        var n = new int[3];
                        for (int i = 0; i < 3; i++)
                        {
                            if (at < data.Length && data[at] == ';') { at++; n[i] = N(); }
                        }
                        palette[idx] = kind == 1
                            ? Hls(n[0], n[1], n[2])
                            : unchecked((int)0xFF000000) | (Pct(n[0]) << 16) | (Pct(n[1]) << 8) | Pct(n[2]);
                    }
                    // Selecting a register copies its colour now. Redefining that register later
                    // does not recolour pixels already drawn.
                    colour = palette[idx];
                }
                else if (c == '!') // repeat the next sixel N times
                {
                    at++;
                    int count = Math.Min(N(), 2048);
                    // A repeat with no following sixel byte is dropped, and the byte after the
                    // count is then handled normally.
                    if (at < data.Length && data[at] is >= (byte)'?' and <= (byte)'~')
                    {
                        Put(data[at] - 63, count);
                        at++;
                    }
                }
                else if (c == '$') { x = 0; at++; }                  // carriage return
                else if (c == '-') { x = 0; band++; at++; }          // next band
                else if (c is >= (byte)'?' and <= (byte)'~') { Put(c - 63, 1); at++; }
                else at++;

                // This check runs once per input byte, after the byte's pixels are stored, so the
                // dictionary can exceed MaxPixels by one '!' run before the decode is abandoned.
                if (pixels.Count > MaxPixels) return null;           // a hostile stream can't run away
            }

            // Raster attributes are advisory and sometimes wrong; trust the
            // pixels actually drawn when they say more.
            if (w == 0 || h == 0) return null;
            var canvas = new int[w * h];
            // In transparent mode undrawn pixels stay 0, which is alpha 0, so the compositor can
            // tell them from black.
            if (!transparent) Array.Fill(canvas, background);
            foreach (var kv in pixels)
            {
                // Keys are y * 4096 + x with both below 2048, so this division recovers them
                // exactly. For example, key 8195 gives row 2, column 3.
                int py = kv.Key / 4096, px = kv.Key % 4096;
                if (px < w && py < h) canvas[py * w + px] = kv.Value;
            }
            return new Picture { Width = w, Height = h, Pixels = canvas };

            // One sixel: bit n set means pixel n, from the top, of the
            // current six-pixel band.
            void Put(int bits, int count)
            {
                for (int i = 0; i < count && x < 2048; i++, x++)
                {
                    for (int b = 0; b < 6; b++)
                        if ((bits & (1 << b)) != 0 && band * 6 + b < 2048)
                            pixels[(band * 6 + b) * 4096 + x] = colour;
                    w = Math.Max(w, x + 1);
                }
                // Height only grows for bands that set a bit. A trailing '-' with no sixels after
                // it adds no empty rows.
                if (bits != 0) h = Math.Max(h, Math.Min(band * 6 + 6, 2048));
            }
        }

        /// <summary>Sixel feed is percentages; ARGB is 0–255.</summary>
        private static int Pct(int v) => (Math.Min(v, 100) * 255 + 50) / 100;

        /// <summary>HLS to ARGB. Sixel's hue is offset by 120°, so it goes round.</summary>
        private static int Hls(int hue, int light, int sat)
        {
            // Worked example: sixel hue 0 becomes 240/360 before the standard HLS formula, which
            // gives blue.
            double h = ((hue + 240) % 360) / 360.0, l = Math.Min(light, 100) / 100.0, s = Math.Min(sat, 100) / 100.0;
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            double Channel(double t)
            {
                t = (t % 1 + 1) % 1;
                return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            }
            int r = (int)(Channel(h + 1.0 / 3) * 255 + 0.5), g = (int)(Channel(h) * 255 + 0.5), b = (int)(Channel(h - 1.0 / 3) * 255 + 0.5);
            return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
        }
    }
    
    // ---- feeding ---------------------------------------------------------

    public void Feed(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) Step(b);
        // Version is bumped once per Feed call, even when nothing visible changed.
        Version++;
    }
    private void Step(byte c)
    {
        switch (_state)
        {
            case State.Ground: Ground(c); break;
            case State.Esc: Escape(c); break;
            // Charset designators take exactly one more byte, which is discarded.
            case State.EscSkip: _state = State.Ground; break;
            case State.Csi:
                // Any final byte in 0x40 to 0x7E ends the sequence, including ones Csi ignores.
                // Parameter text beyond 64 chars is dropped.
                if (c is >= 0x40 and <= 0x7E) { _state = State.Ground; Csi(_params.ToString(), (char)c); }
                else if (c == 0x1B) _state = State.Esc;          // aborted
                else if (c is 0x18 or 0x1A) _state = State.Ground;
                else { if (_params.Length < 64) _params.Append((char)c); }
                break;
            case State.Osc:
                if (c == 0x07) _state = State.Ground;
                else if (c == 0x1B) _state = State.OscEsc;
                break;
            // ESC inside an OSC only ends it when it is followed by a backslash (ST). Otherwise
            // the OSC continues.
            case State.OscEsc: _state = c == '\\' ? State.Ground : State.Osc; break;
            case State.Dcs:
                if (c == 0x1B) _state = State.DcsEsc;
                else if (_dcs.Count < DcsMax) _dcs.Add(c);
                break;
            case State.DcsEsc:
                if (c == '\\') { _state = State.Ground; Dcs(); }
                else { _state = State.Dcs; if (_dcs.Count < DcsMax) { _dcs.Add(0x1B); _dcs.Add(c); } }
                break;
            case State.Ignore:
                if (c == 0x1B) _state = State.IgnoreEsc;
                break;
            case State.IgnoreEsc: _state = c == '\\' ? State.Ground : State.Ignore; break;
        }
    }

    private void Ground(byte c)
    {
        switch (c)
        {
            case 0x00: case 0x07: break;                       // NUL / BEL
            case 0x08: _pendingWrap = false; if (CursorX > 0) CursorX--; break;
            // The cursor moves to the next multiple of 8 and stops at the last column. For
            // example, 5 moves to 8, and 78 at width 80 moves to 79.
            case 0x09: _pendingWrap = false; CursorX = Math.Min((CursorX / 8 + 1) * 8, Width - 1); break;
            case 0x0A: case 0x0B: case 0x0C: _pendingWrap = false; LineFeed(); break;   // LF/VT/FF
            case 0x0D: _pendingWrap = false; CursorX = 0; break;
            case 0x1B: _state = State.Esc; break;
            default: Put(c); break;
        }
    }
    private void Put(byte ch)
    {
        // The wrap is deferred until the next printable character, so writing the last column
        // doesn't scroll by itself.
        if (_pendingWrap)
        {
            _pendingWrap = false;
            CursorX = 0;
            LineFeed();
        }
        int fg = _fg, bg = _bg;
        // Bold brightens only the eight dark SGR colours. Bright, 256 and RGB colours set _fgIndex
        // to -1 and are unaffected.
        if (_bold && _fgIndex is >= 0 and < 8) fg = Cga[_fgIndex + 8];
        if (_reverse) (fg, bg) = (bg, fg);
        _cells[CursorY * Width + CursorX] = new Cell { Ch = ch, Fg = fg, Bg = bg, Underline = _underline };

        // The cursor stays on the last column and the flag is set, so a following CR or LF doesn't
        // produce a blank line.
        if (CursorX == Width - 1) _pendingWrap = true;
        else CursorX++;
    }
    private void LineFeed()
    {
        // Scrolling happens only on the region's bottom row. Below the region the cursor moves
        // down until the screen edge, and there it stays.
        if (CursorY == _bottom) ScrollUp(1);
        else if (CursorY < Height - 1) CursorY++;
    }

    private void Escape(byte c)
    {
        // The state is reset first, so unrecognised escape finals just return to Ground after one
        // byte.
        _state = State.Ground;
        switch ((char)c)
        {
            case '[': _params.Clear(); _state = State.Csi; break;
            case ']': _state = State.Osc; break;
            case 'P': _dcs.Clear(); _state = State.Dcs; break;
            case 'X': case '^': case '_': _state = State.Ignore; break;   // SOS / PM / APC
            case '7': _savedX = CursorX; _savedY = CursorY; break;
            case '8': CursorX = _savedX; CursorY = _savedY; _pendingWrap = false; break;
            case 'D': LineFeed(); break;
            case 'E': CursorX = 0; LineFeed(); break;
            case 'M':                                          // reverse index
                // This mirrors LineFeed: it scrolls only at the region's top row, and otherwise
                // stops at row 0.
                if (CursorY == _top) ScrollDown(1);
                else if (CursorY > 0) CursorY--;
                break;
            case 'c': Reset(); break;
            case '#': case '%': case '(': case ')': case '*': case '+':   // charset selects: one more byte
                _state = State.EscSkip;
                break;
        }
    }

    private enum State { Ground, Esc, EscSkip, Csi, Osc, OscEsc, Dcs, DcsEsc, Ignore, IgnoreEsc }
    private void Reset()
    {
        _fg = DefaultFg; _bg = DefaultBg; _fgIndex = 7;
        _bold = _reverse = _underline = false;
        _top = 0; _bottom = Height - 1;
        CursorX = CursorY = 0;
        CursorVisible = true;
        _pendingWrap = false;
        Blank(0, _cells.Length);
        Pictures.Clear();
    }

    // ---- CSI -----------------------------------------------------------

    private static int[] Numbers(string p, out char marker)
    {
        marker = '\0';
        // Only a leading marker is recognised. Private-marker sequences other than '?' are dropped
        // by Csi.
        if (p.Length > 0 && p[0] is '?' or '<' or '=' or '>') { marker = p[0]; p = p[1..]; }
        if (p.Length == 0) return Array.Empty<int>();

        var parts = p.Split(';');
        var n = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // Out-of-range counts are legal and mean "a lot": clamp them
            // rather than let the int overflow.
            int v = 0;
            string s = parts[i];
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                // Text after the first non-digit in a field is ignored, and an empty field reads
                // as 0.
                if (c < '0' || c > '9') break;
                v = Math.Min(v * 10 + (c - '0'), 99999);
            }
            n[i] = v;
        }
        return n;
    }

    /// <summary>
    /// A zero or missing parameter means the default, per VT convention. So CSI 0 A moves up one
    /// row.
    /// </summary>
    private static int Arg(int[] n, int i, int def) => i < n.Length && n[i] > 0 ? n[i] : def;
    private void Csi(string p, char final)
    {
        int[] n = Numbers(p, out char marker);

        if (marker == '?')                                              // private modes
        {
            if (final is 'h' or 'l') PrivateMode(n, final == 'h');
            return;
        }
        if (marker != '\0') return;

        // Every plain CSI clears the pending wrap, not only the cursor moves.
        _pendingWrap = false;
        switch (final)
        {
            case 'H': case 'f': CursorY = Math.Clamp(Arg(n, 0, 1) - 1, 0, Height - 1); CursorX = Math.Clamp(Arg(n, 1, 1) - 1, 0, Width - 1); break;
            case 'A': CursorY = Math.Max(CursorY - Arg(n, 0, 1), 0); break;
            case 'B': CursorY = Math.Min(CursorY + Arg(n, 0, 1), Height - 1); break;
            case 'C': CursorX = Math.Min(CursorX + Arg(n, 0, 1), Width - 1); break;
            case 'D': CursorX = Math.Max(CursorX - Arg(n, 0, 1), 0); break;
            case 'E': CursorY = Math.Min(CursorY + Arg(n, 0, 1), Height - 1); CursorX = 0; break;
            case 'F': CursorY = Math.Max(CursorY - Arg(n, 0, 1), 0); CursorX = 0; break;
            case 'G': case '`': CursorX = Math.Clamp(Arg(n, 0, 1) - 1, 0, Width - 1); break;
            case 'd': CursorY = Math.Clamp(Arg(n, 0, 1) - 1, 0, Height - 1); break;

            // For J and K, a missing parameter means 0, and any value above 1 erases the whole
            // area.
            case 'J': EraseDisplay(n.Length == 0 ? 0 : n[0]); break;
            case 'K': EraseLine(n.Length == 0 ? 0 : n[0]); break;
            case 'X': Blank(CursorY * Width + CursorX, Math.Min(Arg(n, 0, 1), Width - CursorX)); break;

            case '@': InsertChars(Arg(n, 0, 1)); break;
            case 'P': DeleteChars(Arg(n, 0, 1)); break;
            // Insert and delete line act only inside the scroll region, from the cursor row down
            // to the region's bottom.
            case 'L': if (CursorY >= _top && CursorY <= _bottom) ScrollRegion(CursorY, _bottom, -Arg(n, 0, 1)); break;
            case 'M': if (CursorY >= _top && CursorY <= _bottom) ScrollRegion(CursorY, _bottom, Arg(n, 0, 1)); break;
            case 'S': ScrollUp(Arg(n, 0, 1)); break;
            case 'T': ScrollDown(Arg(n, 0, 1)); break;

            case 'r':
                int top = Arg(n, 0, 1) - 1, bottom = Arg(n, 1, Height) - 1;
                // The region needs at least two rows. An invalid region resets to the full screen.
                if (top < bottom && bottom < Height) { _top = top; _bottom = bottom; }
                else { _top = 0; _bottom = Height - 1; }
                // The cursor homes after DECSTBM, as on a VT100.
                CursorX = CursorY = 0;
                break;
            case 's': _savedX = CursorX; _savedY = CursorY; break;
            case 'u': CursorX = _savedX; CursorY = _savedY; break;

            case 'm': Sgr(n); break;

            case 'n':                                                  // device status report
                // The position is reported 1-based, row first.
                if (Arg(n, 0, 0) == 6) Reply?.Invoke(Encoding.ASCII.GetBytes($"\x1b[{CursorY + 1};{CursorX + 1}R"));
                else if (Arg(n, 0, 0) == 5) Reply?.Invoke("\x1b[0n"u8.ToArray());
                break;
            case 'c': Reply?.Invoke("\x1b[?62;22c"u8.ToArray()); break;      // primary device attributes: VT220 + ANSI colour
        }
    }
    private void PrivateMode(int[] n, bool on)
    {
        foreach (int mode in n)
        {
            switch (mode)
            {
                case 25: CursorVisible = on; break;
                // Mode 9 (X10) shares the 1000 flag.
                case 9: case 1000: _mouse1000 = on; break;
                case 1002: _mouse1002 = on; break;
                case 1003: _mouse1003 = on; break;
                case 1006: MouseSgr = on; break;
                // No separate buffer is kept. Entering or leaving the alternate screen just clears
                // the grid.
                case 47: case 1047: case 1049:       // alternate screen: fresh buffer
                    Blank(0, _cells.Length);
                    Pictures.Clear();
                    break;
            }
        }
    }

    private void Sgr(int[] n)
    {
        // A bare CSI m is treated as a reset.
        if (n.Length == 0) n = new[] { 0 };
        for (int i = 0; i < n.Length; i++)
        {
            int v = n[i];
            switch (v)
            {
                case 0: _fg = DefaultFg; _bg = DefaultBg; _fgIndex = 7; _bold = _reverse = _underline = false; break;
                case 1: _bold = true; break;
                case 22: _bold = false; break;
                case 4: _underline = true; break;
                case 24: _underline = false; break;
                case 7: _reverse = true; break;
                case 27: _reverse = false; break;
                case >= 30 and <= 37: _fgIndex = AnsiToCga[v - 30]; _fg = Cga[_fgIndex]; break;
                case >= 90 and <= 97: _fgIndex = -1; _fg = Cga[AnsiToCga[v - 90] + 8]; break;
                case 39: _fgIndex = 7; _fg = DefaultFg; break;
                case >= 40 and <= 47: _bg = Cga[AnsiToCga[v - 40]]; break;
                case >= 100 and <= 107: _bg = Cga[AnsiToCga[v - 100] + 8]; break;
                case 49: _bg = DefaultBg; break;
                case 38 or 48:                                  // 38;5;n  or  38;2;r;g;b
                    int? col = null;
                    if (i + 1 < n.Length && n[i + 1] == 2 && i + 4 < n.Length)
                    {
                        // Each RGB component is capped at 255. Then i skips the 2 and the three
                        // components.
                        col = unchecked((int)0xFF000000) | (Math.Min(n[i + 2], 255) << 16) | (Math.Min(n[i + 3], 255) << 8) | Math.Min(n[i + 4], 255);
                        i += 4;
                    }
                    else if (i + 1 < n.Length && n[i + 1] == 5 && i + 2 < n.Length)
                    {
                        col = Colour256(n[i + 2]);
                        i += 2;
                    }
                    else { i = n.Length; }                      // malformed: stop parsing, as xterm does
                    if (col != null)
                    {
                        if (v == 38) { _fg = col.Value; _fgIndex = -1; } else _bg = col.Value;
                    }
                    break;
            }
        }
    }
}
