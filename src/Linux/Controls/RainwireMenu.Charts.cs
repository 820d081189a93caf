/*
 * Draws two menu screens: a centred input form with text and radio rows, and a picture screen with
 * tabs, header lines, foot notes and either a chart or a bitmap in the space left over. Both paths
 * clear and refill their hit lists (_formHits, _tabHits) on every paint, so pointer handling sees
 * only the rectangles of the last frame. Chart drawing dispatches on the chart kind. Gauge and
 * spark kinds are drawn inline, and horizontal bars, heat and share go to their own methods. Any
 * other kind falls through to a vertical plot with a rounded axis, thinned labels, a legend and a
 * hover tooltip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls
{
    public sealed partial class RainwireMenu
    {
        /// <summary>
        /// Sizes the form box from the fields and fonts, paints the panel, then each row, then the
        /// error and hint footer. Clearing _formHits first means a row from an earlier, larger or
        /// moved form can no longer be hit.
        /// </summary>
        private void DrawForm(DrawingContext dc, double W, double H, double top)
        {
            _formHits.Clear();
            if (_fields.Count == 0) { return; }

            // The label column starts as the widest bold label and is then capped to 40% of the
            // box width.
            double label = _fields.Max(f => TextW(f.Label, UiBold, 13));
            // Box width is 62% of W, kept between 440*_u and W-40*_u, and the Math.Max keeps the
            // upper bound from falling below the lower one, which Math.Clamp would reject. With
            // _u=1: W=1000 gives 620, W=600 gives 440, and W=400 also gives 440, wider than the
            // window.
            double cap = Math.Clamp(W * 0.62, 440 * _u, Math.Max(W - 40 * _u, 440 * _u));
            double pad = (_st.Padding + 6) * _u;
            label = Math.Min(label, cap * 0.40);
            double lineH = LineH(Ui, 13);
            // The footer always reserves one line for the hint, plus a second line when _ferr is
            // non-empty.
            double footH = (_ferr.Length > 0 ? lineH + 6 * _u : 0) + lineH + 12 * _u;
            // Rows are 36*_u apart, and the title-bar height is added only in TitleBar style,
            // matching the y advance further down.
            double rows = _fields.Count * 36 * _u + 2 * pad + footH
                + (_st.Title == Rw.TitleBar ? LineH(UiBold, 17) + 10 * _u : 0);

            double sbAvail = H - (StatusH + 8) * _u;
            double gap = HdrGap * _u;
            double bx = (W - cap) / 2 + W * _st.X / 100.0;
            // The default centres the box in the band between the header gap and the status bar.
            double by = top + gap + (sbAvail - top - gap - rows) / 2;
            // The order matters: alignment first, then the percentage Y offset, then a push up so
            // the box clears the status bar, then a push down below the header only when the box
            // still fits there.
            if (_st.VAlign == Rw.VTop) { by = top + gap; } else if (_st.VAlign == Rw.VBottom) { by = sbAvail - rows; }  // top/bottom align
            by += H * _st.Y / 100.0;
            if (by + rows > sbAvail) { by = sbAvail - rows; }
            if (by < top + gap && sbAvail - rows >= top + gap) { by = top + gap; }
            if (by < 4 * _u) { by = 4 * _u; }                            // ceiling last, so the box top stays on-screen
            // Height is floored at 1 so the rectangle is never empty.
            var box = new Rect(bx, by, cap, Math.Max(rows, 1));
            double radius = _st.Radius * _u;
            Color panel = Fcol(Fc.FormBg);
            Panel(dc, box, panel, Fcol(Fc.Border), radius);
            double y = by + pad;

            // In TitleText style the title straddles the top edge. When the border has thickness,
            // a panel-coloured strip is painted first so the border line is cut behind the text.
            if (_head.Title.Length > 0 && _st.Title == Rw.TitleText)
            {
                var t = Text(_head.Title, UiBold, 17, Fcol(Fc.Title));
                double tx = bx + Gap * _u, tp = _st.Border * _u;
                if (tp > 0) { dc.DrawRectangle(B(WithA(panel, BoxA)), null, new Rect(tx - 8 * _u, by - 2 * _u - tp / 2, t.Width + 16 * _u, 4 * _u + tp)); }
                dc.DrawText(t, new Point(tx, by - t.Height / 2));
            }
            else if (_head.Title.Length > 0 && _st.Title == Rw.TitleBar)
            {
                // In TitleBar style the title sits inside the box, and y moves down by the same
                // amount that rows reserved for it.
                dc.DrawText(Text(_head.Title, UiBold, 17, Fcol(Fc.Title)), new Point(bx + pad, y - 4 * _u));
                y += LineH(UiBold, 17) + 10 * _u;
            }

            // fx is the label column, and mx is where controls start, one Gap after the capped
            // label width.
            double fx = bx + pad, mx = fx + label + Gap * _u;
            double mw = Math.Max(bx + cap - pad - mx, 1);
            // The caret stays solid for 600ms after _caretAt, then blinks on the Now/530 parity.
            bool caretOn = (DateTime.UtcNow - _caretAt).TotalMilliseconds < 600 || (long)(Now / 530.0) % 2 == 0;  // hold-visible 600ms after a keystroke, then 530ms cycle

            for (int r = 0; r < _fields.Count; r++)
            {
                FField f = _fields[r];
                bool active = r == _fact;
                double ry = y + r * 36 * _u, rh = 28 * _u;
                // Labels are fitted to the capped label width, so long labels are shortened rather
                // than pushing the controls right.
                var tl = Fit(f.Label, UiBold, 13, active ? Fcol(Fc.LabelOn) : Fcol(Fc.Label), label);
                dc.DrawText(tl, new Point(fx, ry + (rh - tl.Height) / 2));

                if (f.Choice)                                            // a radio row
                {
                    double cx = mx;
                    // ChoiceIndex picks the highlighted chip, and every other choice gets an
                    // outline.
                    int cur0 = ChoiceIndex(f);
                    for (int c = 0; c < f.Choices.Length; c++)
                    {
                        double ow = TextW(f.Choices[c], Ui, 13) + 22 * _u;
                        if (cx + ow > mx + mw) { break; }                // too many choices for the column — they just don't render, no fallback
                        var oc = new Rect(cx, ry + 2 * _u, ow, Math.Max(rh - 4 * _u, 1));
                        if (c == cur0)                                   // the one you're on: a reverse-video chip
                        {
                            dc.DrawRectangle(B(Fcol(Fc.Marker)), null, oc, oc.Height / 2, oc.Height / 2);
                        }
                        else                                             // the rest: a thin outline
                        {
                            dc.DrawRectangle(null, new Pen(B(WithA(active ? Fcol(Fc.LabelOn) : Fcol(Fc.Label), 140)), 1 * _u), oc, oc.Height / 2, oc.Height / 2);
                        }
                        // Chip text is near-black when the marker's Luma is above 140 and white
                        // otherwise, so the label reads on the filled chip.
                        Color co = c == cur0 ? Luma(Fcol(Fc.Marker)) > 140 ? Color.FromRgb(16, 16, 16) : Colors.White
                                             : Fcol(Fc.Label);
                        var ol = Text(f.Choices[c], Ui, 13, co);
                        dc.DrawText(ol, new Point(cx + (ow - ol.Width) / 2, oc.Y + (oc.Height - ol.Height) / 2));
                        // Choice hits store the row and the choice index, with 0 as the last
                        // value.
                        _formHits.Add((new Rect(cx, ry, ow, rh), r, c, 0));
                        cx += ow + 8 * _u;
                    }
                    if (active)
                    {
                        // The active choice row gets a short marker bar just left of the control
                        // column.
                        dc.DrawRectangle(B(Fcol(Fc.Marker)), null, new Rect(mx - 10 * _u, ry + 4 * _u, 3 * _u, Math.Max(rh - 8 * _u, 1)));
                    }
                }
                else
                {
                    var ctrl = new Rect(mx, ry, mw, rh);
                    // Inactive fields use FieldBg at alpha 150, and the active field uses
                    // FieldBgOn.
                    dc.DrawRectangle(B(active ? Fcol(Fc.FieldBgOn) : WithA(Fcol(Fc.FieldBg), 150)), null, ctrl, _st.SelRadius * _u, _st.SelRadius * _u);
                    if (active && _st.Marker)
                    {
                        dc.DrawRectangle(B(Fcol(Fc.Marker)), null, new Rect(mx, ry, 3 * _u, rh));
                    }
                    // Secret fields show one bullet per Chars count, both for the whole value and
                    // for the prefix before f.Cur. f.Cur must lie within 0..Value.Length or the
                    // slice throws.
                    string shown = f.Secret ? new string('•', Chars(f.Value)) : f.Value;
                    string cut = f.Secret ? new string('•', Chars(f.Value[..f.Cur])) : f.Value[..f.Cur];
                    // w is the width of the text before the caret. When it passes tw-4*_u the text
                    // shifts left by the excess, so the caret sits near the right edge. Example:
                    // tw=200 and w=250 give scroll=54, putting the caret at tx2+196.
                    double tx2 = mx + 10 * _u, tw = mw - 20 * _u, w = TextW(cut, Ui, 13), scroll = w > tw - 4 * _u ? w - (tw - 4 * _u) : 0;
                    var ft = Text(shown, Ui, 13, Fcol(Fc.FieldText));
                    // The clip keeps scrolled-off text from drawing over the label or past the
                    // field.
                    using (dc.PushClip(new Rect(tx2, ry, Math.Max(tw, 0), rh)))
                    {
                        dc.DrawText(ft, new Point(tx2 - scroll, ry + (rh - ft.Height) / 2));
                    }
                    if (active && caretOn)
                    {
                        dc.DrawRectangle(B(Fcol(Fc.Marker)), null, new Rect(tx2 - scroll + w, ry + 6 * _u, 2 * _u, Math.Max(rh - 12 * _u, 1)));
                    }
                    // Text rows record -1 as their choice index and the scrolled text origin as
                    // the last value.
                    _formHits.Add((ctrl, r, -1, tx2 - scroll));
                }
            }

            // The footer starts just below the last row, using the same 36*_u pitch as the rows.
            double fy = y + _fields.Count * 36 * _u + 4 * _u;
            if (_ferr.Length > 0)
            {
                dc.DrawText(Fit(_ferr, Ui, 13, Fcol(Fc.Error), cap - 2 * pad), new Point(fx, fy));
                fy += lineH + 6 * _u;
            }
            // The active field's own Help wins over the form-wide _fhint. The _fact bound check
            // covers an active index past the end.
            var hint = _fact < _fields.Count && _fields[_fact].Help.Length > 0 ? _fields[_fact].Help : _fhint;
            if (hint.Length > 0)
            {
                dc.DrawText(Fit(hint, Ui, 13, Fcol(Fc.Hint), cap - 2 * pad), new Point(fx, fy));
            }

            // While FadeIn is below 1, a panel-coloured veil covers the whole box. Example: 0.25
            // gives alpha 191, so the content shows through more as the value rises.
            double an = FadeIn();
            if (an < 1)
            {
                dc.DrawRectangle(B(WithA(panel, (byte)(255 * (1 - an)))), null, box, radius, radius);
            }
        }

        /// <summary>
        /// Xcol indexes _xc by the enum value, so every Xc member needs an entry there.
        /// </summary>
        private Color Xcol(Xc i) => C(_xc[(int)i]);

        /// <summary>
        /// PicLH is the line pitch for header and note lines: the mono line height plus 4*_u.
        /// </summary>
        private double PicLH => LineH(MonoReg, 12) + 4 * _u;

        /// <summary>
        /// Lays out the picture screen top-down (tabs, then header lines) and reserves the notes at
        /// the bottom. It then gives the remaining height to the chart or the image.
        /// </summary>
        private void DrawPicture(DrawingContext dc, double W, double H, double top)
        {
            var panel = Xcol(Xc.PanelBg);
            var area = ScreenPanel(dc, W, H, top, panel, Xcol(Xc.Border), Xcol(Xc.Title), Xcol(Xc.Dim), "", "");
            double x = area.X, y = area.Y, w = area.Width, h = area.Height;
            _tabHits.Clear();

            if (_tabs.Length > 0)
            {
                // HdrGap*_u serves as both the tab height and the padding added to each label's
                // width.
                double tx = x, ty = HdrGap * _u;
                for (int i = 0; i < _tabs.Length; i++)
                {
                    var lab = Text(_tabs[i], UiBold, 13, i == _tab ? Xcol(Xc.TabFg) : Xcol(Xc.Text));
                    double bw = lab.Width + HdrGap * _u;
                    // Tabs stop at the first one that overflows the row, so later tabs get no hit
                    // rectangle.
                    if (tx + bw > x + w) { break; }
                    var btn = new Rect(tx, y, bw, ty);
                    // A selected tab is filled, a hovered tab gets a faint fill, and the rest are
                    // outlined.
                    bool on = i == _tab, hot = btn.Contains(_mouse);
                    if (on)
                    {
                        dc.DrawRectangle(B(Xcol(Xc.TabBg)), null, btn, ty / 2, ty / 2);
                    }
                    else if (hot)
                    {
                        dc.DrawRectangle(B(WithA(Xcol(Xc.TabBg), 70)), null, btn, ty / 2, ty / 2);
                    }
                    else
                    {
                        dc.DrawRectangle(null, new Pen(B(WithA(Xcol(Xc.Border), 160)), 1 * _u), btn, ty / 2, ty / 2);
                    }
                    dc.DrawText(lab, new Point(tx + (bw - lab.Width) / 2, y + (ty - lab.Height) / 2));
                    _tabHits.Add((btn, i));
                    tx += bw + 8 * _u;
                }
                // The tab row and 14*_u of spacing are taken off the top of the remaining area.
                y += ty + 14 * _u;
                h -= ty + 14 * _u;
            }

            double lh = PicLH;
            // Each header line consumes one PicLH from the top.
            foreach (var sp in _heads)
            {
                DrawSLine(dc, MonoReg, 12, sp, x, y, w, lh, Xcol(Xc.Text), panel);
                y += lh;
                h -= lh;
            }
            if (_heads.Length > 0) { y += 10 * _u; h -= 10 * _u; }
            // foot reserves space for all notes plus 10*_u. Notes are placed from the bottom of
            // the remaining area, so they stay pinned to the panel's foot.
            double foot = _notes.Length > 0 ? _notes.Length * lh + 10 * _u : 0;
            for (int i = 0; i < _notes.Length; i++)
            {
                DrawSLine(dc, MonoReg, 12, _notes[i], x, y + h - foot + 10 * _u + i * lh, w, lh, Xcol(Xc.Dim), panel);
            }

            // Chart beats image.
            if (_hasChart && _chart != null) { DrawChart(dc, _chart, x, y, w, h - foot - 6 * _u, W, H); }
            else if (_picImage is not null && h - foot - 6 * _u > 0) { DrawPicImage(dc, x, y, w, h - foot - 6 * _u); }
        }

        /// <summary>
        /// The pattern rejects a null image or a zero-size image before the scale divides by pixel
        /// dimensions.
        /// </summary>
        private void DrawPicImage(DrawingContext dc, double x, double y, double w, double h)
        {
            if (_picImage is not { PixelSize.Width: > 0, PixelSize.Height: > 0 } img) { return; }
            // Aspect-preserving fit, centred. No cover/crop.
            double iw = img.PixelSize.Width, ih = img.PixelSize.Height;
            // The smaller ratio fits the whole image. Example: an 800x400 image in a 400x300 area
            // gets s=0.5 and draws at 400x200, 50 down from the top.
            double s = Math.Min(w / iw, h / ih);
            var r = new Rect(x + (w - iw * s) / 2, y + (h - ih * s) / 2, iw * s, ih * s);
            // With _picSmooth off, interpolation None keeps hard pixel edges when scaling.
            using var render = dc.PushRenderOptions(new RenderOptions
            { BitmapInterpolationMode = _picSmooth ? BitmapInterpolationMode.HighQuality : BitmapInterpolationMode.None });
            dc.DrawImage(img, r);
        }

        /// <summary>
        /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten for axis maxima. For example, 37
        /// becomes 50, 100 stays 100, and zero or a negative value becomes 1, so callers never
        /// divide by zero.
        /// </summary>
        private static double Nice(double v)
        {
            if (v <= 0) { return 1; }
            double p = Math.Pow(10, Math.Floor(Math.Log10(v))), f = v / p;
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * p;
        }

        /// <summary>
        /// Thresholds use the absolute value, so negatives are abbreviated the same way. Example:
        /// 123456 gives "123k", 12345 gives "12.3k", 7 gives "7" and 7.26 gives "7.3".
        /// </summary>
        private static string Num(double v)      // ≥100k→"k", ≥10k→"0.0k"
        {
            var a = Math.Abs(v);
            var inv = CultureInfo.InvariantCulture;
            if (a >= 100_000) { return (v / 1000).ToString("0", inv) + "k"; }
            if (a >= 10_000) { return (v / 1000).ToString("0.0", inv) + "k"; }
            return v == Math.Floor(v) ? v.ToString("0", inv) : v.ToString("0.0", inv);
        }

        /// <summary>
        /// A missing series or a short value array reads as 0, so ragged series draw as zeros
        /// instead of throwing.
        /// </summary>
        private static double Val(Chart c, int s, int i) => s < c.Series.Length && i < c.Series[s].V.Length ? c.Series[s].V[i] : 0;
        /// <summary>
        /// Sums every series at one label index; stacked charts use this for their height and
        /// tooltip total.
        /// </summary>
        private static double Total(Chart c, int i) { double t = 0; for (int s = 0; s < c.Series.Length; s++) { t += Val(c, s, i); } return t; }

        /// <summary>
        /// Centres text horizontally on cx, with y as its top.
        /// </summary>
        private void TextC(DrawingContext dc, string s, Typeface f, double size, Color c, double cx, double y)
        { var t = Text(s, f, size, c); dc.DrawText(t, new Point(cx - t.Width / 2, y)); }

        /// <summary>
        /// The width comes from the widest line, plus 14*_u when a colour mark is present. The box
        /// opens below and right of the pointer and flips left or up when it would cross a 4*_u
        /// margin.
        /// </summary>
        private void Tooltip(DrawingContext dc, IReadOnlyList<(string T, Color? Mark)> lines, double W, double H)
        {
            double lh = LineH(Ui, 11) + 3 * _u;
            double w = 0;
            foreach (var (t, m) in lines) { w = Math.Max(w, TextW(t, Ui, 11) + (m is not null ? 14 * _u : 0)); }
            w += 8 * 2 * _u;
            double h = lines.Count * lh + 10 * _u;
            double x = _mouse.X + 14 * _u, y = _mouse.Y + 10 * _u;
            if (x + w > W - 4 * _u) { x = _mouse.X - w - 10 * _u; }
            if (y + h > H - 4 * _u) { y = _mouse.Y - h - 6 * _u; }
            var r = new Rect(x, y, w, h);
            // An offset translucent black rectangle is drawn first as a shadow behind the body.
            dc.DrawRectangle(B(Color.FromArgb(90, 0, 0, 0)), null, new Rect(x + 2 * _u, y + 3 * _u, w, h), 6 * _u, 6 * _u);
            dc.DrawRectangle(B(WithA(Mix(Xcol(Xc.PanelBg), Colors.Black, 60 / 255.0), 245)), new Pen(B(Xcol(Xc.Border)), 1 * _u), r, 6 * _u, 6 * _u);
            for (int i = 0; i < lines.Count; i++)
            {
                double xx = x + 8 * _u, yy = y + 5 * _u + i * lh;
                if (lines[i].Mark is { } mk) { dc.DrawRectangle(B(mk), null, new Rect(xx, yy + lh / 2 - 5 * _u, 8 * _u, 8 * _u), 2 * _u, 2 * _u); xx += 14 * _u; }
                // The first line is the heading and uses the accent colour.
                dc.DrawText(Text(lines[i].T, Ui, 11, i == 0 ? Xcol(Xc.Accent) : Xcol(Xc.Text)), new Point(xx, yy));
            }
        }

        private void DrawChart(DrawingContext dc, Chart c, double x, double y, double w, double h, double W, double H)
        {
            // An empty or negative area draws nothing for any kind.
            if (w <= 0 || h <= 0) { return; }
            switch (c.Kind)
            {
                case Ck.HBars: ChartHBars(dc, c, x, y, w, h); return;
                case Ck.Heat: ChartHeat(dc, c, x, y, w, h, W, H); return;
                case Ck.Share: ChartShare(dc, c, x, y, w); return;
                case Ck.Gauge:                               // a single meter
                    {
                        double gw = w * .6, gh = 22 * _u;
                        // The fill fraction is Value/Max clamped to 0..1, and a Max of 0 or less
                        // draws an empty track. Example: Value 30 with Max 120 fills a quarter. A
                        // non-empty fill is at least gh wide, so its rounded ends stay round.
                        double f = c.Max > 0 ? Math.Clamp(c.Value / c.Max, 0, 1) : 0;
                        var col = c.Series.Length > 0 ? c.Series[0].C : Xcol(Xc.Accent);
                        dc.DrawRectangle(B(WithA(Xcol(Xc.Grid), 50)), null, new Rect(x, y, gw, gh), gh / 2, gh / 2);
                        if (f > 0) { dc.DrawRectangle(B(WithA(col, 240)), null, new Rect(x, y, Math.Max(gw * f, gh), gh), gh / 2, gh / 2); }
                        if (c.Unit.Length > 0)
                        {
                            var u = Text(c.Unit, Ui, 13, Xcol(Xc.Text));
                            dc.DrawText(u, new Point(x + gw + 14 * _u, y + (gh - u.Height) / 2));
                        }
                        return;
                    }
                case Ck.Spark:                               // a bare profile: no pip, no value
                    {
                        // Spark needs at least two labels, because stepx divides by n-1. Only the
                        // first series is used, scaled to its Nice-rounded maximum, with height
                        // clamped to 20..60*_u.
                        int n = c.Labels.Length;
                        if (n >= 2 && c.Series.Length > 0)
                        {
                            double maxv = 0;
                            for (int i = 0; i < n; i++) { maxv = Math.Max(maxv, Val(c, 0, i)); }
                            maxv = Nice(maxv);
                            var sc = c.Series[0].C;
                            var pen = new Pen(B(sc), 2 * _u);
                            double stepx = w / (n - 1), px = 0, py = 0, hh = Math.Clamp(h, 20 * _u, 60 * _u);
                            for (int i = 0; i < n; i++)
                            {
                                double cx = x + stepx * i, cy = y + hh - hh * Math.Clamp(Val(c, 0, i) / maxv, 0, 1);
                                // Area columns are centred on each point, so the first and last
                                // spill half a step outside x..x+w.
                                dc.DrawRectangle(B(WithA(sc, 35)), null, new Rect(cx - stepx / 2, cy, stepx, Math.Max(y + hh - cy, 0)));
                                if (i > 0) { dc.DrawLine(pen, new Point(px, py), new Point(cx, cy)); }
                                px = cx; py = cy;
                            }
                            return;
                        }
                        return;
                    }
            }
            // Kinds not handled above are drawn as vertical bars, grouped or stacked bars, or
            // lines.
            ChartVertical(dc, c, x, y, w, h, W, H);
        }

        private void ChartVertical(DrawingContext dc, Chart c, double x, double y, double w, double h, double W, double H)
        {
            int n = c.Labels.Length;
            if (n <= 0) { return; }
            bool stacked = c.Kind == Ck.Stacked, line = c.Kind == Ck.Line;

            // A positive c.Max is used as the scale, otherwise it is derived: the largest
            // per-label total when stacked, else the largest single value. Either way it is then
            // rounded with Nice.
            double maxv = c.Max;
            if (maxv <= 0)
            {
                for (int i = 0; i < n; i++)
                {
                    double t = stacked ? Total(c, i) : 0;
                    if (!stacked) { for (int s = 0; s < c.Series.Length; s++) { t = Math.Max(t, Val(c, s, i)); } }
                    maxv = Math.Max(maxv, t);
                }
            }
            maxv = Nice(maxv);

            // axis gutter sized to the widest axis number
            double lh = LineH(Ui, 11);
            // The gutter fits the top axis label, Num(maxv).
            double gutter = TextW(Num(maxv), Ui, 11) + 10 * _u;
            // A legend band is reserved only when there is more than one series.
            double xal = lh + 6 * _u, legH = c.Series.Length > 1 ? LineH(Ui, 13) + 10 * _u : 0;
            double px = x + gutter, pw = w - gutter, py = y + 6 * _u, ph = h - xal - 6 * _u - legH;
            // If the plot would be under 20*_u in either direction, nothing further is drawn.
            if (pw < 20 * _u || ph < 20 * _u) { return; }

            // Y gridlines, zero baseline slightly more visible
            for (int g = 0; g <= 4; g++)
            {
                // Five gridlines mark quarters of maxv, and the g=0 baseline uses alpha 160
                // instead of 50.
                double gy = py + ph - ph * g / 4;
                dc.DrawRectangle(B(WithA(Xcol(Xc.Grid), g == 0 ? (byte)160 : (byte)50)), null, new Rect(px, gy, pw, Math.Max(1 * _u, 1)));
                var al = Text(Num(maxv * g / 4), Ui, 11, Xcol(Xc.Accent));
                dc.DrawText(al, new Point(px - 6 * _u - al.Width, gy - lh / 2));
            }

            // Each label gets an equal slot, and bars take 72% of it.
            double slot = pw / n, barw = Math.Max(slot * 0.72, 1);
            var plot = new Rect(px, py, pw, ph + xal);
            // The hit area includes the x-label band below the plot. Example: px=100, slot=40 and
            // mouse X=185 select slot 2.
            int hot = plot.Contains(_mouse) ? Math.Clamp((int)((_mouse.X - px) / slot), 0, n - 1) : -1;
            if (hot >= 0) { dc.DrawRectangle(B(WithA(Xcol(Xc.Text), 18)), null, new Rect(px + hot * slot, py, slot, ph)); }

            if (line)
            {
                foreach (var (col, _, v) in c.Series)
                {
                    var pen = new Pen(B(col), 2.2 * _u, null, PenLineCap.Round);
                    double lastx = 0, lasty = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double hv = i < v.Length ? v[i] : 0;
                        double cx = px + slot * (i + .5);
                        double cy = py + ph - ph * Math.Clamp(hv / maxv, 0, 1);
                        dc.DrawRectangle(B(WithA(col, 40)), null, new Rect(cx - slot / 2, cy, slot, Math.Max(py + ph - cy, 0)));
                        if (i > 0) { dc.DrawLine(pen, new Point(lastx, lasty), new Point(cx, cy)); }
                        // Dots are drawn only when slots are at least 10*_u wide, but the hovered
                        // point always gets a larger one.
                        if (slot >= 10 * _u || i == hot)
                        {
                            double r = (i == hot ? 4.5 : 2.5) * _u;
                            dc.DrawEllipse(B(col), null, new Point(cx, cy), r, r);
                        }
                        lastx = cx; lasty = cy;
                    }
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    double bx = px + slot * i + (slot - barw) / 2, baseY = py + ph;
                    byte a = i == hot ? (byte)255 : (byte)220;
                    for (int s = 0; s < c.Series.Length; s++)
                    {
                        double hv = Val(c, s, i), bh = ph * Math.Clamp(hv / maxv, 0, 1);
                        // Unstacked multi-series bars split barw into side-by-side sub-bars, one
                        // per series, in series order.
                        if (!stacked && c.Series.Length > 1)
                        {
                            double gw = barw / c.Series.Length, rr = gw > 6 * _u ? 2 * _u : 0;     // sub-bars scale their own radius
                            dc.DrawRectangle(B(WithA(c.Series[s].C, a)), null, new Rect(bx + s * gw, baseY - bh, Math.Max(gw - 1 * _u, .5), bh), rr, rr);
                        }
                        else if (bh > 0)
                        {
                            bool topSeg = true;
                            // Only the uppermost non-zero segment of a stacked bar gets rounded
                            // corners. Unstacked single bars are always treated as the top.
                            for (int u = s + 1; u < c.Series.Length && stacked; u++) { if (Val(c, u, i) > 0) { topSeg = false; } }
                            double rr = topSeg && barw > 6 * _u ? 3 * _u : 0;
                            dc.DrawRectangle(B(WithA(c.Series[s].C, a)), null, new Rect(bx, baseY - bh, barw, bh), rr, rr);
                            // Each stacked segment starts where the previous one ended.
                            if (stacked) { baseY -= bh; }
                        }
                    }
                }
            }

            // Thin the axis until kept labels are ≥8px apart: a dense axis sheds labels instead of fonts.
            double maxtw = c.Labels.Max(l => TextW(l, Ui, 11));
            // Starting from c.Every, the step grows until slot*every leaves 8*_u beyond the widest
            // label. Example: slot=12 and widest label 30 need 38, so every becomes 4.
            int every = Math.Max(c.Every, 1);
            while (every < n && slot * every < maxtw + 8 * _u) { every++; }
            for (int i = 0; i < n; i += every)
            {
                TextC(dc, c.Labels[i], Ui, 11, Xcol(Xc.Dim), px + slot * (i + .5), py + ph + 4 * _u);
            }

            // legend below the axis, centred
            if (legH > 0)
            {
                // The centring width is estimated from label widths plus fixed padding per series.
                double lw = c.Series.Sum(s => TextW(s.L, Ui, 13) + 14 * _u + 20 * _u);
                double lx = px + (pw - lw) / 2, ly = py + ph + xal + 6 * _u, llh = LineH(Ui, 13);
                foreach (var (col, label, _) in c.Series)
                {
                    dc.DrawRectangle(B(col), null, new Rect(lx, ly + llh / 2 - 5 * _u, 10 * _u, 10 * _u), 2 * _u, 2 * _u);
                    var t = Text(label, Ui, 13, Xcol(Xc.Text));
                    dc.DrawText(t, new Point(lx + 16 * _u, ly));
                    lx += 16 * _u + t.WidthIncludingTrailingWhitespace + Gap * _u;
                }
            }

            if (hot >= 0)
            {
                // The tooltip heading is the hovered label. Up to 8 series follow, each with its
                // mark, and stacked charts add an unmarked total line.
                var lines = new List<(string T, Color? Mark)> { (c.Labels[hot], null) };
                foreach (var (col, label, v) in c.Series.Take(8))
                {
                    lines.Add((label + (label.Length > 0 ? ": " : "") + Num(hot < v.Length ? v[hot] : 0) + " " + c.Unit, col));
                }
                if (stacked && c.Series.Length > 1) { lines.Add((Num(Total(c, hot)) + " " + c.Unit, null)); }
                Tooltip(dc, lines, W, H);
            }
        }
    }
}
