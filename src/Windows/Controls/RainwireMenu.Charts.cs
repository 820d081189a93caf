/*
 * Draws the chart, picture and form pages of the menu onto a DrawingContext, along with helpers
 * for fitted text and styled span rows. DrawPicture lays out a tab strip, head rows and bottom
 * note rows inside the screen panel. It then hands the remaining body to DrawChart, which picks a
 * renderer by chart kind, or to DrawPicImage. DrawForm lays out a box of labelled text and choice
 * fields. DrawPicture and DrawForm clear and refill the tab and field hit lists as they draw, so
 * those lists describe the last frame drawn. Hover looks read _mouse and animations read Now, so
 * blink, pulse, sweep and caret change only as frames are redrawn.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TERMinator.Windows.Controls
{
    public sealed partial class RainwireMenu : Grid
    {
        // --- chart drawing ------------------------------------------------------

        void ChartHbars(DrawingContext dc, Chart c, double x, double y, double w, double h)
        {
            int n = c.Labels.Length;
            // No labels means no rows, so nothing is drawn.
            if (n <= 0) return;
            double u = _u;
            // A positive c.Max is a fixed scale; otherwise the loop raises max to the largest
            // value, and total sums all values for the percentages.
            double max = c.Max, total = 0, label_w = 0;
            for (int i = 0; i < n; i++)
            {
                double v = c.V(0, i);
                total += v;
                if (c.Max <= 0) max = Math.Max(max, v);
                label_w = Math.Max(label_w, TextW(c.Labels[i], Ui, 13));
            }
            // Zero or negative data would divide by zero below; a scale of 1 leaves every bar
            // empty instead.
            if (max <= 0) max = 1;
            // The label column is the widest label plus 12 units of padding, at least 60 units and
            // at most 35% of the width. With w=400 and u=1, a 200-wide label gives 212, which is
            // cut to 140.
            label_w = Math.Clamp(label_w + 12 * u, 60 * u, Math.Max(w * 0.35, 60 * u));
            // Rows share the height evenly, held between 16 units and 30 units; with many labels
            // the rows stay at 16 units and later rows are cut off below.
            double row_h = Math.Clamp(h / n, 16 * u, 30 * u);
            // The value column is sized from a sample six-digit, full-percent string so every
            // value label fits.
            double value_w = TextW("000000 100%", Ui, 13) + 12 * u;
            // The track width is kept at least 1 so a narrow chart never gives a negative
            // rectangle.
            double bar_x = x + label_w, bar_max = Math.Max(w - label_w - value_w, 1);
            Color color = c.Series.Count > 0 ? c.Series[0].Item1 : Xcol(Xc.Accent);
            for (int i = 0; i < n; i++)
            {
                double ry = y + i * row_h;
                // The extra pixel allows for rounding, so a last row that ends exactly at the
                // bottom is still drawn.
                if (ry + row_h > y + h + 1) break;    // do not draw through the footer
                // The hover band covers the whole row and reaches 4 units past both sides.
                bool hot = new Rect(x, ry, w, row_h).Contains(_mouse);
                if (hot) dc.DrawRectangle(B(WithA(Xcol(Xc.Text), 16)), null,
                    new Rect(x - 4 * u, ry, w + 8 * u, row_h));
                var lab = Fit(c.Labels[i], Ui, 13, Xcol(Xc.Text), label_w - 12 * u);
                dc.DrawText(lab, new Point(x, ry + (row_h - lab.Height) / 2));
                double v = c.V(0, i);
                // Bar length is clamped, so values above a fixed Max fill the track and negative
                // values give no bar.
                double bw = bar_max * Math.Clamp(v / max, 0, 1);
                // The bar is 60% of the row height with 20% above it; a radius of half the bar
                // height gives round ends.
                double bh = row_h * 0.6, br = row_h * 0.3;
                dc.DrawRoundedRectangle(B(WithA(Xcol(Xc.Grid), 40)), null,
                    new Rect(bar_x, ry + row_h * 0.2, bar_max, bh), br, br);
                // A non-zero bar is drawn at least as wide as it is tall, so a tiny value still
                // shows a full round dot.
                if (bw > 0) dc.DrawRoundedRectangle(B(WithA(color, hot ? (byte)255 : (byte)225)), null,
                    new Rect(bar_x, ry + row_h * 0.2, Math.Max(bw, bh), bh), br, br);
                // The percent is of the row total, 0 when the total is not positive; v=30 of
                // total=120 prints "25%".
                var val = Text($"{NumStr(v)}  {(total > 0 ? 100.0 * v / total : 0):0}%", Ui, 13,
                    hot ? Xcol(Xc.Accent) : Xcol(Xc.Dim));
                // The value text follows the bar end, but a bar that reaches the track end pushes
                // it into the value column.
                dc.DrawText(val, new Point(bar_x + bw + 8 * u < bar_x + bar_max ? bar_x + bw + 8 * u
                                           : bar_x + bar_max + 8 * u, ry + (row_h - val.Height) / 2));
            }
        }

        void ChartHeat(DrawingContext dc, Chart c, double x, double y, double w, double h, double ww, double wh)
        {
            // Cells are read row-major from c.Heat at r * cols + j, so Heat must hold at least
            // rows * cols values.
            int rows = c.RowL.Length, cols = c.ColL.Length;
            if (rows <= 0 || cols <= 0) return;
            double u = _u;
            double max = c.Max;
            // Without a positive fixed Max, the scale is the largest cell value.
            if (c.Max <= 0) foreach (double v in c.Heat) max = Math.Max(max, v);
            if (max <= 0) max = 1;
            // RowL is known to be non-empty here, so Max does not throw.
            double label_w = c.RowL.Max(l => TextW(l, Ui, 11)) + 10 * u;
            double head_h = FontH(Ui, 11) + 6 * u;
            double cell_w = (w - label_w) / cols;
            // Rows share the height below the header, held between 10 and 34 units; columns simply
            // split the width.
            double cell_h = Math.Clamp((h - head_h) / rows, 10 * u, 34 * u);
            // Empty cells use the panel background mixed 50/255 of the way toward the grid colour.
            Color accent = Xcol(Xc.Accent), base_ = Mix(Xcol(Xc.PanelBg), Xcol(Xc.Grid), 50 / 255.0);
            double widest = c.ColL.Max(l => TextW(l, Ui, 11));
            // Only every skip-th column gets a header, so that skip cells hold the widest header
            // plus 6 units. With cell_w 20 and widest 50, skip becomes 3, since 60 ≥ 56.
            int skip = 1;
            while (skip < cols && cell_w * skip < widest + 6 * u) skip++;
            for (int j = 0; j < cols; j += skip)
            {
                var t = Small(c.ColL[j], Xcol(Xc.Dim));
                dc.DrawText(t.Item1, new Point(x + label_w + cell_w * (j + 0.5) - t.Item2 / 2, y));
            }
            int hover_r = -1, hover_c = -1;
            for (int r = 0; r < rows; r++)
            {
                double ry = y + head_h + r * cell_h;
                var rl = Small(c.RowL[r], Xcol(Xc.Dim)).Item1;
                dc.DrawText(rl, new Point(x, ry + (cell_h - rl.Height) / 2));
                for (int j = 0; j < cols; j++)
                {
                    double v = c.Heat[r * cols + j];
                    double k = Math.Clamp(v / max, 0, 1);
                    double cx = x + label_w + j * cell_w;
                    // Cells are inset by one unit on each side to leave gaps, with a floor of half
                    // a unit.
                    var cell = new Rect(cx + u, ry + u, Math.Max(cell_w - 2 * u, .5), Math.Max(cell_h - 2 * u, .5));
                    // Corners are rounded only when a cell is over 10 units both ways.
                    double rad = cell_w > 10 * u && cell_h > 10 * u ? 3 * u : 0;
                    // Any positive value starts at 15% toward the accent, so small values stand
                    // apart from empty cells. k=0.5 mixes 0.575 of the accent.
                    dc.DrawRoundedRectangle(B(Mix(base_, accent, k > 0 ? .15 + .85 * k : 0)), null, cell, rad, rad);
                    // The hover test uses the full cell rectangle, so the gaps count as part of a
                    // cell.
                    if (new Rect(cx, ry, cell_w, cell_h).Contains(_mouse))
                    {
                        hover_r = r; hover_c = j;
                        var pen = new Pen(B(Xcol(Xc.Text)), 1.5 * u); pen.Freeze();
                        dc.DrawRoundedRectangle(null, pen, cell, 3 * u, 3 * u);
                    }
                }
            }
            // The tooltip is drawn after every cell so it sits on top; it names the last cell
            // found under the mouse.
            if (hover_r >= 0) Tooltip(dc, ww, wh,
                (c.RowL[hover_r] + " " + c.ColL[hover_c], null),
                (NumStr(c.Heat[hover_r * cols + hover_c]) + " " + c.Unit, null));
        }

        void ChartShare(DrawingContext dc, Chart c, double x, double y, double w)
        {
            // With more than one series, each series is a segment read from V(i, 0); otherwise
            // each label of the first series is a segment.
            bool per_series = c.Series.Count > 1;
            int n = per_series ? c.Series.Count : c.Labels.Length;
            double total = 0;
            for (int i = 0; i < n; i++) total += per_series ? c.V(i, 0) : c.V(0, i);
            // A zero or negative total draws nothing and avoids dividing by it below.
            if (total <= 0) return;
            // One stacked bar; each segment's share is its printed colour key.
            double u = _u, bar_h = KeyW * u;
            double cx = x;
            // Clipping to a rounded rectangle gives the square segments rounded outer ends.
            dc.PushClip(new RectangleGeometry(new Rect(x, y, w, bar_h), 4 * u, 4 * u));
            for (int i = 0; i < n; i++)
            {
                double v = per_series ? c.V(i, 0) : c.V(0, i);
                double sw = w * v / total;
                // The first eight labels take ShareColors; any further labels all share one grey.
                Color col = per_series ? c.Series[i].Item1 : C(i < 8 ? ShareColors[i] : 0xAAAAAA);
                // Segments under half a pixel are skipped, but cx still advances so the later
                // segments keep their places.
                if (sw > 0.5) dc.DrawRectangle(B(WithA(col, 230)), null, new Rect(cx, y, sw, bar_h));
                cx += sw;
            }
            dc.Pop();
            // The outline is drawn after the clip is popped so its stroke is not cut.
            var edge = new Pen(B(WithA(Xcol(Xc.Border), 200)), 1 * u); edge.Freeze();
            dc.DrawRoundedRectangle(null, edge, new Rect(x, y, w, bar_h), 4 * u, 4 * u);
            for (int i = 0; i < n; i++)
            {
                double v = per_series ? c.V(i, 0) : c.V(0, i);
                Color col = per_series ? c.Series[i].Item1 : C(i < 8 ? ShareColors[i] : 0xAAAAAA);
                // The legend runs three entries per row: i=4 lands in row 1, column 1.
                double ry = y + bar_h + 12 * u + (i / 3) * (FontH(Ui, 13) + 8 * u);
                double rx = x + (i % 3) * (w / 3.0);
                dc.DrawRoundedRectangle(B(col), null, new Rect(rx, ry + 3 * u, 10 * u, 10 * u), 2 * u, 2 * u);
                string label = per_series ? c.Series[i].Item2 : c.Labels[i];
                dc.DrawText(Text($"{label}  {NumStr(v)}  {100 * v / total:0}%", Ui, 13,
                    Xcol(Xc.Text)), new Point(rx + 16 * u, ry));
            }
        }

        void DrawChart(DrawingContext dc, Chart c, double x, double y, double w, double h, double ww, double wh)
        {
            double u = _u;
            // Kind 2 is horizontal bars, 4 is a heat grid, 5 is a share bar, 6 is a progress pill
            // and 7 is a filled line; any other kind draws vertical charts.
            switch (c.Kind)
            {
                case 2: ChartHbars(dc, c, x, y, w, h); break;
                case 4: ChartHeat(dc, c, x, y, w, h, ww, wh); break;
                case 5: ChartShare(dc, c, x, y, w); break;
                case 6:
                    // The progress pill spans 60% of the width and is 22 units tall.
                    double bw = w * 0.6, bh = 22 * u;
                    // The fill is Value over Max, clamped to 0..1; without a positive Max the pill
                    // is empty.
                    double fr = c.Max > 0 ? Math.Clamp(c.Value / c.Max, 0, 1) : 0;
                    {
                        Color col = c.Series.Count > 0 ? c.Series[0].Item1 : Xcol(Xc.Accent);
                        dc.DrawRoundedRectangle(B(WithA(Xcol(Xc.Grid), 50)), null,
                            new Rect(x, y, bw, bh), bh / 2, bh / 2);
                        // The fill is at least the pill height wide so a small fraction still
                        // shows a round cap.
                        if (fr > 0) dc.DrawRoundedRectangle(B(WithA(col, 240)), null,
                            new Rect(x, y, Math.Max(bw * fr, bh), bh), bh / 2, bh / 2);
                        if (c.Unit.Length > 0)
                        {
                            var t = Text(c.Unit, Ui, 13, Xcol(Xc.Text));
                            dc.DrawText(t, new Point(x + bw + 14 * u, y + (bh - t.Height) / 2));
                        }
                    }
                    break;
                case 7:
                    int n = c.Labels.Length;
                    // At least two labels are needed because the point spacing divides by n - 1.
                    if (n < 2 || c.Series.Count == 0) break;
                    // The line chart's height is held between 20 and 60 units whatever h is.
                    double top = 0, sh = Math.Clamp(h, 20 * u, 60 * u), step = w / (n - 1);
                    for (int i = 0; i < n; i++) top = Math.Max(top, c.V(0, i));
                    top = NiceF(top);
                    Color sc = c.Series[0].Item1;
                    // Points rise from the bottom edge in proportion to value over the rounded
                    // top, clamped to the chart box.
                    var pts = Enumerable.Range(0, n).Select(i => new Point(x + step * i,
                        y + sh - sh * Math.Clamp(c.V(0, i) / top, 0, 1))).ToArray();
                    var area = new StreamGeometry();
                    using (var gcx = area.Open())
                    {
                        // The area starts on the baseline below the first point and is filled and
                        // closed, so it returns along the baseline.
                        gcx.BeginFigure(new Point(pts[0].X, y + sh), true, true);
                        foreach (var p in pts) gcx.LineTo(p, false, false);
                        gcx.LineTo(new Point(pts[^1].X, y + sh), false, false);
                    }
                    area.Freeze(); dc.DrawGeometry(B(WithA(sc, 35)), null, area);
                    var line = new StreamGeometry();
                    using (var gcx = line.Open())
                    {
                        // The line figure is open and unfilled, and only its stroke is drawn.
                        gcx.BeginFigure(pts[0], false, false);
                        for (int i = 1; i < n; i++) gcx.LineTo(pts[i], true, true);
                    }
                    line.Freeze(); dc.DrawGeometry(null, ChartPen(sc, 2 * u), line);
                    break;
                default: ChartVertical(dc, c, x, y, w, h, ww, wh); break;
            }
        }

        void DrawPicture(DrawingContext dc, double w, double h, double hdrBottom)
        {
            var box = ScreenPanel(dc, w, h, hdrBottom, Xcol(Xc.PanelBg),
              Xcol(Xc.Border), Xcol(Xc.Title), Xcol(Xc.Dim), "", "");
            double u = _u, x = box.X, y = box.Y, pw = box.Width, ph = box.Height;
            double lh = FontH(Mono, 13) + 4 * u;
            Color xor_base = Xcol(Xc.PanelBg);

            // Tab hit rectangles are rebuilt on every draw, so tabs that are not drawn cannot be
            // clicked.
            _tabHits.Clear();
            if (_tabs.Length > 0)
            {
                double tx = x, th = 26 * u;
                for (int t = 0; t < _tabs.Length; t++)
                {
                    double tw = TextW(_tabs[t], UiBold, 13) + 26 * u;
                    // Tabs stop at the first one that would pass the panel edge; the rest are left
                    // out.
                    if (tx + tw > x + pw) break;
                    var r = new Rect(tx, y, tw, th);
                    // The selected tab is filled, a hovered tab gets a faint fill and any other
                    // tab only an outline.
                    bool on = t == _tab, hot = r.Contains(_mouse);
                    if (on) dc.DrawRoundedRectangle(B(Xcol(Xc.TabBg)), null, r, th / 2, th / 2);
                    else if (hot) dc.DrawRoundedRectangle(B(WithA(Xcol(Xc.TabBg), 70)), null, r, th / 2, th / 2);
                    else { var p = new Pen(B(WithA(Xcol(Xc.Border), 160)), 1 * u); p.Freeze();
                        dc.DrawRoundedRectangle(null, p, r, th / 2, th / 2); }
                    var tt = Text(_tabs[t], UiBold, 13, on ? Xcol(Xc.TabFg) : Xcol(Xc.Text));
                    dc.DrawText(tt, new Point(tx + (tw - tt.Width) / 2, y + (th - tt.Height) / 2));
                    _tabHits.Add((r, t));
                    tx += tw + 8 * u;
                }
                // The body moves below the tab strip, by its height plus MarkW units.
                y += th + MarkW * u; ph -= th + MarkW * u;
            }

            // Head rows stay above the body; note rows stay below it.
            foreach (var row in _heads)
            {
                DrawSLine(dc, row, Mono, 13, x, y, pw, lh, Xcol(Xc.Text), xor_base);
                y += lh; ph -= lh;
            }
            if (_heads.Length > 0) { y += 10 * u; ph -= 10 * u; }
            // Note rows reserve space at the bottom of the body: one line each plus a 10-unit gap
            // above them.
            double note_space = _notes.Length > 0 ? _notes.Length * lh + 10 * u : 0;
            for (int i = 0; i < _notes.Length; i++)
                DrawSLine(dc, _notes[i], Mono, 13, x, y + ph - note_space + 10 * u + i * lh,
                    pw, lh, Xcol(Xc.Dim), xor_base);

            // A chart wins over an image; either is drawn only if the body left after notes and a
            // 6-unit gap has positive height.
            if (_hasChart && _chart is not null && ph - note_space - 6 * u > 0)
                DrawChart(dc, _chart, x, y, pw, ph - note_space - 6 * u, w, h);
            else if (_picImage is not null && ph - note_space - 6 * u > 0)
                DrawPicImage(dc, x, y, pw, ph - note_space - 6 * u);
        }

        // The picture is scaled to fit the body, centred.
        void DrawPicImage(DrawingContext dc, double x, double y, double w, double h)
        {
            var src = _picImage;
            // An image with no pixels is skipped, which also keeps the scale below from dividing
            // by zero.
            if (src is null || src.PixelWidth <= 0 || src.PixelHeight <= 0) return;
            double iw = src.PixelWidth, ih = src.PixelHeight;
            // A uniform scale fits both sides: a 200×100 image in a 400×400 body gets s=2, becomes
            // 400×200, and sits 100 units down.
            double s = Math.Min(w / iw, h / ih);
            var dst = new Rect(x + (w - iw * s) / 2, y + (h - ih * s) / 2, iw * s, ih * s);
            var group = new DrawingGroup();
            // With smoothing off, nearest-neighbour scaling keeps pixel edges hard.
            RenderOptions.SetBitmapScalingMode(group,
                _picSmooth ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            group.Children.Add(new ImageDrawing(src, dst));
            group.Freeze();
            dc.DrawDrawing(group);
        }

        // Colours of a <form> page, indexed by Fc.
        Color Fcol(Fc i) => C(_fc[(int)i]);

        // The <form> page: a centred band of labelled fields over the chrome. The
        // well placement and look come from the same <style> as the panes.
        void DrawForm(DrawingContext dc, double w, double h, double hdrBottom)
        {
            // Field hits are cleared even when there are no fields, so stale rectangles never stay
            // clickable.
            _fieldHits.Clear();
            if (_fields.Count == 0) return;
            double u = _u, top = hdrBottom;
            double lw = _fields.Max(f => TextW(f.Label, UiBold, 13));
            // The box is 62% of the width, at least 440 units, and otherwise at most the width
            // less 40 units.
            double box_w = Math.Clamp(w * .62, 440 * u, Math.Max(w - 40 * u, 440 * u));
            double pad = (_st.Padding + 6) * u;
            lw = Math.Min(lw, box_w * .4);
            double line = FontH(Ui, 13), tfh = FontH(UiBold, 17);
            // The body below the fields holds an error line when there is one, then the hint line
            // and padding.
            double body_h = (_ferr.Length > 0 ? line + 6 * u : 0) + line + 12 * u;
            double box_h = _fields.Count * FormRow * u + 2 * pad + body_h
                + (_st.Title == 1 ? tfh + 10 * u : 0);
            double bottom = h - StatusHs * u - 8 * u;
            // The box is centred horizontally, then shifted by _st.X percent of the window width.
            double bx = (w - box_w) / 2 + w * _st.X / 100;
            // By default the box is centred between 26 units below the header and the status
            // strip; Valign 1 pins it to the top and 3 to the bottom.
            double py = top + 26 * u + (bottom - top - 26 * u - box_h) / 2;
            if (_st.Valign == 1) py = top + 26 * u;
            else if (_st.Valign == 3) py = bottom - box_h;
            py += h * _st.Y / 100;
            // Clamps apply in order: keep it above the bottom, then below the top if it fits, then
            // at least 4 units from the edge.
            if (py + box_h > bottom) py = bottom - box_h;
            if (py < top + 26 * u && bottom - box_h >= top + 26 * u) py = top + 26 * u;
            if (py < 4 * u) py = 4 * u;
            var box = new Rect(bx, py, box_w, box_h);
            Color bg = Fcol(Fc.FormBg);
            Panel(dc, box, bg, Fcol(Fc.Border), 1);
            double by = py + pad;
            // Title style 0 sets the title on the top border; style 1 puts it inside the box and
            // pushes the fields down.
            if (_head.Title.Length > 0 && _st.Title == 0)
            {
                var tt = Text(_head.Title, UiBold, 17, Fcol(Fc.Title));
                double tx = bx + Gap * u;
                // The strip behind the title is 4 units tall and grows with a border over 1.5; a
                // border of 3 gives 5.5 units.
                double bg_h = Math.Max(4, 4 + (_st.Border - 1.5)) * u;
                if (_st.Border > 0) dc.DrawRectangle(B(WithA(bg, Alpha)), null,
                    new Rect(tx - 8 * u, py - bg_h / 2, tt.Width + 16 * u, bg_h));
                dc.DrawText(tt, new Point(tx, py - tt.Height / 2));
            }
            else if (_head.Title.Length > 0 && _st.Title == 1)
            {
                dc.DrawText(Text(_head.Title, UiBold, 17, Fcol(Fc.Title)),
                    new Point(bx + pad, by - 4 * u));
                by += tfh + 10 * u;
            }
            double xl = bx + pad, xf = xl + lw + Gap * u, wf = bx + box_w - pad - xf;
            // The caret stays solid for 600 ms after _caretAt, then blinks with 530-unit halves of
            // Now.
            bool caret = (DateTime.UtcNow - _caretAt).TotalMilliseconds < 600 || (long)(Now / 530) % 2 == 0;
            for (int i = 0; i < _fields.Count; i++)
            {
                var fd = _fields[i];
                bool isact = i == _formField;
                double ry = by + i * FormRow * u;
                // Each field's drawn row is HelpH units tall, while rows are spaced FormRow units
                // apart.
                double frh = HelpH * u, fbh = frh - 4 * u;
                var lab = Fit(fd.Label, UiBold, 13, isact ? Fcol(Fc.LabelOn) : Fcol(Fc.Label), lw);
                dc.DrawText(lab, new Point(xl, ry + (frh - lab.Height) / 2));
                if (fd.Choice)
                {
                    double cx = xf;
                    int cur = ChoiceIndex(fd);
                    for (int k = 0; k < fd.Choices.Length; k++)
                    {
                        double tw = TextW(fd.Choices[k], Ui, 13) + 22 * u;
                        // Choices that do not fit are left out and get no hit rectangle.
                        if (cx + tw > xf + wf) break;
                        var cr = new Rect(cx, ry + 2 * u, tw, fbh);
                        double rad = cr.Height / 2;
                        if (k == cur) dc.DrawRoundedRectangle(B(Fcol(Fc.Marker)), null, cr, rad, rad);
                        else { var p = new Pen(B(WithA(isact ? Fcol(Fc.LabelOn) : Fcol(Fc.Label), 140)), 1 * u);
                            p.Freeze(); dc.DrawRoundedRectangle(null, p, cr, rad, rad); }
                        // Text on the selected pill is near-black on a light marker (luma over
                        // 140) and white otherwise.
                        Color lc = k == cur ? (Luma(Fcol(Fc.Marker)) > 140
                            ? Color.FromRgb(16, 16, 16) : Colors.White) : Fcol(Fc.Label);
                        var ct = Text(fd.Choices[k], Ui, 13, lc);
                        dc.DrawText(ct, new Point(cx + (tw - ct.Width) / 2, cr.Y + (cr.Height - ct.Height) / 2));
                        _fieldHits.Add((new Rect(cx, ry, tw, frh), i, k, 0));
                        cx += tw + 8 * u;
                    }
                    // The active choice field is marked by a bar left of its pills.
                    if (isact) dc.DrawRectangle(B(Fcol(Fc.Marker)), null,
                        new Rect(xf - 10 * u, ry + 4 * u, 3 * u, frh - 8 * u));
                }
                else
                {
                    var er = new Rect(xf, ry, Math.Max(wf, 1), frh);
                    double rad = _st.SelRadius * u;
                    dc.DrawRoundedRectangle(B(isact ? Fcol(Fc.FieldBgOn) : WithA(Fcol(Fc.FieldBg), 150)), null, er, rad, rad);
                    if (isact && _st.Marker) dc.DrawRectangle(B(Fcol(Fc.Marker)), null, new Rect(xf, ry, 3 * u, frh));
                    // Secret fields show one bullet per rune, so the caret's character index is
                    // turned into a rune count of the text before it.
                    string shown = fd.Secret ? new string('•', RuneCount(fd.Value)) : fd.Value;
                    int cur = fd.Secret ? RuneCount(fd.Value[..fd.Cur]) : fd.Cur;
                    double tx0 = xf + 10 * u, ww2 = wf - 20 * u;
                    double caret_x = TextW(shown[..cur], Ui, 13);
                    // The text scrolls so the caret stays 4 units inside the right edge: caret_x
                    // 300 with ww2 250 scrolls by 54.
                    double scroll = caret_x > ww2 - 4 * u ? caret_x - (ww2 - 4 * u) : 0;
                    var txt = Text(shown, Ui, 13, Fcol(Fc.FieldText));
                    dc.PushClip(new RectangleGeometry(new Rect(tx0, ry, Math.Max(ww2, 0), frh)));
                    dc.DrawText(txt, new Point(tx0 - scroll, MidY(txt, Ui, 13, ry, frh)));
                    dc.Pop();
                    // The caret is hidden while _waiting is set.
                    if (isact && caret && !_waiting)
                        dc.DrawRectangle(B(Fcol(Fc.Marker)), null,
                            new Rect(tx0 - scroll + caret_x, ry + 6 * u, 2 * u, frh - 12 * u));
                    // A text field's hit entry carries choice index -1 and the drawn start x of
                    // its scrolled text.
                    _fieldHits.Add((er, i, -1, tx0 - scroll));
                }
            }
            double y = by + _fields.Count * FormRow * u + 4 * u;
            if (_ferr.Length > 0)
            {
                dc.DrawText(Fit(_ferr, Ui, 13, Fcol(Fc.Error), box_w - 2 * pad), new Point(xl, y));
                y += line + 6 * u;
            }
            // The hint is the active field's Help when it has one, else _fhint; the bounds check
            // covers an active index past the list.
            string hint = _formField < _fields.Count && _fields[_formField].Help.Length > 0 ? _fields[_formField].Help : _fhint;
            if (hint.Length > 0)
                dc.DrawText(Fit(hint, Ui, 13, Fcol(Fc.Hint), box_w - 2 * pad), new Point(xl, y));
            double fade = FadeIn;
            // The box fades in under an overlay of its own background; fade 0.25 gives alpha 191.
            if (fade < 1) dc.DrawRectangle(B(WithA(bg, (byte)(255 * (1 - fade)))), null, box);
        }

        /// <summary>
        /// A page line is the mono font height plus 3 units.
        /// </summary>
        double PageLH => FontH(Mono, MonoSize) + 3 * _u;

        Color Pcol(Pc i) => C(_pc[(int)i]);

        Color Lcol(Lc i) => C(_lc[(int)i]);

        // One line of text, cut with an ellipsis at maxW.
        FormattedText Fit(string s, Typeface face, double size, Color c, double maxW)
        {
            var t = Text(s, face, size, c);
            // The width is kept at least 1, so a zero or negative width never reaches
            // MaxTextWidth.
            t.MaxTextWidth = Math.Max(maxW, 1);
            t.MaxLineCount = 1;
            t.Trimming = TextTrimming.CharacterEllipsis;
            return t;
        }

        // A row of styled spans, clipped to its box. Fx 3 blinks the background,
        // Fx 2 pulses the text colour and Fx 1 sweeps a glint across the span.
        void DrawSLine(DrawingContext dc, Span[] spans, Typeface face, double size, double x, double y,
            double w, double h, Color def, Color under)
        {
            double x0 = x;
            // Everything in the row is clipped to its box, so a span that runs over is cut rather
            // than spilling.
            dc.PushClip(new RectangleGeometry(new Rect(x0, y, Math.Max(w, 0), Math.Max(h, 0))));
            foreach (var sp in spans)
            {
                // Spans that start past the right edge are skipped together.
                if (x >= x0 + w) break;
                Color fg = sp.Fg != None ? C(sp.Fg) : def;
                double sw = TextW(sp.Text, face, size);
                // Backgrounds of Fx 3 spans are left out on every other 500-unit phase of Now,
                // which makes them blink.
                if (sp.Bg != None && (sp.Fx != 3 || (long)(Now / 500) % 2 != 1))
                    dc.DrawRectangle(B(C(sp.Bg)), null, new Rect(x, y + 1 * _u, sw, Math.Max(h - 2 * _u, 0)));
                if (sp.Fx == 2)
                    fg = Mix(Mix(fg, under, 0.5), fg, 0.5 + 0.5 * Math.Sin(Now / 1000 * 3.6));
                if (sp.Fx == 1)
                {
                    // The sweep runs through Now / 1400 % 1.8 of the span width plus 60 units,
                    // starting KeyW units before the span. For part of each cycle it sits past the
                    // end, which leaves a pause between glints.
                    double sweep = Now / 1400 % 1.8 * (sw + 60 * _u) - KeyW * _u;
                    double cx = x;
                    foreach (Rune rune in sp.Text.EnumerateRunes())
                    {
                        string ch = rune.ToString();
                        double cw = TextW(ch, face, size);
                        // Glow is 1 at the sweep point and fades to 0 at StatH units away, so each
                        // rune is drawn on its own with its own tint.
                        double glow = 1 - Math.Clamp(Math.Abs(cx + cw / 2 - x - sweep) / (StatH * _u), 0, 1);
                        var ct = Text(ch, face, size, Mix(fg, Colors.White, glow * 0.85));
                        dc.DrawText(ct, new Point(cx, MidY(ct, face, size, y, h)));
                        cx += cw;
                    }
                }
                else
                {
                    var t = Text(sp.Text, face, size, fg);
                    dc.DrawText(t, new Point(x, MidY(t, face, size, y, h)));
                }
                // The next span starts where this one's measured text ends, whatever effect was
                // drawn.
                x += sw;
            }
            dc.Pop();
        }
    }
}
