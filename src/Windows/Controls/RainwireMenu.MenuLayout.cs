/*
 * Implements the input, measurement, layout and drawing side of the menu control, with the rain
 * animation. Draw is the render entry point. It sets the unit scale _u from the control height and
 * places the header image. It then hands off to the draw routine of the first active screen mode,
 * or lays out the menu and draws its items. LayoutMenu or LayoutTiles sets _box and each item's
 * Box. PlaceBox then shifts them together, and the hit lists are read back by the click handlers.
 * Input handlers do nothing until _complete is set and while _waiting is set; ListKey and NewsBack
 * set _waiting before sending a Reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    #region forms and scrolled lists

    // A click on a form field: picks a choice, or puts the caret at the clicked character.
    void FormClick(Point p)
    {
        // Hit boxes are tested in order and only the first box containing the point is acted on.
        if (_waiting || !_complete) return;
        foreach (var (box, field, choice, x0) in _fieldHits)
        {
            // The index check skips hit entries that point past the current field list.
            if (!box.Contains(p) || field >= _fields.Count) continue;
            _formField = field;
            // Restarting _caretAt from the click time resets the caret's timing.
            _caretAt = DateTime.UtcNow;
            var f = _fields[field];
            // A choice hit selects that choice. A secret field always puts the caret at the end.
            // Any other field puts it at the clicked character.
            if (choice >= 0)
                ChoiceSet(f, choice);
            else if (f.Secret)
                f.Cur = f.Value.Length;
            else
            {
                // Defaults to the end of the text when the click lies right of every caret stop.
                int at = f.Value.Length;
                // Measures the prefix before each stop and takes the first stop whose right edge
                // reaches the click. For example, with stops 0,1,2,3 over "abc", x0=100, 8-unit
                // characters and a click at 110: 100 and 108 fall short, and 116 reaches it, so
                // the caret goes to 2.
                for (int i = 0; i <= f.Value.Length; i = NextStop(f.Value, i))
                {
                    if (x0 + TextW(f.Value.Substring(0, i), Ui, MonoSize) >= p.X)
                    {
                        at = i;
                        break;
                    }
                    // The end of the text is the last stop tested, so the walk finishes there.
                    if (i == f.Value.Length) break;
                }
                f.Cur = at;
            }
            // Returns after the first matching field, so overlapping boxes never handle one click
            // twice.
            Redraw();
            return;
        }
    }

    /// <summary>
    /// Moves the selection d rows at a time to the next row that passes RowOk, skipping
    /// unselectable rows. If there is none in that direction, _lsel stays unchanged.
    /// </summary>
    void ListStep(int d)
    {
        for (int i = _lsel + d; i >= 0 && i < _rows.Count; i += d)
            if (RowOk(i)) { _lsel = i; return; }
    }

    /// <summary>
    /// Aims 90% of the view height away from the current row. Paging forward keeps the last
    /// selectable row at or above the target, in list order. Paging back takes the first one at or
    /// below it. For example, Y=200, _viewH=500 and d=1 give a target of 650.
    /// </summary>
    void ListPage(int d)
    {
        double target = RowOk(_lsel) ? _rows[_lsel].Y + d * _viewH * 0.9 : 0;
        // If no row matches the target, the selection stays where it was.
        int pick = _lsel;
        for (int i = 0; i < _rows.Count; i++)
        {
            if (!RowOk(i)) continue;
            if (d > 0 ? _rows[i].Y <= target : _rows[i].Y >= target)
            {
                pick = i;
                if (d < 0) break;
            }
        }
        _lsel = pick;
    }

    void ListKey(int vk, bool alt, bool ctrl, int cp)
    {
        if (_waiting || !_complete) return;
        _waiting = true;
        // Picture screens always report index 0, and a selection of -1 is sent as 0. The alt and
        // ctrl fields are appended only when set.
        Reply($"Key;i={(_isPic ? 0 : Math.Max(_lsel, 0))};vk={vk};key={cp}" + (alt ? ";alt=1" : "") + (ctrl ? ";ctrl=1" : ""));
        Redraw();
    }

    // The row under point p, or -1 when no selectable row is there.
    int RowAt(System.Windows.Point p)
    {
        // A row under the point that fails RowOk is passed over, so the result is -1 unless a
        // selectable box matches.
        foreach (var (box, ord) in _rowHits)
            if (box.Contains(p) && RowOk(ord)) return ord;
        return -1;
    }

    void NewsBack()
    {
        if (_waiting || !_complete) return;
        _waiting = true;
        Reply("Back");
    }

    /// <summary>
    /// Keeps the scroll target between 0 and _scrollMax.
    /// </summary>
    void NewsScroll(double by) => _scrollTo = Math.Clamp(_scrollTo + by, 0, _scrollMax);

    #endregion

    // Rate-capped to once a second.
    static void DrawFailed(string what, Exception ex)
    {
        if ((DateTime.UtcNow - s_drawFailedAt).TotalSeconds < 1) return;
        s_drawFailedAt = DateTime.UtcNow;
    }

    #region metrics

    /// <summary>
    /// Font 1 selects the mono bold face; every other value uses the UI bold face.
    /// </summary>
    Typeface LabelFace => _st.Font != 1 ? UiBold : MonoBold;
    double LabelSize => _st.Size;

    double StatusHs => _st.Status ? 26 : 0;              // the band, whatever its text
    double HelpHs => _st.Help ? HelpH : 0;
    double KeyWs => _st.Key != 4 ? KeyW : 0;             // "key 4" hides the gutter

    double MenuPad => _st.Padding;
    /// <summary>
    /// Converts a percentage to a byte alpha: an Opacity of 80 gives 204.
    /// </summary>
    byte Alpha => (byte)(255.0 * _st.Opacity / 100);

    /// <summary>
    /// The fraction of the fade elapsed, from 0 to 1. A Fade of 200 ms after 50 ms gives 0.25. A
    /// Fade of zero or less means fully shown at once.
    /// </summary>
    double FadeIn => _st.Fade <= 0 ? 1 : Math.Clamp((DateTime.UtcNow - _shownAt).TotalMilliseconds / _st.Fade, 0, 1);

    /// <summary>
    /// Nonzero only for style Title 1 with a non-empty title. The value is the title's height at
    /// size 17 plus 10 units, reserved above the rows.
    /// </summary>
    double TitleInside => _st.Title != 1 || _head.Title.Length <= 0
        ? 0
        : Text(_head.Title, UiBold, 17, Colors.White).Height + 10 * _u;

    /// <summary>
    /// Unpacks 0xRRGGBB; the byte casts drop any bits above the red byte.
    /// </summary>
    static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    Color Mcol(Mc i) => C(_head.Colors[(int)i]);

    static Color Mix(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Linear blend with truncation: black to white at t=0.5 gives 127 per channel.
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Brightness from 0 to 255, using the usual 0.299/0.587/0.114 channel weights.
    /// </summary>
    static int Luma(Color c) => (int)(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);

    static Brush B(Color c)
    {
        var brush = new SolidColorBrush(c);
        // A frozen brush can no longer be modified.
        brush.Freeze();
        return brush;
    }

    FormattedText Text(string s, Typeface face, double size, Color c) =>
        new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size * _u, B(c), _dpi);

    double MidY(FormattedText ft, Typeface face, double size, double top, double height) =>
        top + height / 2 + face.CapsHeight * size * _u / 2 - ft.Baseline;

    double TextW(string s, Typeface face, double size) =>
        Text(s, face, size, Colors.White).WidthIncludingTrailingWhitespace;

    double LabelW(Item it) => it.Spans.Sum(s => TextW(s.Text, LabelFace, LabelSize));

    /// <summary>
    /// Adds 12 units of padding around a non-empty tag.
    /// </summary>
    double TagW(Item it) => it.Tag.Length <= 0 ? 0 : TextW(it.Tag, Ui, MonoSize) + 12 * _u;

    #endregion

    #region layout

    // Where the graphical header goes: across the picture area (or the whole control),
    // its height from the header rows of the screen or from the image's own aspect.
    Rect HeaderRect(double w, double h)
    {
        // There is no header without an image, with a zero image width, or when Fit is 2.
        if (_headerPath == null || _headerW <= 0 || _st.Fit == 2) return Rect.Empty;
        var area = PictureRect?.Invoke() is Rect pic && pic.Width > 0 && pic.Height > 0 ? pic : new Rect(0, 0, w, h);
        // The header rows' share of the area's height. An area 600 high with HdrRows 5 of 25
        // ScreenRows gives 120.
        double band = _head.HdrRows > 0 && _head.ScreenRows > 0 ? area.Height * _head.HdrRows / _head.ScreenRows : 0;
        double hw = area.Width;
        // Fit 0 stretches the image to the band. Otherwise the height follows the aspect ratio: an
        // 800x200 image at width 1000 is 250 high.
        double hh = band > 0 && _st.Fit == 0 ? band : _headerH * hw / _headerW;
        // Fit 1 shrinks proportionally into the band: 1000x250 into 120 becomes 480x120.
        if (_st.Fit == 1 && band > 0 && hh > band)
        {
            hw *= band / hh;
            hh = band;
        }
        // Never taller than 60% of the control; the width scales by the same factor.
        if (hh > h * 0.6)
        {
            hw *= h * 0.6 / hh;
            hh = h * 0.6;
        }
        return new Rect(area.X + (area.Width - hw) / 2, area.Y, hw, hh);
    }

    void LayoutMenu(double w, double h, double top)
    {
        // Clearing every box first leaves items that are not placed empty, so PlaceBox skips them.
        foreach (var it in _items) it.Box = Rect.Empty;
        // The height left for rows after the status and help bands, the top offset, and the box
        // padding.
        double avail = h - (StatusHs + HelpHs + 6) * _u - top - (2 * MenuPad + 8) * _u;
        // Flags bit 2 marks a column break, which is not drawn as an item.
        var vis = _items.Where(i => (i.Flags & 2) == 0).ToList();
        int breaks = _items.Count(i => (i.Flags & 2) != 0);
        if (_head.Layout == 2)
        {
            LayoutTiles(w, h, top, vis);
            return;
        }

        var cols = new List<List<Item>> { new() };
        if (breaks > 0)
        {
            // explicit column breaks, at most eight columns
            foreach (var it in _items)
            {
                if ((it.Flags & 2) != 0)
                {
                    // A break opens a new column only if the current column has items and there
                    // are fewer than eight. Repeated breaks collapse, and items after the eighth
                    // column stay in the last one.
                    if (cols[^1].Count > 0 && cols.Count < 8) cols.Add(new());
                }
                else cols[^1].Add(it);
            }
        }
        else
        {
            // Layout 1 starts from Columns if it is 2 to 4, else 2; other layouts start from 1.
            // Columns are then added up to eight until each fits. With 50 items and 18 fitting
            // rows, n goes 1, 2, 3, giving chunks of 17, 17 and 16.
            int n = _head.Layout != 1 ? 1 : _head.Columns >= 2 && _head.Columns <= 4 ? _head.Columns : 2;
            int fits = Math.Max(1, (int)(avail / (22 * _u)));
            while (n < 8 && (vis.Count + n - 1) / n > fits) n++;
            int per = Math.Max(1, (vis.Count + n - 1) / n);
            cols = vis.Chunk(per).Select(c => c.ToList()).ToList();
            // An empty menu still gets one column, so the Max and division below have input.
            if (cols.Count == 0) cols.Add(new());
        }

        // a column never starts with an empty separator
        foreach (var col in cols)
            while (col.Count > 0 && (col[0].Flags & 1) != 0 && col[0].Spans.Length == 0)
                col.RemoveAt(0);

        int rows = Math.Max(1, cols.Max(c => c.Count));
        double gap = _st.Gap * _u;
        double pitch = (_st.Height + _st.Gap) * _u;
        // The row pitch is clamped between min(20u, pitch) and the style pitch. With Height 24,
        // Gap 4, u=1, avail 300 and 17 rows: 17.6 becomes 20, and _rowH is 16 if MarkW is under
        // 16.
        double row = Math.Clamp(avail / rows, Math.Min(20 * _u, pitch), pitch);
        _rowH = row > gap + MarkW * _u ? row - gap : row;

        // A column is the wider of 120 units or its widest item: key gutter, 28 fixed units, label
        // and tag.
        double[] widths = cols.Select(c => Math.Max(120 * _u, c.Count == 0 ? 0 : c.Max(it => (KeyWs + 12 + 16) * _u + LabelW(it) + TagW(it)))).ToArray();
        double content = widths.Sum();
        double boxW = content + Gap * _u * (cols.Count - 1) + 2 * MenuPad * _u;
        if (_head.Width > 0)
            boxW = Math.Max(boxW, (_head.Width >= 80 ? w : w * _head.Width / 80.0) - 20 * _u);
        if (_st.Width > 0)
            boxW = Math.Max(boxW, w * _st.Width / 100);
        if (_head.Title.Length > 0 && _st.Title == 0)
            boxW = Math.Max(boxW, Text(_head.Title, UiBold, 17, Mcol(Mc.PanelTitle)).Width + 36 * _u);
        // Applied last, so the control width caps every earlier minimum.
        boxW = Math.Min(boxW, w - 20 * _u);

        // Width left over after content is shared equally among columns. It can be negative after
        // capping, which is why item widths are kept at least 1.
        double spare = (boxW - 2 * MenuPad * _u - Gap * _u * (cols.Count - 1) - content) / cols.Count;
        double title = TitleInside;
        double boxH = rows * (_rowH + gap) - gap + 2 * MenuPad * _u + title;
        // Position 1 is left, 2 is right, and anything else centres the box.
        double x = _head.Position == 1 ? 10 * _u : _head.Position == 2 ? w - boxW - 10 * _u : (w - boxW) / 2;
        _box = new Rect(x, top + 6 * _u, boxW, boxH);

        double left = _box.X + MenuPad * _u;
        for (int c = 0; c < cols.Count; c++)
        {
            widths[c] += spare;
            for (int r = 0; r < cols[c].Count; r++)
                cols[c][r].Box = new Rect(left, _box.Y + MenuPad * _u + title + r * (_rowH + gap), Math.Max(widths[c], 1), _rowH);
            left += widths[c] + Gap * _u;
        }
        // The column layout always goes through PlaceBox; LayoutTiles does so only when an
        // alignment or offset is set.
        PlaceBox(w, h, top);
    }

    void LayoutTiles(double w, double h, double top, List<Item> vis)
    {
        // Tile size in character cells, 18x5 by default, at 9 by 13 units per cell.
        double tileW = (_head.TileCols > 0 ? _head.TileCols : 18) * 9 * _u;
        double tileH = (_head.TileRows > 0 ? _head.TileRows : 5) * 13 * _u;
        double gap = 10 * _u;
        // Tiles per row from the width less padding and a 40-unit margin, never fewer than one.
        int perRow = Math.Max(1, (int)((w - (2 * MenuPad + 40) * _u) / (tileW + gap)));
        double y = 0;
        int col = 0;
        int widest = 1;
        var placed = new List<(Item it, Rect at)>();
        foreach (var it in vis)
        {
            // A separator (bit 1) ends the current tile row. A labelled one becomes a heading
            // strip; an unlabelled one only breaks the row.
            if ((it.Flags & 1) != 0)
            {
                if (col > 0)
                {
                    y += tileH + gap;
                    col = 0;
                }
                if (it.Spans.Length != 0)
                {
                    // The width of 1 is a placeholder, widened to the inner box width when boxes
                    // are finalised.
                    placed.Add((it, new Rect(0, y, 1, StatH * _u)));
                    y += HelpH * _u;
                }
            }
            else
            {
                if (col >= perRow)
                {
                    y += tileH + gap;
                    col = 0;
                }
                placed.Add((it, new Rect(col * (tileW + gap), y, tileW, tileH)));
                col++;
                widest = Math.Max(widest, col);
            }
        }
        // Closes a partial last row; the trailing gap this adds is removed when the box height is
        // set.
        if (col > 0) y += tileH + gap;

        double boxW = widest * (tileW + gap) - gap + 2 * MenuPad * _u;
        double title = TitleInside;
        double x = _head.Position == 1 ? gap : _head.Position == 2 ? w - boxW - gap : (w - boxW) / 2;
        _box = new Rect(x, top + 6 * _u, boxW, Math.Max(y - gap, 0) + 2 * MenuPad * _u + title);
        foreach (var (it, at) in placed)
            it.Box = new Rect(_box.X + MenuPad * _u + at.X, _box.Y + MenuPad * _u + title + at.Y,
                              (it.Flags & 1) != 0 ? boxW - 2 * MenuPad * _u : at.Width, at.Height);
        if (_st.Valign != 0 || _st.X != 0 || _st.Y != 0)
            PlaceBox(w, h, top);
    }

    // Moves the laid-out box (and every item in it) to the style's vertical alignment and offsets.
    void PlaceBox(double w, double h, double top)
    {
        // The lowest point the box may reach, above the status and help bands.
        double bottom = h - (StatusHs + HelpHs + 4) * _u;
        double y = _box.Y;
        double status = StatusHs * _u;
        // Valign 1 pins the box to top, 2 centres it in the control above the status band, and 3
        // puts it at the bottom. The default centres it between top and bottom, never above its
        // current y.
        switch (_st.Valign)
        {
            case 1:
                y = top;
                break;
            case 2:
                y = Math.Max((h - status - _box.Height) / 2, top);
                break;
            case 3:
                y = Math.Max(bottom - _box.Height, top);
                break;
            default:
                y = Math.Max(top + (bottom - top - _box.Height) / 2, y);
                break;
        }
        // X and Y are offsets as percentages of the control size.
        y += h * _st.Y / 100;
        double x = _box.X + w * _st.X / 100;
        if (_st.Valign != 0 || _st.X != 0 || _st.Y != 0)
        {
            // Clamping, with a 4-unit margin, happens only when an alignment or offset is set.
            x = Math.Clamp(x, 4 * _u, Math.Max(w - _box.Width - 4 * _u, 4 * _u));
            y = Math.Clamp(y, 4 * _u, Math.Max(h - status - _box.Height - 4 * _u, 4 * _u));
        }
        double dx = x - _box.X;
        double dy = y - _box.Y;
        if (dx == 0 && dy == 0) return;
        _box.Offset(dx, dy);
        // Every placed item moves by the same delta; empty boxes stay empty.
        foreach (var it in _items)
            if (!it.Box.IsEmpty)
                it.Box = new Rect(it.Box.X + dx, it.Box.Y + dy, it.Box.Width, it.Box.Height);
    }

    #endregion

    #region drawing

    void Panel(DrawingContext dc, Rect r, Color bg, Color border, double radiusScale = 1)
    {
        double radius = _st.Radius * radiusScale * _u;
        byte alpha = Alpha;
        // A shadow is drawn only with header flag 8 and Shadow not 2. Shadow 1 is a fixed-alpha
        // offset of 4 units; other values are an offset of 6 units whose alpha scales with panel
        // opacity.
        if ((_head.Flags & 8) != 0 && _st.Shadow != 2)
        {
            var sh = Mcol(Mc.PanelShadow);
            if (_st.Shadow == 1)
                dc.DrawRoundedRectangle(B(Color.FromArgb(220, sh.R, sh.G, sh.B)), null,
                    new Rect(r.X + 4 * _u, r.Y + 4 * _u, r.Width, r.Height), radius, radius);
            else
                dc.DrawRoundedRectangle(B(Color.FromArgb((byte)(90 * alpha / 255), sh.R, sh.G, sh.B)), null,
                    new Rect(r.X + 6 * _u, r.Y + 6 * _u, r.Width, r.Height), radius, radius);
        }
        Pen? pen = null;
        // A border pen exists only when the style border width is positive.
        if (_st.Border > 0)
        {
            pen = new Pen(B(border), _st.Border * _u);
            pen.Freeze();
        }
        dc.DrawRoundedRectangle(B(WithA(bg, alpha)), pen, r, radius, radius);
    }

    void Draw(DrawingContext dc, double w, double h)
    {
        if (w <= 0 || h <= 0) return;
        _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Uses h/620 directly, floored at 0.75, since _u is assigned afterwards.
        _gArea = R(0, 0, w, Math.Max(h - StatusHs * Math.Max(h / 620, 0.75), 0));
        // One unit is 1/620 of the height. The floor is normally 0.75; in bleed mode it is 1/_dpi
        // instead, the size of one device pixel in DIPs.
        _u = SceneBleeds ? Math.Max(h / 620, 1 / Math.Max(_dpi, 0.5)) : Math.Max(h / 620, 0.75);
        dc.DrawRectangle(B(Mcol(Mc.Bg)), null, new Rect(0, 0, w, h));
        DrawBackdrop(dc, w, h);
        if ((_head.Flags & 16) != 0) DrawRain(dc, w, h);

        // the header is its own Image over the surface, placed here
        var hdr = SceneBleeds ? Rect.Empty : WireLayout(HeaderRect(w, h));
        if (hdr.IsEmpty)
            _header.Visibility = Visibility.Collapsed;
        else
        {
            _header.Visibility = Visibility.Visible;
            _header.Width = hdr.Width;
            _header.Height = hdr.Height;
            _header.Margin = new Thickness(hdr.X, hdr.Y, 0, 0);
        }

        double below = hdr.IsEmpty ? 0 : hdr.Bottom;
        double top = below + 26 * _u;
        // Only a complete screen draws content, and the first mode flag that is set decides which
        // routine draws.
        if (_complete && _isScene) DrawScene(dc, w, h, below);
        else if (_complete && _isNews) DrawNews(dc, w, h, below);
        else if (_complete && _isPic) DrawPicture(dc, w, h, below);
        else if (_complete && _isForm) DrawForm(dc, w, h, below);
        else if (_complete && _isPage) DrawPage(dc, w, h, below);
        else if (_complete && _isList) DrawList(dc, w, h, below);
        else if (_complete)
        {
            LayoutMenu(w, h, top);
            DrawBox(dc);
            for (int i = 0; i < _items.Count; i++)
                DrawItem(dc, i);
            double fade = FadeIn;
            // Paints MenuBg over the box, fading out: at a fade of 0.25 the overlay alpha is 191.
            if (fade < 1)
            {
                var bg = Mcol(Mc.MenuBg);
                dc.DrawRectangle(B(Color.FromArgb((byte)(255 * (1 - fade)), bg.R, bg.G, bg.B)), null, _box);
            }
            if (_st.Help) DrawHelp(dc, w, h);
        }
        // The status band is drawn last, over everything else.
        if (_st.Status && !SceneBleeds) DrawStatus(dc, w, h);
    }

    void Redraw()
    {
        _surface.InvalidateVisual();
        _overlay.InvalidateVisual();
    }

    void DrawDialog(DrawingContext dc, Dialog d, double w, double h)
    {
        dc.DrawRectangle(B(Color.FromArgb(110, 0, 0, 0)), null, new Rect(0, 0, w, h));
        double lineH = StatH * _u;
        double padX = 28 * _u;
        double padY = 22 * _u;
        double textW = d.Lines.Length == 0 ? 0 : d.Lines.Max(l => l.Sum(s => TextW(s.Text, Ui, 16)));
        var foot = Text(d.Foot, Ui, MonoSize, C(d.FootFg));
        var title = Text(d.Title, UiBold, 17, Mcol(Mc.PanelTitle));
        // Width comes from the widest text line, the foot, or the title plus 40 units, with
        // padding added. Width and height are capped to the control less StatH.
        double boxW = Math.Min(Math.Max(Math.Max(textW, foot.Width), title.Width + 40 * _u) + 2 * padX, w - StatH * _u);
        double boxH = Math.Min(d.Lines.Length * lineH + 2 * padY + foot.Height + 8 * _u, h - StatH * _u);
        var box = new Rect((w - boxW) / 2, (h - boxH) / 2, boxW, boxH);
        double radius = _st.Radius * _u;

        if ((_head.Flags & 8) != 0)
        {
            var sh = Mcol(Mc.PanelShadow);
            dc.DrawRoundedRectangle(B(Color.FromArgb(90, sh.R, sh.G, sh.B)), null,
                new Rect(box.X + 6 * _u, box.Y + 6 * _u, box.Width, box.Height), radius, radius);
        }
        Pen? pen = null;
        if (_st.Border > 0)
        {
            pen = new Pen(B(C(d.Border)), _st.Border * _u);
            pen.Freeze();
        }
        dc.DrawRoundedRectangle(B(WithA(C(d.Bg), Alpha)), pen, box, radius, radius);

        if (d.Title.Length > 0)
        {
            double tx = box.X + Gap * _u;
            // The title sits on the top edge; a strip of background colour hides the border behind
            // it.
            if (_st.Border > 0)
                dc.DrawRectangle(B(WithA(C(d.Bg), Alpha)), null,
                    new Rect(tx - 8 * _u, box.Y - 2 * _u, title.Width + 16 * _u, 4 * _u));
            dc.DrawText(title, new Point(tx, box.Y - title.Height / 2));
        }

        // Clips to the padded interior so long or excess lines do not spill; the Pop below ends
        // the clip.
        dc.PushClip(new RectangleGeometry(new Rect(box.X + padX, box.Y + padY, box.Width - 2 * padX, box.Height - 2 * padY)));
        double y = box.Y + padY;
        foreach (var line in d.Lines)
        {
            double x = box.X + padX;
            foreach (var s in line)
            {
                double sw = TextW(s.Text, Ui, 16);
                if (s.Bg != None)
                    dc.DrawRectangle(B(C(s.Bg)), null, new Rect(x, y + 2 * _u, sw, lineH - 4 * _u));
                var ft = Text(s.Text, Ui, 16, s.Fg != None ? C(s.Fg) : C(d.Fg));
                dc.DrawText(ft, new Point(x, y + (lineH - ft.Height) / 2));
                x += sw;
            }
            y += lineH;
        }
        dc.Pop();

        // The foot text is shown only while the dialog has not been keyed.
        if (!_dialogKeyed)
            dc.DrawText(foot, new Point(box.Right - padX - foot.Width, box.Bottom - padY / 2 - foot.Height));
    }

    #endregion

    #region rain

    static uint Hash(int a, int b)
    {
        // Mixes the two inputs deterministically; >>> is an unsigned shift, so the sign bit does
        // not smear.
        int x = a * -1640531535 ^ b * 40503;
        int y = (x ^ x >>> 13) * 1540483477;
        return (uint)(y ^ y >>> 15);
    }

    int RainRows => _head.ScreenRows <= 0 ? 25 : _head.ScreenRows;

    void RainSeed()
    {
        _drops.Clear();
        int rows = _dropRows = RainRows;
        for (int col = 2; col < 78; col++)
        {
            uint r = Hash(col, 7);
            // Only columns whose hash divides by 6 get a drop. Its start row is within rows-4 from
            // row 1, its length 2 to 5 cells, and a hash bit makes it slow.
            if (r % 6 == 0)
                _drops.Add(new Drop
                {
                    X = col,
                    Y = 1 + (int)(r / 6 % (uint)Math.Max(rows - 4, 1)),
                    N = 2 + (int)(r / 37 % 4),
                    Slow = (r & 256) != 0
                });
        }
    }

    void RainStep()
    {
        // The rain advances only while shown, with header flag 16 set, and within RainFor of the
        // last input.
        if (!IsUp || (_head.Flags & 16) == 0 || DateTime.UtcNow - _lastInput > RainFor) return;
        // A changed row count or empty drop list reseeds before stepping.
        if (_dropRows != RainRows || _drops.Count == 0) RainSeed();
        int rows = RainRows;
        _rainTicks++;
        foreach (var d in _drops)
        {
            // Slow drops move only on odd ticks.
            if (d.Slow && _rainTicks % 2 == 0) continue;
            if (++d.Y >= rows - 1)
            {
                uint r = Hash(d.X, _rainTicks);
                d.N = 2 + (int)(r % 4);
                // A drop reaching the last row restarts above the top after a hashed delay. At 25
                // rows, N=3 and a delay of 7 give Y=1-3-7=-9.
                d.Y = 1 - d.N - (int)(r / 4 % (uint)Math.Max(rows / 2, 1));
            }
        }
        _surface.InvalidateVisual();
    }

    void DrawRain(DrawingContext dc, double w, double h)
    {
        if (_dropRows != RainRows || _drops.Count == 0) RainSeed();
        var area = PictureRect?.Invoke() is Rect pic && pic.Width > 0 && pic.Height > 0 ? pic : new Rect(0, 0, w, h);
        int rows = RainRows;
        // The picture area is split into a RainCols by rows grid; strokes are 14% of a cell wide,
        // at least 1.
        double cw = area.Width / RainCols;
        double ch = area.Height / rows;
        double stroke = Math.Max(1, cw * 0.14);
        Brush head = B(Mcol(Mc.RainHead));
        Brush body = B(Mcol(Mc.RainBody));
        Brush tail = B(Mcol(Mc.RainTail));
        foreach (var d in _drops)
        {
            for (int k = 0; k < d.N; k++)
            {
                int row = d.Y + k;
                // The first and last rows are never drawn into.
                if (row < 1 || row >= rows - 1) continue;
                double x = area.X + (d.X + 0.5) * cw - stroke / 2;
                double y = area.Y + row * ch;
                // The last cell of a drop, its lowest, is the head, drawn as two short dashes. The
                // first cell is the tail and the cells between are body.
                if (k == d.N - 1)
                {
                    dc.DrawRectangle(head, null, new Rect(x, y + ch * 0.08, stroke, ch * 0.34));
                    dc.DrawRectangle(head, null, new Rect(x, y + ch * 0.58, stroke, ch * 0.34));
                }
                else
                    dc.DrawRectangle(k == 0 ? tail : body, null, new Rect(x, y, stroke, ch));
            }
        }
    }

    #endregion
}
