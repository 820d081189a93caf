using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TERMinator.Windows.Controls
{
    public sealed partial class RainwireMenu : Grid
    {
        // ── Drawing ────────────────────────────────────────────────────────────────

        // The box, the title on or inside its top edge, and the Esc hint on its bottom border.
        // Where text sits on the border, a strip in the box colour breaks the border behind it.
        private void DrawBox(DrawingContext dc)
        {
            Panel(dc, _box, Mcol(Mc.MenuBg), Mcol(Mc.MenuBorder), 1);
            var fill = B(WithA(Mcol(Mc.MenuBg), Alpha));
            // The strip that breaks the border grows with the border width and is never thinner
            // than 4 units. A border of 1.5 gives 4 and a border of 3 gives 5.5, both times _u.
            double bh = Math.Max(4.0, 4.0 + (_st.Border - 1.5)) * _u;

            if(_head.Title.Length > 0 && _st.Title == 0)
            {
                // Title on the top border, the border broken where the text goes
                var tx = Text(_head.Title, UiBold, 17, Mcol(Mc.PanelTitle));
                double tx0 = _box.X + Gap * _u;
                if(_st.Border > 0)
                    dc.DrawRectangle(fill, null, new Rect(tx0 - 8 * _u, _box.Y - bh / 2, tx.Width + 16 * _u, bh));
                dc.DrawText(tx, new Point(tx0, _box.Y - tx.Height / 2));
            }
            else if(_head.Title.Length > 0 && _st.Title == 1)
            {
                // Title inside the box, at its top left
                var tx = Text(_head.Title, UiBold, 17, Mcol(Mc.PanelTitle));
                dc.DrawText(tx, new Point(_box.X + (MenuPad + 4) * _u, _box.Y + (MenuPad - 2) * _u));
            }

            // The Esc hint on the bottom border, unless the header hides it.
            if((_head.Flags & 4) == 0) // FLAG_ESCAPE_INVISIBLE
            {
                var txt = Text("Esc Back", Ui, 13, Mcol(Mc.Dim));
                double x = _box.Right - txt.Width - Gap * _u;
                if(_st.Border > 0)
                    dc.DrawRectangle(fill, null, new Rect(x - 6 * _u, _box.Bottom - bh / 2, txt.Width + 12 * _u, bh));
                dc.DrawText(txt, new Point(x, _box.Bottom - txt.Height / 2));
            }
        }

        // ── Content ────────────────────────────────────────────────────────────────

        // Milliseconds since start-up, the clock the label effects run on.
        private double Now => Environment.TickCount64;

        // Draws an item's label spans, clipped to maxW, each with its own colours and effect.
        private void DrawLabel(DrawingContext d, Item it, double x, Rect row, double maxW, bool sel,
            Color selBg)
        {
            Color def = sel ? Mcol(Mc.SelFg) : (it.Flags & 1) != 0 ? Mcol(Mc.MenuTag) : Mcol(Mc.MenuLabel);
            Color panel = sel ? selBg : Mcol(Mc.MenuBg);
            // A negative width, when the tag and badge leave no room, is clamped to an empty clip.
            d.PushClip(new RectangleGeometry(new Rect(x, row.Y, Math.Max(maxW, 0), row.Height)));
            double x0 = x;
            foreach(var sp in it.Spans)
            {
                if(x >= x0 + maxW) break; // past the clip: nothing more shows
                Color fg = def;
                if(sp.Fg != None)
                {
                    fg = C(sp.Fg);
                    // A colour too close to the selection's brightness falls back to the default,
                    // so the text never vanishes on the band.
                    if(sel && Math.Abs(Luma(fg) - Luma(selBg)) < 60) fg = def;
                }
                double w = TextW(sp.Text, LabelFace, LabelSize);
                // In the blinking effect the background shows for half a second, then hides for
                // half a second, so the cycle is 1 s. A selected row never draws span backgrounds,
                // so they cannot cover the band.
                if(!sel && sp.Bg != None && !(sp.Fx == 3 && (long)(Now / 500) % 2 == 1)) // 3: blinking background
                    d.DrawRectangle(B(C(sp.Bg)), null, new Rect(x, row.Y + 3 * _u, w, row.Height - 6 * _u));
                if(sp.Fx == 2) // pulse: fades toward the panel colour and back
                {
                    // pt runs from 0 to 1 and back about every 1.75 s (2π / 3.6). At pt = 0 the
                    // colour sits halfway between the span colour and the panel, and at pt = 1 it
                    // is the full span colour.
                    double pt = 0.5 + 0.5 * Math.Sin(Now / 1000 * 3.6);
                    fg = Mix(Mix(fg, panel, 0.5), fg, pt);
                }
                if(sp.Fx == 1) // a highlight sweeps across the label, character by character
                {
                    // The sweep position repeats every 1400 × 1.8 = 2520 ms. It starts KeyW units
                    // left of the span, so the highlight enters from outside it.
                    double sweep = Now / 1400 % 1.8 * (w + 60 * _u) - KeyW * _u;
                    double spx = x;
                    foreach(var ch in sp.Text.EnumerateRunes())
                    {
                        string cs = ch.ToString();
                        double cw = TextW(cs, LabelFace, LabelSize);
                        // head is 1 where a character's centre meets the sweep and falls to 0 at
                        // StatH units away. The character is mixed toward white by up to 85%.
                        double head = 1 - Math.Clamp(Math.Abs((spx + cw / 2 - x) - sweep) / (StatH * _u), 0, 1);
                        var ct = Text(cs, LabelFace, LabelSize, Mix(fg, Colors.White, head * 0.85));
                        d.DrawText(ct, new Point(spx, MidY(ct, LabelFace, LabelSize, row.Y, row.Height)));
                        // Each character advances by its own measured width, so the swept span
                        // takes the same room as a plain one.
                        spx += cw;
                    }
                }
                else
                {
                    var ft = Text(sp.Text, LabelFace, LabelSize, fg);
                    d.DrawText(ft, new Point(x, MidY(ft, LabelFace, LabelSize, row.Y, row.Height)));
                }
                // Spans are laid end to end. Once x passes the clip width, the check at the top of
                // the loop stops drawing the rest.
                x += w;
            }
            // This pops the clip pushed above. It must stay paired with PushClip, or later drawing
            // would stay clipped.
            d.Pop();
        }

        // One item: the selection band, the key badge, the label and the tag.
        private void DrawItem(DrawingContext dc, int i)
        {
            var it = _items[i];
            // Items without a laid-out box are skipped entirely.
            if(it.Box.IsEmpty || it.Box.Width <= 0) return; // not placed
            var row = it.Box;

            // A text-only row: the label alone, never selected.
            if((it.Flags & 1) != 0)
            {
                if(it.Spans.Length != 0)
                    DrawLabel(dc, it, row.X + 4 * _u, row, row.Width - 8 * _u, false, default);
                return;
            }

            bool sel = i == _sel;
            var grid = _head.Layout == 2; // a grid of cells: a badge over a centered label

            Color selBg = Mcol(Mc.SelBg);
            var r = new Rect(row.X, row.Y + 1 * _u, row.Width, Math.Max(row.Height - 2 * _u, 1));

            // The selected item, in the style's selection look; selBg becomes the colour the
            // label's contrast is checked against.
            if(sel)
            {
                // selAlpha is the alpha of the selection colour, 170 while _waiting. The glow style
                // scales its own alphas by selAlpha / 255, so they dim in the same proportion.
                byte selAlpha = (byte)((_waiting ? 170 : 255));
                double rad = _st.SelRadius * _u;
                switch(_st.Sel)
                {
                    case 1: // an outline
                    {
                        var pn = new Pen(B(WithA(Mcol(Mc.SelBg), selAlpha)), 1.5 * _u); pn.Freeze();
                            dc.DrawRoundedRectangle(null, pn, r, rad, rad);
                        // In the outline and accent-bar styles the label sits on the plain panel,
                        // so its contrast is checked against the menu background.
                        selBg = Mcol(Mc.MenuBg);
                        break;
                    }
                    case 2: // a soft glow behind a translucent fill
                        dc.DrawRoundedRectangle(B(WithA(Mcol(Mc.SelBg), (byte)(55 * selAlpha / 255))), null,
                            new Rect(r.X - 3 * _u, row.Y - 2 * _u, r.Width + 6 * _u, row.Height + 4 * _u),
                            rad + 3 * _u, rad + 3 * _u);
                        dc.DrawRoundedRectangle(B(WithA(Mcol(Mc.SelBg), (byte)(150 * selAlpha / 255))), null, r, rad, rad);
                        // The contrast colour is the panel mixed 150/255 of the way toward the
                        // selection fill, the same alpha the fill is drawn with.
                        selBg = Mix(Mcol(Mc.MenuBg), Mcol(Mc.SelBg), 150.0 / 255);
                        break;
                    case 3: // an accent bar under the row
                        dc.DrawRectangle(
                            B(WithA(Mcol(Mc.SelBg), selAlpha)), null,
                            new Rect(row.X + 8 * _u, row.Bottom - 3 * _u, Math.Max(row.Width - 16 * _u, 0), 2 * _u)
                        );
                        selBg = Mcol(Mc.MenuBg);
                        break;
                    default: // a fill, or a gradient when the header asks for one
                        if((_head.Flags & 1) != 0)
                        {
                            var g = new LinearGradientBrush(WithA(Mcol(Mc.SelBg), selAlpha),
                                WithA(Mcol(Mc.SelBg2), selAlpha), 0);
                            g.Freeze();
                            dc.DrawRectangle(g, null, r);
                            // A gradient band is checked against the midpoint of its two ends.
                            selBg = Mix(Mcol(Mc.SelBg), Mcol(Mc.SelBg2), 0.5);
                        }
                        else
                            dc.DrawRoundedRectangle(B(WithA(Mcol(Mc.SelBg), selAlpha)), null, r, rad, rad);
                        break;
                }
                // The accent-bar style already marks the row along its bottom, so it gets no left
                // marker.
                if(_st.Marker && _st.Sel != 3)
                    dc.DrawRectangle(B(Mcol(Mc.SelMarker)), null, new Rect(r.X, r.Y, 3 * _u, r.Height)); // the accent bar on the left edge
            }
            else if(grid) // a rule around an idle grid cell
            {
                var pn = new Pen(B(WithA(Mcol(Mc.MenuBorder), 200)), 1 * _u); pn.Freeze();
                dc.DrawRoundedRectangle(null, pn, row, 5 * _u, 5 * _u);
            }

            // The key glyph and its colour; the header may ask for bracketed keys.
            string charS = it.Key > 0 && it.Key <= 0x10FFFF ? char.ConvertFromUtf32(it.Key) : "";
            Color fg = sel
                ? it.KeyFg != None ? Colors.White : Mcol(Mc.SelKey)
                : it.KeyFg != None ? C(it.KeyFg) : Mcol(Mc.MenuKey);
            // Header flag 2 wraps keys in brackets. It also widens the label offset below by 10
            // units for the key styles that draw brackets.
            bool challenge = (_head.Flags & 2) != 0;

            if(grid)
            {
                // The badge centered at the top: a pill behind the key, or the key as text;
                // style 4 draws no key.
                if(_st.Key == 3)
                {
                    // The pill text is near-black on a light badge colour (luma above 140) and
                    // white otherwise.
                    var hint = Text(charS, UiBold, MonoSize, Luma(fg) > 140
                        ? Color.FromRgb(16, 16, 16) : Colors.White);
                    double w = hint.Width + MarkW * _u;
                    double mh = hint.Height + 4 * _u;
                    dc.DrawRoundedRectangle(B(fg), null,
                        new Rect(row.X + (row.Width - w) / 2, row.Y + 4 * _u, w, mh), mh / 2, mh / 2);
                        dc.DrawText(hint, new Point(row.X + (row.Width - hint.Width) / 2, row.Y + 6 * _u));
                }
                else if(_st.Key != 4)
                {
                    var hint = Text(challenge ? "[" + charS + "]" : charS, UiBold, MonoSize, fg);
                    dc.DrawText(hint, new Point(row.X + (row.Width - hint.Width) / 2, row.Y + 6 * _u));
                }

                // The label under the centered badge; the tag at the bottom
                double lw = LabelW(it);
                double mw = row.Width - 12 * _u;
                // The label is centred when it fits, and otherwise starts 6 units in and is
                // clipped to the cell width less 12.
                DrawLabel(dc, it, row.X + (row.Width - Math.Min(lw, mw)) / 2,
                    new Rect(row.X, row.Y + row.Height / 2 - 12 * _u, row.Width, 26 * _u), mw, sel, selBg);
                if(it.Tag.Length > 0)
                {
                    var tg = Text(it.Tag, Ui, 11, sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuTag));
                    dc.DrawText(tg, new Point(row.X + (row.Width - tg.Width) / 2, row.Bottom - Gap * _u));
                }
                return;
            }

            // The classic row: the badge, a thin gap, the label, a tag before the right wall.
            double tx = row.X + 10 * _u;
            var parts = challenge
                ? new (string t, Color c)[] { ("[", sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuBracket)), (charS, fg), ("]", sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuBracket)) }
                : new (string t, Color c)[] { (charS, fg) };
            double kw = parts.Sum(p => TextW(p.t, LabelFace, LabelSize));
            // The key background is drawn only for unselected rows and the plain key styles. The
            // pill and hidden-key styles draw no background of their own here.
            if(!sel && it.KeyBg != None && _st.Key < 3) // the key's own background
                dc.DrawRectangle(B(C(it.KeyBg)), null,
                    new Rect(tx - 2 * _u, row.Y + 3 * _u, kw + 4 * _u, row.Height - 6 * _u));
            if(_st.Key == 3) // a pill behind the key glyph
            {
                var hint = Text(charS, LabelFace, LabelSize, Luma(fg) > 140 ? Color.FromRgb(16, 16, 16) : Colors.White);
                double w = hint.Width + 12 * _u;
                double mh = Math.Max(row.Height - 8 * _u, 1);
                dc.DrawRoundedRectangle(B(fg), null,
                    new Rect(tx - 4 * _u, row.Y + 4 * _u, w, mh), mh / 2, mh / 2);
                dc.DrawText(hint, new Point(tx + 2 * _u, MidY(hint, LabelFace, LabelSize, row.Y, row.Height)));
            }
            else if(_st.Key != 4) // the plain or bracketed key
            {
                foreach(var (t, c) in parts)
                {
                    var ft = Text(t, LabelFace, LabelSize, c);
                    dc.DrawText(ft, new Point(tx, MidY(ft, LabelFace, LabelSize, row.Y, row.Height)));
                    tx += ft.WidthIncludingTrailingWhitespace;
                }
            }

            // The label starts at a fixed column set by KeyWs rather than after the measured key,
            // so labels line up from row to row.
            double label0 = row.X + (KeyWs + 12 + (challenge && _st.Key < 3 ? 10 : 0)) * _u;
            double tagW = TagW(it);
            // The label is clipped to the space left before the tag and a 6-unit gap.
            DrawLabel(dc, it, label0, row, row.Width - (label0 - row.X) - tagW - 6 * _u, sel, selBg);
            if(tagW > 0)
            {
                var tg = Text(it.Tag, Ui, MonoSize, sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuTag));
                dc.DrawText(tg, new Point(row.Right - 8 * _u - tg.Width, MidY(tg, Ui, MonoSize, row.Y, row.Height)));
            }
        }

        private static Color WithA(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        // ── Charts ─────────────────────────────────────────────────────────────────

        private Color Xcol(Xc i) => C(_xc[(int)i]);

        // Rounds a scale maximum up to 1, 2, 2.5, 5 or 10 times a power of ten.
        private static double NiceF(double v)
        {
            // A zero, negative or all-empty scale maximum becomes 1, so the gridline values and
            // every v / top division stay finite.
            if(v <= 0) return 1;
            // The scale is split into a power of ten p and a mantissa m in (1, 10]. For v = 340, p
            // = 100 and m = 3.4, which rounds up to 5, giving 500. For v = 0.07, p = 0.01 and m =
            // 7, giving 10 × 0.01 = 0.1.
            double p = Math.Pow(10, Math.Floor(Math.Log10(v)));
            double m = v / p;
            double f = m <= 1 ? 1 : m <= 2 ? 2 : m <= 2.5 ? 2.5 : m <= 5 ? 5 : 10;
            return f * p;
        }

        // A short scale number: thousands as "k" from 10000 on, one decimal when not whole.
        private static string NumStr(double v)
        {
            // The cut-offs use the magnitude, so negative values are shortened the same way as
            // positive ones.
            double a = Math.Abs(v);
            // 150000 prints as "150k" and 12345 as "12.3k". 9999 stays "9999" and 2.5 prints as
            // "2.5".
            if(a >= 100000) return (v / 1000).ToString("0", CultureInfo.InvariantCulture) + "k";
            if(a >= 10000) return (v / 1000).ToString("0.0", CultureInfo.InvariantCulture) + "k";
            if(v != Math.Floor(v)) return v.ToString("0.0", CultureInfo.InvariantCulture);
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        // A round-capped, round-joined pen for chart lines.
        private Pen ChartPen(Color c, double width)
        {
            var p = new Pen(B(c), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            p.Freeze();
            return p;
        }

        private (FormattedText, double) Small(string s, Color c)
        {
            var t = Text(s, Ui, 11, c);
            return (t, t.WidthIncludingTrailingWhitespace);
        }

        // A small panel by the pointer: a title line over lines with coloured marks, kept inside
        // the w by h area.
        private void Tooltip(DrawingContext dc, double w, double h, params (string, Color?)[] lines)
        {
            double u = _u, lh = FontH(Ui, 11) + 3 * u;
            double tw = 0;
            // Rows with a colour mark reserve MarkW more width.
            foreach(var (t, m) in lines) tw = Math.Max(tw, TextW(t, Ui, 11) + (m != null ? MarkW * u : 0));
            double tip = tw + 16 * u, tiph = lines.Length * lh + 10 * u;
            double tx = _mouse.X + 14 * u, ty = _mouse.Y + 10 * u;
            // The tip opens to the right and below the pointer, flipping left or up when it would
            // cross a 4-unit margin from the area's edge.
            if(tx + tip > w - 4 * u) tx = _mouse.X - tip - 10 * u;
            if(ty + tiph > h - 4 * u) ty = _mouse.Y - tiph - 6 * u;
            const double rad = 6;
            dc.DrawRoundedRectangle(B(Color.FromArgb(90, 0, 0, 0)), null, // shadow
                new Rect(tx + 2 * u, ty + 3 * u, tip, tiph), rad * u, rad * u);
            var pen = new Pen(B(Xcol(Xc.Border)), 1 * u); pen.Freeze();
            dc.DrawRoundedRectangle(B(WithA(Mix(Xcol(Xc.PanelBg), Colors.Black, 60.0 / 255), 245)), pen,
                new Rect(tx, ty, tip, tiph), rad*u, rad*u);
            for(int t = 0; t < lines.Length; t++)
            {
                double lx = tx + 8 * u, ly = ty + 5 * u + t * lh;
                if(lines[t].Item2 is Color m)
                {
                    dc.DrawRoundedRectangle(B(m), null, new Rect(lx, ly + lh / 2 - 5 * u, 8 * u, 8 * u), 2 * u, 2 * u);
                    lx += MarkW * u;
                }
                dc.DrawText(Text(lines[t].Item1, Ui, 11, t == 0 ? Xcol(Xc.Accent) : Xcol(Xc.Text)),
                    new Point(lx, ly));
            }
        }

        // A vertical chart: a scale at the left rounded up from the largest value, gridlines,
        // then per label grouped or stacked bars, or lines with a faint fill per series; the
        // labels along the bottom, a legend for several series, and a tooltip for the column
        // under the pointer.
        private void ChartVertical(DrawingContext dc, Chart c, double x, double y, double w, double h,
            double ww, double wh)
        {
            int n = c.Labels.Length;
            if(n <= 0) return;
            double u = _u;
            bool stack = c.Kind == 1, line = c.Kind == 3;
            double top = c.Max;
            // A positive Max is used as given. Otherwise the scale comes from the data: stacked
            // charts use each label's total, other kinds the largest single value.
            if(top <= 0)
                for(int p = 0; p < n; p++)
                {
                    double v = stack ? c.Total(p) : 0;
                    if(!stack) for(int s = 0; s < c.Series.Count; s++) v = Math.Max(v, c.V(s, p));
                    top = Math.Max(top, v);
                }
            // The axis top is always a rounded value, so the five gridlines at quarters fall on
            // short numbers. A top of 500 gives 0, 125, 250, 375 and 500.
            top = NiceF(top);

            double labW = TextW(NumStr(top), Ui, 11) + 10 * u;
            double labH = FontH(Ui, 11) + 6 * u, legH = c.Series.Count > 1 ? FontH(Ui, MonoSize) + 10 * u : 0;
            double px = x + labW;
            double pw = w - labW, ph1 = y + 6 * u;
            double ph = h - labH - 6 * u - legH;
            // Charts without at least 20 units of plot width and height draw nothing.
            if(pw < 20 * u || ph < 20 * u) return;
            for(int g = 0; g <= 4; g++) // gridlines with their scale values
            {
                double gy = ph1 + ph - ph * g / 4.0;
                // The baseline gridline is drawn stronger (alpha 160) than the others (50).
                dc.DrawRectangle(B(WithA(Xcol(Xc.Grid), g == 0 ? (byte)160 : (byte)50)), null,
                    new Rect(px, gy, pw, Math.Max(1 * u, 1)));
                var (lt, ww2) = Small(NumStr(top * g / 4.0), Xcol(Xc.Accent));
                dc.DrawText(lt, new Point(px - 6 * u - ww2, gy - lt.Height / 2));
            }

            double slot = pw / n, bw = Math.Max(slot * 0.72, 1);
            // Hover covers the plot and the label strip below it. The clamp keeps a pointer on the
            // far right edge within the last column.
            int hi = new Rect(px, ph1, pw, ph + labH).Contains(_mouse) ? Math.Clamp((int)((_mouse.X - px) / slot), 0, n - 1) : -1;
            if(hi >= 0) dc.DrawRectangle(B(WithA(Xcol(Xc.Text), 18)), null, new Rect(px + hi * slot, ph1, slot, ph)); // ~7%

            if(line)
            {
                for(int s = 0; s < c.Series.Count; s++)
                {
                    var (col, _, _) = c.Series[s];
                    var pts = Enumerable.Range(0, n)
                        .Select(i => new Point(px + slot * (i + 0.5), ph1 + ph - ph * Math.Clamp(c.V(s, i) / top, 0, 1)))
                        .ToArray();
                    var fill = new StreamGeometry();
                    using(var fc = fill.Open())
                    {
                        // The fill is a closed figure from the baseline up through every point and
                        // back down, so it shades the area under the line.
                        fc.BeginFigure(new Point(pts[0].X, ph1 + ph), true, true);
                        foreach(var pt in pts) fc.LineTo(pt, false, false);
                        fc.LineTo(new Point(pts[^1].X, ph1 + ph), false, false);
                    }
                    fill.Freeze();
                    dc.DrawGeometry(B(WithA(col, 40)), null, fill);
                    var strk = new StreamGeometry();
                    using(var sc = strk.Open())
                    {
                        sc.BeginFigure(pts[0], false, false);
                        for(int q = 1; q < pts.Length; q++) sc.LineTo(pts[q], true, true);
                    }
                    strk.Freeze();
                    dc.DrawGeometry(null, ChartPen(col, 2.2 * u), strk);
                    for(int i = 0; i < n; i++)
                        if(slot >= 10 * u || i == hi)
                        {
                            double pr = (i == hi ? 4.5 : 2.5) * u;
                            dc.DrawEllipse(B(col), null, pts[i], pr, pr); // a vertex where there is room, and the pointer's
                        }
                }
            }
            else
                for(int i = 0; i < n; i++)
                {
                    double bx = px + slot * i + (slot - bw) / 2, baseY = ph1 + ph;
                    // The hovered column is drawn at alpha 255 and the rest at 220.
                    byte now = i == hi ? (byte)255 : (byte)220;
                    for(int s = 0; s < c.Series.Count; s++)
                    {
                        // Values are clamped to the scale, so a value above a given Max fills the
                        // plot and a negative one draws at zero height.
                        double v = c.V(s, i), bh = ph * Math.Clamp(v / top, 0, 1);
                        var col = WithA(c.Series[s].Item1, now);
                        if(!stack && c.Series.Count > 1) // grouped bars: one per series side by side
                        {
                            // Grouped bars split the bar width evenly and leave a 1-unit gap. They
                            // are only rounded when each is wider than 6 units.
                            double sw = bw / c.Series.Count, rx = sw > 6 * u ? 2 * u : 0;
                            dc.DrawRoundedRectangle(B(col), null,
                                new Rect(bx + s * sw, baseY - bh, Math.Max(sw - 1 * u, 0.5), bh), rx, rx);
                        }
                        else
                        {
                            // Zero-height segments are skipped so they don't add a rounded cap or
                            // move the stack.
                            if(bh <= 0) continue;
                            bool isTop = true;
                            // In a stack, only the highest segment with a value gets the rounded
                            // top. A single series is always the top.
                            for(int s2 = s + 1; s2 < c.Series.Count && stack; s2++)
                                if(c.V(s2, i) > 0) isTop = false;
                            var r = new Rect(bx, baseY - bh, bw, bh);
                            if(isTop && bw > 6 * u) // a rounded top: radius 3, but never past half its height
                            {
                                double rr = Math.Min(3 * u, bh / 2);
                                dc.DrawRoundedRectangle(B(col), null, r, rr, rr);
                                // This squares the lower corners by overdrawing everything below
                                // the rounding radius.
                                if(bh > rr) dc.DrawRectangle(B(col), null, new Rect(bx, baseY - bh + rr, bw, bh - rr));
                            }
                            else dc.DrawRectangle(B(col), null, r);
                            // Each stacked segment starts where the previous one ended.
                            if(stack) baseY -= bh;
                        }
                    }
                }

            // The labels, skipping some so they don't overlap.
            double longest = c.Labels.Max(l => TextW(l, Ui, 11));
            int every = Math.Max(c.Every, 1);
            while(every < n && slot * every < longest + 8 * u) every++;
            for(int i = 0; i < n; i += every)
            {
                var (t, lw) = Small(c.Labels[i], Xcol(Xc.Dim));
                dc.DrawText(t, new Point(px + slot * (i + 0.5) - lw / 2, ph1 + ph + 4 * u));
            }

            // The legend: a swatch and a name per series, centered under the chart.
            if(legH > 0)
            {
                double lw = c.Series.Sum(sr => TextW(sr.Item2, Ui, MonoSize) + 34 * u);
                double lx = px + (pw - lw) / 2, ly = ph1 + ph + labH + 6 * u;
                foreach(var (col, nm, _) in c.Series)
                {
                    dc.DrawRoundedRectangle(B(col), null, new Rect(lx, ly + FontH(Ui, MonoSize) / 2 - 5 * u, 10 * u, 10 * u), 2 * u, 2 * u);
                    var t = Text(nm, Ui, MonoSize, Xcol(Xc.Text));
                    dc.DrawText(t, new Point(lx + 16 * u, ly));
                    lx += 16 * u + t.WidthIncludingTrailingWhitespace + Gap * u;
                }
            }

            if(hi >= 0)
            {
                var tip = new List<(string, Color?)> { (c.Labels[hi], null) };
                // The tooltip lists at most 8 series. Stacked charts with several series add a
                // total line with no mark.
                for(int s = 0; s < c.Series.Count && s < 8; s++)
                {
                    var (col, nm, _) = c.Series[s];
                    // The ": " separator is omitted for unnamed series.
                    tip.Add(($"{nm}{(nm.Length > 0 ? ": " : "")}{NumStr(c.V(s, hi))} {c.Unit}", col));
                }
                if(stack && c.Series.Count > 1) tip.Add((NumStr(c.Total(hi)) + " " + c.Unit, null));
                Tooltip(dc, ww, wh, tip.ToArray());
            }
        }

    }
}
