using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace TERMinator.Linux.Controls;

partial class RainwireMenu
{
    /// <summary>Tick time-driven blocks and fire their events on a settled change. A Clock block recomputes
    ///  its text and fires Timer once its deadline has passed. A scrollable block reports its position once
    ///  motion stops: one event per settle, not a stream. Positions are rounded to one decimal of a unit, so
    ///  a fractional wheel delta doesn't keep re-arming the report.</summary>
    private void SceneTimers6(SceneTree s)
    {
        var now = DateTime.UtcNow;
        foreach (var b in s.Order)                                              // ticks the front pass only
        {
            if (b.Pass != s.Pass)
                continue;
            if (b.Kind == 10 && b.Has(162))
            {
                var t = ClockCompute(b);
                if (t != b.ClockText) { b.ClockText = t; _sceneGen++; }
                // The Timer event fires only for mode 5 (remaining time) on a block with an Id and
                // a stamp. TimerFor records the stamp already fired for, so each deadline fires
                // once, and a new stamp in 163 re-arms it.
                if (b.U(162, 0) == 5 && b.Id != 0 && b.Has(163) && b.TimerFor != b.U32(163))
                {
                    var sNow = System.DateTimeOffset.UtcNow;
                    if (sNow.ToUnixTimeSeconds() >= b.U32(163)) { b.TimerFor = b.U32(163); Reply($"Timer;id={b.Id}"); }
                }
            }
            var feeds = b.Id != 0 && b.Has(158) && (b.Kind is 5 or 27 or 32);
            if (feeds)
            {
                var u = SU;
                // Positions are divided by SU and rounded to 0.1, so a scroll of 123.4 px at SU 10
                // reports as 12.3. Sub-tenth jitter doesn't reset the pending timer.
                var pos = (Math.Round(b.Scroll / u, 1), Math.Round(b.ScrollMax / u, 1), Math.Round(b.View / u, 1));
                // Any change restarts the settle clock, so during continuous motion no report
                // fires until the position holds still for the delay.
                if ((pos.Item1, pos.Item2, pos.Item3) != b.RepCur) { b.RepCur = pos; b.RepAt = now; b.RepPending = true; }
                // The debounce delay comes from component 158 but is never under 50 ms, so a zero
                // or missing delay still waits 50 ms after the last position change before
                // reporting.
                if (b.RepPending && (now - b.RepAt).TotalMilliseconds >= Math.Max(b.U(158, 0), 50))
                {
                    b.RepPending = false;
                    // The end is within one unit of ScrollMax, so a position a fraction short of
                    // the bottom still counts as the end.
                    var atEnd = b.ScrollMax - b.Scroll <= u;
                    Reply($"Scrolled;id={b.Id};pos={F1(pos.Item1)};max={F1(pos.Item2)};view={F1(pos.Item3)};end={(atEnd ? 1 : 0)}");
                }
            }
        }
    }

    /// <summary>Report a size change after Arrange settles, debounced 300 ms. This applies only to the
    ///  current scene and only when its flag 8 is set. The first size seen is reported at once.</summary>
    private void SceneSizeCheck(SceneTree s, Rect space)
    {
        if ((s.Flags & 8) == 0 || s != _scene)
            return;
        var sz = (Math.Round(space.Width / SU, 1), Math.Round(space.Height / SU, 1));
        var now = DateTime.UtcNow;
        // A negative width in SizeCur marks "never reported". Backdating SizeAt by one second lets
        // the 300 ms check below pass on this same call, so the first size goes out at once.
        if (sz != s.SizeCur) { var first = s.SizeCur.Item1 < 0; s.SizeCur = sz; s.SizeAt = first ? now.AddSeconds(-1) : now; s.SizePending = true; }
        if (s.SizePending && (now - s.SizeAt).TotalMilliseconds >= 300)
        {
            s.SizePending = false;
            Reply($"Size;w={F1(sz.Item1)};h={F1(sz.Item2)}");
        }
    }

    private string ClockString(SBlock b)
    {
        if (b.ClockText.Length == 0)
            b.ClockText = ClockCompute(b);
        return b.ClockText;
    }

    /// <summary>The text a Clock block shows right now. The modes are: 0 nothing, 1 short time, 2 long time,
    ///  3 short date, 4 date and time, 5 remaining time until the stamp, 6 elapsed time since the stamp,
    ///  7 relative ago/in, and 8 the stamp as local date and time.</summary>
    private static string ClockCompute(SBlock b)
    {
        var now = DateTime.Now;
        // A uint cast reads the stamp as unsigned, so a value above int32 max stays positive
        // instead of turning into a date before 1970.
        long sec = (uint)(b.Has(163) ? b.U32(163) : 0);               // unsigned: epoch can exceed int32
        DateTime AtLocal() => System.DateTimeOffset.FromUnixTimeSeconds(sec).LocalDateTime;  // epoch → local
        long nowSec = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return b.U(162, 0) switch
        {
            1 => now.ToString("t",  CultureInfo.CurrentCulture),
            2 => now.ToString("T",  CultureInfo.CurrentCulture),
            3 => now.ToString("d",  CultureInfo.CurrentCulture),
            4 => now.ToString("g",  CultureInfo.CurrentCulture),
            5 => ClockSpan(Math.Max(sec - nowSec, 0)),
            6 => ClockSpan(Math.Max(nowSec - sec, 0)),
            7 => Ago(nowSec - sec),
            8 => sec <= 0 ? "" : AtLocal().ToString("g", CultureInfo.CurrentCulture),
            _ => "",
        };
    }

    private static string ClockSpan(long secs)
    {
        // Seconds are split into days, hours mod 24, minutes and seconds. For example, 93784 s
        // gives "1d 2:03:04", 3725 s gives "1:02:05" and 65 s gives "1:05".
        var d = secs / 86400; var h = secs / 3600 % 24; var m = secs / 60 % 60; var x = secs % 60;
        return d > 0 ? $"{d}d {h}:{m:00}:{x:00}" : h > 0 ? $"{h}:{m:00}:{x:00}" : $"{m}:{x:00}";
    }

    private static string Ago(long secs)
    {
        var past = secs >= 0; secs = Math.Abs(secs);
        if (secs < 45) return "just now";
        // Below 90 minutes the span is shown in minutes, never as "0 min". For example, 50 s gives
        // "1 min" and 5000 s gives "83 min". Up to a day it shows whole hours, and the second day
        // reads as yesterday or tomorrow.
        string core = secs < 3600 * 1.5 ? $"{Math.Max(secs / 60, 1L)} min"
                    : secs < 86400      ? $"{secs / 3600} h"
                    : secs < 172800     ? (past ? "yesterday" : "tomorrow")
                                        : $"{secs / 86400} days";
        // These two words already carry direction, so they get no "in" or "ago".
        if (core == "yesterday" || core == "tomorrow") return core;
        return (past ? "" : "in ") + core + (past ? " ago" : "");
    }

    private double MinPane(SBlock b) => (b.Has(161) ? Math.Max(b.F(161, 0), 0) : 6) * SU;

    /// <summary>The boundary between the two split children, as a 0..1 fraction of the free span. A manual
    ///  position wins, then the block's configured share, then half.</summary>
    private double SplitShare(SBlock b) =>
        Math.Clamp(b.SplitAt >= 0 ? b.SplitAt : (b.Has(160) ? b.F(160, 0) : .5), .05, .95);

    /// <summary>Natural size of the kinds that allocate without measuring children: a split's enclosing
    ///  size, a progress bar's reference proportions, a slider's label, track and readout widths, and a
    ///  canvas at its pixel aspect ratio.</summary>
    private Size NaturalV6(SBlock b, double inner, double fixH)
    {
        var u = SU;
        switch (b.Kind)
        {
            case 33:
            {
                var kidsS = VisibleKids(b);
                var smin = .6 * u;
                if (kidsS.Count == 0) return default;
                if (kidsS.Count == 1) return SMeasure(kidsS[0], inner);
                if (b.U(37, 0) == 0)
                {
                    // An unbounded width is passed through as is, because halving infinity would
                    // still be infinite and subtracting the bar from it means nothing.
                    var half = double.IsInfinity(inner) ? inner : Math.Max((inner - smin) / 2, 0);
                    var nA = SMeasure(kidsS[0], half); var nB = SMeasure(kidsS[1], half);
                    return new Size(nA.Width + smin + nB.Width, Math.Max(nA.Height, nB.Height));
                }
                var nA2 = SMeasure(kidsS[0], inner); var nB2 = SMeasure(kidsS[1], inner);
                return new Size(Math.Max(nA2.Width, nB2.Width), nA2.Height + smin + nB2.Height);
            }
            case 34:
            {
                // Only type 3 takes the compact 8 × 1.5 u size. Every other type uses 16 × 6 u.
                if (b.U(164, 0) != 3) return new Size(16 * u, 6 * u);        // 3 compact Tiny: 8 x 1.5 u
                return new Size(8 * u, 1.5 * u);
            }
            case 35:
            {
                var (lw, vw) = SliderSides(b);
                return new Size(lw + 12 * u + vw, 1.6 * u);
            }
            case 36:
            {
                var cw = CanvasW(b); var ch = CanvasH(b);
                var refW = double.IsInfinity(inner) ? 16*u : Math.Min(16*u, inner);
                // A fixed height sets the width from the canvas aspect ratio. Otherwise the width
                // is capped at 16 u and the height follows.
                if (fixH > 0) return new Size(fixH * cw / ch, fixH);
                return new Size(refW, refW * ch / cw);
            }
            default: return default;
        }
    }

    private void ArrangeSplit(SceneTree s, SBlock b, Rect inner, Rect clip)
    {
        var kids = VisibleKids(b);
        b.SplitBar = default;
        if (kids.Count == 0) return;
        if (kids.Count == 1) { SArrange(s, kids[0], inner, clip, b.Off); return; }

        var vert = (b.U(37, 0) == 0);
        var bar  = .6 * SU;
        var free = (vert ? inner.Width : inner.Height) - bar;
        var mn   = MinPane(b);
        // When the free span can't hold two minimum panes, it is split evenly and the minimum is
        // ignored. Otherwise each pane keeps at least MinPane.
        var f    = free < 2 * mn ? free / 2 : Math.Clamp(free * SplitShare(b), mn, free - mn);
        var dpi  = SceneDpi;                         // round the first pane to screen pixels
        // Rounding only the first pane keeps the bar on a pixel edge. The second pane takes what
        // is left, so the two always sum to free.
        f = Math.Round(f * dpi) / dpi;
        if (vert)
        {
            SArrange(s, kids[0], new Rect(inner.X, inner.Y, f, inner.Height), clip, b.Off);
            b.SplitBar = new Rect(inner.X + f, inner.Y, bar, inner.Height);
            SArrange(s, kids[1], new Rect(inner.X + f + bar, inner.Y, Math.Max(free - f, 0), inner.Height), clip, b.Off);
        }
        else
        {
            SArrange(s, kids[0], new Rect(inner.X, inner.Y, inner.Width, f), clip, b.Off);
            b.SplitBar = new Rect(inner.X, inner.Y + f, inner.Width, bar);
            SArrange(s, kids[1], new Rect(inner.X, inner.Y + f + bar, inner.Width, Math.Max(free - f, 0)), clip, b.Off);
        }
    }

    private void DrawSplit(DrawingContext dc, SceneTree s, SBlock b, Rect clip)
    {
        DrawKids(dc, s, b, clip);
        if (IsEmpty(b.SplitBar)) return;
        var bar = b.SplitBar; var vert = (b.U(37, 0) == 0);
        var hand = _drag6 is { } dg && dg.Item1 == Drag6.Split && dg.Item3 == b
                || Inset(bar, -3 * _u).Contains(_mouse) && !b.Off;
        var col = hand ? Scol(Sc.Accent) : WithA(Scol(Sc.Border), 170);
        var ln = Math.Max(hand ? 2 * _u : 1 * _u, 1);
        dc.DrawRectangle(B(col), null, vert ? R(bar.X + (bar.Width - ln) / 2, bar.Y, ln, bar.Height)
                                            : R(bar.X, bar.Y + (bar.Height - ln) / 2, bar.Width, ln));
        var cx = bar.X + bar.Width / 2; var cy = bar.Y + bar.Height / 2; var step = 4 * _u; var dr = Math.Max(1.4 * _u, 1);
        for (int k = -1; k <= 1; k++)
            dc.DrawEllipse(B(col), null, vert ? new Point(cx, cy + k * step) : new Point(cx + k * step, cy), dr, dr);
    }

    private static SBlock? PaneAt(SceneTree s, Point p)
    {
        // The scan runs from the end of Order, so the topmost pane under the point wins where
        // panes overlap.
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            // The point must also be inside the clip, so a pane scrolled partly out of view
            // doesn't catch input on its hidden part.
            if ((b.Kind is 5 or 27) && b.Flag(102) && SFocusable(s, b) && b.Box.Contains(p) && b.Clip.Contains(p))
                return b;
        }
        return null;
    }

    /// <summary>Native pane keys for a pane with flag 102. Up and Down, Page Up and Page Down, and Home and
    ///  End are sent to the scene as key codes. A handled key is consumed.</summary>
    private bool PaneKey(SceneTree s, SBlock f, Avalonia.Input.Key key)
    {
        if (!f.Flag(102)) return false;
        int k = key switch
        {
            Avalonia.Input.Key.Up => 6, Avalonia.Input.Key.Down => 7,
            Avalonia.Input.Key.PageUp => 10, Avalonia.Input.Key.PageDown => 11,
            Avalonia.Input.Key.Home => 12, Avalonia.Input.Key.End => 13,
            _ => 0,
        };
        if (k == 0) return false;
        SceneSendKey(s, k, false, false, 0, null);
        return true;
    }

    private void DrawPaneFocus(DrawingContext dc, SBlock b)
    {
        var pen = new Pen(B(WithA(Scol(Sc.Focus), 150)), Math.Max(1.2 * _u, 1));
        dc.DrawRectangle(null, pen, Inset(b.Box, .6 * _u), 5 * _u, 5 * _u);
    }

    /// <summary>Wraps the value into lines at the pane width. The width is narrowed to a character count
    ///  when component 116 asks for one. Paragraphs break at newlines and lines break at spaces. An
    ///  over-long word breaks at the last fitting character, keeping a surrogate pair whole. The result is
    ///  cached per value, width and font.</summary>
    private System.Collections.Generic.List<(int, int)> WrapValue(SBlock b, string v, Avalonia.Media.Typeface face,
                                                                  double size, double width)
    {
        var w = Math.Max(width, 10 * _u);
        var nl = b.U(116, 0);
        if (nl > 0) w = Math.Min(w, nl * TextW("0", face, size));
        // A cached wrap is reused only if value, size and face match exactly and the width is
        // within half a unit. Sub-pixel resizes don't rewrap.
        if (b.VLines != null && b.WrapV == v && Math.Abs(b.WrapW - w) < .5 && b.WrapSize == size && b.WrapFace is { } wf && wf.Equals(face))
            return b.VLines;
        var lines = new System.Collections.Generic.List<(int, int)>();
        int p = 0;
        while (true)
        {
            int nl2 = v.IndexOf('\n', p); if (nl2 < 0) nl2 = v.Length;
            WrapPara(v, p, nl2, face, size, w, lines);
            if (nl2 >= v.Length) break;
            p = nl2 + 1;
        }
        (b.WrapV, b.WrapW, b.WrapSize, b.WrapFace) = (v, w, size, face);
        return lines;
    }

    private void WrapPara(string v, int ps, int pe, Avalonia.Media.Typeface face, double size, double w,
                          System.Collections.Generic.List<(int, int)> lines)
    {
        // An empty paragraph, such as two consecutive newlines, still adds one zero-length line,
        // so blank lines keep their height.
        if (ps >= pe) { lines.Add((ps, pe)); return; }
        int h = ps;
        while (h < pe)
        {
            if (TextW(v[h..pe], face, size) <= w) { lines.Add((h, pe)); break; }
            int brk = -1;
            for (int i = h; i < pe;)
            {
                int j = i; while (j < pe && v[j] != ' ') j++;
                // The break search stops at the first word that overflows. A first word that is
                // itself too wide leaves brk at -1 and falls through to the character split.
                if (j > h && TextW(v[h..j], face, size) > w) break;
                int k = j; while (k < pe && v[k] == ' ') k++;
                brk = k;                                           // blanks hang on this line
                i = k;
            }
            // A break at pe would mean the rest fits, which the check above already handled.
            // Requiring brk > h guarantees progress.
            if (brk > h && brk < pe) { lines.Add((h, brk)); h = brk; continue; }
            // At least one character goes on each line even when it alone is wider than w, so the
            // loop always advances.
            int e = h + 1;
            while (e < pe && TextW(v[h..(e + 1)], face, size) <= w) e++;
            // A split that would land between a surrogate pair moves one character on, so the pair
            // stays on the same line.
            if (e < pe && char.IsLowSurrogate(v[e])) e++;
            lines.Add((h, e)); h = e;
        }
    }

    /// <summary>Index of the wrapped line a caret position belongs to. A caret at a join belongs to the
    ///  line that starts there.</summary>
    private static int VLineOf(System.Collections.Generic.List<(int, int)> vl, int cur)
    {
        int vi = 0;
        // Starts are ascending, so the last line starting at or before cur is taken. A caret at a
        // join goes to the later line.
        for (int i = 0; i < vl.Count; i++) { if (vl[i].Item1 > cur) break; vi = i; }
        return vi;
    }

    /// <summary>Where a wrapped line's visible text ends. When the next line starts right at this line's
    ///  end, the last character (the hanging space) is not counted.</summary>
    private static int VLineEffEnd(SBlock b, int i)
    {
        var vl = b.VLines!;
        int endI = vl[i].Item2, effEnd = endI;
        // The last line, and an empty line, keep their full end.
        if (i + 1 < vl.Count && vl[i + 1].Item1 == endI && endI > vl[i].Item1) effEnd = endI - 1;
        return effEnd;
    }

    /// <summary>The wrap layout to navigate by. It is null when there are no lines yet, when the lines were
    ///  wrapped for another value, or when flag 78 is set.</summary>
    private static System.Collections.Generic.List<(int, int)>? VLinesNow(SBlock b)
    {
        var vl = b.VLines;
        return vl is { Count: > 0 } && b.WrapV == b.Value && !b.Flag(78) ? vl : null;
    }

    private int VLineStart(SBlock b, string v, int cur)
    {
        var vl = VLinesNow(b); if (vl == null) return LineStart(v, cur);
        return vl[VLineOf(vl, cur)].Item1;
    }

    private int VLineEnd(SBlock b, string v, int cur)
    {
        var vl = VLinesNow(b); if (vl == null) return LineEnd(v, cur);
        return VLineEffEnd(b, VLineOf(vl, cur));
    }

    /// <summary>Moves the caret one wrapped line up or down. It keeps the caret's horizontal offset from the
    ///  start of its wrapped line and lands at the matching column of the target line, up to that line's
    ///  visible end. At the first or last line the caret stays put. Returns false when there is no current
    ///  wrap layout.</summary>
    private bool VLineStep(SBlock b, string v, int d)
    {
        var vl = VLinesNow(b); if (vl == null) return false;        // fresh wrap layout to navigate by
        int vi = VLineOf(vl, b.Cur);
        int ni = vi + d;
        if (ni < 0 || ni >= vl.Count) return true;                  // edge: stay put
        var cur = Math.Min(b.Cur, v.Length);
        // The offset is measured as rendered text width, not a character count, so proportional
        // fonts land at the visually matching column.
        double xw = TextW(v[vl[vi].Item1..cur], Ui, SSize);          // carry = position from wrap start
        b.Cur = ColumnAt(v, vl[ni].Item1, VLineEffEnd(b, ni), xw);   // landing uses the VISUAL end (a hanging
        return true;                                                 // word-wrap space displays at line end)
    }

    // ─── Diagrams ───────────────────────────────────────────────────────────────────────────────

    /// <summary>Axis range. It auto-ranges to the data, and a bar chart keeps zero in view. Components
    ///  168/169 pin the lower or upper bound.</summary>
    private (double lo, double hi) ChartRange(SBlock b, double[] a, double[] c)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var t in a.Concat(c)) { lo = Math.Min(lo, t); hi = Math.Max(hi, t); }
        // With no data at all, the range falls back to 0..1.
        if (lo == double.MaxValue) { lo = 0; hi = 1; }
        if (b.U(164, 0) == 1) { lo = Math.Min(lo, 0); hi = Math.Max(hi, 0); }   // bar baseline belongs in view
        if (b.Has(168)) lo = b.F(168, 0);
        if (b.Has(169)) hi = b.F(169, 0);
        // A flat or inverted range, for example when all values are equal or pinned bounds cross,
        // widens to lo..lo+1 so ToY never divides by zero.
        if (hi - lo < 1e-9) hi = lo + 1;
        return (lo, hi);
    }

    /// <summary>Axis numbers in the invariant culture. Large magnitudes are compact (k/M); other values
    ///  show up to two decimals.</summary>
    private static string ChartNum(double v)
    {
        var av = Math.Abs(v);
        if (av >= 1e6)  return (v / 1e6).ToString("0.#", Inv) + "M";
        if (av >= 1e4)  return (v / 1e3).ToString("0.#", Inv) + "k";
        // A value within 1e-6 of a whole number prints without decimals, so float noise like
        // 2.9999999 shows as "3".
        if (Math.Abs(v - Math.Round(v)) < 1e-6) return Math.Round(v).ToString(Inv);
        return v.ToString("0.##", Inv);
    }

    private void DrawChart(DrawingContext dc, SBlock b)
    {
        double[] vs = b.F32s(165), vs2 = b.F32s(166);
        var inner = b.Inner;
        // The default axes for type 3 are hover only (4). Other types get labels, grid and hover
        // (7).
        int type = b.U(164, 0), axes = b.Has(175) ? b.U(175, 0) : (type == 3 ? 4 : 7);  // 1 labels 2 grid 4 hover marker
        if (inner.Width < 4 || inner.Height < 4 || vs.Length == 0) { b.Plot = default; return; }

        var (lo, hi) = ChartRange(b, vs, vs2);
        var unit = b.S(174);
        var leg = b.Strs(167);
        var fs = SmallSize * .9;
        double lw = 0, lh = 0; var dpi = SceneDpi;
        if ((axes & 1) != 0 && type != 3)
        {
            // The label gutter is sized to the wider of the two extreme labels plus a small gap.
            lw = Math.Max(TextW(ChartNum(hi) + unit, Ui, fs), TextW(ChartNum(lo) + unit, Ui, fs)) + .4 * SU;
            if (leg.Length != 0) lh = FontH(Ui, fs) + .15 * SU;
        }
        var plot = R(inner.X + lw, inner.Y + (type == 3 ? 0 : .3 * SU), inner.Width - lw, inner.Height - lh - (type == 3 ? 0 : .3 * SU));
        b.Plot = plot;
        if (plot.Width < 2 || plot.Height < 2) return;

        var gridCol = Scol(Sc.Dim);
        if ((axes & 2) != 0 && type != 3)                        // horizontal grid at 0/50/100%
            for (int k1 = 0; k1 <= 2; k1++)
            {
                var yy = plot.Y + plot.Height * k1 / 2;
                dc.DrawRectangle(B(WithA(Scol(Sc.Border), 70)), null,
                    R(plot.X, Math.Round(yy * dpi) / dpi, plot.Width, Math.Max(_u * .8, 1 / dpi)));
            }
        if (lw > 0)
        {
            var t1 = Text(ChartNum(hi) + unit, Ui, fs, gridCol); var t0 = Text(ChartNum(lo) + unit, Ui, fs, gridCol);
            dc.DrawText(t1, new Point(inner.X + lw - .3 * SU - t1.Width, plot.Y - t1.Height / 2));
            dc.DrawText(t0, new Point(inner.X + lw - .3 * SU - t0.Width, plot.Bottom - t0.Height / 2));
        }
        var col1 = Ucol(b, 11) ?? Scol(Sc.Accent); var col2 = Ucol(b, 94) ?? Scol(Sc.Accent2);
        var n = Math.Max(vs.Length, vs2.Length);

        if (type == 1)                                           // vertical bars; series 2 in its own colour beside
        {
            var on = vs2.Length != 0 ? 2 : 1;
            // Bars use 70% of each slot, shared between the series, and start 15% in, so they sit
            // centred with a gap between slots.
            var slot = plot.Width / n; var bw = Math.Max(slot * .7 / on, 1);
            // Bars grow from zero clamped into the range, so with a pinned lower bound above zero
            // they start at the plot bottom.
            var zy = ToY(Math.Clamp(0, lo, hi));
            for (int i = 0; i < n; i++)
                for (int s = 0; s < on; s++)
                {
                    var arr = s == 0 ? vs : vs2;
                    if (i >= arr.Length) continue;
                    var x = plot.X + slot * i + slot * .15 + bw * s;
                    var y = ToY(arr[i]);
                    dc.DrawRectangle(B(s == 0 ? col1 : col2), null,
                        R(x, Math.Min(y, zy), bw, Math.Max(Math.Abs(zy - y), 1)), 1.5 * _u, 1.5 * _u);
                }
        }
        else foreach (var (data, col) in new[] { (vs, col1), (vs2, col2) })
        {
            if (data.Length == 0) continue;
            var pts = new Point[data.Length];
            for (int i = 0; i < data.Length; i++) pts[i] = new Point(ToX(i), ToY(data[i]));
            if (type == 2 || type == 3)                          // the area under the line, faint
            {
                var g = new StreamGeometry();
                using (var gc = g.Open()) { gc.BeginFigure(new Point(ToX(0), plot.Bottom), true);
                    foreach (var p in pts) gc.LineTo(p); gc.LineTo(new Point(ToX(data.Length - 1), plot.Bottom)); gc.EndFigure(true); }
                dc.DrawGeometry(B(WithA(col, (byte)(type == 3 ? 40 : 80))), null, g);
            }
            var pen = new Pen(B(col), Math.Max((type == 3 ? 1.4 : 1.8) * _u, 1)) { LineJoin = PenLineJoin.Round };
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(pts[0], false);
                for (int i = 1; i < pts.Length; i++) gc.LineTo(pts[i]);
                gc.EndFigure(false);
            }
            dc.DrawGeometry(null, pen, geo);
        }

        if (lh > 0)                                              // tick labels under the plot, thinned
        {
            var nn = leg.Length;
            // Every k-th label is drawn, where k is how many slots the widest label needs. For
            // example, 50 px labels in 20 px slots show every third label.
            var tickEvery = (int)Math.Max(1, Math.Ceiling(leg.Max(t => TextW(t, Ui, fs)) / Math.Max(plot.Width / n, 1)));
            for (int i = 0; i < nn && i < n; i += tickEvery)
            {
                var tt = Text(leg[i], Ui, fs, gridCol);
                var xx = type == 1 ? plot.X + plot.Width / n * (i + .5) : ToX(i);
                // Labels are clamped inside the block, so the first and last don't hang past its
                // edges.
                dc.DrawText(tt, new Point(Math.Clamp(xx - tt.Width / 2, inner.X, Math.Max(inner.Right - tt.Width, inner.X)), plot.Bottom + .15 * SU));
            }
        }
        if ((axes & 4) != 0 && !b.Off && plot.Contains(_mouse) && b.Clip.Contains(_mouse))
        {
            var i = ChartIndexAt(b, _mouse);
            if (i >= 0)
            {
                var xx = type == 1 ? plot.X + plot.Width / n * (i + .5) : ToX(i);
                dc.DrawRectangle(B(WithA(Scol(Sc.Text), 60)), null, R(xx, plot.Y, Math.Max(_u, 1), plot.Height));
                var txt = (i < leg.Length ? leg[i] + ": " : "") + (i < vs.Length ? ChartNum(vs[i]) + unit : "") +
                          (i < vs2.Length ? " / " + ChartNum(vs2[i]) + unit : "");
                var tip = Text(txt, UiBold, SmallSize, Scol(Sc.Text));
                var tw = tip.Width + .8 * SU; var th = tip.Height + .3 * SU;
                var tx = Math.Clamp(xx + .4 * SU, inner.X, Math.Max(inner.Right - tw, inner.X)); var ty = plot.Y;
                dc.DrawRectangle(B(WithA(Mix(Scol(Sc.Panel), Colors.Black, .3), 235)), null, R(tx, ty, tw, th), 4 * _u, 4 * _u);
                dc.DrawText(tip, new Point(tx + .4 * SU, ty + .15 * SU));
            }
        }

        // A single point is centred horizontally instead of dividing by n - 1 = 0.
        double ToX(int idx) => n > 1 ? plot.X + plot.Width * idx / (n - 1) : plot.X + plot.Width / 2;
        double ToY(double val) => plot.Bottom - (val - lo) / (hi - lo) * plot.Height;
    }

    /// <summary>The data index under a point: the bar slot, or the nearest line point. Returns -1 when the
    ///  point is off the plot.</summary>
    private int ChartIndexAt(SBlock b, Point p)
    {
        var pl = b.Plot; int nn = Math.Max(b.F32s(165).Length, b.F32s(166).Length);
        // The pointer is allowed 4 u beyond either side of the plot, so the end points stay easy
        // to hover.
        if (IsEmpty(pl) || nn == 0 || p.X < pl.X - 4 * _u || p.X > pl.Right + 4 * _u) return -1;
        if (b.U(164, 0) == 1) return Math.Clamp((int)((p.X - pl.X) / (pl.Width / nn)), 0, nn - 1);
        return nn > 1 ? Math.Clamp((int)Math.Round((p.X - pl.X) / pl.Width * (nn - 1)), 0, nn - 1) : 0;
    }

    // ─── Slider: range, value and readout text ─────────────────────────────────────────────────

    private static double SLo(SBlock b) => b.Has(168) ? b.F(168, 0) : 0;
    /// <summary>
    /// The upper bound is never below the lower bound, so Math.Clamp in SliderValue never gets min
    /// &gt; max.
    /// </summary>
    private static double SHi(SBlock b) => Math.Max(b.Has(169) ? b.F(169, 0) : 100, SLo(b));
    /// <summary>
    /// NaN in Num means "not set yet", so the configured default in component 72 is used.
    /// </summary>
    private static double SliderValue(SBlock b) => Math.Clamp(double.IsNaN(b.Num) ? b.F(72, 0) : b.Num, SLo(b), SHi(b));

    /// <summary>The readout text: the value followed by the suffix text. Decimals follow the step
    ///  (component 170). A step of 1 or more shows whole numbers, and so does no step over a range of 20
    ///  or more. A step down to 0.1 (or no step) shows one decimal; a finer step shows two.</summary>
    private static string SliderText(SBlock b, double v)
    {
        var qs = b.F(170, 0);
        // For example, step 0.5 gives "0.0", step 0.05 gives "0.00", and no step over 0..100 gives
        // "0".
        return v.ToString(qs >= 1 || (qs <= 0 && SHi(b) - SLo(b) >= 20) ? "0" : qs >= .1 || qs <= 0 ? "0.0" : "0.00", CultureInfo.CurrentCulture)
            + b.S(174);
    }
}
