/*
 * Draws a pop-up menu and a wrapped news text. An optional rain animation is seeded and advanced
 * on a grid of drops and painted behind the menu. The menu frame is drawn with an optional shadow,
 * a title and an "Esc Back" hint set into the border. Each item is drawn with one of several
 * selection styles, a key letter and a label made of coloured spans with blink, breath and shine
 * effects. News entries are laid out once into positioned segments and separator rules that store
 * the colour, face and link span of each word.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    /// <summary>
    /// Rebuilds the drop list from scratch, hashing each column from 2 to 77 with salt 7 and
    /// keeping about one column in six. Each kept column gets a start row from 1 to rows-4 (rows=24
    /// gives 1..20), a length of 2 to 5 cells, and a slow flag taken from the hash bit worth 256.
    /// </summary>
    private void RainSeed()
    {
        _drops.Clear();
        // The row count is stored so that RainStep and DrawRain can detect a resize and reseed
        // before using stale positions.
        int rows = _dropRows = RainRows;
        for (int x = 2; x < 78; x++)
        {
            uint h = Hash(x, 7);
            if (h % 6 != 0) continue;
            _drops.Add(new Drop
            {
                X = x,
                Y = 1 + (int)((h / 6) % (uint)Math.Max(rows - 4, 1)),
                N = 2 + (int)((h / 37) % 4),
                Slow = (h & 256) != 0,
            });
        }
    }

    /// <summary>
    /// Advances the rain by one tick. It does nothing unless the menu is up, header flag bit 16 is
    /// set and the last input was no longer ago than RainFor.
    /// </summary>
    private void RainStep()
    {
        if (!IsUp || (_head.Flags & 16) == 0
            || DateTime.UtcNow - _lastInput > RainFor) return;
        // Reseeding happens here as well as in DrawRain, so whichever runs first after a resize
        // starts from valid positions.
        if (_dropRows != RainRows || _drops.Count == 0) RainSeed();
        int rows = RainRows;
        _rainTicks++;
        foreach (var d in _drops)
        {
            // Slow drops skip every even tick, so they move at half speed.
            if (d.Slow && _rainTicks % 2 == 0) continue;
            // When a drop passes the last drawable row, it respawns fully above the top. It gets a
            // new length N of 2 to 5 and Y = 1 - N - k, where k is below rows/2. For rows=24, N=3
            // and k=5, Y is -7, so its lowest cell reaches row 1 after seven more moves.
            if (++d.Y >= rows - 1)
            {
                uint h = Hash(d.X, _rainTicks);
                d.N = 2 + (int)(h % 4);
                d.Y = 1 - d.N - (int)((h / 4) % (uint)Math.Max(rows / 2, 1));
            }
        }
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Paints the drops on a RainCols by rows grid inside the Picture rectangle. Each stroke is 14%
    /// of a cell wide but at least one pixel.
    /// </summary>
    private void DrawRain(DrawingContext dc, double w, double h)
    {
        if (_dropRows != RainRows || _drops.Count == 0) RainSeed();
        var cell = Picture(w, h);
        int rows = RainRows;
        double cellW = cell.Width / RainCols, cellH = cell.Height / rows;
        double dotW = Math.Max(1, cellW * 0.14);
        var head = B(Mcol(Mc.RainHead));
        var body = B(Mcol(Mc.RainBody));
        var tail = B(Mcol(Mc.RainTail));
        foreach (var d in _drops)
        {
            for (int i = 0; i < d.N; i++)
            {
                int row = d.Y + i;
                // Row 0 and the last row are skipped, so drops never cover the frame rows.
                if (row < 1 || row >= rows - 1) continue;
                double cx = cell.X + (d.X + 0.5) * cellW - dotW / 2;
                double cy = cell.Y + row * cellH;
                // The segment with the highest index is the lowest on screen and leads the fall,
                // so it gets the head colour. Index 0 is the top tail, and any segments between
                // use the body colour; a two-cell drop has no body.
                if (i == d.N - 1)
                {
                    // головная капля — два штриха в одной клетке
                    dc.DrawRectangle(head, null, new Rect(cx, cy + cellH * 0.08, dotW, cellH * 0.34));
                    dc.DrawRectangle(head, null, new Rect(cx, cy + cellH * 0.58, dotW, cellH * 0.34));
                }
                else
                    dc.DrawRectangle(i == 0 ? tail : body, null,
                        new Rect(cx, cy, dotW, cellH));
            }
        }
    }

    /// <summary>
    /// Converts the 0-100 opacity setting to an alpha byte; 80 gives 204.
    /// </summary>
    private byte BoxA => (byte)(_st.Opacity * 255 / 100);

    /// <summary>
    /// Fills a rounded box with the background at the panel alpha, with a border pen only when the
    /// border width is positive. When header flag bit 8 is set, it first draws an offset shadow.
    /// Shadow style 1 uses a 4-unit offset at fixed alpha 220. Other styles use a 6-unit offset
    /// with alpha 90 scaled by the panel alpha, so a panel alpha of 204 gives 72.
    /// </summary>
    private void Panel(DrawingContext dc, Rect box, Color bg, Color border, double r)
    {
        if ((_head.Flags & 8) != 0)
        {
            var s = Mcol(Mc.PanelShadow);
            bool drop = _st.Shadow == 1;
            double off = (drop ? 4 : 6) * _u;
            byte sa = (byte)(drop ? 220 : 90 * BoxA / 255);
            dc.DrawRectangle(B(Color.FromArgb(sa, s.R, s.G, s.B)), null,
                box.Translate(new Vector(off, off)), r, r);
        }
        dc.DrawRectangle(B(WithA(bg, BoxA)),
            _st.Border > 0 ? new Pen(B(border), _st.Border * _u) : null, box, r, r);
    }

    /// <summary>
    /// Draws the menu frame, then the decorations that sit on or inside its outline. The radius and
    /// border width are scaled by _u like every other measure here.
    /// </summary>
    private void DrawBox(DrawingContext dc)
    {
        double r = _st.Radius * _u;
        double bw = _st.Border * _u;
        Panel(dc, _box, Mcol(Mc.MenuBg), Mcol(Mc.MenuBorder), r);

        if (_head.Title.Length > 0 && _st.Title == 0) // заголовок на верхней границе
        {
            var title = Text(_head.Title, UiBold, 17, Mcol(Mc.PanelTitle));
            double tx = _box.X + Gap * _u;
            if (bw > 0) // подложка под бордер — не дать ему пересечь текст
                dc.DrawRectangle(B(WithA(Mcol(Mc.MenuBg), BoxA)), null,
                    new Rect(tx - 8 * _u, _box.Y - 2 * _u - bw / 2,
                        title.Width + 16 * _u, 4 * _u + bw));
            // The title is vertically centred on the top edge, so half of it sits above the box.
            dc.DrawText(title, new Point(tx, _box.Y - title.Height / 2));
        }
        else if (_head.Title.Length > 0 && _st.Title == 1) // заголовок внутри контура
            dc.DrawText(Text(_head.Title, UiBold, 17, Mcol(Mc.PanelTitle)),
                new Point(_box.X + (Pad + 4) * _u, _box.Y + (Pad - 2) * _u));

        // The hint is right-aligned Gap units from the right edge and centred on the bottom border
        // line. It is covered by the same background patch trick as the title.
        if ((_head.Flags & 4) == 0) // подсказка выхода — на нижней границе
        {
            var back = Text("Esc Back", Ui, 13, Mcol(Mc.Dim));
            double bx = _box.Right - back.Width - Gap * _u;
            if (bw > 0)
                dc.DrawRectangle(B(WithA(Mcol(Mc.MenuBg), BoxA)), null,
                    new Rect(bx - 6 * _u, _box.Bottom - 2 * _u - bw / 2,
                        back.Width + 12 * _u, 4 * _u + bw));
            dc.DrawText(back, new Point(bx, _box.Bottom - back.Height / 2));
        }
    }

    /// <summary>
    /// Returns the fade-in progress from 0 to 1 as elapsed milliseconds since _shownAt divided by
    /// Fade. A Fade of zero or less gives 1 at once; with Fade 200, 50 ms gives 0.25.
    /// </summary>
    private double FadeIn() =>
        _st.Fade <= 0 ? 1 : Math.Clamp((DateTime.UtcNow - _shownAt).TotalMilliseconds / _st.Fade, 0, 1);

    /// <summary>
    /// Millisecond clock used to phase the span animations; every effect here is derived from it.
    /// </summary>
    private static double Now => Environment.TickCount64;

    /// <summary>
    /// Draws a label's spans left to right, clipped to maxW, and stops at the first span that
    /// starts past the clip. The plain colour is SelFg when selected, MenuTag for items with flag
    /// bit 1 and MenuLabel otherwise. The bg value is only used to mix the breath effect.
    /// </summary>
    private void DrawLabel(DrawingContext dc, Item it, double x, Rect row, double maxW, bool sel, Color selBg)
    {
        var plain = sel ? Mcol(Mc.SelFg) : (it.Flags & 1) != 0 ? Mcol(Mc.MenuTag) : Mcol(Mc.MenuLabel);
        var bg = sel ? selBg : Mcol(Mc.MenuBg);
        using var clip = dc.PushClip(new Rect(x, row.Y, Math.Max(maxW, 0), row.Height));
        double start = x;
        foreach (var s in it.Spans)
        {
            if (x >= start + maxW) break;
            var fg = plain;
            if (s.Fg != None)
            {
                fg = C(s.Fg);
                // A span colour too close in luma to the selection background, under a threshold
                // of 60, falls back to the plain selected colour so the text stays readable.
                if (sel && Math.Abs(Luma(fg) - Luma(selBg)) < 60) fg = plain;
            }
            double w = TextW(s.Text, LabelFace, LabelSize);

            // Span backgrounds are drawn only on unselected rows. Effect 3 blinks them by hiding
            // the background during every second 500 ms slot.
            if (!sel && s.Bg != None && !(s.Fx == 3 && (long)(Now / 500) % 2 == 1))
                dc.DrawRectangle(B(C(s.Bg)), null,
                    new Rect(x, row.Y + 3 * _u, w, row.Height - 6 * _u));

            if (s.Fx == 2) // breath: цвет дышит между фоном и своим
            {
                // t swings between 0 and 1 at 3.6 radians per second, so the colour moves between
                // a half blend with the background and the full span colour.
                double t = 0.5 + 0.5 * Math.Sin(Now / 1000.0 * 3.6);
                fg = Mix(Mix(fg, bg, 0.5), fg, t);
            }
            if (s.Fx == 1) // shine: белый блик бежит по буквам, период 1400 ms
            {
                // The highlight centre sweeps from 30 units before the span to beyond its end.
                // (Now / 1400) % 1.8 repeats every 2520 ms.
                double head = (Now / 1400) % 1.8 * (w + 60 * _u) - 30 * _u;
                double cx = x;
                // Shine draws glyph by glyph so that each rune can get its own whiteness, mixed at
                // most 85% toward white.
                foreach (var rune in s.Text.EnumerateRunes())
                {
                    var ch = rune.ToString();
                    double cw = TextW(ch, LabelFace, LabelSize);
                    // Highlight strength falls linearly from 1 at the glyph centre to 0 at a
                    // distance of 24 units.
                    double d = 1 - Math.Clamp(Math.Abs(cx + cw / 2 - x - head) / (24 * _u), 0, 1);
                    var glyph = Text(ch, LabelFace, LabelSize, Mix(fg, Colors.White, d * 0.85));
                    dc.DrawText(glyph, new Point(cx, MidY(glyph, LabelFace, LabelSize, row.Y, row.Height)));
                    cx += cw;
                }
                // The advance uses the whole span width measured earlier, not the sum of the glyph
                // widths.
                x += w;
                continue;
            }
            var t2 = Text(s.Text, LabelFace, LabelSize, fg);
            dc.DrawText(t2, new Point(x, MidY(t2, LabelFace, LabelSize, row.Y, row.Height)));
            x += w;
        }
    }

    /// <summary>
    /// Draws one menu item into its precomputed Box; items with an empty box are skipped.
    /// </summary>
    private void DrawItem(DrawingContext dc, int i)
    {
        var it = _items[i];
        if (IsEmpty(it.Box)) return;
        var cell = it.Box;

        // Items with flag bit 1 cannot be selected. They get only their label, inset 4 units on
        // each side, and no key or selection mark.
        if ((it.Flags & 1) != 0)
        {
            if (it.Spans.Length != 0) // невыбираемый пункт — серый текст
                DrawLabel(dc, it, cell.X + 4 * _u, cell,
                    cell.Width - 8 * _u, false, default);
            return;
        }

        // selBg is later replaced by the colour that actually lies behind the text, so DrawLabel's
        // contrast check compares against the right shade.
        bool sel = i == _sel;
        bool wire = _head.Layout == 2;
        var selBg = Mcol(Mc.SelBg);
        // The selection row is inset one unit top and bottom but keeps at least one unit of
        // height.
        var row = new Rect(cell.X, cell.Y + 1 * _u, cell.Width, Math.Max(cell.Height - 2 * _u, 1));
        double sr = _st.SelRadius * _u;
        if (sel && _st.Sel == 1) // обводка акцентом
        {
            // While _waiting is set, every selection style uses alpha 170 instead of 255.
            byte a = _waiting ? (byte)170 : (byte)255;
            dc.DrawRectangle(null, new Pen(B(WithA(Mcol(Mc.SelBg), a)), 1.5 * _u),
                row, sr, sr);
            selBg = Mcol(Mc.MenuBg);
            if (_st.Marker)
                dc.DrawRectangle(B(Mcol(Mc.SelMarker)), null,
                    new Rect(row.X, row.Y, 3 * _u, row.Height));
        }
        else if (sel && _st.Sel == 2) // мягкое свечение
        {
            byte a = _waiting ? (byte)170 : (byte)255;
            var glow = new Rect(cell.X - 3 * _u, cell.Y - 2 * _u,
                cell.Width + 6 * _u, cell.Height + 4 * _u);
            dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), (byte)(55 * a / 255))), null,
                glow, sr + 3 * _u, sr + 3 * _u);
            dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), (byte)(150 * a / 255))), null,
                row, sr, sr);
            // The text sits on the inner fill, whose alpha is 150/255, so the effective background
            // is that blend of SelBg over MenuBg.
            selBg = Mix(Mcol(Mc.MenuBg), Mcol(Mc.SelBg), 150.0 / 255);
            if (_st.Marker)
                dc.DrawRectangle(B(Mcol(Mc.SelMarker)), null,
                    new Rect(row.X, row.Y, 3 * _u, row.Height));
        }
        else if (sel && _st.Sel == 3) // подчёркивание акцентом
        {
            byte a = _waiting ? (byte)170 : (byte)255;
            dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), a)), null,
                new Rect(cell.X + 8 * _u, cell.Bottom - 3 * _u,
                    Math.Max(cell.Width - 16 * _u, 1), 2 * _u));
            selBg = Mcol(Mc.MenuBg);
        }
        else if (sel)
        {
            byte a = _waiting ? (byte)170 : (byte)255;
            if ((_head.Flags & 1) != 0) // градиент акцент→акцент2
            {
                var grad = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(WithA(Mcol(Mc.SelBg), a), 0),
                                      new GradientStop(WithA(Mcol(Mc.SelBg2), a), 1) },
                };
                dc.DrawRectangle(grad, null, row);
                // With a gradient the text background is taken as the midpoint of the two accents.
                selBg = Mix(Mcol(Mc.SelBg), Mcol(Mc.SelBg2), 0.5);
            }
            else
                dc.DrawRectangle(B(WithA(Mcol(Mc.SelBg), a)), null, row, sr, sr);
            if (_st.Marker)
                dc.DrawRectangle(B(Mcol(Mc.SelMarker)), null,
                    new Rect(row.X, row.Y, 3 * _u, row.Height));
        }
        else if (wire)
            dc.DrawRectangle(null, new Pen(B(WithA(Mcol(Mc.MenuBorder), 200)), 1 * _u),
                cell, 5 * _u, 5 * _u);

        // Only valid Unicode scalar values are converted. Zero, negatives, surrogate codes and
        // values above 0x10FFFF give an empty key, because ConvertFromUtf32 throws on them.
        string keyCh = it.Key > 0 && it.Key <= 0x10FFFF && (it.Key < 0xD800 || it.Key > 0xDFFF)
            ? char.ConvertFromUtf32(it.Key) : "";
        // A selected item with its own key colour shows the key in white; otherwise the theme key
        // colours are used.
        var key = sel
            ? it.KeyFg != None ? Colors.White : Mcol(Mc.SelKey)
            : it.KeyFg != None ? C(it.KeyFg) : Mcol(Mc.MenuKey);
        bool brackets = (_head.Flags & 2) != 0;

        // Wire layout stacks the centred key near the top, the label across the middle and the tag
        // near the bottom of the cell.
        if (wire) // двухстрочный пункт, key/label по центру
        {
            if (_st.Key == 3) // pill: плашка цвета клавиши, чёрная/белая буква по яркости
            {
                // The pill letter is near-black on keys with luma above 140 and white on darker
                // keys.
                var face = Luma(key) > 140
                    ? Color.FromRgb(16, 16, 16) : Colors.White;
                var k = Text(keyCh, UiBold, 13, face);
                double pillW = k.Width + 14 * _u;
                double pillH = k.Height + 4 * _u;
                dc.DrawRectangle(B(key), null,
                    new Rect(cell.X + (cell.Width - pillW) / 2, cell.Y + 4 * _u,
                        pillW, pillH), pillH / 2, pillH / 2);
                dc.DrawText(k, new Point(cell.X + (cell.Width - k.Width) / 2, cell.Y + 6 * _u));
            }
            else if (_st.Key != 4) // none — без буквы
            {
                var k = Text(brackets ? $"[{keyCh}]" : keyCh, UiBold, 13, key);
                dc.DrawText(k, new Point(cell.X + (cell.Width - k.Width) / 2, cell.Y + 6 * _u));
            }
            double headW = LabelW(it);
            double maxW = cell.Width - 12 * _u;
            // The label is centred using min(label width, maxW). An overlong label therefore
            // starts 6 units in and is clipped by DrawLabel instead of starting left of the cell.
            DrawLabel(dc, it, cell.X + (cell.Width - Math.Min(headW, maxW)) / 2,
                new Rect(cell.X, cell.Y + cell.Height / 2 - 12 * _u, cell.Width, HdrGap * _u),
                maxW, sel, selBg);
            if (it.Tag.Length > 0)
            {
                var ep = Text(it.Tag, Ui, 11,
                    sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuTag));
                dc.DrawText(ep, new Point(cell.X + (cell.Width - ep.Width) / 2,
                    cell.Bottom - Gap * _u));
            }
        }
        else
        {
            // List layout starts the key 10 units in and draws the bracket and letter pieces one
            // after another.
            double x = cell.X + 10 * _u;

            var cmds = brackets
                ? new[] { ("[", sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuBracket)), (keyCh, key),
                          ("]", sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuBracket)) }
                : new[] { (keyCh, key) };
            double keyTotal = cmds.Sum(p => TextW(p.Item1, LabelFace, LabelSize));
            // The key background is drawn only for unselected items, and only for key styles below
            // 3 (not pill or none).
            if (!sel && it.KeyBg != None && _st.Key < 3)
                dc.DrawRectangle(B(C(it.KeyBg)), null,
                    new Rect(x - 2 * _u, cell.Y + 3 * _u, keyTotal + 4 * _u, cell.Height - 6 * _u));
            if (_st.Key == 3) // pill: радиус половинный
            {
                var k = Text(keyCh, LabelFace, LabelSize,
                    Luma(key) > 140 ? Color.FromRgb(16, 16, 16) : Colors.White);
                // The pill is the letter width plus 12 units. Its corner radius is half its
                // height, so its ends are fully round.
                double kw = k.WidthIncludingTrailingWhitespace + 12 * _u;
                double kh = Math.Max(cell.Height - 8 * _u, 1);
                dc.DrawRectangle(B(key), null,
                    new Rect(x - 4 * _u, cell.Y + 4 * _u, kw, kh),
                    kh / 2, kh / 2);
                dc.DrawText(k, new Point(x + 2 * _u,
                    MidY(k, LabelFace, LabelSize, cell.Y, cell.Height)));
            }
            else if (_st.Key != 4) // none — без буквы
            foreach (var (c, color) in cmds)
            {
                var t = Text(c, LabelFace, LabelSize, color);
                dc.DrawText(t, new Point(x, MidY(t, LabelFace, LabelSize, cell.Y, cell.Height)));
                x += t.WidthIncludingTrailingWhitespace;
            }

            // The label column is fixed at KeyW + 12 units, plus 10 more with brackets, rather
            // than following the key's real width. This keeps labels aligned across all items.
            double labelX = cell.X + (KeyW + 12 + (brackets && _st.Key < 3 ? 10 : 0)) * _u;
            double tagW = TagW(it);
            // The label's width limit leaves room for the right-aligned tag plus a 6-unit gap.
            DrawLabel(dc, it, labelX, cell, cell.Width - (labelX - cell.X) - tagW - 6 * _u,
                sel, selBg);
            if (tagW > 0)
            {
                var tag = Text(it.Tag, Ui, 13,
                    sel ? Mcol(Mc.SelFg) : Mcol(Mc.MenuTag));
                dc.DrawText(tag, new Point(cell.Right - 8 * _u - tag.Width,
                    MidY(tag, Ui, 13, cell.Y, cell.Height)));
            }
        }
    }

    private static Color WithA(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>
    /// Looks up a packed colour in _nc by the enum value and converts it with C.
    /// </summary>
    private Color Ncol(Nc i) => C(_nc[(int)i]);

    /// <summary>
    /// Line height comes from measuring "Hg", which covers both ascender and descender.
    /// </summary>
    private double LineH(Typeface face, double size) =>
        Text("Hg", face, size, Colors.White).Height;

    /// <summary>
    /// Word-wraps spans into _segs and moves y down past the last line through the ref argument. cx
    /// carries over between spans, so consecutive spans continue on the same line. Span colours are
    /// masked to their low 24 bits, and def is used when a span has none.
    /// </summary>
    private void Flow(Typeface face, double size,
        Span[] spans, double x, double w, ref double y, uint def)
    {
        if (spans.Length == 0) return;
        double lh = LineH(face, size) + 6 * _u;
        double cx = x;
        foreach (var s in spans)
        {
            var fg = s.Fg != None ? s.Fg & 0xFFFFFF : def;
            int i = 0;
            while (i < s.Text.Length)
            {
                // A word is a run of non-space characters, and its trailing spaces go into the
                // same segment.
                if (s.Text[i] == '\n') { cx = x; y += lh; i++; continue; }
                // слово = символы до пробела + хвостовые пробелы
                int end = i;
                while (end < s.Text.Length && s.Text[end] != ' ' && s.Text[end] != '\n') end++;
                int skip = end;
                while (end < s.Text.Length && s.Text[end] == ' ') end++;
                double ww = TextW(s.Text[i..skip], face, size);
                // The fit test measures the word without its trailing spaces, and it only wraps
                // when the line already holds something. With w=100 and cx=80, a 30-wide word
                // moves down a line. A word wider than w stays alone on its line, unbroken.
                if (cx > x && cx + ww > x + w) { cx = x; y += lh; while (i < end && s.Text[i] == ' ') i++; }
                string seg = s.Text[i..end];
                double segW = TextW(seg, face, size);
                // When links are enabled, LinkLen is taken for the word, and the Url is that many
                // characters from the segment start.
                int link = _newsLinks ? LinkLen(s.Text, i, skip) : 0;
                if (seg.Length > 0) _segs.Add(new Seg
                {
                    X = cx, Y = y, W = segW, LineH = lh, Text = seg,
                    Face = face, Size = size, Fg = fg,
                    Bg = s.Bg, Fx = s.Fx, LinkLen = link,
                    Url = link > 0 ? s.Text[i..(i + link)] : null,
                });
                cx += segW;
                i = end;
            }
        }
        // The final advance puts the next block below the last line just written.
        y += lh;
    }

    /// <summary>
    /// Adds a single unwrapped segment at a fixed position, whose line height has no extra leading.
    /// </summary>
    private void Put(string text, Typeface face, double size, double x, double y, uint fg)
    {
        _segs.Add(new Seg
        {
            X = x, Y = y, W = TextW(text, face, size), LineH = LineH(face, size),
            Text = text, Face = face, Size = size, Fg = fg,
        });
    }

    /// <summary>
    /// Rebuilds the news segments and rules from scratch and records the total height in _contentH.
    /// Entry 0 is laid out as a headline with a 17-size title at full width. Later entries may get
    /// a date column on the left.
    /// </summary>
    private void LayoutNews(double w)
    {
        _segs.Clear();
        _rules.Clear();
        double y = 0;
        double lh = LineH(UiBold, 13);
        double dateW = 0;
        // The date column is sized only from entries after the first. If it would exceed 30% of
        // the width, it is dropped, and each date then takes its own line.
        for (int i = 1; i < _news.Count; i++)
            if (_news[i].Date.Length > 0)
                dateW = Math.Max(dateW, TextW(_news[i].Date, UiBold, 13) + Gap * _u);
        if (dateW > w * 0.3) dateW = 0;
        for (int i = 0; i < _news.Count; i++)
        {
            var n = _news[i];
            if (i == 0)
            {
                if (n.Date.Length > 0) { Put(n.Date, UiBold, 13, 0, y, _nc[3]); y += lh + 4 * _u; }
                Flow(UiBold, 17, n.Title, 0, w, ref y, _nc[4]); y += 2 * _u;
                Flow(Ui, 13, n.Text, 0, w, ref y, _nc[5]);
                continue;
            }
            if (i == 1) // граница перед прежними новостями
            {
                y += 14 * _u;
                string head = _earlier;
                double w2 = head.Length > 0 ? TextW(head, UiBold, 13) + 16 * _u : 0;
                if (w2 > 0) Put(head, UiBold, 13, 0, y, _nc[2]);
                // The rule starts after the header text and its 16-unit gap, runs to the right
                // edge and sits at the header's mid-height.
                _rules.Add((w2, y + lh / 2, w - w2));
                y += lh + 12 * _u;
            }
            else y += 12 * _u; // зазор между новостями
            if (n.Date.Length > 0)
            {
                // The date is nudged down by half the 6-unit leading that Flow adds, plus one
                // unit, to sit level with the title's first line.
                Put(n.Date, UiBold, 13, 0, y + 6 * _u / 2 + 1 * _u, _nc[7]);
                if (dateW == 0) y += lh + 2 * _u;
            }
            Flow(UiBold, 13, n.Title, dateW, w - dateW, ref y, _nc[8]);
            Flow(Ui, 13, n.Text, dateW, w - dateW, ref y, _nc[9]);
        }
        _contentH = y;
    }
}
