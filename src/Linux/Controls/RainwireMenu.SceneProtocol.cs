/*
 * Draws the menu's charts (horizontal bars, a heat grid, a share strip), styled text segments, the
 * stats row, the help line and the status bar, and parses the binary scene messages that build and
 * update a SceneTree. OnScene reads a header and installs a fresh tree. OnSceneBlocks then adds
 * records in order until Got reaches Want and calls SceneReady. OnSceneCells, OnSceneImage and
 * OnScenePatch change blocks of the current tree by id, bump _sceneGen when layout may change, and
 * ask for a redraw. Records and properties are bounds-checked against their declared end, and a
 * property is kept only when its wire type matches KeyType for its key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TERMinator.Linux.Controls
{

public sealed partial class RainwireMenu : Panel
{
    // ============================= charts =============================

    private void ChartHBars(DrawingContext dc, Chart c, double x, double y, double w, double h)
    {
        // The label count sets the number of rows, so a chart with no labels draws nothing.
        int count = c.Labels.Length;
        if (count <= 0)
            return;
        double max = c.Max;
        double total = 0;
        double labelW = 0;
        for (int i = 0; i < count; i++)
        {
            double v = Val(c, 0, i);
            total += v;
            // With no fixed Max (zero or below), the scale comes from the largest value: for
            // values 3, 7, 5 the max is 7 and the bars fill 3/7, 1 and 5/7 of the track.
            if (c.Max <= 0)
                max = Math.Max(max, v);
            labelW = Math.Max(labelW, TextW(c.Labels[i], Ui, 13));
        }
        // All-zero values would divide by zero below, so the scale falls back to 1 and every bar
        // stays empty.
        if (max <= 0)
            max = 1;
        // Label column fits the widest label, but stays at least 60 units (or 35% of the width if
        // that is less) and at most 35% of the width.
        labelW = Math.Clamp(labelW + 12 * _u, Math.Min(60 * _u, w * 0.35), w * 0.35);
        // Rows share the height evenly within 16 to 30 units. For h = 300 and 20 rows the 15 units
        // are raised to 16, and the break below drops the rows that no longer fit.
        double rowH = Math.Clamp(h / count, 16 * _u, 30 * _u);
        // The value column is sized from a fixed sample text, so the bar track keeps the same
        // width whatever the numbers are.
        double valueW = TextW("000000 100%", Ui, 13) + 12 * _u;
        double barX = x + labelW;
        double barW = Math.Max(w - labelW - valueW, 1);
        Color barCol = c.Series.Length != 0 ? c.Series[0].Item1 : Xcol(Xc.Accent);
        for (int i = 0; i < count; i++)
        {
            double ry = y + i * rowH;
            // One unit of slack lets a last row that is only just cut off still be drawn.
            if (ry + rowH > y + h + 1)
                break;
            bool hot = new Rect(x, ry, w, rowH).Contains(_mouse);
            if (hot)
                dc.DrawRectangle(B(WithA(Xcol(Xc.Text), 16)), null, new Rect(x - 4 * _u, ry, w + 8 * _u, rowH));
            FormattedText label = Fit(c.Labels[i], Ui, 13, Xcol(Xc.Text), labelW - 12 * _u);
            dc.DrawText(label, new Point(x, ry + (rowH - label.Height) / 2));
            double v = Val(c, 0, i);
            double len = barW * Math.Clamp(v / max, 0, 1);
            double rad = rowH * 0.3;
            dc.DrawRectangle(B(WithA(Xcol(Xc.Grid), 40)), null, new Rect(barX, ry + rowH * 0.2, barW, rowH * 0.6), rad, rad);
            // A zero value draws only the grey track. Any other value is at least rowH*0.6 wide,
            // so its rounded ends still form a pill.
            if (len > 0)
                dc.DrawRectangle(B(WithA(barCol, hot ? (byte)255 : (byte)225)), null,
                    new Rect(barX, ry + rowH * 0.2, Math.Max(len, rowH * 0.6), rowH * 0.6), rad, rad);
            // Percentages are shares of the sum of all rows: values 3 and 7 show 30% and 70%.
            double pct = total > 0 ? 100 * v / total : 0;
            FormattedText value = Text(Num(v) + "  " + pct.ToString("0", CultureInfo.InvariantCulture) + "%", Ui, 13,
                hot ? Xcol(Xc.Accent) : Xcol(Xc.Dim));
            // The value text follows the end of the bar, but once that would pass the track's
            // right edge it moves into the reserved value column.
            double vx = barX + len + 8 * _u < barX + barW ? barX + len + 8 * _u : barX + barW + 8 * _u;
            dc.DrawText(value, new Point(vx, ry + (rowH - value.Height) / 2));
        }
    }

    /// <summary>
    /// Heat is read row-major as Heat[r * cols + col], so it needs rows*cols entries. W and H bound
    /// the tooltip, not the chart.
    /// </summary>
    private void ChartHeat(DrawingContext dc, Chart c, double x, double y, double w, double h, double W, double H)
    {
        int rows = c.RowL.Length;
        int cols = c.ColL.Length;
        if (rows <= 0 || cols <= 0)
            return;
        double max = c.Max;
        if (c.Max <= 0)
            foreach (double v in c.Heat)
                max = Math.Max(max, v);
        if (max <= 0)
            max = 1;
        double labelW = c.RowL.Max(l => TextW(l, Ui, 11)) + 10 * _u;
        double headH = LineH(Ui, 11) + 6 * _u;
        double cellW = (w - labelW) / cols;
        // Row height is clamped to 10 to 34 units, while column width is whatever is left after
        // the label column.
        double cellH = Math.Clamp((h - headH) / rows, 10 * _u, 34 * _u);
        Color hi = Xcol(Xc.Accent);
        Color lo = Mix(Xcol(Xc.PanelBg), Xcol(Xc.Grid), 50 / 255.0);
        double colLabelW = c.ColL.Max(l => TextW(l, Ui, 11));
        // Thins the column labels so they don't overlap. If cells are 20 units wide and the widest
        // label needs 50, step becomes 3 and every third column is labelled.
        int step = 1;
        while (step < cols && cellW * step < colLabelW + 6 * _u)
            step++;
        for (int col = 0; col < cols; col += step)
            TextC(dc, c.ColL[col], Ui, 11, Xcol(Xc.Dim), x + labelW + cellW * (col + 0.5), y);
        int hotRow = -1;
        int hotCol = -1;
        for (int r = 0; r < rows; r++)
        {
            double ry = y + headH + r * cellH;
            FormattedText label = Text(c.RowL[r], Ui, 11, Xcol(Xc.Dim));
            dc.DrawText(label, new Point(x, ry + (cellH - label.Height) / 2));
            for (int col = 0; col < cols; col++)
            {
                // Each cell is normalised against the scale to 0..1, and values above max
                // saturate.
                double t = Math.Clamp(c.Heat[r * cols + col] / max, 0, 1);
                double cx = x + labelW + col * cellW;
                Rect cell = new Rect(cx + 1 * _u, ry + 1 * _u, Math.Max(cellW - 2 * _u, 0.5), Math.Max(cellH - 2 * _u, 0.5));
                // Corners are rounded only when a cell is over 10 units both ways, since smaller
                // cells would turn into blobs.
                double rad = cellW > 10 * _u && cellH > 10 * _u ? 3 * _u : 0;
                // Nonzero cells start 15% of the way from lo to hi, so small values stand apart
                // from zero. For t = 0.5 the mix is 0.575.
                dc.DrawRectangle(B(Mix(lo, hi, t > 0 ? 0.15 + 0.85 * t : 0)), null, cell, rad, rad);
                // The hovered cell is only remembered here. Its tooltip is drawn after the loop so
                // it sits above every cell.
                if (new Rect(cx, ry, cellW, cellH).Contains(_mouse))
                {
                    hotRow = r;
                    hotCol = col;
                    dc.DrawRectangle(null, new Pen(B(Xcol(Xc.Text)), 1.5 * _u), cell, 3 * _u, 3 * _u);
                }
            }
        }
        if (hotRow >= 0)
            Tooltip(dc, [
                (c.RowL[hotRow] + " " + c.ColL[hotCol], null),
                (Num(c.Heat[hotRow * cols + hotCol]) + " " + c.Unit, null)
            ], W, H);
    }

    /// <summary>
    /// With more than one series, each series gives one segment from its first value; otherwise
    /// series 0's values give one segment per label.
    /// </summary>
    private void ChartShare(DrawingContext dc, Chart c, double x, double y, double w)
    {
        bool multi = c.Series.Length > 1;
        int count = multi ? c.Series.Length : c.Labels.Length;
        double total = 0;
        for (int i = 0; i < count; i++)
            total += multi ? Val(c, i, 0) : Val(c, 0, i);
        // A zero or negative total has no meaningful shares, so nothing is drawn.
        if (total <= 0)
            return;
        double barH = 30 * _u;
        double bx = x;
        double lineH = LineH(Ui, 13);
        for (int i = 0; i < count; i++)
        {
            double v = multi ? Val(c, i, 0) : Val(c, 0, i);
            double segW = w * v / total;
            // Labels past the end of the fixed palette all share one fallback colour.
            Color col = multi ? c.Series[i].Item1 : C(i < ShareColors.Length ? ShareColors[i] : 0xAAAAAAu);
            // Segments under half a unit are not painted, but bx still advances so later segments
            // stay in place.
            if (segW > 0.5)
                dc.DrawRectangle(B(WithA(col, 230)), null, new Rect(bx, y, segW, barH));
            // The legend runs in three columns. Integer i / 3 gives the row and i % 3 the column,
            // so item 4 lands in row 1, column 1.
            double ly = y + barH + 12 * _u + i / 3 * (lineH + 8 * _u);
            double lx = x + i % 3 * (w / 3);
            dc.DrawRectangle(B(col), null, new Rect(lx, ly + 3 * _u, 10 * _u, 10 * _u), 2 * _u, 2 * _u);
            string name = multi ? c.Series[i].Item2 : c.Labels[i];
            string pct = (100 * v / total).ToString("0", CultureInfo.InvariantCulture);
            dc.DrawText(Text($"{name}  {Num(v)}  {pct}%", Ui, 13, Xcol(Xc.Text)), new Point(lx + 16 * _u, ly));
            bx += segW;
        }
        // The outline is drawn last so it stays crisp over the segment edges.
        dc.DrawRectangle(null, new Pen(B(WithA(Xcol(Xc.Border), 200)), 1 * _u), new Rect(x, y, w, barH), 4 * _u, 4 * _u);
    }

    /// <summary>
    /// Builds a top-to-bottom gradient of one colour from alpha "from" to alpha "to". Relative
    /// points let one brush fit any rectangle.
    /// </summary>
    private static LinearGradientBrush VFade(Color c, byte from, byte to)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        brush.GradientStops.Add(new GradientStop(WithA(c, from), 0));
        brush.GradientStops.Add(new GradientStop(WithA(c, to), 1));
        return brush;
    }

    // ============================= text segments, rows, bars =============================

    private void DrawSeg(DrawingContext dc, Seg sg, double x, double y, Color panel)
    {
        // Fx 3 blinks the background: it is skipped whenever Now / 500 truncates to an odd number,
        // so it shows and hides in alternating 500-unit periods.
        if (sg.Bg != None && (sg.Fx != 3 || (long)(Now / 500) % 2 != 1))
            dc.DrawRectangle(B(C(sg.Bg)), null, new Rect(x, y + 1 * _u, sg.W, Math.Max(sg.LineH - 2 * _u, 1)));
        double ty = y + 6 * _u / 2;
        Color fg = C(sg.Fg);
        // Only the first LinkLen characters form the link; the rest of the text is drawn plain
        // after it.
        if (sg.Url != null)
        {
            string link = sg.Text.Substring(0, sg.LinkLen);
            string rest = sg.Text.Substring(sg.LinkLen);
            double linkW = TextW(link, sg.Face, sg.Size);
            Rect hit = new Rect(x, y, linkW, sg.LineH);
            // A hit box is recorded only while the segment lies within the visible band, with half
            // a line of tolerance, so links scrolled out of view can't be clicked.
            if (y >= _vTop - sg.LineH / 2 && y + sg.LineH <= _vBot + sg.LineH / 2)
                _linkHits.Add((hit, sg.Url));
            bool hover = hit.Contains(_mouse);
            Color col = hover ? Mix(fg, Colors.White, 0.45) : fg;
            FormattedText ft = Text(link, sg.Face, sg.Size, col);
            // The underline sits one unit below the baseline. It is faint when idle, and thicker
            // and brightened on hover.
            dc.DrawRectangle(B(hover ? col : WithA(fg, 153)), null,
                new Rect(x, ty + ft.Baseline + 1 * _u, linkW, hover ? Math.Max(1.5 * _u, 1) : Math.Max(1 * _u, 1)));
            dc.DrawText(ft, new Point(x, ty));
            if (rest.Length > 0)
                dc.DrawText(Text(rest, sg.Face, sg.Size, fg), new Point(x + linkW, ty));
            return;
        }
        if (sg.Fx == 1)
        {
            // The sweep cycles with Now / 1400 % 1.8. In the first part of each cycle it crosses
            // from 30 units before the text to 30 units past it. For fractions above about 1 it
            // lies beyond the text, so no rune glows and the shine pauses.
            double sweep = Now / 1400 % 1.8 * (sg.W + 60 * _u) - 30 * _u;
            double cx = x;
            // Drawing rune by rune keeps surrogate pairs whole while each glyph gets its own glow,
            // which fades to zero 24 units from the sweep.
            foreach (Rune r in sg.Text.EnumerateRunes())
            {
                string s = r.ToString();
                double rw = TextW(s, sg.Face, sg.Size);
                double glow = 1 - Math.Clamp(Math.Abs(cx + rw / 2 - x - sweep) / (24 * _u), 0, 1);
                dc.DrawText(Text(s, sg.Face, sg.Size, Mix(fg, Colors.White, glow * 0.85)), new Point(cx, ty));
                cx += rw;
            }
            return;
        }
        if (sg.Fx == 2)
        {
            // Fx 2 pulses on a sine between a colour halfway to the panel background and the full
            // foreground.
            double pulse = 0.5 + 0.5 * Math.Sin(Now / 1000 * 3.6);
            dc.DrawText(Text(sg.Text, sg.Face, sg.Size, Mix(Mix(fg, panel, 0.5), fg, pulse)), new Point(x, ty));
            return;
        }
        // Plain segments cache their FormattedText with the colour of their first draw, so a new
        // text or colour only shows after Ft is cleared.
        sg.Ft ??= Text(sg.Text, sg.Face, sg.Size, fg);
        dc.DrawText(sg.Ft, new Point(x, ty));
    }

    /// <summary>
    /// Builds up to two text parts per stat, measures them all, then centres the whole row on cx.
    /// </summary>
    private void DrawStatsRow(DrawingContext dc, NewsStat[] row, double cx, double y)
    {
        double gap = HdrGap * _u;
        double rowH = StatH * _u;
        double total = 0;
        var parts = new List<(FormattedText Ft, Typeface Face, double Size, double Pad)>();
        for (int i = 0; i < row.Length; i++)
        {
            NewsStat st = row[i];
            string first = st.LabelFirst ? st.Label : st.Value;
            string second = st.LabelFirst ? st.Value : st.Label;
            Typeface firstFace = st.LabelFirst ? Ui : UiBold;
            Color firstCol = Ncol(st.LabelFirst ? Nc.StatLabel : Nc.StatValue);
            Typeface secondFace = st.LabelFirst ? UiBold : Ui;
            Color secondCol = Ncol(st.LabelFirst ? Nc.StatValue : Nc.StatLabel);
            // Each stat after the first is pushed right by the header gap. If its first text is
            // empty, that gap moves to the second text.
            double pad = i > 0 ? gap : 0;
            if (first.Length > 0)
            {
                parts.Add((Text(first, firstFace, 13, firstCol), firstFace, 13, pad));
                pad = 0;
            }
            if (second.Length > 0)
                parts.Add((Text(second, secondFace, 13, secondCol), secondFace, 13, pad + (first.Length > 0 ? 5 * _u : 0)));
        }
        foreach (var part in parts)
            total += part.Pad + part.Ft.WidthIncludingTrailingWhitespace;
        double px = cx - total / 2;
        bool firstPart = true;
        foreach (var part in parts)
        {
            // Only parts that open a later stat carry a pad of at least gap, so a small square
            // separator is drawn centred in each such gap.
            if (!firstPart && part.Pad >= gap)
                dc.DrawRectangle(B(Ncol(Nc.Border)), null,
                    new Rect(px + gap / 2 - 2.5 * _u, y + rowH / 2 - 2.5 * _u, 5 * _u, 5 * _u));
            firstPart = false;
            px += part.Pad;
            dc.DrawText(part.Ft, new Point(px, MidY(part.Ft, part.Face, part.Size, y, rowH)));
            px += part.Ft.WidthIncludingTrailingWhitespace;
        }
    }

    private void DrawHelp(DrawingContext dc, double w, double h)
    {
        // Shows the selected item's help, and nothing when the selection isn't selectable or has
        // no help.
        string help = Selectable(_sel) ? _items[_sel].Help : "";
        if (help.Length == 0)
            return;
        FormattedText ft = Text(help, Ui, 13, Mcol(Mc.MenuHelp));
        // One line, trimmed with an ellipsis, centred in the strip just above the status bar.
        ft.MaxTextWidth = Math.Max(w - 40 * _u, 1);
        ft.MaxLineCount = 1;
        ft.Trimming = TextTrimming.CharacterEllipsis;
        double top = h - (StatusH + HelpH) * _u;
        dc.DrawText(ft, new Point((w - ft.Width) / 2, top + (HelpH * _u - ft.Height) / 2));
    }

    private void DrawStatus(DrawingContext dc, double w, double h)
    {
        double top = h - StatusH * _u;
        double barH = StatusH * _u;
        // While a toast is set and not expired, it replaces the whole status bar.
        if (_toast.Length > 0 && DateTime.UtcNow < _toastUntil)
        {
            dc.DrawRectangle(B(C(_toastBg)), null, new Rect(0, top, w, barH));
            FormattedText toast = Text(_toast, UiBold, 13, C(_toastFg));
            dc.DrawText(toast, new Point(12 * _u, MidY(toast, UiBold, 13, top, barH)));
            return;
        }
        dc.DrawRectangle(B(Mcol(Mc.StatusBg)), null, new Rect(0, top, w, barH));
        FormattedText prompt = Text(">", UiBold, 13, Mcol(Mc.Accent));
        dc.DrawText(prompt, new Point(12 * _u, top + (barH - prompt.Height) / 2));
        FormattedText title = Text(_head.Title, Ui, 13, Mcol(Mc.StatusText));
        dc.DrawText(title, new Point(12 * _u + prompt.Width + 8 * _u, top + (barH - title.Height) / 2));
        // When _minutes equals 65535, the remaining-time part is left out of the info text.
        string left = _minutes == 65535 ? "" : $" · {_minutes}m left";
        FormattedText bbs = Text(_bbs, UiBold, 13, Mcol(Mc.BarTitle));
        // The eight characters from the first match of the fixed substring get a gradient: n / 7
        // runs from 0 to 1 across them. If the substring is absent, the text keeps its one colour.
        int start = _bbs.IndexOf("Rainwire", StringComparison.Ordinal);
        for (int n = 0; start >= 0 && n < 8; n++)
            bbs.SetForegroundBrush(B(Mix(Color.FromRgb(90, 209, 255), Color.FromRgb(167, 139, 250), n / 7d)), start + n, 1);
        FormattedText info = Text($"node {_node} · {(_clock.Length > 0 ? _clock : "--:--")}{left} · ", Ui, 13, Mcol(Mc.StatusHint));
        dc.DrawText(bbs, new Point(w - 12 * _u - bbs.Width, top + (barH - bbs.Height) / 2));
        // The info text is right-aligned against the _bbs text, using trailing-whitespace width so
        // its ending separator keeps its space.
        dc.DrawText(info, new Point(w - 12 * _u - bbs.Width - info.WidthIncludingTrailingWhitespace, top + (barH - info.Height) / 2));
    }

    // ============================= the scene wire =============================

    private static byte KeyType(byte k)
    {
        // Maps a property key to the wire type it must arrive with. Keys not listed here fall
        // through to KeyTypeV2, and a result of 0 makes ReadProps drop the property.
        switch (k)
        {
            case 1 or 2 or 5 or 14 or 33 or 34 or 35 or 37 or 38 or 39 or 42
                or 66 or 67 or 68 or 69 or 75 or 78 or 79 or 80 or 84 or 88 or 89:
                return 1;
            case 70 or 71 or 77 or 83:
                return 2;
            case 11 or 12 or 74:
                return 3;
            case 6 or 7 or 8 or 9 or 10 or 13 or 32 or 40 or 41 or 72:
                return 4;
            case 3 or 4 or 36 or 65 or 73 or 76 or 81:
                return 5;
            case 64:
                return 6;
            case 82 or 86 or 87:
                return 7;
            case 85:
                return 8;
            default:
                return KeyTypeV2(k);
        }
    }

    /// <summary>
    /// Each property is a key byte, a type byte, a 16-bit length and a payload. A truncated header
    /// or payload returns false, which rejects the whole record.
    /// </summary>
    private static bool ReadProps(byte[] p, int o, int end, Dictionary<byte, byte[]> into)
    {
        end = Math.Min(end, p.Length);
        while (o < end)
        {
            if (o + 4 > end)
                return false;
            byte key = p[o];
            byte type = p[o + 1];
            int len = U16(p, o + 2);
            o += 4;
            if (o + len > end)
                return false;
            byte want = KeyType(key);
            bool sized;
            switch (type)
            {
                // Fixed-size types must match their lengths: type 1 needs 1 byte, type 2 needs 2,
                // and types 3 and 4 need 4. Any other type takes any length.
                case 1: sized = len == 1; break;
                case 2: sized = len == 2; break;
                case 3:
                case 4: sized = len == 4; break;
                default: sized = true; break;
            }
            // Unknown or mismatched properties are skipped while parsing goes on. A repeated key
            // overwrites the earlier one, and the range makes a copy of the payload.
            if (want != 0 && want == type && sized)
                into[key] = p[o..(o + len)];
            o += len;
        }
        return true;
    }

    /// <summary>
    /// Each record is a 7-byte header (kind, id, parent id, property length) followed by its
    /// properties. Parsing stops at the first truncated or malformed record and returns the records
    /// read before it.
    /// </summary>
    private static List<SBlock> ReadRecords(byte[] p, int o, int end, int n)
    {
        end = Math.Min(end, p.Length);
        var blocks = new List<SBlock>();
        for (int i = 0; i < n; i++)
        {
            if (o + 7 > end)
                break;
            var block = new SBlock { Kind = p[o], Id = (ushort)U16(p, o + 1), ParentId = (ushort)U16(p, o + 3) };
            int len = U16(p, o + 5);
            o += 7;
            if (o + len > end || !ReadProps(p, o, o + len, block.Props))
                break;
            // Bytes holds the record's full size, header included.
            block.Bytes = len + 7;
            o += len;
            blocks.Add(block);
        }
        return blocks;
    }

    /// <summary>
    /// Fills the 18 colour slots of a scene from the menu palette, with the last two set to fixed
    /// values. Header colours then override slots in order.
    /// </summary>
    private void SceneDefaultColors(uint[] c)
    {
        uint M(Mc i) => _head.Colors[(int)i];
        c[0] = M(Mc.Bg);
        c[1] = M(Mc.MenuBg);
        c[2] = M(Mc.MenuBorder);
        c[3] = M(Mc.PanelTitle);
        c[4] = M(Mc.Text);
        c[5] = M(Mc.Dim);
        c[6] = M(Mc.Accent);
        c[7] = M(Mc.Accent2);
        c[8] = M(Mc.MenuBg);
        c[9] = M(Mc.MenuLabel);
        c[10] = M(Mc.SelBg);
        c[11] = M(Mc.MenuBg);
        c[12] = M(Mc.Text);
        c[13] = M(Mc.SelMarker);
        c[14] = M(Mc.SelBg);
        c[15] = M(Mc.SelFg);
        c[16] = 0x55FF55u;
        c[17] = 0xFF5555u;
    }

    private void OnScene(byte[] p)
    {
        // 12 bytes is the fixed scene header that SceneHeadRead indexes without further checks.
        if (!_isScene || p.Length < 12)
            return;
        SceneTree tree = SceneHeadRead(p, out string title);
        if (title.Length > 0)
            _head.Title = title;
        _waiting = false;
        _complete = false;
        _cellFont = null;
        _cellFontTried = false;
        // An oversized scene goes to SceneTooBig and is never installed, so the previous _scene
        // stays in place.
        if (tree.Want > SceneMaxBlocks)
        {
            SceneTooBig();
            return;
        }
        // Flag value 2 keeps the previous scene beneath the new one. Cutting its own Under keeps
        // the chain one level deep.
        if ((tree.Flags & 2) != 0 && _scenePrev != null)
        {
            tree.Under = _scenePrev;
            tree.Under.Under = null;
        }
        _scenePrev = null;
        _scene = tree;
        _sceneGen++;
        // A scene that declares no blocks is ready at once; otherwise it waits for OnSceneBlocks.
        if (tree.Want == 0)
            SceneReady();
    }

    private SceneTree SceneHeadRead(byte[] p, out string title)
    {
        // Header layout: flags at 5, the block count at 6, the focus id at 8, the colour count at
        // 10 and the title length at 11, then 4 bytes per colour and the title.
        var tree = new SceneTree { Flags = p[5], Want = U16(p, 6), Focus = (ushort)U16(p, 8) };
        int colorCount = p[10];
        int titleLen = p[11];
        int o = 12;
        SceneDefaultColors(tree.Colors);
        for (int i = 0; i < colorCount && o + 4 <= p.Length; i++, o += 4)
        {
            // Colours past the 18th are skipped but still advance o, so the title is read after
            // all of them. Only the low 24 bits of each colour are kept.
            if (i < 18)
                tree.Colors[i] = U32(p, o) & 0xFFFFFFu;
        }
        title = Str(p, ref o, titleLen);
        return tree;
    }

    private void OnSceneBlocks(byte[] p)
    {
        SceneTree tree = _scene;
        if (tree == null || !_isScene)
            return;
        // -1 means a block was rejected (too big), 1 means the last expected block arrived, and 0
        // means more are needed.
        int result = SceneBlocksInto(tree, p);
        if (result < 0)
        {
            SceneTooBig();
            return;
        }
        if (result > 0)
            SceneReady();
    }

    private static int SceneBlocksInto(SceneTree s, byte[] p)
    {
        if (p.Length < 8)
            return 0;
        int at = U16(p, 4);
        int count = U16(p, 6);
        // A batch is taken only if it starts exactly at Got, so repeated, early or out-of-order
        // batches are ignored, as are batches after completion.
        if (at != s.Got || s.Got >= s.Want)
            return 0;
        foreach (SBlock block in ReadRecords(p, 8, p.Length, Math.Min(count, s.Want - s.Got)))
        {
            if (!SceneAdd(s, block, -1))
                return -1;
        }
        // Got advances by the declared count, capped at Want. With Want 10 and Got 4, a batch at 4
        // with count 3 gives Got 7. A batch at 7 with count 5 reads 3 records, sets Got to 10 and
        // returns 1.
        s.Got = Math.Min(s.Got + count, s.Want);
        return s.Got >= s.Want ? 1 : 0;
    }

    private void OnSceneCells(byte[] p)
    {
        if (_scene != null && _isScene)
            SceneCellsInto(_scene, p);
    }

    private void SceneCellsInto(SceneTree s, byte[] p)
    {
        if (p.Length < 10)
            return;
        // Header: block id at 4, first row at 6, row count at 8. Each row is a run count followed
        // by runs of a 10-byte header (length, fg, bg) and one byte per cell.
        int firstRow = U16(p, 6);
        int rowCount = U16(p, 8);
        int o = 10;
        // Only a block of kind 12 takes cell rows. For any other id the payload is still walked,
        // but nothing is stored.
        if (!s.ById.TryGetValue((ushort)U16(p, 4), out SBlock block) || block.Kind != 12)
            block = null;
        (int, int) before = block == null ? default : CellDims(block);
        for (int r = 0; r < rowCount && o + 2 <= p.Length; r++)
        {
            int runs = U16(p, o);
            o += 2;
            var cells = new List<SCell>();
            for (int j = 0; j < runs && o + 10 <= p.Length; j++)
            {
                int len = U16(p, o);
                uint fg = U32(p, o + 2);
                uint bg = U32(p, o + 6);
                o += 10;
                // A run's length is clamped to the bytes left, and each row is capped at
                // CellsMaxCols cells.
                len = Math.Min(len, p.Length - o);
                for (int q = 0; q < len && cells.Count < CellsMaxCols; q++)
                    cells.Add(new SCell(p[o + q], fg, bg));
                o += len;
            }
            int row = firstRow + r;
            // Rows at 2000 or beyond are dropped. Earlier missing rows are padded with empty
            // arrays so the row index lines up.
            if (block != null && row < 2000)
            {
                while (block.Cells.Count <= row)
                    block.Cells.Add(Array.Empty<SCell>());
                block.Cells[row] = cells.ToArray();
            }
        }
        if (block == null)
            return;
        block.CellsDirty = true;
        (int, int) after = CellDims(block);
        // _sceneGen is bumped only when the grid's dimensions change; content-only updates just
        // mark the cells dirty and redraw.
        if (after.Item1 != before.Item1 || after.Item2 != before.Item2)
            _sceneGen++;
        Redraw();
    }

    private void OnSceneImage(byte[] p, string path)
    {
        if (_scene != null && _isScene)
            SceneImageInto(_scene, p, path);
    }

    private void SceneImageInto(SceneTree s, byte[] p, string path)
    {
        if (p.Length < 6)
            return;
        // Only a block of kind 11 takes an image, and a null path clears it.
        if (!s.ById.TryGetValue((ushort)U16(p, 4), out SBlock block) || block.Kind != 11)
            return;
        block.Image = path != null ? SceneLoadImage(path) : null;
        _sceneGen++;
        Redraw();
    }

    private Bitmap SceneLoadImage(string path)
    {
        // Bitmaps are cached by path. Once 64 are held, the whole cache is emptied before the next
        // one is added.
        if (_sceneImages.TryGetValue(path, out Bitmap cached))
            return cached;
        try
        {
            var bmp = new Bitmap(Path.GetFullPath(path));
            if (_sceneImages.Count >= 64)
                _sceneImages.Clear();
            _sceneImages[path] = bmp;
            return bmp;
        }
        catch (Exception)
        {
            // A failed load returns null and is not cached, so the same path is tried again on its
            // next use.
            return null;
        }
    }

    private void OnScenePatch(byte[] p)
    {
        SceneTree tree = _scene;
        if (tree == null || !_isScene || p.Length < 6)
            return;
        // A patch clears _waiting and the pressed state before applying, even if applying then
        // fails.
        _waiting = false;
        _scenePressed = 0;
        if (!ScenePatchInto(tree, p))
            SceneTooBig();
    }

    private bool ScenePatchInto(SceneTree s, byte[] p)
    {
        if (p.Length < 6)
            return true;
        int count = U16(p, 4);
        // Each op is an op byte, a 16-bit block id and a 16-bit length, followed by its payload. A
        // truncated op ends the loop, but the ops already applied still trigger a redraw.
        for (int o = 6, i = 0; i < count && o + 5 <= p.Length; i++)
        {
            byte op = p[o];
            ushort id = (ushort)U16(p, o + 1);
            int len = U16(p, o + 3);
            o += 5;
            if (o + len > p.Length)
                break;
            // A rejected op returns false at once, skipping the generation bump, and OnScenePatch
            // then calls SceneTooBig.
            if (!ScenePatchOne(s, op, id, p, o, len))
                return false;
            o += len;
        }
        _sceneGen++;
        Redraw();
        return true;
    }
}

}
