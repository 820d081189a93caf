using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TERMinator.Linux.Services;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The scene engine's shared pieces: assets and cell art, the field editor, hit-testing and the
/// pointer, row drags and file drops, and the drawing of the simple controls.
/// </summary>
public sealed partial class RainwireMenu : Panel
{
    #region assets and cell art

    // Takes an asset image into the cache by its id.
    void OnSceneAsset(byte[] p, string? path)
    {
        if (p.Length < 6 || path == null) return;
        var img = SceneLoadImage(path);
        if (img != null)
        {
            // Past the cap the cache is emptied and filled afresh.
            if (_assets.Count >= 2000) _assets.Clear();
            _assets[U16(p, 4)] = img;
            // The generation bump invalidates anything drawn before the image arrived.
            _sceneGen++;
            Redraw();
        }
    }

    // The block's asset image.
    Bitmap? Asset(SBlock b) => b.Has(144) && _assets.TryGetValue(b.U(144, 0), out var img) ? img : null;

    RainwireWm.WmFont? CellFont()
    {
        // Only the first call asks the native side; after a failure, later calls return null
        // without retrying.
        if (_cellFont != null || _cellFontTried) return _cellFont;
        _cellFontTried = true;
        try
        {
            // The native font bitmap: glyph height at [1], then 256 glyphs of h rows each.
            var buf = new byte[2 + 256 * 32];
            int n = NativeBridge.syncterm_get_font_bitmap(buf, buf.Length);
            int h = n > 2 ? buf[1] : 0;
            // Heights outside 1..32 would overrun the 32-byte-per-glyph buffer, and a short read
            // would leave glyphs missing, so either one leaves the font null.
            if (h > 0 && h <= 32 && n - 2 >= 256 * h)
                _cellFont = new RainwireWm.WmFont { Height = h, Data = buf[2..n] };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }   // no engine: no font
        return _cellFont;
    }

    /// <summary>The CELLS block's cells, as one image.</summary>
    Bitmap? CellsBitmap(SBlock b)
    {
        var (w, h) = CellDims(b);
        if (w == 0 || h == 0) return null;
        var wf = CellFont();
        int cw = 8, ch = wf?.Height ?? 16;
        int pw = w * cw, ph = h * ch;
        // The cached image is reused only while the cells are unchanged and the font height still
        // gives the same pixel size.
        if (!b.CellsDirty && b.Bitmap != null && b.Bitmap.PixelSize.Width == pw && b.Bitmap.PixelSize.Height == ph)
            return b.Bitmap;
        // the cells printed from the pattern font, cell by cell: one byte a glyph row, the top bit
        // leftmost
        var px = new int[pw * ph];
        for (int y = 0; y < h; y++)
        {
            // Missing rows and short rows are padded with blank cells, so ragged cell data still
            // fills the whole w by h grid.
            var row = y < b.Cells.Count ? b.Cells[y] : Array.Empty<SCell>();
            for (int x = 0; x < w; x++)
            {
                var c = x < row.Length ? row[x] : new SCell(32, None, None);
                // A colour with the None bit set means default: grey ink and a transparent
                // background. Other values get full alpha added.
                int fgv = (c.Fg & None) != 0 ? unchecked((int)0xFFAAAAAA) : (int)(0xFF000000 | c.Fg);
                int bgv = (c.Bg & None) != 0 ? 0 : (int)(0xFF000000 | c.Bg);
                for (int r = 0; r < ch; r++)
                {
                    int bits = wf != null ? wf.Data[c.Ch * ch + r] : 0;
                    for (int k = 0; k < cw; k++)
                        px[(y * ch + r) * pw + x * cw + k] = (bits & (0x80 >> k)) != 0 ? fgv : bgv;
                }
            }
        }
        var wb = new WriteableBitmap(new PixelSize(pw, ph), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var fb = wb.Lock())
            for (int y = 0; y < ph; y++)
                Marshal.Copy(px, y * pw, fb.Address + y * fb.RowBytes, pw);
        Bitmap done = wb;
        // without a cell font the characters are drawn over the print as text (the ASCII ones,
        // the only ones with a sure glyph); with one, the print alone
        if (wf == null)
        {
            var rt = new RenderTargetBitmap(new PixelSize(pw, ph));
            using (var dc = rt.CreateDrawingContext())
            {
                dc.DrawImage(wb, new Rect(0, 0, pw, ph));
                for (int y = 0; y < h && y < b.Cells.Count; y++)
                    for (int x = 0; x < b.Cells[y].Length && x < w; x++)
                    {
                        var c = b.Cells[y][x];
                        if (c.Ch <= 0x20 || c.Ch >= 0x7F) continue;
                        var vf = (c.Fg & None) != 0 ? Color.FromRgb(0xAA, 0xAA, 0xAA) : C(c.Fg);
                        var vt = new FormattedText(((char)c.Ch).ToString(), Inv, FlowDirection.LeftToRight, MonoReg, 14, B(vf));
                        dc.DrawText(vt, new Point(x * cw + (cw - vt.Width) / 2, y * ch + (ch - vt.Height) / 2));
                    }
            }
            done = rt;
        }
        // The cache is stored and the dirty flag cleared only after a successful paint.
        b.Bitmap = done;
        b.CellsDirty = false;
        return done;
    }

    #endregion

    #region lists and choices

    // a list's item children
    List<SBlock> Items(SBlock list)
    {
        var l = new List<SBlock>();
        foreach (var k in list.Kids) if (k.Kind == 25) l.Add(k);
        return l;
    }

    // A hidden item or a group header is never selected.
    static bool ItemOk(SBlock it) => !it.Flag(PHidden) && (it.U(88, 0) & 4) == 0;

    /// <summary>Column spans - the head's widths in units, else a natural equal share.</summary>
    (double[] xs, double[] ws) SListCols(SBlock b, double x, double w, int n)
    {
        var reqd = b.F32s(85);
        double su = SU, total = 0;
        int auto = 0;
        for (int i = 0; i < n; i++)
        {
            if (i < reqd.Length && reqd[i] > 0) total += reqd[i] * su;
            else auto++;
        }
        // When only fixed widths are given and they overflow, they are scaled to fit exactly; when
        // auto columns share the row, fixed ones get at most half the width. Example: w = 400,
        // widths 300 and 300, one auto gives scale 1/3, 100 each, and 200 left to the auto column.
        double scale = auto == 0 && total > w ? w / total
                       : total > w ? 0.5 * w / total : 1;
        // Whatever the fixed columns leave is split evenly among the auto columns.
        double rest = Math.Max(w - total * scale, 0);
        var xs = new double[n]; var ws = new double[n];
        for (int i = 0; i < n; i++)
        {
            ws[i] = i < reqd.Length && reqd[i] > 0 ? reqd[i] * su * scale : rest / Math.Max(auto, 1);
            xs[i] = x;
            x += ws[i];
        }
        return (xs, ws);
    }

    bool SListKey(SBlock b, Key key)
    {
        var items = Items(b);
        int Next(int from, int dir)
        {
            for (var i = from + dir; i >= 0 && i < items.Count; i += dir)
                if (ItemOk(items[i])) return i;
            return -1;
        }

        // A page moves one row less than fits in the view, and at least one row, skipping rows
        // that fail ItemOk.
        var jump = Math.Max((int)(b.View / (1.5 * SU)) - 1, 1);
        var to = -1;
        switch (key)
        {
            case Key.Up: to = Next(b.Index, -1); break;
            case Key.Down: to = Next(b.Index, 1); break;
            case Key.Home: to = Next(-1, 1); break;
            case Key.End: to = Next(items.Count, -1); break;
            case Key.PageUp or Key.PageDown:
                var dir = key == Key.PageUp ? -1 : 1;
                for (int i = 0, at = b.Index; i < jump; i++)
                {
                    var n = Next(at, dir);
                    if (n < 0) break;
                    to = at = n;
                }
                break;
            case Key.Enter:
                if (b.Index >= 0 && b.Index < items.Count && ItemOk(items[b.Index]))
                    ListActivate(b, b.Index);
                // Enter is consumed even when the row cannot be activated.
                return true;
            default: return false;
        }
        if (to >= 0) ListSelect(b, to);
        return true;
    }

    bool ChoiceStep(SBlock b, int d)
    {
        var n = b.Strs(82).Length;
        // The double modulo keeps a negative step in range, e.g. index 0, d -1, n 3 gives 2.
        if (n > 0) SChoiceSet(b, ((b.Index + d) % n + n) % n);
        // Always reports handled, even with no options, so the arrow is not passed on.
        return true;
    }

    bool ChoiceLetter(SBlock b, int cp)
    {
        var strs = b.Strs(82);
        // Searches starting after the current option and wrapping round, so repeating a letter
        // cycles through options sharing it.
        for (var i = 1; i <= strs.Length; i++)
        {
            var j = (b.Index + i) % strs.Length;
            if (strs[j].Length > 0 && KeyMatch(strs[j][0], cp))
            {
                SChoiceSet(b, j);
                return true;
            }
        }
        return false;
    }

    #endregion

    #region the field editor

    /// <summary>Field editing keys. With ctrl only Enter (submit) and V (paste) answer.</summary>
    bool FieldKey(SceneTree s, SBlock b, Key key, bool ctrl, bool shift)
    {
        // Flag 79 makes the field multi-line unless flag 78 is also set.
        bool ml = b.Flag(79) && !b.Flag(78);
        if (ctrl)
        {
            switch (key)
            {
                case Key.Enter:
                    SceneSubmit(s, b);
                    return true;
                case Key.V:
                    // Ctrl+V is consumed even when the field is off or the clipboard is empty,
                    // so the key never falls through to other handlers.
                    InputPaste(s, b);
                    return true;
                default:
                    return false;
            }
        }
        if (b.Off) return false;
        string v = b.Value;
        // The caret is clamped because the value can be replaced from outside while the stored
        // position is stale.
        b.Cur = Math.Clamp(b.Cur, 0, v.Length);
        switch (key)
        {
            case Key.Left: b.Cur = PrevStop(v, b.Cur); return true;
            case Key.Right: b.Cur = NextStop(v, b.Cur); return true;
            case Key.Home: b.Cur = ml ? VLineStart(b, v, b.Cur) : 0; return true;
            case Key.End: b.Cur = ml ? VLineEnd(b, v, b.Cur) : v.Length; return true;
            case Key.Back:
                if (b.Cur > 0) { int p = PrevStop(v, b.Cur); b.Value = v.Remove(p, b.Cur - p); b.Cur = p; FieldChanged(b); }
                return true;
            case Key.Delete:
                if (b.Cur < v.Length) { b.Value = v.Remove(b.Cur, NextStop(v, b.Cur) - b.Cur); FieldChanged(b); }
                return true;
            case Key.Enter:
                if (!ml) SceneSubmit(s, b);
                else if (FieldInsert(b, "\n")) FieldChanged(b);
                return true;
            case Key.Up:
            case Key.Down:
                if (!ml) return false;
                // When wrapped visual lines are known, Up and Down step those; otherwise they
                // step hard lines, keeping the pixel column cx.
                if (VLinesNow(b) != null) return VLineStep(b, v, key == Key.Up ? -1 : 1);
                int start = LineStart(v, b.Cur);
                double cx = TextW(v[start..b.Cur], Ui, SSize);
                if (key == Key.Up)
                {
                    if (start == 0) return true; // the first line
                    int ps = LineStart(v, start - 1);
                    b.Cur = ColumnAt(v, ps, start - 1, cx);
                }
                else
                {
                    int end = LineEnd(v, b.Cur);
                    if (end >= v.Length) return true; // the last line
                    // The target line starts just past the newline at end.
                    b.Cur = ColumnAt(v, end + 1, LineEnd(v, end + 1), cx);
                }
                return true;
        }
        return false;
    }

    /// <summary>Where the line holding at starts.</summary>
    static int LineStart(string v, int at) => at > 0 ? v.LastIndexOf('\n', at - 1) + 1 : 0;

    /// <summary>Where the line holding at ends.</summary>
    static int LineEnd(string v, int at) { int k = v.IndexOf('\n', Math.Min(at, v.Length)); return k < 0 ? v.Length : k; }

    /// <summary>The character boundary on this line that x reaches.</summary>
    int ColumnAt(string v, int start, int end, double x)
    {
        int at = start;
        while (true)
        {
            // This returns the first boundary whose prefix width reaches x, so a click past
            // the line end lands on end.
            if (TextW(v[start..at], Ui, SSize) >= x) return at;
            if (at >= end) return end;
            at = NextStop(v, at);
        }
    }

    /// <summary>Inserts at the caret: max counts characters, the byte cap is UTF-8. A multi-line
    /// field takes newlines too. True when anything went in.</summary>
    static bool FieldInsert(SBlock b, string text)
    {
        if (b.Off) return false;
        bool ml = b.Flag(79) && !b.Flag(78);
        bool any = false;
        // max counts runes, where zero means no limit; the UTF-8 byte cap is FieldMulti for
        // multi-line fields and MaxValue otherwise.
        int max = b.U(77, 0), mb = ml ? FieldMulti : MaxValue;
        int len = Chars(b.Value), bytes = System.Text.Encoding.UTF8.GetByteCount(b.Value);
        b.Cur = Math.Clamp(b.Cur, 0, b.Value.Length);
        var sb = new System.Text.StringBuilder();
        foreach (var rn in text.EnumerateRunes())
        {
            // Control characters are dropped, except a newline in a multi-line field.
            if (rn.Value < 0x20 && !(ml && rn.Value == 0x0A)) continue;
            if (rn.Value == 0x7F) continue; // DEL
            // The loop stops at the first rune over a cap, so a paste is cut rather than
            // rejected.
            if (max > 0 && len >= max) break;
            int l = rn.Utf8SequenceLength;
            if (bytes + l > mb) break;
            sb.Append(rn.ToString());
            len++; bytes += l; any = true;
        }
        if (!any) return false;
        b.Value = b.Value.Insert(b.Cur, sb.ToString());
        // The caret moves by UTF-16 length because it indexes the string, not runes.
        b.Cur += sb.Length;
        return true;
    }

    // A click in a field puts the caret there.
    void FieldClick(SBlock b, Point p)
    {
        string v = b.Value;
        if (b.Flag(78)) { b.Cur = v.Length; return; }
        int start = 0, end = v.Length;
        if (b.Flag(79) && b.LineH > 0 && b.VLines is { Count: > 0 } vs)
        {
            // A click above the text clamps to the first visual line, and one below it to the
            // last.
            int vi = Math.Clamp((int)Math.Floor((p.Y - b.TextY) / b.LineH), 0, vs.Count - 1);
            b.Cur = ColumnAt(v, vs[vi].Item1, VLineEffEnd(b, vi), p.X - b.TextX); return;
        }
        if (b.Flag(79) && b.LineH > 0)
        {
            int row = Math.Max((int)((p.Y - b.TextY) / b.LineH), 0);
            // Hard-line fallback: the caret walks down row newlines, stopping on the last line
            // if the click is below it.
            for (int r = 0; r < row && LineEnd(v, start) < v.Length; r++) start = LineEnd(v, start) + 1;
            end = LineEnd(v, start);
        }
        b.Cur = ColumnAt(v, start, end, p.X - b.TextX);
    }

    #endregion

    #region layout helpers and the wire's property types

    /// <summary>A grid sharing a tile width: columns, cell width and cell height.</summary>
    (int cols, double cw, double ew)? GridShared(SBlock b, double w)
    {
        double len = Units(b, 155);
        // Shared columns only apply with a positive tile length, a finite width, and no column
        // count of its own.
        if (len <= 0 || double.IsInfinity(w) || b.U(39, 0) > 0) return null;
        double gx = Units(b, 32);
        // There are at least 2 columns; e.g. w=300, gap=10, len=90 gives (310)/(100) = 3
        // columns, each (300-20)/3 ≈ 93.3 wide.
        int cols = Math.Max(2, (int)((w + gx) / (len + gx)));
        double cw = Math.Max((w - gx * (cols - 1)) / cols, SU);
        return (cols, cw, Units(b, 41) + cw * Math.Max(b.F(156, 0), 0));
    }

    /// <summary>The image scale: a fixed one if set, else fitted (enlarging by whole factors, capped).</summary>
    double ViewerScale(SBlock b, Rect r, double pw, double ph)
    {
        double sc = b.U(141, 0);
        if (sc > 0) return sc;
        double w = r.Width / _u, h = r.Height / _u;
        // Flag 153 fits the width only, so the image may overflow vertically.
        sc = b.Flag(153) ? w / pw : Math.Min(w / pw, h / ph);
        int maxx = b.U(154, 0) > 0 ? b.U(154, 0) : 4;
        // Shrinking stays fractional, but enlarging is floored to a whole factor, capped by
        // key 154 or 4; e.g. 2.7 gives 2.
        return sc < 1 ? sc : Math.Min(Math.Floor(sc), maxx);
    }

    static byte KeyTypeV2(byte k) => k switch
    {
        90 or 91 or 93 or 95 or 98 or 99 or 102 or 103 or 104 or 106 or 107 or 109 or 111 or 112 or 118 or 123 or 124 or 125 or 128 or 129 or 130 or 131 or 133 or 134 or 135 or 136 or 138 or 141 or 142 or 147 or 152 or 153 or 154 => 1,
        92 or 100 or 101 or 105 or 108 or 114 or 115 or 116 or 117 or 121 or 126 or 127 or 132 or 139 or 143 or 144 => 2,
        94 or 96 or 97 or 110 or 119 or 137 or 146 or 151 => 3,
        120 or 145 or 148 or 149 or 150 or 155 or 156 or 157 => 4,
        122 => 5,
        113 => 7,
        _ => KeyTypeV6(k),
    };

    // Menus, popovers and drawers float over the tree.
    static bool IsPop(byte k) => k is 28 or 29 or 31;

    /// <summary>Whether the scene's width lies inside the block's minimum and maximum.</summary>
    static bool WidthOk(SBlock b) =>
        (!b.Has(100) || s_sceneW >= b.U(100, 0)) &&
        (!b.Has(101) || s_sceneW <= b.U(101, 0));

    // Drops the removed block and everything under it from the id index.
    static void SceneUnregister(SBlock b, ref SCtx c)
    {
        c.s.ById.Remove(b.Id);
        c.s.Count--;
        c.s.Bytes -= b.Bytes;
        foreach (var k in b.Kids) SceneUnregister(k, ref c);
    }

    /// <summary>A scroll move the host imposes, applied once: very large values mean the end or the top.</summary>
    void SceneScrollBy(SceneTree s, SBlock b, byte[] v)
    {
        // The prop is removed before the length check, so a malformed value is discarded too.
        b.Props.Remove(157);
        if (v.Length != 4) return;
        double delta = BitConverter.ToSingle(v, 0);
        // Values beyond ±100000 mean jump to the bottom or top; other values are in scene
        // units scaled by SU.
        SetScroll(b, delta > 100000 ? b.ScrollMax : delta < -100000 ? 0 : b.Scroll + delta * SU);
    }

    /// <summary>
    /// A divider drag: at is the pointer's offset along the split from the scene's own space. The
    /// share follows the pointer while the drag lasts; the release reports where it ended.
    /// </summary>
    void SplitShift(SceneTree s, SBlock b, double at, bool final)
    {
        if (final)
        {
            // Only a divider that was moved has a share of its own to report.
            if (b.SplitAt >= 0 && b.Id != 0) Reply($"Split;id={b.Id};at={SplitShare(b).ToString("0.000", Inv)}");
            return;
        }
        bool across = b.U(37, 0) == 0;
        double bar = .6 * SU, free = (across ? b.Inner.Width : b.Inner.Height) - bar;
        if (free <= 0) return;
        // The divider's middle follows the pointer.
        double pos = at + (across ? s.Space.X - b.Inner.X : s.Space.Y - b.Inner.Y) - bar / 2;
        b.SplitAt = Math.Clamp(pos / free, .05, .95);
        _sceneArr++;
    }

    #endregion

    #region pointer and keys on a scene

    /// <summary>The topmost control under p.</summary>
    SBlock? SceneHit(SceneTree s, Point p)
    {
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            // The scan runs from last to first in draw order, so the topmost matching control
            // wins.
            if (IsControl(b.Kind) && b.Pass == s.Pass && b.Box.Contains(p) && b.Clip.Contains(p) && !HoverHidden(b)) return b;
        }
        return null;
    }

    void SceneMove(Point p)
    {
        // An active row drag takes the move before hover and cursor handling.
        if (SceneDragMove(p)) return;
        if (SceneDrag6(p)) return;
        _sceneMoveAt = DateTime.UtcNow;
        var s = _scene;
        if (s == null || !_complete) return;
        var hit = SceneHit(s, p);
        _surface.Cursor = CursorAt6(s, p)
            ?? (hit == null || hit.Off
                ? (SceneHandAt(s, p) ? HandCursor : Cursor.Default)
                : hit.Kind == 21 || hit.Kind == 26 ? IBeamCursor
                : hit.Kind == 27 && hit.U(125, 0) == 0 ? Cursor.Default
                : HandCursor);
        MoveEvents(s, p);
        _surface.InvalidateVisual();
    }

    void SceneClick(Point p)
    {
        var s = _scene;
        if (s == null || !_complete) return;
        SceneWaitCheck();
        if (SceneClickV2(s, p)) { Redraw(); return; }
        var hit = SceneHit(s, p);
        if (hit == null || hit.Off) { var pane = PaneAt(s, p); if (pane != null) s.Focus = pane.Id; Redraw(); return; }
        if (SFocusable(s, hit)) s.Focus = hit.Id;
        _caretAt = DateTime.UtcNow;
        switch (hit.Kind)
        {
            case 20:
                ScenePress(s, hit);
                break;
            case 21:
            case 26:
                FieldClick(hit, p);
                break;
            case 22:
                foreach (var (r, i) in hit.Hits)
                    if (r.Contains(p)) { SChoiceSet(hit, i); break; }
                break;
            case 23:
                CheckToggle(hit);
                break;
            case 24:
                foreach (var (r, i) in hit.Hits)
                    if (r.Contains(p))
                    {
                        if (i == hit.Index) ListActivate(hit, i);
                        else ListSelect(hit, i);
                        break;
                    }
                break;
        }
        Redraw();
    }

    void SceneWheel(double notches)
    {
        var s = _scene;
        if (s == null || !_complete) return;
        WheelIn(s, notches);
        Redraw();
    }

    /// Printable characters pass through by text, not key, so the keyboard layout does the work.
    void SceneText(string text)
    {
        var s = _scene;
        if (s is null || !_complete) return;
        SceneWaitCheck();
        var focus = SceneFocused(s);
        if (focus?.Kind == 26)
        {
            InputText(s, focus, text);
            _caretAt = DateTime.UtcNow;
            Redraw();
            return;
        }
        if (focus?.Kind == 21)
        {
            if (FieldInsert(focus, text)) FieldChanged(focus);
            _caretAt = DateTime.UtcNow;
            Redraw();
            return;
        }
        // Only the first printable rune is acted on; every branch below breaks out of the loop.
        foreach (var rune in text.EnumerateRunes())
        {
            var cp = rune.Value;
            if (cp < 32 || cp == 127) continue; // control characters are left to the key path
            if (HotkeyButton(s, cp) is { } btn) { ScenePress(s, btn); break; }
            if (focus?.Kind == 23 && cp == ' ') { CheckToggle(focus); break; }
            if (focus?.Kind == 20 && cp == ' ') { ScenePress(s, focus); break; }
            if (focus?.Kind == 22 && cp == ' ') { ChoiceStep(focus, 1); break; }
            if (focus?.Kind == 22 && ChoiceLetter(focus, cp)) break;
            SceneSendKey(s, 0, false, false, cp);
            break;
        }
        Redraw();
    }

    bool SceneScrollKey(SceneTree s, Key key)
    {
        // Prefers the scroller under the pointer, then the first scrollable following list, then
        // the first scrollable pane not flagged 102.
        var b = ScrollAt(s, _mouse)
                ?? s.Order.FirstOrDefault(b => b.Kind == 27 && b.Flag(38) && b.Pass == s.Pass && b.ScrollMax > 0)
                ?? s.Order.FirstOrDefault(b => b.Kind == 5 && b.Pass == s.Pass && b.ScrollMax > 0 && !b.Flag(102));
        // A scroller with flag 102 takes its own keys, so the page keys are left unhandled here.
        if (b is not null && b.Flag(102)) return false;
        if (b is not null)
        {
            // Pages move 90% of the view so a strip of the old page stays visible.
            var page = b.View * 0.9;
            SetScroll(b, key switch { Key.PageUp => b.Scroll - page, Key.PageDown => b.Scroll + page, Key.Home => 0, _ => b.ScrollMax });
            return true;
        }
        if (s.ScrollMax <= 0) return false;
        var space = s.Space.Height * 0.9;
        s.Scroll = Math.Clamp(key switch
            {
                Key.PageUp => s.Scroll - space, Key.PageDown => s.Scroll + space, Key.Home => 0, _ => s.ScrollMax
            }, 0, s.ScrollMax);
        // The scene scroll changed without SetScroll, so the counter is bumped here.
        _sceneArr++;
        return true;
    }

    // The topmost pane, list or viewer under p that can scroll.
    static SBlock? ScrollAt(SceneTree s, Point p)
    {
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Kind is not (5 or 27 or 32)) continue;
            if (b.Pass == s.Pass && b.ScrollMax > 0 && b.Box.Contains(p) && b.Clip.Contains(p)) return b;
        }
        return null;
    }

    #endregion

    #region row drags and file drops

    void SceneButtonDown(Point p)
    {
        // Every press resets the drag state, so a stale drag from a missed release cannot
        // carry over.
        _dragRow = null; _dragging = _dragOk = _dragLeft = false;
        var s = _scene;
        // No drag starts while a popup is open.
        if (s == null || !_complete || !_isScene || s.Pops.Count > 0) return;
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || !b.Flag(PDrag) || b.Id == 0) continue;
            if (!b.Box.Contains(p) || !b.Clip.Contains(p)) continue;
            _dragRow = b; _dragFrom = p; return; // the topmost row takes it
        }
    }

    /// <summary>While a row is dragged its ghost follows. True when the drag took this move.</summary>
    bool SceneDragMove(Point p)
    {
        if (_dragRow == null) return false;
        // A release seen during a move cancels a drag that has not started; a started drag
        // still consumes the move until SceneButtonUp.
        if (!_sceneLeftHeld) { if (!_dragging) _dragRow = null; return _dragging; }
        if (!_dragging)
        {
            // The drag only starts after the pointer has moved more than 6u (Manhattan
            // distance), so plain clicks on draggable rows stay clicks.
            if (Math.Abs(p.X - _dragFrom.X) + Math.Abs(p.Y - _dragFrom.Y) <= 6 * _u) return false;
            _dragging = true; _dragLabel = RowLabel(_dragRow); _dragHint = "";
            SurfaceCapture();
            Reply($"DragOut;id={_dragRow.Id}");
        }
        _surface.Cursor = ArrowCursor;
        _surface.InvalidateVisual();
        return true;
    }

    /// <summary>The button was let go. True when a drag ended.</summary>
    bool SceneButtonUp()
    {
        if (!_dragging) { _dragRow = null; return false; }
        // id=0 tells the board the drop ended inside the window.
        Reply("DragOut;id=0");
        SceneDragEnd();
        return true;
    }

    void SceneDragEnd()
    {
        _dragRow = null; _dragging = _dragOk = _dragLeft = false;
        SurfaceRelease();
        Redraw();
    }

    /// <summary>The board's answer to a drag: a refusal ends it, an acceptance changes the ghost's text.</summary>
    public void SceneDragAnswer(ushort id, bool ok, string label, string hint)
    {
        // Answers for a drag that has ended or for another row are ignored.
        if (!_dragging || _dragRow == null || _dragRow.Id != id) return;
        if (!ok) { SceneDragEnd(); return; }
        _dragOk = true;
        if (label.Length > 0) _dragLabel = label;
        _dragHint = hint;
        Redraw();
    }

    /// <summary>The drop row under a file drag at p of root (0 = none), and p on the scene.</summary>
    public int SceneDropTarget(Visual root, Point p, out Point scenePoint)
    {
        scenePoint = default;
        var s = _scene;
        if (!IsUp || s == null || !_complete || !_isScene || root.TranslatePoint(p, _surface) is not { } pt) return 0;
        scenePoint = pt;
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass == s.Pass && b.Flag(PDrop) && b.Id != 0 && b.Box.Contains(pt)) return b.Id;
        }
        return 0;
    }

    /// <summary>Lights the drop row under a file drag (0 = none).</summary>
    public void SceneDropHover(ushort id)
    {
        if (_dropLit == id) return;
        _dropLit = id;
        Redraw();
    }

    /// <summary>The name of a dragged row: its first label.</summary>
    static string RowLabel(SBlock row)
    {
        string best = "";
        void Walk(SBlock b)
        {
            if (best.Length == 0 && b.Kind == 10)
            {
                string t = b.S(65);
                if (t.Length > 1) best = t;
            }
            foreach (var k in b.Kids) Walk(k);
        }
        Walk(row);
        return best;
    }

    /// <summary>The ghost: a rounded box that follows the pointer.</summary>
    void DrawSceneDrag(DrawingContext dc, double w, double h)
    {
        if (!_dragging || _dragLeft || _dragLabel is not { Length: > 0 } label) return;
        double u = _u;
        var tf = Text(label, UiBold, SSize, _dragOk ? Scol(Sc.ButtonFg) : Scol(Sc.Dim));
        tf.MaxTextWidth = 360 * u; tf.MaxLineCount = 1; // a long name ends in an ellipsis
        tf.Trimming = TextTrimming.CharacterEllipsis;
        var hf = _dragHint is { Length: > 0 } hint ? Text(hint, Ui, SmallSize, Scol(Sc.Dim)) : null;
        double gw = Math.Max(tf.Width, hf?.Width ?? 0) + 24 * u;
        double gh = (hf != null ? 44 : 26) * u;
        // The ghost sits below-right of the cursor but is clamped to stay inside the surface.
        double x = Math.Clamp(_mouse.X + 16 * u, 0, Math.Max(w - gw, 0));
        double y = Math.Clamp(_mouse.Y + 14 * u, 0, Math.Max(h - gh, 0));
        var body = Scol(Sc.ButtonBg);
        dc.DrawRectangle(B(Color.FromArgb(_dragOk ? (byte)235 : (byte)150, body.R, body.G, body.B)), null, R(x, y, gw, gh), 6 * u, 6 * u);
        dc.DrawText(tf, new Point(x + 12 * u, y + 4 * u));
        if (hf != null) dc.DrawText(hf, new Point(x + 12 * u, y + 24 * u)); // under the name
    }

    void DrawSceneDrop(DrawingContext dc)
    {
        var s = _scene;
        if (_dropLit == 0 || s == null || !s.ById.TryGetValue(_dropLit, out var drop) || drop.Pass != s.Pass) return;
        var a = Scol(Sc.Accent);
        var pen = new Pen(B(Color.FromArgb(200, a.R, a.G, a.B)), 2 * _u);
        dc.DrawRectangle(null, pen, Inset(drop.Box, 1.5 * _u), 6 * _u, 6 * _u);
    }

    #endregion

    #region the simple controls

    void DrawSText(DrawingContext dc, SBlock b)
    {
        Rect r = b.Inner;
        if (TextEmpty(b) || r.Width <= 0) return;
        var ft = TextFt(b, r.Width);
        var origin = new Point(r.X, r.Y);
        var defaultFg = TextLook(b).fg;
        // Per-span backgrounds/foregrounds plus effects, anchored to the same origin as the
        // text so highlight and ink stay aligned.
        foreach (var (start, len, span) in b.Runs)
        {
            if (len == 0) continue;
            // Style 3 blinks: the background goes away on odd half-second ticks.
            if ((span.Bg & None) == 0 && (span.Fx != 3 || (long)(Now / 500) % 2 != 1)
                && ft.BuildHighlightGeometry(origin, start, len) is { } hl)
                dc.DrawGeometry(B(C(span.Bg)), null, hl);
            var fg = (span.Fg & None) == 0 ? C(span.Fg) : defaultFg;
            // Pulse re-strikes this range's brush each frame; shimmer sweeps a bright band
            // across the run every 1.4 s.
            if (span.Fx == 2)
            {
                // The colour swings between the full colour and a half-panel mix, at 3.6 radians
                // per second.
                var tint = Mix(Mix(fg, Scol(Sc.Panel), .5), fg, .5 + .5 * Math.Sin(Now / 1000.0 * 3.6));
                ft.SetForegroundBrush(B(tint), start, len);
            }
            else if (span.Fx == 1 && ft.BuildHighlightGeometry(origin, start, len) is { } run)
            {
                var bounds = run.Bounds;
                // The band's position cycles every 1.8 periods and moves over the run plus 60
                // units of run-off, so the gap between sweeps has no band.
                double x = bounds.X + Now / 1400.0 % 1.8 * (bounds.Width + 60 * _u) - 30 * _u;
                ft.SetForegroundBrush(new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(x - 24 * _u, 0, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(x + 24 * _u, 0, RelativeUnit.Absolute),
                    GradientStops = { new GradientStop(fg, 0), new GradientStop(Mix(fg, Colors.White, .85), .5), new GradientStop(fg, 1) },
                }, start, len);
            }
        }
        // The clip is two units wider than the box, so glyph overhangs and highlights at the edges
        // still show.
        using (dc.PushClip(Inset(b.Box, -2 * _u)))
        {
            dc.DrawText(ft, origin);
            DrawLinks(dc, b);
        }
    }

    void DrawSProgress(DrawingContext dc, SBlock b)
    {
        double su = SU;
        double ind = b.F(72, 0.0);
        var r = b.Inner;
        string label = b.S(73);
        double labelW = 0;
        if (label.Length > 0)
        {
            var lt = Fit(label, Ui, SmallSize, Scol(Sc.Dim), Math.Max(r.Width * 0.5, 1));
            // The label's width plus a gap is taken from the track even when nothing is filled, so
            // the track length does not jump with the value.
            labelW = lt.Width + 0.6 * su;
            dc.DrawText(lt, new Point(r.Right - lt.Width, r.Y + (r.Height - lt.Height) / 2));
        }
        double th = Math.Min(0.5 * su, r.Height), rad = th / 2;
        var track = R(r.X, r.Y + (r.Height - th) / 2, r.Width - labelW, th);
        dc.DrawRectangle(B(WithA(Scol(Sc.Text), 0x28)), null, track, rad, rad);
        var fill = Ucol(b, 11) ?? RoleColor(b, Scol(Sc.Accent));
        if (ind < 0)
        {
            // indeterminate - a lozenge that bounces between the rounded ends
            double w = track.Width * 0.3;
            // One full cycle is 2600 ms: the phase runs 0 to 2, folded into a 0 to 1 to 0 sweep.
            double t = Now / 1300.0 % 2.0;
            double u = t < 1 ? t : 2 - t;
            // Smoothstep eases the sweep so the lozenge slows at each end instead of reversing
            // abruptly.
            u = u * u * (3 - 2 * u);
            dc.DrawRectangle(B(fill), null, R(track.X + (track.Width - w) * u, track.Y, w, th), rad, rad);
        }
        else if (ind > 0)
            dc.DrawRectangle(B(fill), null, R(track.X, track.Y, track.Width * Math.Min(ind, 100) / 100, th), rad, rad);
    }

    /// <summary>The printable name of a button's shortcut, empty where it has none.</summary>
    static string KeyName(int key) => key switch
    {
        0x1B => "Esc",
        0x0D => "Enter",
        ' ' => "Space",
        '\t' => "Tab",
        '\b' => "Backspace",
        >= 0x21 and < 0xD800 or > 0xDFFF and <= 0x10FFFF => char.ConvertFromUtf32(key),
        _ => "",
    };

    void DrawSButton(DrawingContext dc, SceneTree s, SBlock b)
    {
        double u = _u, size = SSize;
        var r = b.Box;
        bool on = b.U(5, 0) == RHot;                  // the primary style
        bool bf = Focused(s, b), bh = s == _scene && !_waiting && IsHover(b);
        // The pressed look shows only while a command is pending for this very button; an Id of 0
        // never counts as pressed.
        bool bp = s == _scene && _waiting && _scenePressed != 0 && _scenePressed == b.Id;
        var fill = Ucol(b, 12) ?? (on ? Scol(Sc.ButtonHot) : Scol(Sc.ButtonBg));
        var ink = Ucol(b, 11) ?? (on ? Scol(Sc.SelFg) : Scol(Sc.ButtonFg));
        // hover lifts, press dips
        if (bp) fill = Mix(fill, Colors.Black, 0.25);
        else if (bh) fill = on ? Mix(fill, Colors.White, 0.15) : Mix(fill, Scol(Sc.ButtonHot), 0.30);
        var p = Inset(r, 0.5 * u);
        // The corner radius never exceeds half the height, so a short button becomes a pill.
        double rad = Math.Min(p.Height / 2, Math.Max(_st.SelRadius, 4) * u);
        var rim = new Pen(B(bf ? (on ? Scol(Sc.Focus) : Scol(Sc.ButtonHot)) : WithA(Scol(Sc.Border), 200)), (bf ? 2 : 1) * u);
        dc.DrawRectangle(B(fill), rim, p, rad, rad);
        // the label, centered - coloured spans where the text carries them, one face otherwise
        double pad = ButtonPadX(b);
        var lr = R(r.X + pad, r.Y, r.Width - 2 * pad, r.Height);
        var spans = b.Spans(64);
        if (spans.Length != 0)
        {
            double width = spans.Sum(sp => TextW(sp.Text, UiBold, size));
            // centred, never left of the label area
            double lx = lr.X + Math.Max((lr.Width - width) / 2, 0);
            DrawSLine(dc, UiBold, size, spans, lx, r.Y, lr.Right - lx, r.Height, ink, fill);
            return;
        }
        string text = b.S(73);
        if (text.Length == 0 || lr.Width <= 0) return;
        var ft = Fit(text, UiBold, size, ink, lr.Width + u);
        ft.TextAlignment = TextAlignment.Center;
        // shortcut: a leading key name is underlined on the primary button and tinted otherwise;
        // elsewhere its first occurrence in the label is marked
        int key = b.U(74, 0);
        string kl = KeyName(key);
        if (kl.Length > 0 && text.Length > kl.Length
            && text.StartsWith(kl, StringComparison.OrdinalIgnoreCase)
            && text[kl.Length] == ' ')
        {
            if (on) ft.SetTextDecorations(TextDecorations.Underline, 0, kl.Length);
            else ft.SetForegroundBrush(B(Scol(Sc.ButtonHot)), 0, kl.Length);
        }
        else if (kl.Length > 0 && key > 0x20)
        {
            int at = text.IndexOf(kl, StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                ft.SetTextDecorations(TextDecorations.Underline, at, kl.Length);
                if (!on) ft.SetForegroundBrush(B(Scol(Sc.ButtonHot)), at, kl.Length);
            }
        }
        dc.DrawText(ft, new Point(lr.X, MidY(ft, UiBold, size, r.Y, r.Height)));
    }

    void DrawSField(DrawingContext dc, SceneTree s, SBlock b)
    {
        double u = _u, su = SU, size = SSize;
        var r = b.Box;
        bool bf = Focused(s, b);
        bool lines = b.Flag(79);           // several lines, wrapped to the box
        bool masked = b.Flag(78);          // text shows as bullets - the caret counts runes
        var fill = Ucol(b, 12) ?? Scol(Sc.FieldBg);
        var ink = Ucol(b, 11) ?? Scol(Sc.FieldFg);
        double rad = _st.SelRadius * u;
        var rim = new Pen(B(bf ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 150)), (bf ? 1.5 : 1) * u);
        dc.DrawRectangle(B(bf ? fill : WithA(fill, 200)), rim, Inset(r, 0.5 * u), rad, rad);
        if (bf && _st.Marker)
            dc.DrawRectangle(B(Scol(Sc.Focus)), null, R(r.X, r.Y, 3 * u, r.Height));
        // text area inset a touch from the box
        var area = R(r.X + 0.5 * su, r.Y, r.Width - su, r.Height);
        // The caret stays solid for 600 ms after it moves, then blinks with a 530 ms half-period.
        bool caret = bf && !_waiting && ((DateTime.UtcNow - _caretAt).TotalMilliseconds < 600
                                        || ((long)(Now / 530.0) & 1) == 0);
        string shown = masked ? new string('•', Chars(b.Value)) : b.Value;
        // For a masked field the caret becomes a count of runes, since each rune shows as one
        // bullet. It is clamped so a stale caret past the end cannot throw.
        int at = masked ? Chars(b.Value[..Math.Min(b.Cur, b.Value.Length)]) : Math.Min(b.Cur, b.Value.Length);
        using (dc.PushClip(area))
        {
            if (b.Value.Length == 0 && b.S(76) is { Length: > 0 } ph)
            {
                var pt = Fit(ph, Ui, size, Scol(Sc.Dim), Math.Max(area.Width, 1));
                dc.DrawText(pt, new Point(area.X, lines ? r.Y + 0.3 * su : MidY(pt, Ui, size, r.Y, r.Height)));
            }
            if (!lines || masked)
            {
                // one line, scrolled to keep the caret visible
                double cw = TextW(shown[..at], Ui, size);
                // The text slides left only once the caret passes the area's width less a small
                // margin, so the caret stays visible at the right edge.
                double off = cw > area.Width - 4 * u ? cw - (area.Width - 4 * u) : 0;
                var ft = Text(shown, Ui, size, ink);
                dc.DrawText(ft, new Point(area.X - off, MidY(ft, Ui, size, r.Y, r.Height)));
                if (caret) dc.DrawRectangle(B(Scol(Sc.Focus)), null, R(area.X - off + cw, r.Y + 0.3 * su, 2 * u, r.Height - 0.6 * su));
                b.TextX = area.X - off;
            }
            else
            {
                // wrapped to the box width, the caret scrolled into view
                double line = FieldLineH();
                double ty = r.Y + 0.3 * su, tview = Math.Max(r.Height - 0.6 * su, line);
                var vl = b.VLines = WrapValue(b, shown, Ui, size, area.Width - 4 * u);
                int l = VLineOf(vl, at);
                double caretY = l * line;
                // The caret line is kept inside the view: scroll down when it falls below the last
                // visible line, up when it sits above the first, never below zero.
                if (caretY - b.Scroll > tview - line) b.Scroll = caretY - (tview - line);
                if (caretY < b.Scroll) b.Scroll = caretY;
                b.Scroll = Math.Max(b.Scroll, 0);
                // The caret's x is measured from the start of its own wrapped line.
                double lineW = TextW(shown[vl[l].Item1..at], Ui, size);
                for (int i = 0; i < vl.Count; i++)
                {
                    double ly = ty + i * line - b.Scroll;
                    if (ly + line < r.Y || ly > r.Bottom) continue;  // scrolled off
                    dc.DrawText(Text(shown[vl[i].Item1..vl[i].Item2], Ui, size, ink), new Point(area.X, ly));
                }
                if (caret) dc.DrawRectangle(B(Scol(Sc.Focus)), null, R(area.X + lineW, ty + caretY - b.Scroll + 2 * u, 2 * u, line - 4 * u));
                b.TextX = area.X;
                // These are kept so a later click can map its position back to a line and column.
                b.TextY = ty - b.Scroll;
                b.LineH = line;
            }
        }
    }

    void DrawSChoice(DrawingContext dc, SceneTree s, SBlock b)
    {
        double u = _u, size = SSize;
        var r = b.Box;
        var opts = b.Strs(82);
        bool bf = Focused(s, b);
        // Hit areas are rebuilt on every paint, so clicks always match what was last drawn.
        b.Hits.Clear();
        var pl = PillPlaces(b, r.Width);
        // Pills stop at whichever runs out first, places or option strings.
        for (int i = 0; i < pl.Count && i < opts.Length; i++)
        {
            var c = new Rect(r.X + pl[i].X, r.Y + pl[i].Y, pl[i].Width, pl[i].Height);
            double rr = c.Height / 2;                              // full pill
            bool sel = i == b.Index;
            // Hover needs the pointer inside both the pill and the block's visible clip.
            bool ch = s == _scene && !b.Off && c.Contains(_mouse) && b.Clip.Contains(_mouse);
            if (sel)
                dc.DrawRectangle(B(Scol(Sc.SelBg)), bf ? new Pen(B(Scol(Sc.Focus)), 2 * u) : null, c, rr, rr);
            else
                dc.DrawRectangle(ch ? B(WithA(Scol(Sc.SelBg), 60)) : null,
                    new Pen(B(WithA(bf ? Scol(Sc.Focus) : Scol(Sc.Border), 160)), 1 * u), c, rr, rr);
            // the option's own colour as its text, the selection winning
            var ft = Fit(opts[i], Ui, size, !sel ? (Ucol(b, 11) ?? Scol(Sc.Text)) : Scol(Sc.SelFg), c.Width);
            dc.DrawText(ft, new Point(c.X + (c.Width - ft.Width) / 2, MidY(ft, Ui, size, c.Y, c.Height)));
            b.Hits.Add((c, i));
        }
    }

    void DrawSCheck(DrawingContext dc, SceneTree s, SBlock b)
    {
        double u = _u, su = SU, size = SSize;
        var r = b.Box;
        bool bf = Focused(s, b);
        bool bh = s == _scene && IsHover(b);
        // box size - at most 0.9 units, set a tenth of a unit in
        double box = Math.Max(Math.Min(0.9 * su, r.Height - 2 * u), 4 * u);
        var bx = new Rect(r.X + 0.1 * su, r.Y + (r.Height - box) / 2, box, box);
        var fill = b.On ? Scol(Sc.Accent) : (bh ? Mix(Scol(Sc.FieldBg), Scol(Sc.SelBg), 0.3) : Scol(Sc.FieldBg));
        var rim = new Pen(B(bf ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 200)), (bf ? 2 : 1) * u);
        dc.DrawRectangle(B(fill), rim, bx, 3 * u, 3 * u);
        if (b.On)
        {
            var mark = new StreamGeometry();
            using (var c = mark.Open())
            {
                c.BeginFigure(new Point(bx.X + box * 0.22, bx.Y + box * 0.52), false);
                c.LineTo(new Point(bx.X + box * 0.42, bx.Y + box * 0.72));
                c.LineTo(new Point(bx.X + box * 0.78, bx.Y + box * 0.30));
                c.EndFigure(false);
            }
            // The tick contrasts with the fill: dark on light fills, white on dark ones.
            var check = Luma(fill) > 140 ? Color.FromRgb(0x10, 0x10, 0x10) : Colors.White;
            dc.DrawGeometry(null, new Pen(B(check), 2 * u) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, mark);
        }
        string label = b.S(73);
        if (label.Length == 0) return;
        double lx = bx.Right + 0.5 * su;
        var lt = Fit(label, Ui, size, Ucol(b, 11) ?? Scol(Sc.Text), Math.Max(r.Right - lx, 1));
        dc.DrawText(lt, new Point(lx, MidY(lt, Ui, size, r.Y, r.Height)));
    }

    #endregion
}
