/*
 * Draws the scene-tree controls of the menu: a cell-grid image, progress gauge, button, text
 * field, choice pills, checkbox and multi-column list. Each Draw method reads its block's
 * properties by numeric key through S, U, F, Flag, Strs and Ucol, then paints into the given
 * DrawingContext. Several methods also write layout state back onto the block for later lookups
 * such as where a click lands: Hits rectangles, TextX/TextY/LineH/VLines for fields, and
 * Scroll/View/ScrollMax for lists. CellsBitmap keeps its image on the block and rebuilds it only
 * when CellsDirty is set or the pixel size changes. Hover and press styling is applied only while
 * the tree being drawn is _scene.
 */
namespace TERMinator.Windows.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TERMinator.Windows.RainwireWm;

public sealed partial class RainwireMenu : Grid {
    /// <summary>The CELLS block's cells, as one image.</summary>
    BitmapSource CellsBitmap(SBlock b) {
        (int w, int h) = CellDims(b);
        // An empty grid gets no bitmap at all, and callers receive null.
        if (w == 0 || h == 0) return null;
        // the cell image cached until the cells change or the size does
        var wf = CellFont();
        // Cells are 8 pixels wide and as tall as the font, or 16 without one; an 80x25 grid with a
        // 16-high font gives a 640x400 image.
        int cw = 8, ch = wf?.Height ?? 16;
        int pw = w * cw, ph = h * ch;
        // A font with a different height changes ph, so it counts as a size change and forces a
        // rebuild even when the cells are clean.
        if (!b.CellsDirty && b.Bitmap != null && b.Bitmap.PixelWidth == pw && b.Bitmap.PixelHeight == ph)
            return b.Bitmap;
        // the cells printed from the pattern font, cell by cell
        var px = new int[pw * ph];
        for (int y = 0; y < h; y++) {
            // Missing rows and short rows are padded with blank cells that have no colours, so the
            // pixel buffer is always fully written even when Cells is ragged.
            var row = y < b.Cells.Count ? b.Cells[y] : Array.Empty<SCell>();
            for (int x = 0; x < w; x++) {
                var c = x < row.Length ? row[x] : new SCell(32, None, None);
                // A colour with None bits falls back to opaque grey for ink and to fully
                // transparent for paper; otherwise the stored value is forced opaque by OR-ing in
                // the alpha byte.
                int fgv = (c.Fg & None) != 0 ? unchecked((int)0xFFAAAAAA) : (int)(0xFF000000 | c.Fg);
                int bgv = (c.Bg & None) != 0 ? 0 : (int)(0xFF000000 | c.Bg);
                TERMinator.Windows.RainwireWm.WmPaint.Glyph(px, pw,
                    x, y, c.Ch, fgv, bgv, wf, ch, false);
            }
        }
        // The stride is pw * 4 because Bgra32 is four bytes per pixel and px holds one int per
        // pixel; freezing makes the bitmap immutable so it can be cached and shared.
        var wb = new WriteableBitmap(pw, ph, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, pw, ph), px, pw * 4, 0);
        wb.Freeze();
        System.Windows.Media.Imaging.BitmapSource done = wb;
        // without a cell font the characters are drawn over the print as
        // text; with one, the print alone
        if (wf == null) {
            // With no cell font, the glyph print is composited with real text in a DrawingVisual
            // and flattened into a new bitmap of the same pixel size.
            var dv = new DrawingVisual();
            // print first, text over it, each character centred in its cell
            double cell = ch;
            using (var dc = dv.RenderOpen()) {
                dc.DrawImage(wb, new Rect(0, 0, pw, ph));
                for (int y = 0; y < h && y < b.Cells.Count; y++)
                    for (int x = 0; x < b.Cells[y].Length && x < w; x++) {
                        var c = b.Cells[y][x];
                        // blanks, CP437's 255 among them, are left as printed
                        if (c.Ch == 0 || c.Ch == 0x20 || c.Ch == 255) continue;
                        Color vf = (c.Fg & None) != 0
                            ? Color.FromRgb(0xAA, 0xAA, 0xAA) : C(c.Fg);
                        // pixelsPerDip is 1 to match the 96-DPI render target below, so text units
                        // equal pixels.
                        var vt = new FormattedText(Cp437.ToChar(c.Ch).ToString(),
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, Mono, MarkW,
                            B(vf), 1);
                        // Centring in the 8-pixel cell means a glyph 6 wide starts at x * 8 + 1.
                        dc.DrawText(vt, new Point(
                            x * cw + (cw - vt.Width) / 2,
                            y * cell + (cell - vt.Height) / 2));
                    }
            }
            // RenderTargetBitmap only renders in Pbgra32, which is why this path differs from the
            // Bgra32 print.
            var rt = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rt.Render(dv);
            rt.Freeze();
            done = rt;
        }
        // Whichever image was produced is cached, and the dirty flag is cleared, so later calls
        // return it directly until the cells or size change.
        b.Bitmap = done;
        b.CellsDirty = false;
        return done;
    }
    #region Draw
    /// <summary>
    /// Property 0x48 selects the mode: negative animates an indeterminate lozenge, zero draws only
    /// the track, and positive is a percentage.
    /// </summary>
    void DrawSProgress(DrawingContext dc, SBlock b) {
        double dpi = SU;
        double ind = b.F(0x48, 0.0);
        var r = b.Inner;
        string label = b.S(0x49);
        double labelW = 0;
        if (label.Length > 0) {
            var lt = Fit(label, Ui, SmallSize, Scol(Sc.Dim), Math.Max(r.Width * 0.5, 1));
            labelW = lt.Width + 0.6 * dpi;  // reserved whatever the gauge draws
            dc.DrawText(lt, new Point(r.Right - lt.Width, r.Y + (r.Height - lt.Height) / 2));
        }
        // The track is half a unit thick, capped at the inner height, and the radius is half of it
        // so both ends are fully round.
        double th = Math.Min(0.5 * dpi, r.Height), rad = th / 2;
        // The track stops short of the right edge by the label's reserved width, so the gauge
        // never runs under the label.
        var track = R(r.X, r.Y + (r.Height - th) / 2, r.Width - labelW, th);
        dc.DrawRoundedRectangle(B(WithA(Scol(Sc.Text), 0x28)), null, track, rad, rad);
        var fill = Ucol(b, 0x0B) ?? RoleColor(b, Scol(Sc.Accent));
        if (ind < 0) {
            // indeterminate - a lozenge that bounces between the rounded ends
            double w = track.Width * 0.3;
            // t runs 0 to 2 every 2600 ms, and u folds it into a 0→1→0 triangle wave.
            double t = (Now / 1300.0) % 2.0;
            double u = t < 1 ? t : 2 - t;
            // Smoothstep eases the lozenge at each end; at Now = 325, u = 0.25 becomes 0.15625,
            // and at Now = 650 it sits exactly in the middle.
            u = u * u * (3 - 2 * u);
            dc.DrawRoundedRectangle(B(fill), null,
                R(track.X + (track.Width - w) * u, track.Y, w, th), rad, rad);
        } else if (ind > 0) {
            // A value of 40 fills 40% of the track, and anything above 100 is capped at a full
            // track.
            dc.DrawRoundedRectangle(B(fill), null,
                R(track.X, track.Y, track.Width * Math.Min(ind, 100) / 100, th), rad, rad);
        }
    }
    #endregion
    #region Buttons

    /// <summary>The printable name of a button's shortcut, empty where it has none.</summary>
    static string KeyName(int key) => key switch {
        0x1B => "Esc",
        0x0D => "Enter",
        ' ' => "Space",
        '\t' => "Tab",
        '\b' => "Backspace",
        >= 0x21 and < 0xD800 or > 0xDFFF and <= 0x10FFFF => char.ConvertFromUtf32(key),
        _ => ""
    };

    void DrawSButton(DrawingContext dc, SceneTree s, SBlock b) {
        double u = _u, size = SSize;
        var r = b.Box;
        bool on = b.U(0x05, 0) == 11;                  // special button - the primary style
        // Hover is suppressed while waiting, and the pressed look shows only while waiting on this
        // block's Id; an Id of 0 never matches.
        bool bf = Focused(s, b), bh = s == _scene && !_waiting && IsHover(b);
        bool bp = s == _scene && _waiting && _scenePressed != 0 && _scenePressed == b.Id;
        var fill = Ucol(b, 0x0C) ?? (on ? Scol(Sc.ButtonHot) : Scol(Sc.ButtonBg));
        var ink = Ucol(b, 0x0B) ?? (on ? Scol(Sc.SelFg) : Scol(Sc.ButtonFg));
        // hover lifts, press dips - the face shows what the pointer is doing,
        // however short the command behind it runs
        if (bp) fill = Mix(fill, Colors.Black, 0.25);
        else if (bh) fill = on ? Mix(fill, Colors.White, 0.15) : Mix(fill, Scol(Sc.ButtonHot), 0.30);
        var p = Inset(r, 0.5 * u);                    // pixel-exact frame
        // The corner radius is SelRadius with a floor of 4, scaled, and capped at half the height;
        // with SelRadius 2, u = 1 and height 30 it is 4.
        double rad = Math.Min(p.Height / 2, Math.Max(_st.SelRadius, 4) * u);
        var rim = new Pen(B(bf
            ? (on ? Scol(Sc.Focus) : Scol(Sc.ButtonHot))
            : WithA(Scol(Sc.Border), 200)), (bf ? 2 : 1) * u);
        rim.Freeze();
        dc.DrawRoundedRectangle(B(fill), rim, p, rad, rad);
        // the label, centered - weighted spans where the text carries them, one
        // face otherwise
        double pad = ButtonPadX(b);
        // The label area is inset by ButtonPadX on both sides.
        var lr = R(r.X + pad, r.Y, r.Width - 2 * pad, r.Height);
        var spans = b.Spans(0x40);
        if (spans.Length != 0) {
            // the run sized whole, each span its own colour
            double width = spans.Sum(sp => TextW(sp.Text, UiBold, size));
            // centred, never left of the label area
            double lx = lr.X + Math.Max((lr.Width - width) / 2, 0);
            // Span labels return right after drawing, so shortcut marking below applies only to
            // plain text labels.
            DrawSLine(dc, spans, UiBold, size, lx, r.Y, lr.Right - lx, r.Height,
                ink, fill);
            return;
        }
        string text = b.S(0x49);
        if (text.Length == 0 || lr.Width <= 0) return;
        // Fit is allowed one extra unit beyond the label area.
        var ft = Fit(text, UiBold, size, ink, lr.Width + u);
        ft.TextAlignment = TextAlignment.Center;             // wrapped lines center too
        // shortcut: a leading key name is underlined on the primary button and
        // tinted otherwise; elsewhere its first occurrence in the label is marked
        int key = b.U(0x4A, 0);       // letter-form or keysym shortcut
        string kl = KeyName(key);
        // A label that begins with the key name and a space, such as key Esc with "Esc Cancel",
        // has only that leading name marked.
        if (kl.Length > 0 && text.Length > kl.Length
            && text.StartsWith(kl, StringComparison.OrdinalIgnoreCase)
            && text[kl.Length] == ' ') {
            if (on) ft.SetTextDecorations(TextDecorations.Underline, 0, kl.Length);
            else ft.SetForegroundBrush(B(Scol(Sc.ButtonHot)), 0, kl.Length);
        } else if (kl.Length > 0 && key > 0x20) {
            int at = text.IndexOf(kl, StringComparison.OrdinalIgnoreCase);
            if (at >= 0) {
                ft.SetTextDecorations(TextDecorations.Underline, at, kl.Length);
                if (!on) ft.SetForegroundBrush(B(Scol(Sc.ButtonHot)), at, kl.Length);
            }
        }
        // The text is laid out from the left of the label area, and its Center alignment does the
        // centring.
        dc.DrawText(ft, new Point(lr.X, MidY(ft, UiBold, size, r.Y, r.Height)));
    }
    #endregion
    #region Fields

    void DrawSField(DrawingContext dc, SceneTree s, SBlock b) {
        double u = _u, dpi = SU, size = SSize;
        var r = b.Box;
        bool bf = Focused(s, b);
        bool label = b.Flag(0x4F);          // several lines, wrapped to the box
        bool masked = b.Flag(0x4E);         // text shows as bullets - the caret counts runes
        var fill = Ucol(b, 0x0C) ?? Scol(Sc.FieldBg);
        var ink = Ucol(b, 0x0B) ?? Scol(Sc.FieldFg);
        // squarish frame, hairline rim
        double rad = _st.SelRadius * u;      // the palette's own
        var rim = new Pen(B(bf ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 150)), (bf ? 1.5 : 1) * u);
        rim.Freeze();
        // An unfocused field fills at alpha 200; a focused one fills fully and gets a thicker
        // focus-coloured rim.
        dc.DrawRoundedRectangle(B(bf ? fill : WithA(fill, 200)), rim, Inset(r, 0.5 * u), rad, rad);
        // The 3-unit focus bar on the left edge is drawn only when the palette enables markers.
        if (bf && _st.Marker)
            dc.DrawRectangle(B(Scol(Sc.Focus)), null, R(r.X, r.Y, 3 * u, r.Height));
        // text area inset a touch from the box
        var area = R(r.X + 0.5 * dpi, r.Y, r.Width - dpi, r.Height);
        // The caret stays solid for 600 ms after _caretAt, then blinks with a 530 ms half-period;
        // at Now = 1000, 1000/530 floors to 1, which is odd, so it is hidden.
        bool caret = bf && !_waiting && ((DateTime.UtcNow - _caretAt).TotalMilliseconds < 600
                                        || ((long)(Now / 530.0) & 1) == 0);
        // A masked value shows one bullet per rune, so a surrogate pair gives one bullet, and the
        // caret index is converted from UTF-16 units to runes to match.
        string shown = masked ? new string('•', RuneCount(b.Value)) : b.Value;
        int caret_shown = masked ? RuneCount(b.Value[..Math.Min(b.Cur, b.Value.Length)]) : Math.Min(b.Cur, b.Value.Length);
        // Both text and caret are clipped to the text area; the Pop at the end balances this push.
        dc.PushClip(new RectangleGeometry(area));
        // The placeholder draws only for an empty value, at the top for multi-line fields and
        // vertically centred otherwise.
        if (b.Value.Length == 0) {
            string ph = b.S(0x4C);
            if (ph != null && ph.Length > 0) {
                var pt = Fit(ph, Ui, size, Scol(Sc.Dim), Math.Max(area.Width, 1));
                dc.DrawText(pt, new Point(area.X, label ? r.Y + 0.3 * dpi : MidY(pt, Ui, size, r.Y, r.Height)));
            }
        }
        // Masked fields always take the single-line path, even when flagged multi-line.
        if (!label || masked) {
            // one line, scrolled to keep the caret visible (dots are uniform)
            double cw = TextW(shown[..caret_shown], Ui, size);
            // When the caret would pass the width minus 4 units, the text shifts left by the
            // excess; with area 200, u = 1 and caret x 250, off is 54 and the caret lands at 196.
            double off = cw > area.Width - 4 * u ? cw - (area.Width - 4 * u) : 0;
            var ft = Text(shown, Ui, size, ink);
            dc.DrawText(ft, new Point(area.X - off, MidY(ft, Ui, size, r.Y, r.Height)));
            if (caret) dc.DrawRectangle(B(Scol(Sc.Focus)), null,
                R(area.X - off + cw, r.Y + 0.3 * dpi, 2 * u, r.Height - 0.6 * dpi));
            // TextX records the shifted origin so caret positions can be mapped back from x.
            b.TextX = area.X - off;
        } else {
            // wrapped to the box width, the caret scrolled into view
            double line = FieldLineH();
            double ty = r.Y + 0.3 * dpi, tview = Math.Max(r.Height - 0.6 * dpi, line);
            // The wrap result is kept on the block as VLines, wrapped 4 units narrower than the
            // area.
            var vl = b.VLines = WrapValue(b, shown, Ui, size, area.Width - 4 * u);
            int L = VLineOf(vl, caret_shown);
            double caretY = L * line;
            if (caretY - b.Scroll > tview - line) b.Scroll = caretY - (tview - line);
            if (caretY < b.Scroll) b.Scroll = caretY;
            b.Scroll = Math.Max(b.Scroll, 0);
            string show = shown;
            int lstart = vl[L].s;
            // In this branch the value is never masked, so caret_shown is a plain UTF-16 index
            // into the line.
            double lineW = TextW(show[lstart..caret_shown], Ui, size);
            for (int i = 0; i < vl.Count; i++) {
                double ly = ty + i * line - b.Scroll;
                // Lines wholly above or below the box are skipped but still counted, so later
                // lines keep their positions.
                if (ly + line < r.Y || ly > r.Bottom) continue;  // scrolled off
                dc.DrawText(Text(show[vl[i].s..vl[i].e], Ui, size, ink),
                    new Point(area.X, ly));
            }
            if (caret) dc.DrawRectangle(B(Scol(Sc.Focus)), null,
                R(area.X + lineW, ty + caretY - b.Scroll + 2 * u, 2 * u, line - 4 * u));
            b.TextX = area.X;
            b.TextY = ty - b.Scroll;        // where a click's line reads back from
            b.LineH = line;
        }
        dc.Pop();
    }
    #endregion
    #region Lists
    void DrawSChoice(DrawingContext dc, SceneTree s, SBlock b) {
        double u = _u, size = SSize;
        var r = b.Box;
        var opts = b.Strs(0x52);
        bool bf = Focused(s, b);
        // the pills' places, relative to the box
        b.Hits.Clear();
        var pl = PillPlaces(b, r.Width);
        // Only as many pills draw as there are both places and options.
        for (int i = 0; i < pl.Count && i < opts.Length; i++) {
            var c = new Rect(r.X + pl[i].X, r.Y + pl[i].Y, pl[i].Width, pl[i].Height);
            double rr = c.Height / 2;                              // full pill
            bool sel = i == b.Index;
            // Hover needs the current scene, an enabled block, and the pointer inside both the
            // pill and the block's visible Clip.
            bool ch = s == _scene && !b.Off && c.Contains(_mouse) && b.Clip.Contains(_mouse);
            if (sel) {
                Pen? rim = null;
                if (bf) { rim = new Pen(B(Scol(Sc.Focus)), 2 * u); rim.Freeze(); }
                dc.DrawRoundedRectangle(B(Scol(Sc.SelBg)), rim, c, rr, rr);
            } else {
                var rim = new Pen(B(WithA(bf ? Scol(Sc.Focus) : Scol(Sc.Border), 160)), 1 * u);
                rim.Freeze();
                // An unselected pill is only a rim unless hovered, when it gets a faint selection
                // tint.
                dc.DrawRoundedRectangle(ch ? B(WithA(Scol(Sc.SelBg), 60)) : null, rim, c, rr, rr);
            }
            // the option's own colour as its text, the selection winning
            var ft = Fit(opts[i], Ui, size,
                !sel ? (Ucol(b, 0x0B) ?? Scol(Sc.Text)) : Scol(Sc.SelFg), c.Width);
            dc.DrawText(ft, new Point(c.X + (c.Width - ft.Width) / 2, MidY(ft, Ui, size, c.Y, c.Height)));
            b.Hits.Add((c, i));
        }
    }

    void DrawSCheck(DrawingContext dc, SceneTree s, SBlock b) {
        double u = _u, dpi = SU, size = SSize;
        var r = b.Box;
        bool bf = Focused(s, b);
        bool bh = s == _scene && IsHover(b);
        // box size - at most 0.9 units, set a tenth of a unit in
        double box = Math.Max(Math.Min(0.9 * dpi, r.Height - 2 * u), 4 * u);
        var bx = new Rect(r.X + 0.1 * dpi, r.Y + (r.Height - box) / 2, box, box);
        var fill = b.On ? Scol(Sc.Accent) : (bh ? Mix(Scol(Sc.FieldBg), Scol(Sc.SelBg), 0.3) : Scol(Sc.FieldBg));
        var rim = new Pen(B(bf ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 200)), (bf ? 2 : 1) * u);
        rim.Freeze();
        dc.DrawRoundedRectangle(B(fill), rim, bx, 3 * u, 3 * u);
        if (b.On) {
            var mark = new StreamGeometry();
            using (var c = mark.Open()) {
                // The tick is an open three-point polyline placed in proportion to the box, so it
                // scales with it.
                c.BeginFigure(new Point(bx.X + box * 0.22, bx.Y + box * 0.52), false, false);
                c.LineTo(new Point(bx.X + box * 0.42, bx.Y + box * 0.72), true, false);
                c.LineTo(new Point(bx.X + box * 0.78, bx.Y + box * 0.30), true, false);
            }
            mark.Freeze();
            // Light fills with Luma above 140 get a near-black tick; darker fills get white.
            var check = Luma(fill) > 140 ? Color.FromRgb(0x10, 0x10, 0x10) : Colors.White;
            dc.DrawGeometry(null, ChartPen(check, 2 * u), mark);
        }
        string label = b.S(0x49);
        if (label.Length == 0) return;
        double lx = bx.Right + 0.5 * dpi;
        var lt = Fit(label, Ui, size, Ucol(b, 0x0B) ?? Scol(Sc.Text), Math.Max(r.Right - lx, 1));
        dc.DrawText(lt, new Point(lx, MidY(lt, Ui, size, r.Y, r.Height)));
    }

    /// <summary>Column spans - the head's widths as CSS px, else a natural equal share.</summary>
    (double[] xs, double[] ws) SListCols(SBlock b, double x, double w, int n) {
        // Requested widths are scaled by SU into device units, and zero or missing entries mark
        // automatic columns.
        var ws_reqd = b.F32s(0x55);
        double dpi = SU, total = 0;
        int auto = 0;
        for (int i = 0; i < n; i++) {
            if (i < ws_reqd.Length && ws_reqd[i] > 0) total += ws_reqd[i] * dpi;
            else auto++;
        }
        // Fixed columns that overflow are shrunk to fit exactly when none are automatic, otherwise
        // to half the width; with w 400, two fixed 300 columns and one automatic, scale is 1/3,
        // giving 100, 100 and 200.
        double scale = auto == 0 && total > w ? w / total
                       : total > w ? 0.5 * w / total : 1;
        double rest = Math.Max(w - total * scale, 0);
        var xs = new double[n]; var ws = new double[n];
        for (int i = 0; i < n; i++) {
            // Automatic columns split what remains equally; Math.Max keeps the divisor at least 1
            // when there are none.
            ws[i] = i < ws_reqd.Length && ws_reqd[i] > 0
                ? ws_reqd[i] * dpi * scale : rest / Math.Max(auto, 1);
            xs[i] = x;
            x += ws[i];
        }
        return (xs, ws);
    }

    // a list's item children
    static List<SBlock> Items(SBlock list) {
        var l = new List<SBlock>();
        // Only children of kind 0x19 count as items, kept in their child order.
        foreach (var k in list.Kids) if (k.Kind == 0x19) l.Add(k);
        return l;
    }
    /// <summary>
    /// True for an item not flagged 0x01 (hidden in DrawSList) and without row-style bit 0x04
    /// (drawn there as a group header).
    /// </summary>
    static bool ItemOk(SBlock it) => !it.Flag(0x01) && (it.U(0x58, 0) & 0x04) == 0;

    void DrawSList(DrawingContext dc, SceneTree s, SBlock b) {
        double u = _u, dpi = SU, size = SSize, rowH = 1.5 * dpi;
        var r = b.Box;
        bool bf = Focused(s, b);
        // the rim, brighter while focused
        var rim = new Pen(B(WithA(bf ? Scol(Sc.Focus) : Scol(Sc.Border), bf ? (byte)220 : (byte)110)), 1 * u);
        rim.Freeze();
        // the frame's corner softened to match its rows
        double lr = _st.SelRadius * u;
        dc.DrawRoundedRectangle(Ucol(b, 0x0C) != null ? B(Ucol(b, 0x0C).Value) : null, rim,
            Inset(r, 0.5 * u), lr, lr);
        var fr = Inset(r, 0.3 * dpi);
        // column count - the headers', the widths', or the rows' most (up to 16)
        var headers = b.Strs(0x56);
        var items = Items(b);
        // Headers 2, widths 3 and a row of 5 cells give 5 columns; each row's cell count is capped
        // at 16, though headers and widths are not.
        int cols = Math.Max(headers.Length, Math.Max(b.F32s(0x55).Length, 1));
        foreach (var it in items) cols = Math.Max(cols, Math.Min(it.Strs(0x57).Length, 16));
        // Rows span 10 units less than the frame's inner width.
        double w = Math.Max(fr.Width - 10 * u, 1);
        var (xs, ws) = SListCols(b, fr.X, w, cols);
        double ry = fr.Y;
        if (headers.Length > 0) {
            for (int i = 0; i < headers.Length && i < cols; i++)
                if (headers[i].Length > 0 && ws[i] > 8 * u) {
                    var ht = Fit(headers[i], UiBold, size, Scol(Sc.Accent), ws[i] - 8 * u);
                    dc.DrawText(ht, new Point(xs[i] + 4 * u, MidY(ht, UiBold, size, ry, rowH)));
                }
            dc.DrawRectangle(B(WithA(Scol(Sc.Border), 160)), null,
                R(fr.X, ry + rowH, fr.Width, Math.Max(1 * u, 1)));
            ry += rowH + 0.2 * dpi;
        }
        var rb = R(fr.X, ry, fr.Width, fr.Bottom - ry);
        // the row metrics, and the scroll clamped to what now shows
        double content = 0, selTop = -1;
        foreach (var (it, ii) in items.Select((it, i) => (it, i))) {
            if (it.Flag(0x01)) continue;
            if (ii == b.Index) selTop = content;
            content += rowH;
        }
        b.View = rb.Height;
        b.ScrollMax = Math.Max(content - rb.Height, 0);
        // ShowSel scrolls the selection into view once and is then cleared; with rowH 30, view 90,
        // selTop 150 and Scroll 0, Scroll becomes 90.
        if (b.ShowSel && selTop >= 0) {
            if (selTop < b.Scroll) b.Scroll = selTop;
            if (selTop + rowH > b.Scroll + rb.Height) b.Scroll = selTop + rowH - rb.Height;
            b.ShowSel = false;
        }
        // The clamp uses the freshly computed ScrollMax, so a shrunken list cannot stay scrolled
        // past its end.
        b.Scroll = Math.Clamp(b.Scroll, 0, b.ScrollMax);
        b.Hits.Clear();
        dc.PushClip(new RectangleGeometry(rb));    // rows scroll
        double ty = 0; double sr = _st.SelRadius * u;
        for (int ii = 0; ii < items.Count; ii++) {
            var it = items[ii];
            if (it.Flag(0x01)) continue;
            double y = rb.Y + ty - b.Scroll;
            ty += rowH;
            // Off-screen rows are skipped after ty advances, so the rows below keep their places.
            if (y + rowH < rb.Y || y > rb.Bottom) continue;
            int rs = it.U(0x58, 0);
            bool head = (rs & 0x04) != 0;
            // Header rows are never selected, and they add no hit rectangle.
            bool sel = !head && ii == b.Index;
            var rc = R(rb.X, y + 1 * u, w, rowH - 2 * u);
            // the selected row reads at full strength while the list has the focus
            if (sel) {
                dc.DrawRoundedRectangle(B(bf ? Scol(Sc.SelBg) : WithA(Scol(Sc.SelBg), 150)),
                    null, rc, sr, sr);
                if (_st.Marker && bf) dc.DrawRectangle(B(Scol(Sc.Focus)), null, R(rc.X, rc.Y, 3 * u, rc.Height));
            } else if (!head && s == _scene && !b.Off && rc.Contains(_mouse) && b.Clip.Contains(_mouse))
                dc.DrawRoundedRectangle(B(WithA(Scol(Sc.SelBg), 60)), null, rc, sr, sr);
            var face = head || (rs & 0x01) != 0 ? UiBold : Ui;
            var ink = !sel ? (head ? Scol(Sc.Accent2) :
                (Ucol(it, 0x0B) ?? ((rs & 0x02) != 0 ? Scol(Sc.Dim) : Scol(Sc.Text)))) : Scol(Sc.SelFg);
            var cells = it.Strs(0x57);
            if (head) {
                // a group header runs the whole width
                var banner = Fit(string.Join("  ", cells), face, size, ink, Math.Max(w - 8 * u, 1));
                dc.DrawText(banner, new Point(rb.X + 4 * u, MidY(banner, face, size, y, rowH)));
            } else {
                for (int col = 0; col < cells.Length && col < cols; col++) {
                    if (ws[col] <= 8 * u || cells[col].Length == 0) continue;
                    var ct = Fit(cells[col], face, size, ink, ws[col] - 8 * u);
                    dc.DrawText(ct, new Point(xs[col] + 4 * u, MidY(ct, face, size, y, rowH)));
                }
                // The hit rectangle is cut to the visible rows area, so a half-scrolled row is hit
                // only in its shown part.
                b.Hits.Add((Rect.Intersect(R(rb.X, y, w, rowH), rb), ii));
            }
        }
        // The clip is popped before the scrollbar, so the scrollbar is not clipped to the rows.
        dc.Pop();
        SScrollbar(dc, rb, b.Scroll, b.ScrollMax, false, s, b);
    }
    #endregion
}
