/*
 * Draws the framed screen pages of the menu onto a DrawingContext: a scrolling text page, a column
 * list page and the news page. DrawPage and DrawList both start from ScreenPanel, which paints the
 * frame, title cap and footer hints and returns the inner rect. Each then sets _viewH and
 * _scrollMax, eases _scroll toward _scrollTo with ScrollEase, draws its clipped content and ends
 * with ScreenScrollbar. DrawList also rebuilds _rowHits on every call so a point can be mapped
 * back to a row index. LayoutNews turns the news items into positioned NewsRun records once, and
 * DrawNewsRun paints each run per frame, filling _linkHits for LinkAt as it goes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TERMinator.Windows.Controls
{
    public sealed partial class RainwireMenu : Grid
    {
        /// <summary>
        /// Share of the remaining distance to _scrollTo that ScrollEase closes per call: a jump of
        /// 100 moves 35, then about 22.75, then about 14.8.
        /// </summary>
        const double NEase = 0.35;

        // ===== Screen pages: framed screen with wrapped spans ===============

        void DrawPage(DrawingContext dc, double w, double h, double hdrBottom)
        {
            // Text page: the frame gets no edge or footer string, so only "Esc Back" shows at the
            // foot. Every line is a fixed PageLH tall, so the scroll range and the first visible
            // line come straight from the line index.
            Rect inner = ScreenPanel(dc, w, h, hdrBottom, Pcol(Pc.PanelBg), Pcol(Pc.Border), Pcol(Pc.Title), Pcol(Pc.Foot), "", "");
            double lh = PageLH;
            double y = inner.Y, iw = inner.Width, ih = inner.Height;
            Color panelBg = Pcol(Pc.PanelBg);

            // An optional header stays fixed above the scrolling lines; it and its rule take lh +
            // 8·u, and the viewport shrinks by that amount, never below 1.
            if (_pageHdr.Length != 0)
            {
                DrawSLine(dc, _pageHdr, Mono, MonoSize, inner.X, y, iw, lh, Pcol(Pc.Header), panelBg);
                dc.DrawRectangle(B(WithA(Pcol(Pc.Rule), 200)), null, new Rect(inner.X, y + lh + 2 * _u, iw, Math.Max(1 * _u, 1)));
                y += lh + 8 * _u;
                ih = Math.Max(ih - lh - 8 * _u, 1);
            }

            _viewH = ih;
            // Scroll range is content height past the viewport: 40 lines of 20 in a 300-high
            // viewport give 800 − 300 = 500; content that fits gives 0.
            _scrollMax = Math.Max(_lines.Count * lh - ih, 0);
            // Must come after the _scrollMax update, because ScrollEase clamps the target to it.
            ScrollEase();

            // Clip is widened 4·u on each side so glyph overhang at the edges survives, but is
            // held to the viewport vertically.
            dc.PushClip(new RectangleGeometry(new Rect(inner.X - 4 * _u, y, iw + 8 * _u, ih)));
            for (int i = (int)(_scroll / lh); i < _lines.Count; i++)
            {
                double yy = y + i * lh - _scroll;
                // Stops at the first line that starts below the viewport bottom.
                if (yy > y + ih) break;
                DrawSLine(dc, _lines[i], Mono, MonoSize, inner.X, yy, iw, lh, Pcol(Pc.Text), panelBg);
            }
            dc.Pop();
            ScreenScrollbar(dc, new Rect(inner.X, y, iw, ih), panelBg, Pcol(Pc.Border));
        }

        /// <summary>Scrollbar plus the bottom fade that tells you there is more below.</summary>
        void ScreenScrollbar(DrawingContext dc, Rect inner, Color bg, Color border)
        {
            // Nothing to scroll means neither the fade nor the bar is drawn.
            if (_scrollMax <= 0)
            {
                return;
            }
            double u = _u;
            // The fade shows only while more than 1 unit of scroll remains below; its 12 strips of
            // 2·u step alpha from 0 to 220, growing more opaque toward the bottom.
            if (_scroll < _scrollMax - 1)
            {
                for (int i = 0; i < 12; i++)
                {
                    dc.DrawRectangle(B(WithA(bg, (byte)(i * 20))), null, new Rect(inner.X - 8 * u, inner.Bottom - StatH * u + i * 2 * u, inner.Width + 16 * u, 2 * u));
                }
            }

            double track = inner.Height;
            // The thumb is proportional to the visible share. With a 300 track and a scroll range
            // of 600, it is 300·300/900 = 100. It is never smaller than 24·u, and never more
            // than the track.
            double thumb = Math.Clamp(track * track / (track + _scrollMax), Math.Min(24 * u, track), track);
            // Thumb top moves linearly with _scroll/_scrollMax across the track minus the thumb,
            // so at the end of the range the thumb is flush with the track bottom.
            double ty = inner.Y + (track - thumb) * (_scroll / _scrollMax);
            // Track and thumb sit 12·u right of the content rect, inside the right margin
            // ScreenPanel leaves.
            dc.DrawRoundedRectangle(B(WithA(border, 50)), null, new Rect(inner.Right + 12 * u, inner.Y, 4 * u, track), 2 * u, 2 * u);
            dc.DrawRoundedRectangle(B(WithA(border, 220)), null, new Rect(inner.Right + 12 * u, ty, 4 * u, thumb), 2 * u, 2 * u);
        }

        void ScrollEase()
        {
            // Clamps the target first, so a target set past either end settles at that end.
            _scrollTo = Math.Clamp(_scrollTo, 0, _scrollMax);
            _scroll += (_scrollTo - _scroll) * NEase;
            // Snaps the last half unit so the ease lands exactly on the target instead of
            // approaching it without end.
            if (Math.Abs(_scrollTo - _scroll) < 0.5)
            {
                _scroll = _scrollTo;
            }
        }

        /// <summary>The framed screen shared by the pages: panel, title cap and footer hints.
        /// Returns the inner content area.</summary>
        Rect ScreenPanel(DrawingContext dc, double w, double h, double hdrBottom, Color bg, Color border, Color title, Color foot, string edge, string footer)
        {
            double u = _u;
            // Padding is 8·u for lists whose _lflags has bit 2 set, 14·u otherwise.
            double pad = (_isList && (_lflags & 2) != 0 ? 8 : 14) * u;
            double left = pad, right = w - pad;
            double top = hdrBottom + MarkW * u;                       // clears the repaint square
            double bottom = h - StatusHs * u - 8 * u;
            // When the gap between header and status area is under 80·u, the panel grows upward to
            // 80·u, but its top never rises above MarkW·u, so it can still end up shorter.
            if (bottom - top < 80 * u)
            {
                top = Math.Max(bottom - 80 * u, MarkW * u);
            }

            double panelH = Math.Max(bottom - top, 1);
            Rect panel = new Rect(left, top, right - left, panelH);
            Panel(dc, panel, bg, border, 4.0 / 3);

            // Every label sits on a backdrop of the panel fill (no tofu glyphs over emblems).
            Brush tint = B(WithA(bg, Alpha));
            // Cap height grows with border thickness past 1.5: a border of 3 gives 5.5·u, anything
            // up to 1.5 gives 4·u.
            double capH = Math.Max(4, 4 + (_st.Border - 1.5)) * u;

            // The title is centred vertically on the panel's top edge; title style 2 hides it.
            if (_head.Title.Length > 0 && _st.Title != 2)
            {
                FormattedText t1 = Text(_head.Title, UiBold, 17, title);
                double tx = left + 20 * u;
                if (_st.Border > 0)
                {
                    dc.DrawRectangle(tint, null, new Rect(tx - 8 * u, top - capH / 2, t1.Width + 16 * u, capH));
                }

                dc.DrawText(t1, new Point(tx, top - t1.Height / 2));
            }

            double fy = top + panelH;
            double fx = right - 22 * u;
            // Hints sit on the bottom border and are placed right to left from 22·u inside the
            // right edge: "Esc Back" is rightmost, the edge hint goes 20·u to its left, and an
            // empty hint takes no space.
            foreach (string hint in new[] { "Esc Back", edge })
            {
                if (hint.Length == 0)
                {
                    continue;
                }

                FormattedText f1 = Text(hint, Ui, MonoSize, foot);
                if (_st.Border > 0)
                {
                    dc.DrawRectangle(tint, null, new Rect(fx - f1.Width - 6 * u, fy - capH / 2, f1.Width + 12 * u, capH));
                }

                dc.DrawText(f1, new Point(fx - f1.Width, fy - f1.Height / 2));
                fx -= f1.Width + 20 * u;
            }

            // The footer string sits at the left end of the same bottom border line.
            if (footer.Length > 0)
            {
                FormattedText f1 = Text(footer, Ui, MonoSize, foot);
                if (_st.Border > 0)
                {
                    dc.DrawRectangle(tint, null, new Rect(left + MarkW * u, fy - capH / 2, f1.Width + 12 * u, capH));
                }

                dc.DrawText(f1, new Point(left + 20 * u, fy - f1.Height / 2));
            }

            double fade = FadeIn;
            // While FadeIn is below 1, the whole panel is veiled with its own fill: a fade of 0.25
            // gives alpha 255 · 0.75 = 191.
            if (fade < 1)
            {
                dc.DrawRectangle(B(WithA(bg, (byte)(255 * (1 - fade)))), null, panel);
            }

            // Inner area is inset 22·u left, 20·u top and 18·u bottom; the width loses 54·u,
            // leaving 32·u on the right for the scrollbar drawn 12·u past it. Width and height
            // never drop below 1.
            return new Rect(left + 22 * u, top + 20 * u, Math.Max(right - left - 54 * u, 1), Math.Max(panelH - 38 * u, 1));
        }

        // ===== List pages =================================================

        void DrawList(DrawingContext dc, double w, double h, double hdrBottom)
        {
            // List page: the frame, an optional column header, the rows, and an info and key-hint
            // strip at the foot; the rows get whatever height the header and strip leave.
            Rect inner = ScreenPanel(dc, w, h, hdrBottom, Lcol(Lc.PanelBg), Lcol(Lc.Border), Lcol(Lc.Title), Lcol(Lc.Foot), _ledge, _lfooter);
            double u = _u;
            double x = inner.X, y = inner.Y, iw = inner.Width, ih = inner.Height;
            Color panelBg = Lcol(Lc.PanelBg);

            (double[] X, double[] W) = ListCols(x, iw);
            // Hit rectangles are rebuilt from scratch on each draw, so they match the rows as last
            // drawn.
            _rowHits.Clear();

            // --- column header -------------------------------------------
            if (_lcols.Any(c => c.Label.Length > 0))
            {
                double hdrH = FontH(UiBold, MonoSize) + 6 * u;
                for (int i = 0; i < _lcols.Length; i++)
                {
                    if (_lcols[i].Label.Length == 0) continue;
                    FormattedText t = Fit(_lcols[i].Label, UiBold, MonoSize, Lcol(Lc.Accent), W[i] - 8 * u);
                    dc.DrawText(t, new Point(X[i] + 4 * u, y + (hdrH - t.Height) / 2));
                }

                dc.DrawRectangle(B(WithA(Lcol(Lc.Border), 160)), null, new Rect(x, y + hdrH + 1 * u, iw, Math.Max(1 * u, 1)));
                y += hdrH + 6 * u;
                ih -= hdrH + 6 * u;
            }

            // --- key hints + info panel, always at the foot ---------------
            string info = (_lflags & 1) != 0 && RowOk(_lsel) ? _rows[_lsel].Sub : "";
            double infoH = info.Length > 0 ? FontH(Ui, MonoSize) + 6 * u : 0;
            double hintsH = _lkeys.Length > 0 ? FontH(Ui, 11) + 6 * u : 0;
            // The strip is carved off the bottom of the row area, with 8·u extra for its rule and
            // spacing.
            if (infoH + hintsH > 0)
            {
                ih -= infoH + hintsH + 8 * u;
                double fy = y + ih + 6 * u;
                dc.DrawRectangle(B(WithA(Lcol(Lc.Border), 160)), null, new Rect(x, fy, iw, Math.Max(1 * u, 1)));
                fy += 5 * u;
                if (info.Length > 0)
                {
                    dc.DrawText(Fit(info, Ui, MonoSize, Lcol(Lc.Text), iw), new Point(x, fy));
                    fy += FontH(Ui, MonoSize) + 6 * u;
                }
                if (hintsH > 0)
                {
                    dc.DrawText(Fit(_lkeys, Ui, 11, Lcol(Lc.Foot), iw), new Point(x, fy));
                }
            }
            // Clamped so a crowded foot never leaves a zero or negative viewport.
            ih = Math.Max(ih, 1);
            _viewH = ih;

            // With no rows, the optional empty message is centred and the method returns before
            // scrolling, the scrollbar and row hits.
            if (_rows.Count == 0)
            {
                if (_lempty.Length > 0)
                {
                    FormattedText e = Text(_lempty, Ui, MonoSize, Lcol(Lc.Dim));
                    dc.DrawText(e, new Point(x + (iw - e.Width) / 2, y + ih / 2 - 8 * u));
                }

                return;
            }

            // --- rows ------------------------------------------------------
            double total = 0;
            // Row offsets relative to the list top are recomputed every frame into each row's Y
            // and H, so height changes take effect at once.
            foreach (LRow r in _rows)
            {
                r.Y = total;
                r.H = RowH(r);
                total += r.H;
            }

            _scrollMax = Math.Max(total - ih, 0);
            // Keeps the selected row in view by moving the target just far enough: a row at Y 500,
            // H 30, in a 300 viewport with target 100 gives 530 − 300 = 230; a row above the
            // target pulls the target to the row's top.
            if (RowOk(_lsel))
            {
                LRow l = _rows[_lsel];
                if (l.Y < _scrollTo) _scrollTo = l.Y;
                if (l.Y + l.H > _scrollTo + ih) _scrollTo = l.Y + l.H - ih;
            }

            // A pending snap puts _scroll on the clamped target at once, skipping the ease, and is
            // then cleared.
            if (_listSnap)
            {
                _scrollTo = Math.Clamp(_scrollTo, 0, _scrollMax);
                _scroll = _scrollTo;
                _listSnap = false;
            }

            ScrollEase();

            // Drawing uses the style row height, which excludes the inline Sub line; that line is
            // drawn below it, within the row's H.
            double rowH = _st.Height * u;
            double r2 = _st.SelRadius * u;
            dc.PushClip(new RectangleGeometry(new Rect(x - 10 * u, y, iw + 20 * u, ih)));
            for (int i = 0; i < _rows.Count; i++)
            {
                LRow l = _rows[i];
                double ry = y + l.Y - _scroll;
                // Rows above the viewport are skipped and the loop ends at the first row starting
                // below it, which relies on Y growing with the index.
                if (ry + l.H < y) continue;
                if (ry > y + ih) break;

                // Flags bit 1 marks a heading row: its columns run on after one another by text
                // width plus a space, ignoring the column grid, and it adds no hit rectangle.
                if ((l.Flags & 1) != 0)
                {
                    double sx = x;
                    foreach (Span[] col in l.Cols)
                    {
                        DrawSLine(dc, col, UiBold, MonoSize, sx, ry + 4 * u, iw - (sx - x), l.H - 4 * u, Lcol(Lc.Accent2), panelBg);
                        sx += TextW(" ", UiBold, MonoSize) + col.Sum(s => TextW(s.Text, UiBold, MonoSize));
                    }
                    continue;
                }

                bool sel = i == _lsel;
                // The tint the row's text sits on — panel fill, unless a hover/selection fill sits
                // between — so a text glow matches what is actually behind it.
                Color back = panelBg;
                // Bit 4 dims the row, else bit 2 brightens it; bit 2 also selects the bold face
                // further down.
                Color fg = (l.Flags & 4) != 0 ? Lcol(Lc.Dim) : (l.Flags & 2) != 0 ? Lcol(Lc.Bright) : Lcol(Lc.Text);
                Rect hi = new Rect(x - 6 * u, ry + 1 * u, iw + 12 * u, Math.Max(rowH - 2 * u, 1));
                if (sel)
                {
                    // While _waiting is set, the selection paint drops to alpha 170.
                    byte a = _waiting ? (byte)170 : (byte)255;
                    Color selBg = Mcol(Mc.SelBg);
                    switch (_st.Sel)
                    {
                        case 1: // outline
                            Pen pen = new Pen(B(WithA(selBg, a)), 1.5 * u);
                            pen.Freeze();
                            dc.DrawRoundedRectangle(null, pen, hi, r2, r2);
                            break;
                        case 2: // glow
                            // Glow scales both alphas by a: with a at 170 the halo is 55·170/255 =
                            // 36 and the inner fill 100.
                            dc.DrawRoundedRectangle(B(WithA(selBg, (byte)(55 * a / 255))), null, new Rect(x - 9 * u, ry - 2 * u, iw + Gap * u, rowH + 4 * u), r2 + 3 * u, r2 + 3 * u);
                            dc.DrawRoundedRectangle(B(WithA(selBg, (byte)(150 * a / 255))), null, hi, r2, r2);
                            // back matches the 150/255 fill over the panel, so text glow blends
                            // with the colour really behind it.
                            back = Mix(back, selBg, 150 / 255.0);
                            break;
                        case 3: // underline
                            dc.DrawRectangle(B(WithA(selBg, a)), null, new Rect(x, ry + rowH - 3 * u, iw, 2 * u));
                            break;
                        default: // fill
                            // Header flag bit 1 turns the fill into a horizontal gradient of the
                            // two selection colours, and back becomes their midpoint.
                            if ((_head.Flags & 1) != 0)
                            {
                                LinearGradientBrush grad = new LinearGradientBrush(WithA(selBg, a), WithA(Mcol(Mc.SelBg2), a), 0);
                                grad.Freeze();
                                dc.DrawRectangle(grad, null, hi);
                                back = Mix(selBg, Mcol(Mc.SelBg2), 0.5);
                            }
                            else
                            {
                                dc.DrawRoundedRectangle(B(WithA(selBg, a)), null, hi, r2, r2);
                                back = selBg;
                            }
                            break;
                    }

                    // The marker bar is drawn for every style except underline.
                    if (_st.Marker && _st.Sel != 3)
                    {
                        dc.DrawRectangle(B(Mcol(Mc.SelMarker)), null, new Rect(hi.X, hi.Y, 3 * u, hi.Height));
                    }

                    // Only fill and glow switch the text colour; outline and underline keep the
                    // row's own fg.
                    if (_st.Sel == 0 || _st.Sel == 2)
                    {
                        fg = Mcol(Mc.SelFg);
                    }
                }
                else if (_st.Hover && new Rect(x - 6 * u, ry, iw + 12 * u, l.H).Contains(_mouse))
                {
                    // Unselected rows under the mouse get a light hover fill when the style
                    // enables it; back stays the panel fill.
                    dc.DrawRoundedRectangle(B(Mix(panelBg, Mcol(Mc.SelBg), 60 / 255.0)), null, hi, r2, r2);
                }

                Typeface face = (l.Flags & 2) != 0 ? UiBold : Ui;
                if (l.Mark.Length > 0)
                {
                    FormattedText m = Text(l.Mark, Ui, MonoSize, sel ? fg : Lcol(Lc.Mark));
                    dc.DrawText(m, new Point(x, MidY(m, Ui, MonoSize, ry, rowH)));
                }

                // Cells are drawn only for columns that both the row and the list define; extra
                // row cells are dropped.
                for (int c = 0; c < l.Cols.Length && c < _lcols.Length; c++)
                {
                    // Indent applies to the first column only, at 14·u per level, and narrows that
                    // cell; a cell left 4·u wide or less is not drawn.
                    double indent = c == 0 ? l.Indent * 14 * u : 0;
                    double cx = X[c] + 4 * u + indent;
                    double cw = W[c] - 8 * u - indent;
                    if (cw > 4 * u)
                    {
                        DrawSLine(dc, l.Cols[c], face, MonoSize, cx, ry, cw, rowH, fg, back);
                    }
                }

                // Inline Sub text goes under the row, lined up with the first column's text and
                // indent.
                if ((_lflags & 1) == 0 && l.Sub.Length > 0)
                {
                    dc.DrawText(Fit(l.Sub, Ui, 11, sel ? fg : Lcol(Lc.Dim), iw - KeyW * u), new Point((X.Length != 0 ? X[0] + 4 * u + l.Indent * 14 * u : x) , ry + rowH - 2 * u));
                }

                // The hit rectangle covers only the row's visible part, clipped to the viewport
                // top and bottom (zero height if none), paired with the row index.
                _rowHits.Add((new Rect(x - 6 * u, Math.Max(ry, y), iw + 12 * u, Math.Max(Math.Min(ry + l.H, y + ih) - Math.Max(ry, y), 0)), i));
            }
            dc.Pop();

            ScreenScrollbar(dc, new Rect(x, y, iw, ih), panelBg, Lcol(Lc.Border));
        }

        /// <summary>
        /// Heading rows are one bold line plus 12·u; other rows take the style height, plus a small
        /// Sub line when Sub is shown inline.
        /// </summary>
        double RowH(LRow r)
        {
            if ((r.Flags & 1) != 0)
            {
                return FontH(UiBold, MonoSize) + 12 * _u;
            }

            double h = _st.Height * _u;
            if ((_lflags & 1) == 0 && r.Sub.Length > 0)
            {
                h += FontH(Ui, 11) + 2 * _u;
            }
            return h;
        }

        /// <summary>Column x,w: fixed columns by character count, the rest share what is left.
        /// Scales the fixed columns down when they overrun the screen (never below 30%).</summary>
        (double[] X, double[] W) ListCols(double ix, double iw)
        {
            double u = _u;
            // Chars is measured in widths of the digit 0 plus 0.5·u.
            double ch = TextW("0", Ui, MonoSize) + 0.5 * u;
            double sum = 0;
            int flex = 0;
            foreach (var c in _lcols)
            {
                if (c.Chars > 0)
                {
                    sum += c.Chars * ch + 12 * u;
                }
                else
                {
                    flex++;
                }
            }

            double avail = iw - MarkW * u;
            double shrink = 1;
            // Fixed columns shrink only if they would leave flex columns under 60·u each. With
            // avail 200 and one flex column, fixed columns totalling 92 fit (200 − 60 = 140) and
            // the flex column gets 108; with avail 120 the factor is 60/92 ≈ 0.65, fixed width
            // becomes 60 and flex gets 60.
            if (sum > avail - flex * 60 * u)
            {
                shrink = (avail - flex * 60 * u) / Math.Max(sum, 1);
            }

            // With the 0.3 floor, fixed columns can still overrun avail and leave rest negative.
            shrink = Math.Max(shrink, 0.3);
            double rest = avail - sum * shrink;

            double[] x = new double[_lcols.Length], w = new double[_lcols.Length];
            // Columns start MarkW·u in, leaving room for the row mark drawn at the left edge.
            double px = ix + MarkW * u;
            for (int i = 0; i < _lcols.Length; i++)
            {
                // Each column is at least 20·u wide, so the widths can add up to more than avail;
                // with no flex columns the leftover space goes unused.
                w[i] = Math.Max(_lcols[i].Chars > 0 ? _lcols[i].Chars * ch * shrink + 12 * u * shrink : flex > 0 ? rest / flex : 0, 20 * u);
                x[i] = px;
                px += w[i];
            }

            return (x, w);
        }

        // ===== Home news page ==============================================

        double LineH(Typeface face, double size) => Text("Hg", face, size, Colors.White).Height + 6 * _u;

        /// <summary>
        /// Font height is measured on "Hg" so it covers both ascender and descender; LineH adds 6·u
        /// of leading to it.
        /// </summary>
        double FontH(Typeface face, double size) => Text("Hg", face, size, Colors.White).Height;

        /// <summary>
        /// Runs with Fx 1 or 2 keep Ft null so DrawNewsRun shapes them per frame; all others are
        /// shaped here once.
        /// </summary>
        NewsRun Run(double x, double y, double w, double h, string text, Typeface face, double size, Color fg, uint bg = None, byte fx = 0)
        {
            NewsRun r = new NewsRun { X = x, Y = y, W = w, H = h, Text = text, Face = face, Size = size, Fg = fg, Bg = bg, Fx = fx };
            if (fx != 2 && fx != 1)   // animated runs are shaped every frame
            {
                r.Ft = Text(text, face, size, fg);
            }

            return r;
        }

        /// <summary>Lay out spans, breaking at spaces or at explicit newlines.</summary>
        void Flow(List<NewsRun> runs, Typeface face, double size, Span[] spans, double x, double w, ref double y, Color def)
        {
            // Spans continue one another on the same line; each word stays whole and moves to the
            // next line if it would cross x + w, unless it starts the line.
            if (spans.Length == 0)
            {
                return;
            }

            double lh = LineH(face, size);
            double cx = x;
            foreach (Span s in spans)
            {
                // A span without its own colour takes the block default.
                Color fg = s.Fg != None ? C(s.Fg) : def;
                string t = s.Text;
                int i = 0;
                while (i < t.Length)
                {
                    if (t[i] == '\n')
                    {
                        cx = x;
                        y += lh;
                        i++;
                        continue;
                    }
                    // A word runs to the next space or newline, then end swallows the spaces after
                    // it, so each run carries its trailing spaces.
                    int end = i; while (end < t.Length && t[end] != ' ' && t[end] != '\n') end++;
                    int nextOfs = end; while (end < t.Length && t[end] == ' ') end++;

                    // The fit test uses the word without trailing spaces, so a word whose glyphs
                    // end right at the edge stays on the line even if its trailing space overruns.
                    double ww = TextW(t[i..nextOfs], face, size);
                    // A word at line start is never wrapped, so one wider than w overruns. After a
                    // wrap, leading spaces are skipped so the new line does not start with a gap.
                    if (cx > x && cx + ww > x + w)
                    {
                        cx = x;
                        y += lh;
                        while (i < end && t[i] == ' ') i++;
                    }

                    if (i < end)
                    {
                        double tw = TextW(t[i..end], face, size);
                        NewsRun run = Run(cx, y, tw, lh, t[i..end], face, size, fg, s.Bg, s.Fx);
                        // Link detection looks at the word without trailing spaces; the URL is a
                        // prefix of the run text, and LinkW is its width, which DrawNewsRun uses
                        // for the underline and hit box.
                        int linkLen = _newsLinks ? LinkLen(t[i..nextOfs]) : 0;
                        if (linkLen > 0)
                        {
                            run.Url = t[i..(i + linkLen)];
                            run.LinkW = TextW(run.Url, face, size);
                        }
                        runs.Add(run);
                        cx += tw;
                    }
                    i = end;
                }
            }

            // Final advance so the next block starts below the last line; an empty span list adds
            // nothing.
            y += lh;
        }

        /// <summary>Length of a leading web URL in <paramref name="w"/>, trailing punctuation
        /// excluded ("see https://example.org/page." → the sentence full stop stays outside).</summary>
        static int LinkLen(string w)
        {
            int pre = w.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 8
                : w.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? 7
                : w.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? 4 : 0;
            if (pre == 0) return 0;

            int end = w.Length;
            while (end > pre && ".,;:!?)]}'\"".Contains(w[end - 1])) end--;
            return end - pre >= 3 ? end : 0;
        }

        static void OpenLink(string text)
        {
            string url = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + text : text;
            if (!TERMinator.Windows.Services.TraceSessionManager.IsWebUrl(url)) return;  // scheme allowlist
            // Opens through the shell; if the launch throws Win32Exception or
            // InvalidOperationException, the click does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
            }
        }

        string? LinkAt(Point p)
        {
            // Returns the first _linkHits entry whose rect holds the point, so earlier runs win
            // where boxes overlap; null when none does.
            foreach ((Rect r, string url) in _linkHits)
            {
                if (r.Contains(p)) return url;
            }

            return null;
        }

        /// <summary>
        /// Lays out the news as absolute runs from y 0 across width w. Item 0 is the latest: a date
        /// line, a 17-size bold title and text, all full width. Later items share a date gutter,
        /// and item 1 opens them with the _earlier label and a rule across the rest of the line.
        /// </summary>
        void LayoutNews(double w)
        {
            List<NewsRun> runs = [];
            double gutter = 0, y = 0;
            double ch = FontH(UiBold, MonoSize);

            // Gutter is the widest date among later items plus Gap·u; if it exceeds 30% of w it is
            // dropped, and dates go on their own line above the title.
            for (int i = 1; i < _news.Count; i++)
            {
                if (_news[i].Date.Length > 0) gutter = Math.Max(gutter, TextW(_news[i].Date, UiBold, MonoSize) + Gap * _u);
            }
            if (gutter > w * 0.3) gutter = 0;

            for (int i = 0; i < _news.Count; i++)
            {
                NewsItem it = _news[i];
                if (i == 0)
                {
                    if (it.Date.Length > 0)
                    {
                        runs.Add(Run(0, y, 0, ch, it.Date, UiBold, MonoSize, Ncol(Nc.LatestDate)));
                        y += ch + 4 * _u;
                    }
                    Flow(runs, UiBold, 17, it.Title, 0, w, ref y, Ncol(Nc.LatestHead));
                    y += 2 * _u;
                    Flow(runs, Ui, MonoSize, it.Text, 0, w, ref y, Ncol(Nc.LatestText));
                    continue;
                }

                if (i == 1)
                {
                    y += MarkW * _u; // clears the repaint square
                    // Label width is its text plus 16·u; with no label, the rule spans the full
                    // width.
                    double label = _earlier.Length > 0 ? TextW(_earlier, UiBold, MonoSize) + 16 * _u : 0;
                    if (label > 0) runs.Add(Run(0, y, label, ch, _earlier, UiBold, MonoSize, Ncol(Nc.Title)));
                    runs.Add(new NewsRun { X = label, Y = y, W = w - label, H = ch, Rule = true, Fg = Ncol(Nc.Rule) });
                    y += ch + 12 * _u;
                }
                else y += 12 * _u;

                if (it.Date.Length > 0)
                {
                    runs.Add(Run(0, y + 3 * _u, 0, ch, it.Date, UiBold, MonoSize, Ncol(Nc.Date)));
                    // In gutter mode the date sits beside the title, 3·u lower, without advancing
                    // y.
                    if (gutter == 0) y += ch + 2 * _u;
                }
                Flow(runs, UiBold, MonoSize, it.Title, gutter, w - gutter, ref y, Ncol(Nc.Head));
                Flow(runs, Ui, MonoSize, it.Text, gutter, w - gutter, ref y, Ncol(Nc.Text));
            }

            // Stores the runs, total height, and the width and scale they were laid out for.
            _newsRuns = runs;
            _newsH = y;
            _newsLaidW = w;
            _newsLaidU = _u;
        }

        Color Ncol(Nc i) => C(_nc[(int)i]);

        /// <summary>
        /// Paints one run offset by (x, y), once per frame. Rule runs draw a line through their
        /// middle; others draw an optional background, then link, pre-shaped, pulse or sweep text.
        /// </summary>
        void DrawNewsRun(DrawingContext dc, NewsRun r, double x, double y)
        {
            if (r.Rule)
            {
                dc.DrawRectangle(B(WithA(r.Fg, 200)), null, new Rect(x + r.X, y + r.Y + r.H / 2, Math.Max(r.W, 0), Math.Max(1 * _u, 1)));
                return;
            }

            // Fx 3 blinks the background: it is skipped in every odd 500-unit phase of Now, while
            // the text stays.
            if (r.Bg != None && !(r.Fx == 3 && (long)(Now / 500) % 2 == 1))   // blink: off phase = cells erased or leaded blank
            {
                dc.DrawRectangle(B(C(r.Bg)), null, new Rect(x + r.X, y + r.Y + 1 * _u, r.W, r.H - 2 * _u));
            }

            double cy = y + r.Y + 3 * _u;
            if (r.Url != null)
            {
                Rect link = new Rect(x + r.X, y + r.Y, r.LinkW, r.H);
                bool hover = link.Contains(_mouse);
                // Each drawn link records its hit box here, which is what LinkAt searches.
                _linkHits.Add((link, r.Url!));
                Color lc = hover ? Mix(r.Fg, Colors.White, 0.45) : r.Fg;
                FormattedText ft = r.Ft ?? Text(r.Text, r.Face, r.Size, r.Fg);
                // The underline sits 1.5·u below the baseline: a 1/_dpi hairline at alpha 0x99
                // normally, a thicker, lighter line on hover.
                double ly = cy + ft.Baseline + 1.5 * _u;
                dc.DrawRectangle(B(hover ? lc : WithA(r.Fg, 0x99)), null, new Rect(link.X, ly, r.LinkW, hover ? Math.Max(1.5 * _u, 1) : 1 / _dpi));
                // On hover the URL part is redrawn in the lightened colour and any text after it
                // in Fg, then the method returns, so a hovered run skips its effect.
                if (hover)
                {
                    dc.DrawText(Text(r.Url, r.Face, r.Size, lc), new Point(link.X, cy));
                    if (r.Text.Length > r.Url.Length) dc.DrawText(Text(r.Text[r.Url.Length..], r.Face, r.Size, r.Fg), new Point(link.X + r.LinkW, cy));
                    return;
                }
            }
            // Pre-shaped runs, which are all runs except Fx 1 and 2, draw as they are.
            if (r.Ft != null)
            {
                dc.DrawText(r.Ft, new Point(x + r.X, cy));
                return;
            }

            // Pulse mixes between a colour halfway to the panel fill and full colour: a is 0.5
            // where the sine is 0 and 1 at its peak.
            if (r.Fx == 2)   // pulse between faded and full colour
            {
                double a = 0.5 + 0.5 * Math.Sin((Now / 1000.0) * 3.6);
                dc.DrawText(Text(r.Text, r.Face, r.Size, Mix(Mix(r.Fg, Ncol(Nc.PanelBg), 0.5), r.Fg, a)), new Point(x + r.X, cy));
                return;
            }

            // Sweep: a highlight that travels across the run, glyph by glyph.
            double sx = Now / 1400 % 1.8 * (r.W + 60 * _u) - KeyW * _u;
            double lx = x + r.X;
            // Glyphs are drawn one rune at a time so surrogate pairs stay whole; each is whitened
            // by up to 85% as its centre nears sx, fading to none at StatH·u away.
            foreach (Rune rune in r.Text.EnumerateRunes())
            {
                string ch = rune.ToString();
                double gw = TextW(ch, r.Face, r.Size);
                double amt = 1 - Math.Clamp(Math.Abs(lx + gw / 2 - (x + r.X) - sx) / (StatH * _u), 0, 1);
                dc.DrawText(Text(ch, r.Face, r.Size, Mix(r.Fg, Colors.White, amt * 0.85)), new Point(lx, cy));
                lx += gw;
            }
        }
    }
}
