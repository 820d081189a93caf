/*
 * Adds the behaviour of several scene gadget kinds: pane key routing, word-wrapping of a field
 * value with caret motion over the wrapped lines, a line/bar chart, a slider or stepper, and a
 * canvas that collects draw commands. WrapValue records on the block the value, width, size and
 * face it wrapped for, and VLinesNow uses b.VLines only while WrapV still equals the current Value
 * and flag 78 is off. Slider input flows from SliderKey or a drag into SliderSet, which snaps,
 * clamps, stores Num and sends a throttled Change reply. Canvas packets from OnSceneDraw append
 * ops to the block's Draw list and clear DrawCache so the next draw rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu
{
    // ---------------- WireRow word-wrap + cursor motion ---------------

    bool PaneKey(SceneTree s, SBlock f, Key key)
    {
        // Only blocks with flag 102 take these keys; returning false leaves the key to the caller.
        if (!f.Flag(102)) return false;
        // Navigation keys become op codes for SceneSendKey; any other key maps to 0 and is not
        // consumed.
        int op = key switch { Key.Up => 6, Key.Down => 7, Key.PageUp => 10,
            Key.PageDown => 11, Key.Home => 12, Key.End => 13, _ => 0 };
        if (op == 0) return false;
        SceneSendKey(s, op, false, false, 0, null);
        return true;
    }

    // focus ring for the keyboard-focused pane
    void DrawPaneFocus(DrawingContext dc, SBlock b)
    {
        // Focus colour at alpha 150, and a pen never thinner than one unit even at small scales.
        var p = new Pen(B(WithA(Scol(Sc.Focus), 150)), Math.Max(1.2 * _u, 1.0)); p.Freeze();
        dc.DrawRoundedRectangle(null, p, Inset(b.Box, 0.6 * _u), 5 * _u, 5 * _u);
    }

    /// <summary>
    /// Returns (start, end) offset pairs into v, end exclusive, one per visual line. Hard newlines
    /// split paragraphs first, e.g. "ab\ncd" gives paragraphs [0,2) and [3,5), and each paragraph
    /// is wrapped by WrapPara.
    /// </summary>
    List<(int s, int e)> WrapValue(SBlock b, string v, Typeface face, double size, double width)
    {
        // U(116) caps the line width at that many "0" widths; 0/absent = unlimited.
        width = Math.Max(width, 10 * _u);
        // Example: U(116)=40 with a "0" 8 units wide caps the width at 320.
        int max = b.U(116, 0); if (max > 0) width = Math.Min(width, max * TextW("0", face, size));
        // re-wrap only when value/width/font changed.
        if (b.VLines != null && b.WrapV == v && Math.Abs(b.WrapW - width) < 0.5 && b.WrapSize == size && ReferenceEquals(b.WrapFace, face))
            return b.VLines;
        // The cache check above accepts a width within half a unit and needs the very same
        // Typeface instance.
        var lines = new List<(int, int)>();
        for (int ps = 0; ;)
        {
            // A trailing '\n' leaves a final empty paragraph: for "ab\n", ps becomes 3 and
            // WrapPara adds (3,3), so the caret has a row after the newline.
            int nl = v.IndexOf('\n', ps); if (nl < 0) nl = v.Length;
            WrapPara(v, ps, nl, face, size, width, lines);
            if (nl >= v.Length) break; ps = nl + 1;
        }
        // These fields are what the cache check above and VLinesNow compare against.
        b.WrapV = v; b.WrapW = width; b.WrapSize = size; b.WrapFace = face;
        return lines;
    }

    /// <summary>
    /// Appends the lines of paragraph [ps,pe); an empty paragraph still adds one empty line.
    /// </summary>
    void WrapPara(string v, int ps, int pe, Typeface face, double size, double w, List<(int, int)> lines)
    {
        if (ps >= pe) { lines.Add((ps, pe)); return; }
        int s = ps;
        while (s < pe)
        {
            // The remainder fits, so it becomes the last line of the paragraph.
            if (TextW(v[s..pe], face, size) <= w) { lines.Add((s, pe)); return; }
            int brk = -1;
            for (int j = s; j < pe;)
            {
                // Each pass takes the word from j, and brk moves past its trailing spaces only
                // while s..word-end still fits. Example "aa bb cc" where "aa bb cc" is too wide:
                // brk becomes 3, then 6, and the line is (0,6) "aa bb ", keeping the spaces on the
                // first line.
                int e = j; while (e < pe && v[e] != ' ') e++;           // word [j,e)
                // e > s skips measuring when s starts on a space and the word is empty.
                if (e > s && TextW(v[s..e], face, size) > w) break;     // overflow
                int n = e; while (n < pe && v[n] == ' ') n++;           // spaces → next line
                brk = n; j = n;
            }
            // A word break is used only if it moves past s and leaves text; otherwise the
            // per-character break below runs.
            if (brk > s && brk < pe) { lines.Add((s, brk)); s = brk; continue; }
            // one unbroken token wider than the box: char-hard-break so long URLs/hostnames
            // wrap instead of overflowing the field (the value text itself stays unbroken, so
            // copy/scroll/cursor mapping by offset are unchanged).
            int c = s + 1; while (c < pe && TextW(v[s..(c + 1)], face, size) <= w) c++;
            if (c < pe && char.IsLowSurrogate(v[c])) c++;  // don't split a surrogate pair
            // c starts at s + 1, so every line holds at least one character and the loop advances
            // even when a single character is wider than w.
            lines.Add((s, c)); s = c;
        }
    }

    /// <summary>
    /// Index of the last line whose start is at or before cur; lines ascend by start. With lines
    /// (0,6),(6,8), cur 6 gives 1; with no lines it gives 0.
    /// </summary>
    static int VLineOf(List<(int s, int e)> vl, int cur) { int i = 0; for (int j = 0; j < vl.Count; j++) { if (vl[j].s <= cur) i = j; else break; } return i; }
    // A wrap point shared with the next line's start puts the caret on that line,
    // so End stops one before it.
    static int VLineEffEnd(SBlock b, int i) { var vl = b.VLines!; int e = vl[i].e; return i + 1 < vl.Count && vl[i + 1].s == e && e > vl[i].s ? e - 1 : e; }

    // Current wrap lines, or null (hard-newline fallback) when stale or masked.
    static List<(int s, int e)>? VLinesNow(SBlock b)
    {
        var vl = b.VLines;
        // Null when the wrap was made for another value or flag 78 is set; callers then fall back
        // to newline-based LineStart/LineEnd.
        return vl is { Count: > 0 } && b.WrapV == b.Value && !b.Flag(78) ? vl : null;
    }

    int VLineStart(SBlock b, string v, int cur) { var vl = VLinesNow(b); return vl == null ? LineStart(v, cur) : vl[VLineOf(vl, cur)].s; }
    /// <summary>
    /// With wrap lines the end is VLineEffEnd, so End on a soft-wrapped line stops one before the
    /// shared wrap point.
    /// </summary>
    int VLineEnd(SBlock b, string v, int cur) { var vl = VLinesNow(b); return vl == null ? LineEnd(v, cur) : VLineEffEnd(b, VLineOf(vl, cur)); }
    /// <summary>
    /// Moves the caret d visual lines, keeping its horizontal offset; false means no wrap lines, so
    /// the caller does hard-line motion.
    /// </summary>
    bool VLineStep(SBlock b, string v, int d)
    {
        var vl = VLinesNow(b); if (vl == null) return false;
        int i = VLineOf(vl, b.Cur), j = i + d;
        // At the first or last line the key is consumed without moving the caret.
        if (j < 0 || j >= vl.Count) return true;                // at the edge: swallow
        // Pixel width from the line start to the caret; Math.Min keeps the slice in range if Cur
        // exceeds the value length.
        double x = TextW(v[vl[i].s..Math.Min(b.Cur, v.Length)], Ui, SSize);
        b.Cur = ColumnAt(v, vl[j].s, VLineEffEnd(b, j), x);     // x was measured at default size
        return true;
    }

    // ---------------- chart gadget ---------------

    // y-range: data min/max, bars include 0, explicit lo/hi override, a flat range is widened by 1
    (double lo, double hi) ChartRange(SBlock b, double[] a, double[] c)
    {
        // Sentinels; if both series are empty they survive and the range becomes 0..1.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (double v in a.Concat(c)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        if (lo == double.MaxValue) { lo = 0; hi = 1; }
        // Kind 1 is drawn as bars, whose height is measured from zero.
        if (b.U(164, 0) == 1) { lo = Math.Min(lo, 0); hi = Math.Max(hi, 0); }   // bars always include the baseline
        if (b.Has(168)) lo = b.F(168);
        if (b.Has(169)) hi = b.F(169);
        // Example: all values 5 give lo 5, hi 6, so Vy never divides by zero.
        if (hi - lo < 1e-9) hi = lo + 1;
        return (lo, hi);
    }

    /// <summary>
    /// Examples: 2500000 gives "2.5M", 12345 gives "12.3k", 9999 stays "9999", 3.0 gives "3", 2.5
    /// gives "2.5".
    /// </summary>
    static string ChartNum(double v)
    {
        if (Math.Abs(v) >= 1e6) return (v / 1e6).ToString("0.#", Inv) + "M";
        if (Math.Abs(v) >= 1e4) return (v / 1e3).ToString("0.#", Inv) + "k";
        return Math.Abs(v - Math.Round(v)) < 1e-6 ? Math.Round(v).ToString(Inv) : v.ToString("0.##", Inv);
    }

    /// <summary>
    /// Draws series 165 and 166 into b.Inner and stores the plot rect in b.Plot for ChartIndexAt.
    /// Kind 1 draws bars, other kinds polylines, and kinds 2 and 3 add a fill; kind 3 never gets y
    /// labels, grid or top padding.
    /// </summary>
    void DrawChart(DrawingContext dc, SBlock b)
    {
        var a = b.F32s(165); var c = b.F32s(166);
        var inner = b.Inner;
        int kind = b.U(164, 0);
        // Without an explicit 175, kind 3 shows only the hover readout and other kinds get all
        // three.
        int ax = b.Has(175) ? b.U(175, 0) : (kind == 3 ? 4 : 7);   // 1 = y labels, 2 = grid, 4 = hover readout
        // An empty Plot makes ChartIndexAt return -1 until a later draw succeeds.
        if (inner.Width < 4 || inner.Height < 4 || a.Length == 0) { b.Plot = Rect.Empty; return; }
        var (lo, hi) = ChartRange(b, a, c);
        string unit = b.S(174); var cats = b.Strs(167);
        double fs = SmallSize * 0.9;

        // left margin for the y-axis labels; the category row is reserved only together with them
        double yqW = (ax & 1) != 0 && kind != 3 ? Math.Max(TextW(ChartNum(hi) + unit, Ui, fs), TextW(ChartNum(lo) + unit, Ui, fs)) + 0.4 * SU : 0;
        double cathH = (ax & 1) != 0 && kind != 3 && cats.Length > 0 ? FontH(Ui, fs) + 0.15 * SU : 0;
        var plot = R(inner.X + yqW, inner.Y + (kind == 3 ? 0 : 0.3 * SU),
            inner.Width - yqW, inner.Height - cathH - (kind == 3 ? 0 : 0.3 * SU));
        b.Plot = plot;
        if (plot.Width < 2 || plot.Height < 2) return;
        var dim = Scol(Sc.Dim);
        if ((ax & 2) != 0 && kind != 3)
            for (int r = 0; r <= 2; r++) { double y = plot.Y + plot.Height * r / 2; dc.DrawRectangle(B(WithA(Scol(Sc.Border), 70)), null, R(plot.X, Math.Round(y * _dpi) / _dpi, plot.Width, Math.Max(_u * 0.8, 1 / _dpi))); }
        if (yqW > 0)
        {
            var t0 = Text(ChartNum(hi) + unit, Ui, fs, dim); var t1 = Text(ChartNum(lo) + unit, Ui, fs, dim);
            dc.DrawText(t0, new Point(inner.X + yqW - 0.3 * SU - t0.Width, plot.Y - t0.Height / 2));
            dc.DrawText(t1, new Point(inner.X + yqW - 0.3 * SU - t1.Width, plot.Bottom - t1.Height / 2));
        }
        // series colors: per-block override, else the theme accents
        var accA = Ucol(b, 11) ?? Scol(Sc.Accent);
        var accB = Ucol(b, 94) ?? Scol(Sc.Accent2);
        int n = Math.Max(a.Length, c.Length);
        // Points spread edge to edge: n=5 over width 200 puts index 1 at X+50; a single point is
        // centred.
        double Vx(int i) => n > 1 ? plot.X + plot.Width * i / (n - 1) : plot.X + plot.Width / 2;
        // hi maps to the plot top, lo to its bottom.
        double Vy(double v) => plot.Y + plot.Height * (1 - (v - lo) / (hi - lo));
        if (kind == 1)
        {
            // one group per index; series B is a second bar beside A
            int sn = c.Length > 0 ? 2 : 1; double group = plot.Width / n, bw = Math.Max(group * 0.7 / sn, 1); double y0 = plot.Y + plot.Height * (1 - (Math.Clamp(0.0, lo, hi) - lo) / (hi - lo));
            for (int i = 0; i < n; i++) for (int s2 = 0; s2 < sn; s2++)
            {
                var src = s2 == 0 ? a : c; if (i >= src.Length) continue;
                double x = plot.X + group * i + group * 0.15 + bw * s2; double y = plot.Y + plot.Height * (1 - (src[i] - lo) / (hi - lo));
                // Height is at least 1 so a bar at the baseline value stays visible.
                dc.DrawRoundedRectangle(B(s2 == 0 ? accA : accB), null, R(x, Math.Min(y, y0), bw, Math.Max(Math.Abs(y0 - y), 1)), 1.5 * _u, 1.5 * _u);
            }
        }
        else foreach (var (src, col) in new[] { (a, accA), (c, accB) })
        {
            if (src.Length == 0) continue;
            var geo = new StreamGeometry(); using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(Vx(0), Vy(src[0])), false, false);
                for (int i = 1; i < src.Length; i++) ctx.LineTo(new Point(Vx(i), Vy(src[i])), true, true);
            }
            geo.Freeze();
            if (kind is 2 or 3)   // area and step also get a translucent fill under the line
            {
                var area = new StreamGeometry(); using (var ctx = area.Open())
                {
                    // The fill polygon runs from the bottom under the first point, along the
                    // series, down to the bottom under the last point.
                    ctx.BeginFigure(new Point(Vx(0), plot.Bottom), true, true);
                    for (int i = 0; i < src.Length; i++) ctx.LineTo(new Point(Vx(i), Vy(src[i])), true, true);
                    ctx.LineTo(new Point(Vx(src.Length - 1), plot.Bottom), true, true);
                }
                area.Freeze();
                // Kind 3 fills at alpha 40, other kinds at 80.
                dc.DrawGeometry(B(WithA(col, kind == 3 ? (byte)40 : (byte)80)), null, area);
            }
            var p = new Pen(B(col), Math.Max((kind == 3 ? 1.4 : 1.8) * _u, 1)) { LineJoin = PenLineJoin.Round };
            p.Freeze(); dc.DrawGeometry(null, p, geo);
        }
        // x-category labels: one per group at its center, skipping labels that would collide
        if (cathH > 0)
        {
            double per = plot.Width / Math.Max(n, 1);
            // Example: widest label 90 over slots of 40 gives skip 3, so labels 0, 3, 6 are drawn.
            // cathH > 0 implies cats is non-empty, so Max has elements.
            int skip = Math.Max(1, (int)Math.Ceiling(cats.Max(l => TextW(l, Ui, fs)) / Math.Max(per, 1)));
            for (int i = 0; i < cats.Length && i < n; i += skip)
            {
                var t = Text(cats[i], Ui, fs, dim);
                double xc = kind == 1 ? plot.X + per * (i + 0.5) : Vx(i);
                // The clamp keeps each label inside the inner box.
                dc.DrawText(t, new Point(Math.Clamp(xc - t.Width / 2, inner.X, Math.Max(inner.Right - t.Width, inner.X)), plot.Bottom + 0.15 * SU));
            }
        }
        // hover cursor + tooltip: the category, then the series values
        if ((ax & 4) != 0 && !b.Off && plot.Contains(_mouse) && b.Clip.Contains(_mouse))
        {
            int hi2 = ChartIndexAt(b, _mouse);
            if (hi2 >= 0)
            {
                // Bars put the cursor at the group centre, lines at the point.
                double hx = kind == 1 ? plot.X + plot.Width / n * (hi2 + 0.5) : Vx(hi2);
                dc.DrawRectangle(B(WithA(Scol(Sc.Text), 60)), null, R(hx, plot.Y, Math.Max(_u, 1), plot.Height));
                // Example: "Mon: 12 / 8" with the unit after each number; missing parts are left
                // out.
                string s = (hi2 < cats.Length ? cats[hi2] + ": " : "")
                    + (hi2 < a.Length ? ChartNum(a[hi2]) + unit : "") + (hi2 < c.Length ? " / " + ChartNum(c[hi2]) + unit : "");
                var tt = Text(s, UiBold, SmallSize, Scol(Sc.Text));
                double w = tt.Width + 0.8 * SU, hgt = tt.Height + 0.3 * SU;
                // The tooltip sits right of the cursor, pulled back inside the inner box near the
                // right edge.
                double tx = Math.Clamp(hx + 0.4 * SU, inner.X, Math.Max(inner.Right - w, inner.X)), ty = plot.Y;
                dc.DrawRoundedRectangle(B(WithA(Mix(Scol(Sc.Panel), System.Windows.Media.Colors.Black, 0.3), 0xEB)), null, R(tx, ty, w, hgt), 4 * _u, 4 * _u);
                dc.DrawText(tt, new Point(tx + 0.4 * SU, ty + 0.15 * SU));
            }
        }
    }

    // data index under p: its bar group, or the nearest point
    int ChartIndexAt(SBlock b, Point p)
    {
        // Relies on b.Plot from the last DrawChart, so it answers -1 before the chart is drawn.
        var r = b.Plot; int n = Math.Max(b.F32s(165).Length, b.F32s(166).Length);
        // Allows 4 units of slack beyond the plot's left and right edges.
        if (r.IsEmpty || n == 0 || p.X < r.X - 4 * _u || p.X > r.Right + 4 * _u) return -1;
        // Bars: the group containing x, e.g. width 300, n=3, offset 250 gives 2.
        if (b.U(164, 0) == 1) return Math.Clamp((int)((p.X - r.X) / (r.Width / n)), 0, n - 1);
        // Lines: the nearest point by rounding.
        return n > 1 ? Math.Clamp((int)Math.Round((p.X - r.X) / r.Width * (n - 1)), 0, n - 1) : 0;
    }

    // ---------------- slider gadget ---------------

    // lo/hi default to 0/100; .Num is NaN while unset
    static double SLo(SBlock b) => b.Has(168) ? b.F(168) : 0;
    /// <summary>
    /// hi never falls below lo.
    /// </summary>
    static double SHi(SBlock b) => Math.Max(b.Has(169) ? b.F(169) : 100, SLo(b));
    /// <summary>
    /// Uses F(72) as the value until Num is set.
    /// </summary>
    static double SliderValue(SBlock b) => Math.Clamp(double.IsNaN(b.Num) ? b.F(72) : b.Num, SLo(b), SHi(b));
    static string SliderText(SBlock b, double v)
    {
        // Step 1 or more, or no step with a range of 20 or more, shows integers; steps under 0.1
        // show two decimals; else one. Example: 0..100 with no step gives "0".
        double step = b.F(170); string fmt = step >= 1 || step <= 0 && SHi(b) - SLo(b) >= 20 ? "0" : step > 0 && step < 0.1 ? "0.00" : "0.0";
        return v.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture) + b.S(174);
    }

    // widths reserved for the label (left) and the readout (right); a stepper has no readout
    (double label, double read) SliderSides(SBlock b)
    {
        var u = SU; string lab = b.S(73);
        double label = lab.Length > 0 ? TextW(lab, Ui, SSize) + 0.6 * u : 0;
        // Measuring both extremes keeps the reserved readout width constant while the value
        // changes.
        double read = b.Flag(171) ? 0 : Math.Max(TextW(SliderText(b, SHi(b)), UiBold, SSize), TextW(SliderText(b, SLo(b)), UiBold, SSize)) + 0.6 * u;
        return (label, read);
    }

    // the slider track, or the stepper's value area and its two buttons
    (Rect label, Rect dec, Rect inc) SliderParts(SBlock b)
    {
        var r = b.Box; var (label, read) = SliderSides(b);
        var body = R(r.X + label, r.Y, r.Width - label - read, r.Height);
        // The track is inset half SU at each end so the knob at either extreme stays inside the
        // body.
        if (!b.Flag(171)) return (R(body.X + 0.5 * SU, body.Y, body.Width - SU, body.Height), Rect.Empty, Rect.Empty);
        // square buttons at both ends of the body
        double bs = Math.Min(body.Height, 1.6 * SU);
        var dec = R(body.X, body.Y + (body.Height - bs) / 2, bs, bs);
        var inc = R(body.Right - bs, dec.Y, bs, bs);
        // The value area spans between the two buttons at their height.
        return (R(dec.Right, dec.Y, inc.X - dec.Right, bs), dec, inc);
    }

    /// <summary>
    /// Snaps from lo, so lo 0, step 5, v 12 gives 10, then clamps. Num is updated even when nothing
    /// is sent.
    /// </summary>
    void SliderSet(SBlock b, double v, bool final)
    {
        double lo = SLo(b), hi = SHi(b); double step = b.F(170);
        if (step > 0) v = lo + Math.Round((v - lo) / step) * step;
        v = Math.Clamp(v, lo, hi); b.Num = v;
        // intermediate ticks are throttled to ~10 Hz; a final edit always sends
        var now = DateTime.UtcNow;
        // Id 0, disabled blocks and unchanged values never send; flag 80 allows sends at most
        // every 100 ms before the final edit.
        if (b.Id != 0 && !b.Off && v != b.NumSent
            && (final || (b.Flag(80) && (now - b.NumAt).TotalMilliseconds >= 100)))
        { b.NumSent = v; b.NumAt = now; Reply($"Change;id={b.Id};v={v.ToString("R", Inv)}"); }
        Redraw();
    }
    /// <summary>
    /// Without a step, one key press moves 1% of the range, e.g. 1 for 0..100.
    /// </summary>
    double SliderStep(SBlock b) => b.F(170) > 0 ? b.F(170) : (SHi(b) - SLo(b)) / 100;

    /// <summary>
    /// Every key edit is final, so each press sends at once.
    /// </summary>
    bool SliderKey(SBlock b, Key key)
    {
        double v = SliderValue(b), step = SliderStep(b);
        switch (key)
        {
            case Key.Left: case Key.Down: SliderSet(b, v - step, true); return true;
            case Key.Right: case Key.Up: SliderSet(b, v + step, true); return true;
            case Key.PageDown: SliderSet(b, v - 10 * step, true); return true;
            case Key.PageUp: SliderSet(b, v + 10 * step, true); return true;
            case Key.Home: SliderSet(b, SLo(b), true); return true;
            case Key.End: SliderSet(b, SHi(b), true); return true;
        }
        return false;
    }

    void DrawSlider(DrawingContext dc, SceneTree s, SBlock b)
    {
        var u = _u; double su = SU;
        var r = b.Box; bool focused = Focused(s, b);
        // f is the knob's fraction along the track; an empty range gives 0.
        double v = SliderValue(b), lo = SLo(b), hi = SHi(b); double f = hi > lo ? (v - lo) / (hi - lo) : 0;
        // the caption sits at the left edge
        var lab = b.S(73);
        if (lab.Length > 0)
        {
            // The caption is fitted into at most half the block width.
            var t = Fit(lab, Ui, SSize, Ucol(b, 11) ?? Scol(Sc.Text), Math.Max(r.Width * 0.5, 1));
            dc.DrawText(t, new Point(r.X, MidY(t, Ui, SSize, r.Y, r.Height)));
        }
        var (body, dec, inc) = SliderParts(b);
        var tx = Text(SliderText(b, v), UiBold, SSize, Scol(Sc.Text));
        if (b.Flag(171))   // two button tiles inside one bordered field
        {
            double rad = Math.Max(_st.SelRadius, 4) * u; var edge = new Pen(B(focused ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 170)), (focused ? 1.5 : 1) * u); edge.Freeze();
            // border over the whole run
            dc.DrawRoundedRectangle(B(Scol(Sc.FieldBg)), edge, R(dec.X, dec.Y, inc.Right - dec.X, dec.Height), rad, rad);
            foreach (var (arm, dir) in new[] { (dec, -1), (inc, 1) })
            {
                // The hovered button gets a translucent highlight inside its tile.
                if (!b.Off && arm.Contains(_mouse)) dc.DrawRoundedRectangle(B(WithA(Scol(Sc.SelBg), 90)), null, Inset(arm, 2 * u), rad, rad);
                var p = new Pen(B(Scol(Sc.Text)), 1.6 * u) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze();
                double gx = arm.X + arm.Width / 2, gy = arm.Y + arm.Height / 2, g = arm.Height * 0.2;
                dc.DrawLine(p, new Point(gx - g, gy), new Point(gx + g, gy));
                // Both buttons draw a minus; the increment button adds the vertical bar to make a
                // plus.
                if (dir > 0) dc.DrawLine(p, new Point(gx, gy - g), new Point(gx, gy + g));
            }
            dc.DrawText(tx, new Point(body.X + (body.Width - tx.Width) / 2, MidY(tx, UiBold, SSize, body.Y, body.Height)));
            return;
        }
        // an accent track (value side) + neutral remainder, a filled accent knob
        double track = 0.3 * su; var cy = r.Y + r.Height / 2;
        var line = R(body.X, cy - track / 2, body.Width, track);
        dc.DrawRoundedRectangle(B(WithA(Scol(Sc.Text), 45)), null, line, track / 2, track / 2);
        var ac = Ucol(b, 11) ?? Scol(Sc.Accent);
        dc.DrawRoundedRectangle(B(ac), null, R(line.X, line.Y, line.Width * f, track), track / 2, track / 2);
        double kx = body.X + body.Width * f, kr = 0.45 * su;
        // Hot while this block is the current slider drag, or while the mouse is within the knob
        // grown by 3 units.
        bool hot = !b.Off && (_drag6 is (Drag6.Slider, _, { } db, _, _) && ReferenceEquals(db, b) || Inset(R(kx - kr, cy - kr, 2 * kr, 2 * kr), -3 * u).Contains(_mouse));
        if (focused) dc.DrawEllipse(null, new Pen(B(WithA(Scol(Sc.Focus), 160)), 2 * u), new Point(kx, cy), kr + 3 * u, kr + 3 * u);
        dc.DrawEllipse(B(hot ? Mix(ac, System.Windows.Media.Colors.White, 0.25) : ac), new Pen(B(Mix(ac, System.Windows.Media.Colors.Black, 0.3)), Math.Max(u, 1)), new Point(kx, cy), kr, kr);
        // The readout is right-aligned in the space SliderSides reserved.
        dc.DrawText(tx, new Point(r.Right - tx.Width, MidY(tx, UiBold, SSize, r.Y, r.Height)));
    }

    // ---------------- canvas ──
    // at most 20 000 ops / 1 MiB per canvas

    static double CanvasW(SBlock b) => b.Has(172) && b.F(172) > 0 ? b.F(172) : 100;
    /// <summary>
    /// Like CanvasW, a missing or non-positive size falls back to 100.
    /// </summary>
    static double CanvasH(SBlock b) => b.Has(173) && b.F(173) > 0 ? b.F(173) : 100;
    /// <summary>
    /// Packets are ignored while no scene is shown.
    /// </summary>
    void OnSceneDraw(byte[] p) { if (_scene != null && _isScene) SceneDrawInto(_scene, p); }
    void SceneDrawInto(SceneTree s, byte[] p)
    {
        // Bytes 4-5 name the block, which must be kind 36; byte 6 is the fresh flag, bytes 8-9 the
        // op count, and ops start at 10.
        if (p.Length < 10 || !s.ById.TryGetValue((ushort)U16(p, 4), out var b) || b.Kind != 36) return;
        // A zero byte 6 restarts the command list; otherwise the ops are appended to the existing
        // one.
        if (p[6] == 0 || b.Draw == null) { b.Draw = new(); b.DrawBytes = 0; }   // fresh
        int count = U16(p, 8);
        // Each op is a code byte, a two-byte length and its payload; parsing stops when the count
        // is reached or a header no longer fits.
        for (int i = 10, n = 0; n < count && i + 3 <= p.Length; n++)
        {
            // A truncated payload ends the packet.
            int len = U16(p, i + 1); if (i + 3 + len > p.Length) break;
            // Ops past the op or byte limit are skipped while parsing continues, so later ops in
            // the packet are dropped too.
            if (b.Draw.Count < CanvasMaxOps && b.DrawBytes + len <= CanvasMaxBytes)   // silent drop, script keeps running
            { b.Draw.Add((p[i], p[(i + 3)..(i + 3 + len)])); b.DrawBytes += len + 3; }
            i += 3 + len;
        }
        b.DrawCache = null;   // cmds changed — re-bake at the next draw
        Redraw();
    }
    /// <summary>
    /// Yields a colour only when the top byte of c is zero, otherwise null.
    /// </summary>
    static Color? DCol(uint c) => (c & 0xFF000000) == 0 ? C(c) : null;
}
