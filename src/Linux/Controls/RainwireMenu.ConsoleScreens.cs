using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using Avalonia.Skia;
using SkiaSharp;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    /// <summary>Draws the News page. lastY is where the chrome stops and the subtitle
    /// rule falls (the box sits just below it); the body beats draw into the box with
    /// the sand dot-rule rendering; the footer stats draw as a 3-D dot-rule frame.</summary>
    private void DrawNews(DrawingContext dc, double W, double H, double top)
    {
        // The weather row (NewsFooter): a 3-D dot-rule frame, a known step tall,
        // pinned above the bottom rule. Absent, the box grows down to meet it.
        double footH = _stats.Length != 0 ? (_stats.Length * StatH + 10) * _u : 0;
        double ml = 14 * _u;

        double rightEnd = W - 28 * _u;

        // The status rule: the box pulls down clear of it.
        double top2 = top + 14 * _u;
        // The footer height and its 8-unit gap come off the bottom before the box is sized, so the
        // footer frame below never overlaps the box.
        double panelH = H - (StatusH + 8) * _u - footH - (footH > 0 ? 8 * _u : 0);
        // On a short window the box top moves up so the box is always at least 80 units tall. It
        // never rises above 14 units, so on very small windows the box can still be shorter
        // than 80.
        if (panelH - top2 < 80 * _u)  // keep the flag whatever the window
        {
            top2 = Math.Max(panelH - 80 * _u, 14 * _u);
        }

        double boxY = top2, boxH = Math.Max(panelH - top2, 1), radius = _st.Radius * 8.0 / 6.0 * _u;
        var panelRect = new Rect(ml, boxY, Math.Max(rightEnd, 1), boxH);
        var bg = Ncol(Nc.PanelBg);
        Panel(dc, panelRect, bg, Ncol(Nc.Border), radius);

        double innerL = ml + 24 * _u, innerW = Math.Max(rightEnd - 58 * _u, 1);
        double innerT = boxY + 22 * _u, innerH = Math.Max(boxH - 40 * _u, 1);
        _viewH = innerH;
        _vTop = innerT; _vBot = innerT + innerH;
        var key = (innerW, _u, _news.Count);
        // Layout is redone only when width, scale or story count changes; a story whose text
        // changes while the count stays the same keeps the old layout.
        if ((innerW, _u, _news.Count) != _layoutKey)
        {
            _layoutKey = key;
            LayoutNews(innerW);
        }

        _scrollMax = Math.Max(_contentH - innerH, 0);
        _scrollTo = Math.Clamp(_scrollTo, 0, _scrollMax);
        var now = DateTime.UtcNow;
        // The clamp also turns a backwards clock step (negative dt) into no movement at all.
        var dt = Math.Clamp((now - _scrollAt).TotalMilliseconds, 0, 200);
        _scrollAt = now;
        // Frame-rate-independent ease: each 20 ms of elapsed time closes 35% of the remaining gap,
        // so 40 ms closes 1 - 0.65² ≈ 58%. Capping dt at 200 ms stops a long stall from snapping
        // straight to the target.
        _scroll += (_scrollTo - _scroll) * (1 - Math.Pow(0.65, dt / 20.0));
        // Within half a pixel the ease snaps onto the target, so the redraw loop settles instead
        // of creeping forever.
        if (Math.Abs(_scrollTo - _scroll) < 0.5)
        {
            _scroll = _scrollTo;
        }

        // The beats clip to the box; the dot-rules first, the beats over them.
        using (dc.PushClip(new Rect(ml + 2 * _u, innerT - 6 * _u,
            Math.Max(rightEnd - 4 * _u, 0), innerH + 12 * _u)))
        {
            double origin = innerT - _scroll;
            foreach (var (rx, ry, rw) in _rules)
            {
                dc.DrawRectangle(B(WithA(Ncol(Nc.Rule), 200)), null,
                    new Rect(innerL + rx, origin + ry, Math.Max(rw, 0), Math.Max(1 * _u, 1)));
            }
            // Link hit areas are rebuilt on every frame, because the scroll moves them.
            _linkHits.Clear();
            foreach (var sg in _segs)
            {
                var y = origin + sg.Y;

                // Segments wholly outside the box are skipped, using the same 6-unit slack as the
                // clip, so segments straddling an edge still draw.
                if (y + sg.LineH < innerT - 6 * _u || y > innerT + innerH + 6 * _u)
                {
                    continue;
                }

                DrawSeg(dc, sg, innerL + sg.X, y, bg);
            }
            // The bottom fade shows only while more content lies below. The 1-unit slack keeps it
            // from flickering while the ease is still settling.
            if (_scroll < _scrollMax - 1)
            {
                dc.DrawRectangle(VFade(bg, 0, 225), null,
                    new Rect(ml + 2 * _u, innerT + innerH - HdrGap * _u, Math.Max(rightEnd - 4 * _u, 0), 32 * _u));
            }
            if (_scroll > 1)
            {
                dc.DrawRectangle(VFade(bg, 240, 0), null,
                    new Rect(ml + 2 * _u, innerT - 6 * _u, Math.Max(rightEnd - 4 * _u, 0), 16 * _u));
            }
        }

        // Scrollbar (the 4 px container, 220/255 thumb).
        if (_scrollMax > 0)
        {
            // The thumb length is the visible share of the content. For example, innerH 400 with
            // scrollMax 400 gives 200. It never goes below 24 units (or the track height if that is
            // smaller) and never above the track.
            var barH = Math.Clamp(innerH * innerH / (innerH + _scrollMax),
                Math.Min(24 * _u, innerH), innerH);
            // The thumb travels over the track length minus its own length, in proportion to
            // scroll / scrollMax. scrollMax is known to be above 0 here.
            var barY = innerT + (innerH - barH) * (_scroll / _scrollMax);
            dc.DrawRectangle(B(WithA(Ncol(Nc.Border), 50)), null,
                new Rect(ml + rightEnd - 16 * _u, innerT, 4 * _u, innerH), 2 * _u, 2 * _u);
            dc.DrawRectangle(B(WithA(Ncol(Nc.Border), 220)), null,
                new Rect(ml + rightEnd - 16 * _u, barY, 4 * _u, barH), 2 * _u, 2 * _u);
        }

        // The title rides the top border line; BOX_HOLLOW cuts the border away behind it.
        if (_head.Title.Length > 0)
        {
            var tt = Text(_head.Title, UiBold, 17, Ncol(Nc.Title));
            var tx = ml + 20 * _u;

            if (_st.Border > 0)
            {
                // A patch of the panel colour covers the border behind the title, so the title
                // reads as cut into the line. It is skipped when there is no border to hide.
                dc.DrawRectangle(B(WithA(bg, BoxA)), null,
                    new Rect(tx - 8 * _u, top2 - 2 * _u - _st.Border * _u / 2, tt.Width + 16 * _u,
                        (4 + _st.Border) * _u));
            }
            dc.DrawText(tt, new Point(tx, top2 - tt.Height / 2));
        }

        // The caption (SBC_FOOTER) rides the bottom border.
        if (_foot.Length > 0)
        {
            var ft = Text(_foot, Ui, 13, Ncol(Nc.Foot));
            var fx = ml + rightEnd - ft.Width - 22 * _u;
            if (_st.Border > 0)
            {
                dc.DrawRectangle(B(WithA(bg, BoxA)), null,
                    new Rect(fx - 6 * _u, top2 + boxH - 2 * _u - _st.Border * _u / 2, ft.Width + 12 * _u,
                        (4 + _st.Border) * _u));
            }
            dc.DrawText(ft, new Point(fx, top2 + boxH - ft.Height / 2));
        }

        // Boot-labels ghost fade: an eased cover of the panel's own colour fades
        // out on the spot, uncovering the rows.
        double gp = FadeIn();
        // The cover is drawn after the contents so it hides them. Alpha 255 at the start of the
        // fade drops to 0 when FadeIn reaches 1.
        if (gp < 1)
        {
            dc.DrawRectangle(B(WithA(bg, (byte)(255 * (1 - gp)))), null,
                panelRect, radius, radius);
        }

        // The weather footer (FTR_3D): a 3-D dot-rule frame on the silver,
        // holding the footer stats.
        if (footH > 0)
        {
            var wrect = new Rect(ml, panelH + 8 * _u, Math.Max(rightEnd, 1), footH);
            dc.DrawRectangle(B(WithA(bg, BoxA)), _st.Border > 0
                ? new Pen(B(WithA(Ncol(Nc.Border), 120)), 1 * _u, null, PenLineCap.Flat,
                    PenLineJoin.Miter, 10) : null, wrect, radius, radius);
            // Each stats row is centred on the box's horizontal midpoint and stepped down by
            // StatH.
            for (int i = 0; i < _stats!.Length; i++)
            {
                DrawStatsRow(dc, _stats[i], ml + rightEnd / 2,
                    wrect.Y + 5 * _u + i * StatH * _u);
            }
        }
    }

    /// <summary>One monospace line of the text pages (kept here so every page
    /// module shares the one panel code below).</summary>
    private double PageLH => LineH(MonoReg, 12) + 3 * _u;

    // --- The Text / Install pages (chrome, the clock and the updater overlay) ---
    private Color Pcol(Pc i) => C(_pc[(int)i]);

    /// <summary>A list-screen colour from the palette.</summary>
    private Color Lcol(Lc i) => C(_lc[(int)i]);

    /// <summary>Fits a run to one clipped line (the tabular Subtitle / Versions row
    /// text cuts at the cell width, never wraps).</summary>
    private FormattedText Fit(string s, Typeface face, double size, Color c, double maxW)
    {
        var t = Text(s, face, size, c);
        // Width is at least 1, so a zero or negative cell width still yields a valid layout that
        // trims to an ellipsis.
        t.MaxTextWidth = Math.Max(maxW, 1);
        t.MaxLineCount = 1;
        t.Trimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    /// <summary>Draws one segmented line the SkrftText way: left to right from x
    /// with a carry-forward pen; an unset colour falls back to the line default;
    /// every cell advances the pen by its width, and drawing stops once the pen
    /// passes the clipped width.</summary>
    private void DrawSLine(DrawingContext dc, Typeface face, double size, Span[] spans,
        double x, double y, double w, double h, Color def, Color under)
    {
        using (dc.PushClip(new Rect(x, y, Math.Max(w, 0), Math.Max(h, 0))))
        {
            double l = x;
            foreach (var s in spans)
            {
                // x is the moving pen and l is the fixed start. Once the pen passes the clip
                // width, the remaining spans are dropped.
                if (x >= l + w)
                {
                    break;
                }

                var fg = s.Fg != None ? C(s.Fg) : def;
                var cw = TextW(s.Text, face, size);
                if (s.Bg != None)
                {
                    // Fx 3 blinks the background: it is hidden during every odd 500 ms period.
                    if (s.Fx != 3 || (long)(Now / 500) % 2 != 1)
                    {
                        dc.DrawRectangle(B(C(s.Bg)), null,
                            new Rect(x, y + 1 * _u, cw, Math.Max(h - 2 * _u, 1)));
                    }
                }
                if (s.Fx == 2)
                {
                    // The pilot rasters: an eased breath toward the page colour.
                    var k = 0.5 + 0.5 * Math.Sin(Now / 1000.0 * 3.6);
                    // The colour swings between the full colour (k = 1) and a half-mix with the
                    // background (k = 0), about every 1.75 s.
                    fg = Mix(Mix(fg, under, 0.5), fg, k);
                }
                if (s.Fx == 1)
                {
                    // The Figtree rasters: one white sweep, width of the cell.
                    var cur = Now / 1400 % 1.8 * (cw + 60 * _u) - 30 * _u;
                    var cx = x;
                    foreach (var rune in s.Text.EnumerateRunes())
                    {
                        var g = rune.ToString();
                        var gw = TextW(g, face, size);
                        var k = 1 - Math.Clamp(Math.Abs(cx + gw / 2 - x - cur)
                            / (24 * _u), 0.0, 1.0);
                        var gt = Text(g, face, size, Mix(fg, Colors.White, k * 0.85));
                        dc.DrawText(gt, new Point(cx, y + (h - gt.Height) / 2));
                        cx += gw;
                    }
                    // The whole span's width is added once here, because the per-glyph pen cx is
                    // local to this span.
                    x += cw;
                    continue;
                }
                var t = Text(s.Text, face, size, fg);
                dc.DrawText(t, new Point(x, y + (h - t.Height) / 2));
                x += cw;
            }
        }
    }

    /// <summary>Clamps and eases the screen scroll (ConWalkPage's step, dt capped at
    /// 200 ms).</summary>
    private void ScrollEase()
    {
        _scrollTo = Math.Clamp(_scrollTo, 0, _scrollMax);
        var now = DateTime.UtcNow;
        var dt = Math.Clamp((now - _scrollAt).TotalMilliseconds, 0.0, 200.0);
        _scrollAt = now;
        _scroll += (_scrollTo - _scroll) * (1 - Math.Pow(0.65, dt / 20.0));
        if (Math.Abs(_scrollTo - _scroll) < 0.5)
        {
            _scroll = _scrollTo;
        }
    }

    /// <summary>The console screens share one layout: a margin inside the
    /// whole window, the panel below the status strip, the border title on the top
    /// border, the edge strip and "Esc Back" caption on the bottom. The fade
    /// (CYCLE_FADEIN on the full build) here, at every draw.</summary>
    private Rect ScreenPanel(DrawingContext dc, double W, double H, double top,
        Color bg, Color border, Color title, Color foot, string edge, string footer)
    {
        // List screens with flag 2 use a narrow 8-unit margin; all other screens use a 14-unit
        // margin.
        double margin = (_isList && (_lflags & 2) != 0
            ? 8 : 14) * _u;
        double ml = margin;
        double panelW = Math.Max(W - 2 * margin, 1), top2 = top + 14 * _u;
        double panelH = H - (StatusH + 8) * _u;
        if (panelH - top2 < 80 * _u)
        {
            top2 = Math.Max(panelH - 80 * _u, 14 * _u);
        }

        double panelTop = top2, boxH = Math.Max(panelH - top2, 1);
        double radius = _st.Radius * 8.0 / 6.0 * _u, bw = _st.Border * _u;
        var panelRect = new Rect(ml, panelTop, panelW, boxH);
        Panel(dc, panelRect, bg, border, radius);
        var cut = B(WithA(bg, BoxA));
        void OnBorder(string s, double right)
        {
            var t = Text(s, Ui, 13, foot);
            if (bw > 0)
            {
                dc.DrawRectangle(cut, null, new Rect(right - t.Width - 6 * _u,
                    panelTop + boxH - 2 * _u - bw / 2, t.Width + 12 * _u, 4 * _u + bw));
            }
            dc.DrawText(t, new Point(right - t.Width, panelTop + boxH - t.Height / 2));
        }
        // Title style 2 suppresses the border title on these screens.
        if (_head.Title.Length > 0 && _st.Title != 2)
        {
            var tt = Text(_head.Title, UiBold, 17, title);
            var tx = ml + 20 * _u;
            if (bw > 0)
            {
                dc.DrawRectangle(cut, null, new Rect(tx - 8 * _u, panelTop - 2 * _u - bw / 2,
                    tt.Width + 16 * _u, 4 * _u + bw));
            }
            dc.DrawText(tt, new Point(tx, panelTop - tt.Height / 2));
        }
        var right = ml + panelW - 22 * _u;
        OnBorder("Esc Back", right);
        // Each caption on the bottom border is right-aligned. The next one starts left of "Esc
        // Back" with a 20-unit gap.
        right -= TextW("Esc Back", Ui, 13) + 20 * _u;
        if (edge.Length > 0)
        {
            OnBorder(edge, right);
        }
        if (footer.Length > 0)
        {
            // The footer caption is passed the point where its text ends, so it sits left-aligned
            // at 20 units in.
            OnBorder(footer, ml + 20 * _u + TextW(footer, Ui, 13));
        }

        // Ghost fade on the boot enter (text-pages hide: the solid erase paints
        // nothing, so the panel colour fades out on the spot, then the rows).
        double screenFade = FadeIn();
        if (screenFade < 1)
        {
            dc.DrawRectangle(B(WithA(bg, (byte)(255 * (1 - screenFade)))), null,
                panelRect, radius, radius);
        }

        // The inner body is inset 22 units on the left and 32 on the right, which leaves room for
        // the scrollbar at inner.Right + 12.
        return new Rect(ml + 22 * _u, panelTop + 20 * _u, Math.Max(panelW - 54 * _u, 1), Math.Max(boxH - 38 * _u, 1));
    }

    /// <summary>The console scroll mark (the News 220/255 thumb, dipping below the edge).</summary>
    private void ScreenScrollbar(DrawingContext dc, Rect inner, Color bg, Color border)
    {
        // Content that fits needs neither the fade nor the bar.
        if (_scrollMax <= 0)
        {
            return;
        }
        if (_scroll < _scrollMax - 1)
        {
            dc.DrawRectangle(VFade(bg, 0, 220), null,
                new Rect(inner.X - 8 * _u, inner.Bottom - 24 * _u, inner.Width + 16 * _u, 24 * _u));
        }
        var barH = Math.Clamp(inner.Height * inner.Height / (inner.Height + _scrollMax),
            Math.Min(24 * _u, inner.Height), inner.Height);
        var barY = inner.Y + (inner.Height - barH) * (_scroll / _scrollMax);
        dc.DrawRectangle(B(WithA(border, 50)), null,
            new Rect(inner.Right + 12 * _u, inner.Y, 4 * _u, inner.Height), 2 * _u, 2 * _u);
        dc.DrawRectangle(B(WithA(border, 220)), null,
            new Rect(inner.Right + 12 * _u, barY, 4 * _u, barH), 2 * _u, 2 * _u);
    }

    /// <summary>The Text / Install pages: the monospace scroll (WIRE_TEXT window
    /// 2..56), the header line as the top item, the whole set dimmed under the
    /// updater poll.</summary>
    private void DrawPage(DrawingContext dc, double W, double H, double top)
    {
        var bg = Pcol(Pc.PanelBg);
        var inner = ScreenPanel(dc, W, H, top, bg, Pcol(Pc.Border),
            Pcol(Pc.Title), Pcol(Pc.Foot), "", "");
        double ix = inner.X, iy = inner.Y, iw = inner.Width, ih = inner.Height;
        var lh = PageLH;
        if (_pageHdr.Length > 0)
        {
            DrawSLine(dc, MonoReg, 12, _pageHdr, ix, iy, iw, lh, Pcol(Pc.Header), bg);
            dc.DrawRectangle(B(WithA(Pcol(Pc.Rule), 200)), null,
                new Rect(ix, iy + lh + 2 * _u, iw, Math.Max(1 * _u, 1)));
            // The header line stays fixed above the scroll, and the scroll area shrinks by its
            // height plus an 8-unit gap. It keeps at least 1 unit.
            iy += lh + 8 * _u;
            ih = Math.Max(ih - lh - 8 * _u, 1);
        }
        _viewH = ih;
        // All lines are the same height, so the scroll range is the line count times the line
        // height, minus the view.
        _scrollMax = Math.Max(_lines.Count * lh - ih, 0);
        ScrollEase();
        using (dc.PushClip(new Rect(ix - 4 * _u, iy, iw + 8 * _u, ih)))
        {
            // Drawing starts at the first line the scroll can show and stops at the first line
            // below the view.
            for (int i = Math.Max((int)(_scroll / lh), 0); i < _lines.Count; i++)
            {
                var y = iy + i * lh - _scroll;
                if (y > iy + ih)
                {
                    break;
                }
                DrawSLine(dc, MonoReg, 12, _lines[i], ix, y, iw, lh, Pcol(Pc.Text), bg);
            }
        }
        ScreenScrollbar(dc, new Rect(ix, iy, iw, ih), bg, Pcol(Pc.Border));
    }

    // --- The list screens (the Flagship, GNU! and Unknown lists) ---
    private double RowH(LRow r) => r.Ok ? _st.Height * _u
        + ((_lflags & 1) == 0 && r.Sub.Length > 0
            ? LineH(Ui, 11) + 2 * _u : 0) : LineH(UiBold, 13) + 12 * _u;

    /// <summary>The column rectangles (lpCols proportions, each at least 20 px;
    /// too narrow a body scales the sized columns down, never below 30%).</summary>
    private (double[] x, double[] w) ListCols(double ix, double iw)
    {
        var em = TextW("0", Ui, 13) + 0.5 * _u;
        double sum = 0;
        int invalid = 0;
        foreach (var (p, _) in _cols)
        {
            if (p > 0)
            {
                sum += p * em + 12 * _u;
            }
            else
            {
                invalid++;
            }
        }

        var list = iw - MarkW * _u;
        double scale = 1;
        // Columns without a proportion reserve 60 units each. When the sized columns don't fit in
        // what is left, they shrink, but never below 30%.
        if (sum > list - invalid * 60 * _u)
        {
            scale = (list - invalid * 60 * _u) / Math.Max(sum, 1);
        }

        scale = Math.Max(scale, 0.3);
        // Whatever the sized columns leave is split evenly among the unsized ones. This can be
        // negative once the 30% floor applies, and then the 20-unit minimum takes over.
        var space = list - sum * scale;
        // The rows start at the body indent; the cursor markers draw INTO the
        // outer margin, so the columns move right.
        double x = ix + MarkW * _u;
        var xs = new double[_cols.Length];
        var ws = new double[_cols.Length];
        for (int i = 0; i < _cols.Length; i++)
        {
            // Every column is at least 20 units wide, so the columns can run past the body on
            // narrow windows; the row clip then cuts them off.
            ws[i] = Math.Max(_cols[i].pct > 0 ? _cols[i].pct * em * scale + 12 * _u * scale
                : invalid > 0 ? space / invalid : 0, 20 * _u);
            xs[i] = x;
            x += ws[i];
        }
        return (xs, ws);
    }

    private void DrawList(DrawingContext dc, double W, double H, double top)
    {
        var bg = Lcol(Lc.PanelBg);
        var border = Lcol(Lc.Border);
        var inner = ScreenPanel(dc, W, H, top, bg, border, Lcol(Lc.Title), Lcol(Lc.Foot),
            _ledge, _lfooter);
        double ix = inner.X, iy = inner.Y, iw = inner.Width, ih = inner.Height;
        var (cx, cw) = ListCols(ix, iw);

        // The tabular headers (the flagged boot list): the spaced header row and
        // its rule sit ABOVE the rows list, which takes the whole remainder down
        // to the Esc-Back band; the selected row's Sub is the info panel above
        // the key hint, at the left margin (lpInfo is ignored by the tabular
        // draw - no underlined info row, no clip).
        if (_cols.Any(c => c.text.Length > 0))
        {
            var hh = LineH(UiBold, 13) + 6 * _u;
            for (int i = 0; i < _cols.Length; i++)
            {
                if (_cols[i].text.Length == 0)
                {
                    continue;
                }
                var t = Fit(_cols[i].text, UiBold, 13, Lcol(Lc.Accent), cw[i] - 8 * _u);
                dc.DrawText(t, new Point(cx[i] + 4 * _u, iy + (hh - t.Height) / 2));
            }
            dc.DrawRectangle(B(WithA(border, 160)), null,
                new Rect(ix, iy + hh + 1 * _u, iw, Math.Max(1 * _u, 1)));
            // The header row and its rule are taken off the row area, so rows begin below them.
            iy += hh + 6 * _u;
            ih -= hh + 6 * _u;
        }

        // The info block at the bottom: the Sub (the focused row's download URL;
        // no dim-off), the key hint, over a rule.
        var info = (_lflags & 1) != 0 && RowOk(_lsel)
            ? _rows[_lsel].Sub : "";
        var infoH = (info.Length > 0 ? LineH(Ui, 13) + 6 * _u : 0)
            + (_lkeys.Length > 0 ? LineH(Ui, 11) + 6 * _u : 0);
        if (infoH > 0)
        {
            // The info block is carved off the bottom before the view height is fixed, so rows
            // never draw under it.
            ih -= infoH + 8 * _u;
            var iy2 = iy + ih + 6 * _u;
            dc.DrawRectangle(B(WithA(border, 160)), null,
                new Rect(ix, iy2, iw, Math.Max(1 * _u, 1)));
            iy2 += 5 * _u;
            if (info.Length > 0)
            {
                dc.DrawText(Fit(info, Ui, 13, Lcol(Lc.Text), iw), new Point(ix, iy2));
                iy2 += LineH(Ui, 13) + 6 * _u;
            }
            if (_lkeys.Length > 0)
            {
                dc.DrawText(Fit(_lkeys, Ui, 11, Lcol(Lc.Foot), iw), new Point(ix, iy2));
            }
        }

        var viewH = Math.Max(ih, 1);
        _viewH = viewH;
        // Row hit areas are rebuilt on every frame and include only rows that were actually drawn.
        _rowHits.Clear();
        if (_rows.Count == 0)
        {
            if (_lempty.Length > 0)
            {
                var et = Text(_lempty, Ui, 13, Lcol(Lc.Dim));
                dc.DrawText(et, new Point(ix + (iw - et.Width) / 2, iy + viewH / 2 - 8 * _u));
            }
            // With no rows, the scroll values from a previous draw are left as they were.
            return;
        }

        // The row heights (not-OK rows the headline header, selectable rows the work
        // row, plus the note under the small-subs set).
        double tot = 0;
        foreach (var r in _rows)
        {
            // Each row's offset and height are stored on the row itself, so the scroll-into-view
            // step and the hit-testing share one layout.
            r.Y = tot;
            r.H = RowH(r);
            tot += r.H;
        }

        _scrollMax = Math.Max(tot - viewH, 0);
        // The selected row is kept fully in view: scrolling up aligns its top, scrolling down
        // aligns its bottom.
        if (RowOk(_lsel))
        {
            var sr = _rows[_lsel];
            if (sr.Y < _scrollTo)
            {
                _scrollTo = sr.Y;
            }
            if (sr.Y + sr.H > _scrollTo + viewH)
            {
                _scrollTo = sr.Y + sr.H - viewH;
            }
        }
        // A pending snap jumps straight to the target instead of easing, for example on list
        // entry. The flag clears after one use.
        if (_listSnap)
        {
            _listSnap = false;
            _scrollTo = Math.Clamp(_scrollTo, 0, _scrollMax);
            _scroll = _scrollTo;
        }
        ScrollEase();

        // The rows clip 10 px wide of the body on either side.
        using (dc.PushClip(new Rect(ix - 10 * _u, iy, iw + 20 * _u, viewH)))
        {
            for (int ri = 0; ri < _rows.Count; ri++)
            {
                var r = _rows[ri];
                var y = iy + r.Y - _scroll;
                if (y + r.H < iy)
                {
                    continue;
                }
                if (y > iy + viewH)
                {
                    break;
                }
                // Not OK: the headline header, the note down-left 4 px under the
                // heading's bottom at the indent spot (scans/updates unreachable).
                if (!r.Ok)
                {
                    double nx = ix;
                    foreach (var s in r.Cols)
                    {
                        DrawSLine(dc, UiBold, 13, s, nx, y + 4 * _u, iw - (nx - ix),
                            r.H - 4 * _u, Lcol(Lc.Accent2), bg);
                        // The heading columns run on one line, each followed by a single space's
                        // width.
                        nx += TextW(" ", UiBold, 13) + s.Sum(s => TextW(s.Text, UiBold, 13));
                    }
                    continue;
                }
                // OK rows: the row geometry (OP_RECT), the flagged-flag color
                // swap, the row cells (the shown columns only), the small sub.
                var sel = ri == _lsel;
                var rowBg = bg;
                var fg = (r.Flags & 4) != 0 ? Lcol(Lc.Dim)
                    : (r.Flags & 2) != 0 ? Lcol(Lc.Bright) : Lcol(Lc.Text);
                var rowH = _st.Height * _u;
                var sr = _st.SelRadius * _u;
                var selR = new Rect(ix - 6 * _u, y + 1 * _u,
                    iw + 12 * _u, Math.Max(rowH - 2 * _u, 1));
                var overR = new Rect(ix - 6 * _u, y, iw + 12 * _u, r.H);
                if (sel)
                {
                    // SEL_WAITING: the live row DIMS while the launcher runs.
                    var alpha = _waiting ? (byte)170 : (byte)255;
                    switch (_st.Sel)
                    {
                        case 1:  // BOX_BORDER: a solid border, the fill untouched
                            dc.DrawRectangle(null,
                                new Pen(B(WithA(Mcol(Mc.SelBg), alpha)), 1.5 * _u, null, PenLineCap.Flat,
                                    PenLineJoin.Miter, 10),
                                selR, sr, sr);
                            break;
                        case 2:  // BOX_SOFTSHADOW: a diffuse 3-step accent halo + solid fill
                        {
                            var glow = alpha;
                            // The halo and fill alphas scale with alpha relative to 255,
                            // so the waiting dim applies to them too.
                            dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), (byte)(55 * glow / 255))), null,
                                new Rect(selR.X - 3 * _u, selR.Y - 3 * _u,
                                    selR.Width + 6 * _u, selR.Height + 6 * _u),
                                sr + 3 * _u, sr + 3 * _u);
                            dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), (byte)(150 * glow / 255))), null,
                                selR, sr, sr);
                            // rowBg records the colour beneath the label, so the text effects
                            // blend toward what is actually underneath.
                            rowBg = Mix(rowBg, Mcol(Mc.SelBg), 150.0 / 255);
                            break;
                        }
                        case 3:  // BOX_CLASSIC: a 2 px accent strip under the row
                            dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), alpha)), null,
                                new Rect(ix, y + rowH - 3 * _u, iw, 2 * _u));
                            break;
                        default:  // BOX_SOLID and BOX_HOLLOW: the solid fill
                            if ((_head.Flags & 1) != 0)
                            {
                                var g = new LinearGradientBrush
                                {
                                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
                                };
                                g.GradientStops.Add(new GradientStop(WithA(Mcol(Mc.SelBg), alpha), 0));
                                g.GradientStops.Add(new GradientStop(WithA(Mcol(Mc.SelBg2), alpha), 1));
                                dc.DrawRectangle(g, null, selR);
                                rowBg = Mix(Mcol(Mc.SelBg), Mcol(Mc.SelBg2), 0.5);
                            }
                            else
                            {
                                dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), alpha)), null, selR, sr, sr);
                                rowBg = Mcol(Mc.SelBg);
                            }
                            break;
                    }
                    // The classic strip style has no start cap, since its accent is already a
                    // strip under the row.
                    if (_st.Marker && _st.Sel != 3)  // the accent start cap
                    {
                        dc.DrawRectangle(B(Mcol(Mc.SelMarker)), null,
                            new Rect(selR.X, selR.Y, 3 * _u, selR.Height));
                    }
                    // Only the OPAQUE fills hand the label over to SelFg.
                    if (_st.Sel is 0 or 2)
                    {
                        fg = Mcol(Mc.SelFg);
                    }
                }
                else if (_st.Hover && overR.Contains(_mouse))
                {
                    // Rows only: a light tint of the selection colour.
                    dc.DrawRectangle(B(Mix(bg, Mcol(Mc.SelBg), 60 / 255.0)), null, selR, sr, sr);
                }
                var rf = (r.Flags & 2) != 0 ? UiBold : Ui;
                if (r.Mark.Length > 0)  // the selection mark in its own indent column
                {
                    var mt = Text(r.Mark, Ui, 13, sel ? fg : Lcol(Lc.Mark));
                    dc.DrawText(mt, new Point(ix, y + (rowH - mt.Height) / 2));
                }
                for (int c = 0; c < r.Cols.Length && c < _cols.Length; c++)
                {
                    // Only the first column is indented by the row's nesting level, 14 units a
                    // level.
                    var indent = c == 0 ? r.Indent * 14 * _u : 0.0;
                    var tx2 = cx[c] + 4 * _u + indent;
                    var tw = cw[c] - 8 * _u - indent;
                    // Cells squeezed to 4 units or less are skipped rather than drawn as ellipsis
                    // stubs.
                    if (tw <= 4 * _u)
                    {
                        continue;
                    }
                    DrawSLine(dc, rf, 13, r.Cols[c], tx2, y, tw, rowH, fg, rowBg);
                }
                // The small sub (the small-subs set; not drawn tabular).
                if ((_lflags & 1) == 0 && r.Sub.Length > 0)
                {
                    dc.DrawText(Fit(r.Sub, Ui, 11, sel ? fg : Lcol(Lc.Dim),
                        iw - 30 * _u), new Point((cx.Length > 0 ? cx[0] : ix) + 4 * _u + r.Indent * 14 * _u, y + rowH - 2 * _u));
                }
                _rowHits.Add((overR, ri));
            }
        }

        ScreenScrollbar(dc, new Rect(ix, iy, iw, viewH), bg, border);
    }

    private Color Fcol(Fc i) => C(_fc[(int)i]);
}
