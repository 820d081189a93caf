using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TERMinator.Windows.Services;

namespace TERMinator.Windows.Controls;

/// <summary>
/// The board's screen. The engine's cells (packed char/attr/index ints plus 0xRRGGBB colours per
/// cell) are drawn with the engine's bitmap font into one screen bitmap, 8 pixels per column and
/// the font's height per row, together with the cursor, the selection, the TAP+ tile map and any
/// sixel picture. The bitmap is shown scaled into the largest rect of its own shape (or of
/// DisplayAspect) that fits; the CRT look is a pixel-shader Effect the view sets on this element.
/// Keys and typed text go out as the bytes a BBS terminal sends (PETSCII for a Commodore board).
/// </summary>
public class TerminalCanvas : FrameworkElement
{
    /// <summary>Columns and rows, raised when they or the font height change the bitmap size.</summary>
    public event Action<int, int>? TerminalDimensionsChanged;
    /// <summary>Lines scrolled back; 0 is the live screen.</summary>
    public event Action<int>? ScrollbackChanged;
    /// <summary>Bytes for the board.</summary>
    public event Action<byte[]>? InputGenerated;
    /// <summary>The rect the screen picture is drawn in (GetBbsScreenRect) moved or changed size.</summary>
    public event EventHandler? RenderRectChanged;

    // Glyph rows are one byte each, most significant bit leftmost, so a glyph is 8 pixels wide.
    private const int GlyphWidth = 8;

    // Code page 437 without a table of our own; characters it lacks become their best fit or '?'.
    private static readonly Encoding Cp437Encoding = CodePagesEncodingProvider.Instance.GetEncoding(437)!;

    private int _cols = 80, _rows = 25;
    private int[] _cells = new int[80 * 25], _fg = new int[80 * 25], _bg = new int[80 * 25];
    // What is drawn: the live arrays, or while scrolled back history rows over the live top rows.
    private int[] _shownCells, _shownFg, _shownBg;
    private readonly int[] _palette = new int[16];
    private byte[]? _font;
    private int _fontHeight = 16;
    private WriteableBitmap? _bitmap;
    private Rect _lastRenderRect;
    private double? _displayAspect;

    private int _cursorX, _cursorY, _cursorType = 2, _cursorStart = 14, _cursorEnd = 15, _cursorColor = 0xAAAAAA;
    private bool _cursorVisible, _blinkOn = true, _userHideCursor;
    private DispatcherTimer? _blinkTimer;

    // Selection as an inclusive range of cell indexes in reading order; _dragFrom is the pressed cell.
    private int? _selFrom, _selTo, _dragFrom;
    private int _scrollOffset;

    // The board's background picture sits under the canvas; black cells in its region let it through.
    private bool _bgActive;
    private (int Row1, int Col1, int Row2, int Col2) _bgRegion = (1, 1, 25, 80);

    // TAP+ tile map: an atlas cut into tileW x tileH tiles numbered row by row, and a grid of tile
    // numbers (-1 empty) whose top-left sits on 1-based cell (_mapX, _mapY).
    private uint[]? _atlas;
    private int _atlasW, _atlasH, _tileW, _tileH, _mapX, _mapY, _mapW, _mapH, _tileScale = 1;
    private int[]? _tiles;
    private double _tileOpacity = 1;
    private bool _tileBatch;

    // Sixel pixels from the engine, the size of the screen bitmap; alpha 0 leaves the text.
    private uint[]? _sixel;

    public TerminalCanvas()
    {
        _shownCells = _cells;
        _shownFg = _fg;
        _shownBg = _bg;
        Focusable = true;
        FocusVisualStyle = null;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        TerminalMouse.Attach(this);
    }

    public int Columns => _cols;
    public int Rows => _rows;
    public int FontDataHeight => _fontHeight;
    public int BitmapWidth => _cols * GlyphWidth;
    public int BitmapHeight => _rows * _fontHeight;

    /// <summary>Width over height of the shown picture; null keeps the bitmap's own shape.</summary>
    public double? DisplayAspect
    {
        get => _displayAspect;
        set
        {
            _displayAspect = value;
            InvalidateVisual();
            CheckRenderRect();
        }
    }

    /// <summary>Commodore boards: keys go out as PETSCII and letters swap case.</summary>
    public bool PetsciiMode { get; set; }

    public bool UserHideCursor
    {
        get => _userHideCursor;
        set
        {
            _userHideCursor = value;
            Refresh();
        }
    }

    public bool IsScrolledBack => _scrollOffset > 0;
    public bool IsSelecting => _selFrom != null;

    // ── Drawing ──────────────────────────────────────────────────────────

    public void UpdatePalette(int[] palette) => Array.Copy(palette, _palette, _palette.Length);

    public void UpdateScreen(int[] buffer, int[] fg, int[] bg, int width, int height, int cursorX, int cursorY,
        bool cursorVisible, int cursorType, int cursorStart, int cursorEnd, int cursorBlinks, int ciolibFg)
    {
        bool resized = width != _cols || height != _rows;
        if (resized)
        {
            _cols = width;
            _rows = height;
            _cells = new int[width * height];
            _fg = new int[width * height];
            _bg = new int[width * height];
            _selFrom = _selTo = _dragFrom = null;
        }
        // The engine's arrays only grow, so they may hold more than this screen's cells; the size
        // read after the copy may also be newer than the arrays, so no more than they hold is taken.
        int n = Math.Min(width * height, buffer.Length);
        Array.Copy(buffer, _cells, n);
        Array.Copy(fg, _fg, n);
        Array.Copy(bg, _bg, n);

        _cursorX = cursorX;
        _cursorY = cursorY;
        _cursorVisible = cursorVisible;
        _cursorType = cursorType;
        _cursorStart = cursorStart;
        _cursorEnd = cursorEnd;
        _cursorColor = ciolibFg;
        if (cursorVisible && cursorBlinks != 0)
        {
            if (_blinkTimer == null)
            {
                _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _blinkTimer.Tick += (_, _) =>
                {
                    _blinkOn = !_blinkOn;
                    Refresh();
                };
            }
            _blinkTimer.Start();
        }
        else
        {
            _blinkTimer?.Stop();
            _blinkOn = true;
        }

        ShowRows();
        Redraw();
        if (resized)
            TerminalDimensionsChanged?.Invoke(_cols, _rows);
    }

    /// <summary>Font bytes as the engine gives them: width, height H, then 256 glyphs of H rows.</summary>
    public void SetFontData(byte[] fontData)
    {
        bool resized = fontData[1] != _fontHeight;
        _font = fontData;
        _fontHeight = fontData[1];
        Redraw();
        if (resized)
            TerminalDimensionsChanged?.Invoke(_cols, _rows);
    }

    public byte[]? GetFontRows(int ch) => _font?.AsSpan(2 + ch * _fontHeight, _fontHeight).ToArray();

    public void SetFontSmoothing(bool smooth)
    {
        RenderOptions.SetBitmapScalingMode(this, smooth ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
    }

    /// <summary>
    /// Copy the engine's sixel pixels (BGRA, premultiplied, the size of the screen bitmap) over
    /// the text, or drop them once the engine holds none.
    /// </summary>
    public unsafe void RefreshSixelOverlay()
    {
        if (NativeBridge.syncterm_has_sixel_data() == 0)
        {
            if (_sixel == null) return;
            _sixel = null;
        }
        else
        {
            int w = BitmapWidth, h = BitmapHeight;
            if (_sixel?.Length != w * h)
                _sixel = new uint[w * h];
            fixed (uint* p = _sixel)
                NativeBridge.syncterm_copy_sixel_pixels((nint)p, w, h, w * 4, 1,
                    out _, out _, out _, out _, out _, out _);
        }
        Refresh();
    }

    /// <summary>Where the screen picture is drawn inside the canvas.</summary>
    public Rect GetBbsScreenRect()
    {
        double aspect = _displayAspect ?? (double)BitmapWidth / BitmapHeight;
        double w = ActualWidth, h = ActualHeight;
        if (w / h > aspect) w = h * aspect;
        else h = w / aspect;
        return new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h);
    }

    /// <summary>The 0-based cell under a point; outside the screen the cell is out of range.</summary>
    public (int X, int Y) CellAt(Point p)
    {
        var r = GetBbsScreenRect();
        return ((int)Math.Floor((p.X - r.X) * _cols / r.Width), (int)Math.Floor((p.Y - r.Y) * _rows / r.Height));
    }

    /// <summary>A frozen copy of the screen bitmap, or null before anything was drawn.</summary>
    public BitmapSource? CaptureSnapshot()
    {
        if (_bitmap == null) return null;
        var copy = _bitmap.Clone();
        copy.Freeze();
        return copy;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The whole element takes the pointer, also around the picture; transparent lets the
        // board's background picture below show through.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_bitmap == null) return;
        dc.DrawImage(_bitmap, GetBbsScreenRect());
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        CheckRenderRect();
    }

    /// <summary>Raise RenderRectChanged when the picture's rect differs from the one last told.</summary>
    private void CheckRenderRect()
    {
        var rect = GetBbsScreenRect();
        if (rect == _lastRenderRect) return;
        _lastRenderRect = rect;
        RenderRectChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Redraw for a change of state, once the screen has been drawn at all.</summary>
    private void Refresh()
    {
        if (_bitmap != null) Redraw();
    }

    private unsafe void Redraw()
    {
        int w = BitmapWidth, h = BitmapHeight;
        if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
        _bitmap.Lock();
        try
        {
            int stride = _bitmap.BackBufferStride / 4;
            var px = new Span<uint>((void*)_bitmap.BackBuffer, stride * h);
            px.Clear();
            DrawTiles(px, stride, w, h);
            for (int y = 0; y < _rows; y++)
                for (int x = 0; x < _cols; x++)
                    DrawCell(px, stride, x, y);
            DrawCursor(px, stride);
            if (_sixel?.Length == w * h)
                for (int i = 0; i < _sixel.Length; i++)
                    if (_sixel[i] >> 24 != 0)
                        px[i / w * stride + i % w] = _sixel[i];
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
        }
        finally
        {
            _bitmap.Unlock();
        }
        InvalidateVisual();
        CheckRenderRect();
    }

    private void DrawCell(Span<uint> px, int stride, int x, int y)
    {
        int i = y * _cols + x, cell = _shownCells[i];
        uint fg = 0xFF000000 | (uint)_shownFg[i], bg = 0xFF000000 | (uint)_shownBg[i];
        bool selected = _selFrom <= i && i <= _selTo;
        if (selected) (fg, bg) = (bg, fg);
        // Black cells (palette entry 0) let the tile map, or the background picture in its region,
        // show through.
        bool seeThrough = !selected && (_shownBg[i] & 0xFFFFFF) == (_palette[0] & 0xFFFFFF)
            && (_tiles != null || _bgActive && y + 1 >= _bgRegion.Row1 && y + 1 <= _bgRegion.Row2
                && x + 1 >= _bgRegion.Col1 && x + 1 <= _bgRegion.Col2);
        int ch = cell & 0xFF;
        for (int r = 0; r < _fontHeight; r++)
        {
            int bits = _font == null ? 0 : _font[2 + ch * _fontHeight + r];
            if (r == _fontHeight - 1 && NativeBridge.IsUnderline(cell)) bits = 0xFF;
            var row = px.Slice((y * _fontHeight + r) * stride + x * GlyphWidth, GlyphWidth);
            for (int c = 0; c < GlyphWidth; c++)
            {
                if ((bits & (0x80 >> c)) != 0) row[c] = fg;
                else if (!seeThrough) row[c] = bg;
            }
        }
    }

    /// <summary>
    /// Cursor types: 0 none, 1 the whole cell, otherwise scanlines start..end in the engine's
    /// current fg colour. Not drawn in a scrolled-back view or in the off half of a blink.
    /// </summary>
    private void DrawCursor(Span<uint> px, int stride)
    {
        if (!_cursorVisible || _userHideCursor || !_blinkOn || IsScrolledBack || _cursorType == 0
            || _cursorX < 0 || _cursorY < 0 || _cursorX >= _cols || _cursorY >= _rows) return;
        int start = _cursorType == 1 ? 0 : Math.Clamp(_cursorStart, 0, _fontHeight - 1);
        int end = _cursorType == 1 ? _fontHeight - 1 : Math.Clamp(_cursorEnd, start, _fontHeight - 1);
        for (int r = start; r <= end; r++)
            px.Slice((_cursorY * _fontHeight + r) * stride + _cursorX * GlyphWidth, GlyphWidth)
                .Fill(0xFF000000 | (uint)_cursorColor);
    }

    private void DrawTiles(Span<uint> px, int stride, int w, int h)
    {
        if (_tiles == null || _atlas == null) return;
        int perRow = _atlasW / _tileW, count = perRow * (_atlasH / _tileH);
        int tw = _tileW * _tileScale, th = _tileH * _tileScale;
        int left = (_mapX - 1) * GlyphWidth, top = (_mapY - 1) * _fontHeight;
        uint alpha = (uint)Math.Round(_tileOpacity * 255);
        for (int i = 0; i < _tiles.Length; i++)
        {
            int t = _tiles[i];
            if (t < 0 || t >= count) continue;
            int sx = t % perRow * _tileW, sy = t / perRow * _tileH;
            int dx0 = left + i % _mapW * tw, dy0 = top + i / _mapW * th;
            for (int y = Math.Max(0, -dy0); y < th && dy0 + y < h; y++)
                for (int x = Math.Max(0, -dx0); x < tw && dx0 + x < w; x++)
                {
                    uint p = _atlas[(sy + y / _tileScale) * _atlasW + sx + x / _tileScale];
                    // Premultiplied pixels fade by scaling every channel alike.
                    px[(dy0 + y) * stride + dx0 + x] = alpha >= 255 ? p
                        : (p >> 24) * alpha / 255 << 24 | (p >> 16 & 0xFF) * alpha / 255 << 16
                          | (p >> 8 & 0xFF) * alpha / 255 << 8 | (p & 0xFF) * alpha / 255;
                }
        }
    }

    // ── Scrollback ───────────────────────────────────────────────────────

    /// <summary>Go back one screen, or return to the live screen; false when there is no history.</summary>
    public bool ToggleScrollback() => ScrollTo(IsScrolledBack ? 0 : _rows);

    /// <summary>Scroll to a number of lines back, within the engine's history; true if it moved.</summary>
    private bool ScrollTo(int offset)
    {
        if (offset == _scrollOffset) return false;
        int lines = 0;
        if (offset > 0)
        {
            var info = new int[5];
            NativeBridge.syncterm_get_scrollback_info(info);
            lines = info[0];
        }
        offset = Math.Clamp(offset, 0, lines);
        if (offset == _scrollOffset) return false;
        _scrollOffset = offset;
        _selFrom = _selTo = _dragFrom = null;
        ShowRows();
        Refresh();
        ScrollbackChanged?.Invoke(offset);
        return true;
    }

    /// <summary>
    /// Point the drawn rows at the live screen, or build the scrolled-back view: the history's
    /// rows (scrollback_info: lines, x, y, rows, columns; row 0 the oldest) from _scrollOffset
    /// lines back, then as many live rows as still fit.
    /// </summary>
    private void ShowRows()
    {
        if (_scrollOffset == 0)
        {
            (_shownCells, _shownFg, _shownBg) = (_cells, _fg, _bg);
            return;
        }
        var info = new int[5];
        NativeBridge.syncterm_get_scrollback_info(info);
        int lines = info[0], width = info[4];
        _scrollOffset = Math.Min(_scrollOffset, lines);
        int count = Math.Min(_scrollOffset, _rows), n = _cols * _rows;
        var hc = new int[count * width];
        var hf = new int[hc.Length];
        var hb = new int[hc.Length];
        NativeBridge.syncterm_get_scrollback_buffer_rgb(lines - _scrollOffset, count, hc, hf, hb, hc.Length);
        (_shownCells, _shownFg, _shownBg) = (new int[n], new int[n], new int[n]);
        for (int r = 0; r < count; r++)
        {
            int len = Math.Min(width, _cols);
            Array.Copy(hc, r * width, _shownCells, r * _cols, len);
            Array.Copy(hf, r * width, _shownFg, r * _cols, len);
            Array.Copy(hb, r * width, _shownBg, r * _cols, len);
        }
        Array.Copy(_cells, 0, _shownCells, count * _cols, n - count * _cols);
        Array.Copy(_fg, 0, _shownFg, count * _cols, n - count * _cols);
        Array.Copy(_bg, 0, _shownBg, count * _cols, n - count * _cols);
    }

    // ── Selection, links and pointer ─────────────────────────────────────

    public void SelectAll()
    {
        _selFrom = 0;
        _selTo = _cols * _rows - 1;
        Refresh();
    }

    public void CancelSelection()
    {
        if (_selFrom == null) return;
        _selFrom = _selTo = null;
        Refresh();
    }

    /// <summary>The selected cells as text, one line per screen row without its trailing blanks;
    /// null when nothing is selected.</summary>
    public string? CopySelection()
    {
        if (_selFrom is not { } from || _selTo is not { } to) return null;
        var lines = new List<string>();
        for (int row = from / _cols; row <= to / _cols; row++)
        {
            int a = Math.Max(from, row * _cols), b = Math.Min(to, row * _cols + _cols - 1);
            var bytes = new byte[b - a + 1];
            for (int i = a; i <= b; i++)
                bytes[i - a] = (byte)_shownCells[i] is var ch and not 0 ? ch : (byte)' ';
            lines.Add(Cp437Encoding.GetString(bytes).TrimEnd(' '));
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Put the selected cells on the clipboard as text; false when nothing is selected.</summary>
    public bool CopySelectionToClipboard()
    {
        if (CopySelection() is not { } text) return false;
        Clipboard.SetText(text);
        return true;
    }

    public bool IsOscLinkCell(int x, int y) => LinkAt(x, y) != null;

    /// <summary>False once the engine is seen to lack link lookups; links then stay off.</summary>
    private static bool _linksAvailable = true;

    /// <summary>The URI the board marked on a cell, or null; a scrolled-back view shows history,
    /// which carries no links.</summary>
    private string? LinkAt(int x, int y)
    {
        if (!_linksAvailable || IsScrolledBack) return null;
        var buf = new byte[2048];
        try
        {
            int n = syncterm_get_link_at(x, y, buf, buf.Length);
            return n > 0 ? Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length)) : null;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            _linksAvailable = false;
            return null;
        }
    }

    /// <summary>
    /// Only web and mail links from the board go to the desktop's opener: no files, scripts,
    /// custom handlers, hidden user parts or anything the opener could read as an option.
    /// </summary>
    private static void OpenLink(string url)
    {
        if (!OscExtras.IsAllowedUri(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no handler for the scheme: nothing to do */ }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.ChangedButton != MouseButton.Left) return;
        var (x, y) = CellAt(e.GetPosition(this));
        if (x < 0 || y < 0 || x >= _cols || y >= _rows) return;
        if (LinkAt(x, y) is { } url)
        {
            OpenLink(url);
            e.Handled = true;
            return;
        }
        // A press starts a new selection; it only exists once the drag reaches another cell.
        CancelSelection();
        _dragFrom = y * _cols + x;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is not { } from) return;
        var (x, y) = CellAt(e.GetPosition(this));
        int to = Math.Clamp(y, 0, _rows - 1) * _cols + Math.Clamp(x, 0, _cols - 1);
        if (to == from && _selFrom == null) return;
        _selFrom = Math.Min(from, to);
        _selTo = Math.Max(from, to);
        Refresh();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != MouseButton.Left || _dragFrom == null) return;
        _dragFrom = null;
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _dragFrom = null;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta == 0) return;
        // Three lines a notch: up goes further back, down comes forward to the live screen.
        ScrollTo(_scrollOffset + (e.Delta > 0 ? 3 : -3));
        e.Handled = true;
    }

    // ── Keyboard ─────────────────────────────────────────────────────────

    private static readonly Dictionary<Key, byte[]> AnsiKeys = new()
    {
        [Key.Enter] = "\r"u8.ToArray(),
        [Key.Back] = "\b"u8.ToArray(),
        [Key.Tab] = "\t"u8.ToArray(),
        [Key.Escape] = "\x1B"u8.ToArray(),
        [Key.Up] = "\x1B[A"u8.ToArray(),
        [Key.Down] = "\x1B[B"u8.ToArray(),
        [Key.Right] = "\x1B[C"u8.ToArray(),
        [Key.Left] = "\x1B[D"u8.ToArray(),
        [Key.Home] = "\x1B[H"u8.ToArray(),
        [Key.End] = "\x1B[K"u8.ToArray(),
        [Key.PageUp] = "\x1B[V"u8.ToArray(),
        [Key.PageDown] = "\x1B[U"u8.ToArray(),
        [Key.Insert] = "\x1B[@"u8.ToArray(),
        [Key.Delete] = "\x7F"u8.ToArray(),
        [Key.F1] = "\x1BOP"u8.ToArray(),
        [Key.F2] = "\x1BOQ"u8.ToArray(),
        [Key.F3] = "\x1BOR"u8.ToArray(),
        [Key.F4] = "\x1BOS"u8.ToArray(),
        [Key.F5] = "\x1B[15~"u8.ToArray(),
        [Key.F6] = "\x1B[17~"u8.ToArray(),
        [Key.F7] = "\x1B[18~"u8.ToArray(),
        [Key.F8] = "\x1B[19~"u8.ToArray(),
        [Key.F9] = "\x1B[20~"u8.ToArray(),
        [Key.F10] = "\x1B[21~"u8.ToArray(),
        [Key.F11] = "\x1B[23~"u8.ToArray(),
        [Key.F12] = "\x1B[24~"u8.ToArray(),
    };

    // Commodore keys: RETURN, DEL, INST, HOME, RUN/STOP, the cursor keys and F1-F8.
    private static readonly Dictionary<Key, byte[]> PetsciiKeys = new()
    {
        [Key.Enter] = new byte[] { 0x0D },
        [Key.Back] = new byte[] { 0x14 },
        [Key.Delete] = new byte[] { 0x14 },
        [Key.Insert] = new byte[] { 0x94 },
        [Key.Home] = new byte[] { 0x13 },
        [Key.Escape] = new byte[] { 0x03 },
        [Key.Up] = new byte[] { 0x91 },
        [Key.Down] = new byte[] { 0x11 },
        [Key.Right] = new byte[] { 0x1D },
        [Key.Left] = new byte[] { 0x9D },
        [Key.F1] = new byte[] { 0x85 },
        [Key.F2] = new byte[] { 0x89 },
        [Key.F3] = new byte[] { 0x86 },
        [Key.F4] = new byte[] { 0x8A },
        [Key.F5] = new byte[] { 0x87 },
        [Key.F6] = new byte[] { 0x8B },
        [Key.F7] = new byte[] { 0x88 },
        [Key.F8] = new byte[] { 0x8C },
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        // F10 arrives as Key.System, the key itself in SystemKey. Other Alt keys stay Key.System
        // and are left to the window (Alt+F4 closes it).
        var key = e.Key == Key.System && e.SystemKey == Key.F10 ? Key.F10 : e.Key;
        // Ctrl+letter is the letter's control code, sent to the board untouched. AltGr comes as
        // Ctrl+Alt and is left to type its character.
        var bytes = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.Control
                    && key is >= Key.A and <= Key.Z
            ? new[] { (byte)(key - Key.A + 1) }
            : (PetsciiMode ? PetsciiKeys : AnsiKeys).GetValueOrDefault(key);
        if (bytes == null) return;
        Send(bytes);
        e.Handled = true;
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || string.IsNullOrEmpty(e.Text)) return;
        // Control characters come through the key events, not as text.
        var text = new string(e.Text.Where(c => c >= ' ' && c != 127).ToArray());
        if (text.Length == 0) return;
        Send(PetsciiMode
            ? text.Select(c => (byte)(char.IsAsciiLetter(c) ? c ^ 0x20 : c < 128 ? c : '?')).ToArray()
            : Cp437Encoding.GetBytes(text));
        e.Handled = true;
    }

    /// <summary>Typing returns a scrolled-back view to the live screen.</summary>
    private void Send(byte[] bytes)
    {
        ScrollTo(0);
        InputGenerated?.Invoke(bytes);
    }

    // ── TAP+ background and tile layers ──────────────────────────────────

    /// <summary>1-based inclusive cell rect of the board's background picture.</summary>
    public void SetBackgroundRegion(int row1, int col1, int row2, int col2)
    {
        _bgRegion = (row1, col1, row2, col2);
        Refresh();
    }

    public void SetBackgroundActive(bool active)
    {
        _bgActive = active;
        Refresh();
    }

    public void SetTileAtlas(BitmapSource atlas, int tileW, int tileH)
    {
        var bgra = atlas.Format == PixelFormats.Pbgra32 ? atlas : new FormatConvertedBitmap(atlas, PixelFormats.Pbgra32, null, 0);
        _atlasW = bgra.PixelWidth;
        _atlasH = bgra.PixelHeight;
        _atlas = new uint[_atlasW * _atlasH];
        bgra.CopyPixels(_atlas, _atlasW * 4, 0);
        _tileW = Math.Max(1, tileW);
        _tileH = Math.Max(1, tileH);
        TilesChanged();
    }

    /// <summary>A new empty map of cols x rows tiles whose top-left is on 1-based column startCol,
    /// row startRow.</summary>
    public void SetTileRegion(int startCol, int startRow, int cols, int rows)
    {
        (_mapX, _mapY, _mapW, _mapH) = (startCol, startRow, Math.Max(0, cols), Math.Max(0, rows));
        _tiles = new int[_mapW * _mapH];
        Array.Fill(_tiles, -1);
        TilesChanged();
    }

    /// <summary>Map positions are 0-based; tile -1 empties a position.</summary>
    public void SetTile(int col, int row, int tileId)
    {
        PutTile(col, row, tileId);
        TilesChanged();
    }

    /// <summary>Tiles laid from (col, row) rightwards.</summary>
    public void SetTileRow(int col, int row, int[] tileIds)
    {
        for (int i = 0; i < tileIds.Length; i++)
            PutTile(col + i, row, tileIds[i]);
        TilesChanged();
    }

    /// <summary>Fill the w x h block whose top-left is (col, row).</summary>
    public void FillTiles(int col, int row, int w, int h, int tileId)
    {
        for (int r = row; r < row + h; r++)
            for (int c = col; c < col + w; c++)
                PutTile(c, r, tileId);
        TilesChanged();
    }

    /// <summary>(tile, count) pairs laid from (col, row) on, running on into the next rows.</summary>
    public void TileRle(int row, int col, int[] runs)
    {
        if (_tiles == null) return;
        int pos = row * _mapW + col;
        for (int i = 0; i + 1 < runs.Length; i += 2)
            for (int n = 0; n < runs[i + 1]; n++, pos++)
                PutTile(pos % _mapW, pos / _mapW, runs[i]);
        TilesChanged();
    }

    /// <summary>
    /// Move the whole map up by <paramref name="rows"/> (down when negative); the rows scrolled in
    /// show tile <paramref name="bg"/>.
    /// </summary>
    public void TileScroll(int rows, int bg)
    {
        if (_tiles == null) return;
        var old = (int[])_tiles.Clone();
        for (int r = 0; r < _mapH; r++)
            for (int c = 0; c < _mapW; c++)
                _tiles[r * _mapW + c] = r + rows >= 0 && r + rows < _mapH ? old[(r + rows) * _mapW + c] : bg;
        TilesChanged();
    }

    /// <summary>Copy the block of <paramref name="count"/> columns by <paramref name="rowCount"/>
    /// rows at (sr, sc) to (dr, dc); the blocks may overlap.</summary>
    public void TileCopy(int sr, int sc, int dr, int dc, int count, int rowCount)
    {
        if (_tiles == null) return;
        var old = (int[])_tiles.Clone();
        for (int y = 0; y < rowCount; y++)
            for (int x = 0; x < count; x++)
                if (sc + x >= 0 && sr + y >= 0 && sc + x < _mapW && sr + y < _mapH)
                    PutTile(dc + x, dr + y, old[(sr + y) * _mapW + sc + x]);
        TilesChanged();
    }

    /// <summary>Every position showing tile id1 shows tile id2, and the other way round.</summary>
    public void TileSwap(int id1, int id2)
    {
        if (_tiles == null) return;
        for (int i = 0; i < _tiles.Length; i++)
            _tiles[i] = _tiles[i] == id1 ? id2 : _tiles[i] == id2 ? id1 : _tiles[i];
        TilesChanged();
    }

    public void SetTileOpacity(double opacity)
    {
        _tileOpacity = Math.Clamp(opacity, 0, 1);
        TilesChanged();
    }

    /// <summary>Whole-number zoom of every tile's pixels.</summary>
    public void SetTileScale(int scale)
    {
        _tileScale = Math.Max(1, scale);
        TilesChanged();
    }

    /// <summary>Drop the map; the atlas stays for the next one.</summary>
    public void ClearTiles()
    {
        _tiles = null;
        _mapW = _mapH = 0;
        TilesChanged();
    }

    /// <summary>Tile changes between begin and end are drawn once, at the end.</summary>
    public void TileBeginBatch() => _tileBatch = true;

    public void TileEndBatch()
    {
        _tileBatch = false;
        TilesChanged();
    }

    private void PutTile(int col, int row, int tile)
    {
        if (_tiles != null && col >= 0 && row >= 0 && col < _mapW && row < _mapH)
            _tiles[row * _mapW + col] = tile;
    }

    private void TilesChanged()
    {
        if (!_tileBatch) Refresh();
    }

    private const string DllName = "syncterm-native";

    /// <summary>Writes the URI of the link on live cell (x, y), 0-based; returns its length, 0 for none.</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int syncterm_get_link_at(int x, int y, byte[] buf, int size);
}
