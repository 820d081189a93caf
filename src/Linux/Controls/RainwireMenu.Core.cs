/*
 * Paints a menu-style UI: it sets a unit scale from the control's height, fills the background,
 * draws the backdrop and optional rain, places the separate header image, and hands off to the
 * first content renderer whose kind flag is set. Otherwise it lays the menu items out itself.
 * LayoutMenu puts items into columns (or into tiles via LayoutTiles), sizes the box and gives each
 * item a Box, and PlaceBox then moves all of them to the style's alignment. Every measurement
 * helper multiplies by _u, so Draw must set _u before any layout or text is measured. Item boxes
 * are rebuilt on every menu draw and read by DrawItem afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

/// <summary>
/// The shared core: paint helpers and fonts, metrics, the menu layout, and the draw entry points
/// the surface and the overlay call.
/// </summary>
public sealed partial class RainwireMenu : Panel
{
    #region constants and fonts

    static readonly byte[] BtnFlags = { 1, 2, 8 };

    /// <summary>
    /// Avalonia treats a comma-separated family name as a fallback list, trying each font in turn.
    /// </summary>
    static readonly FontFamily UiFamily = new("Noto Sans, DejaVu Sans, sans-serif");
    static readonly FontFamily MonoFamily = new("JetBrains Mono, DejaVu Sans Mono, monospace");
    static readonly Typeface Ui = new(UiFamily, FontStyle.Normal, FontWeight.Normal);
    static readonly Typeface UiBold = new(UiFamily, FontStyle.Normal, FontWeight.SemiBold);
    static readonly Typeface MonoReg = new(MonoFamily, FontStyle.Normal, FontWeight.Normal);
    static readonly Typeface MonoBold = new(MonoFamily, FontStyle.Normal, FontWeight.Bold);

    static readonly TimeSpan RainFor = TimeSpan.FromSeconds(30);

    static readonly uint[] ShareColors = {
        0x55FFFFu, 0xFF55FFu, 0xFFFF55u, 0x55FF55u, 0x5555FFu, 0xFF5555u, 0xFFFFFFu, 0xAAAAAAu,
    };

    static readonly uint[] PipeFg = {
        0x000000, 0x0000AA, 0x00AA00, 0x00AAAA, 0xAA0000, 0xAA00AA, 0xAA5500, 0xAAAAAA,
        0x555555, 0x5555FF, 0x55FF55, 0x55FFFF, 0xFF5555, 0xFF55FF, 0xFFFF55, 0xFFFFFF,
    };

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
    static readonly Cursor IBeamCursor = new(StandardCursorType.Ibeam);
    static readonly Cursor SizeAllCursor = new(StandardCursorType.SizeAll);
    static readonly Cursor SizeNSCursor = new(StandardCursorType.SizeNorthSouth);
    static readonly Cursor SizeWECursor = new(StandardCursorType.SizeWestEast);
    static readonly Cursor SizeNWSECursor = new(StandardCursorType.BottomRightCorner);

    /// <summary>
    /// Both values are in layout units and are scaled by _u wherever they are used, through HelpHs
    /// and KeyWs.
    /// </summary>
    const double HelpH = 28, KeyW = 30;

    /// <summary>The status band, whatever its text; none when the style turns it off.</summary>
    double StatusH => _st.Status ? 26 : 0;

    /// <summary>
    /// The style's padding is in layout units and every use multiplies it by _u.
    /// </summary>
    double Pad => _st.Padding;

    /// <summary>Device pixels per unit of layout, for snapping edges to whole pixels.</summary>
    double SceneDpi => VisualRoot?.RenderScaling ?? 1;

    // The list's edge caption until a list names its own.
    static class Ack
    {
        public const string Wrap = "";
    }

    // Style values: title 0 on the border, 1 as a bar inside, 2 none; vertical alignment 1 top, 3 bottom.
    static class Rw
    {
        public const int TitleText = 0, TitleBar = 1, VTop = 1, VBottom = 3;
    }

    // What a scene removal walks with.
    struct SCtx
    {
        public SceneTree s;
    }

    // A column's children and how they grow and give way: explicit grow weights, and in a scene
    // that fills its pane the top column's scrolling children take what is left.
    sealed class FlexKids
    {
        public List<SBlock> kids = new();
        public bool fill;
        /// <summary>
        /// An explicit value 8 wins and is clamped at zero, so a negative weight means no growth;
        /// without it, only kinds 5, 27 and 33 grow, with weight 1, and only when fill is set.
        /// </summary>
        public double GrowWeight(SBlock k) => k.Has(8) ? Math.Max(k.F(8, 0), 0) : fill && k.Kind is 5 or 27 or 33 ? 1 : 0;
        public bool CanGrow(int i) => GrowWeight(kids[i]) > 0;
    }

    #endregion

    #region paint helpers

    /// <summary>
    /// Unpacks 0xRRGGBB and ignores any top byte: 0x123456 gives R=0x12, G=0x34, B=0x56.
    /// </summary>
    static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Relies on _head being set; the index is the palette slot's numeric value.
    /// </summary>
    Color Mcol(Mc i) => C(_head!.Colors[(int)i]);

    /// <summary>
    /// t is clamped so the result stays between the two colours, and the byte casts truncate:
    /// mixing R 0 with 255 at t=0.5 gives 127. The result is always opaque because alpha is
    /// dropped.
    /// </summary>
    Color Mix(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Rec. 601 luma weights give a brightness from 0 for black to 255 for white.
    /// </summary>
    static int Luma(Color c) => (int)(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);

    // An immutable brush can be shared by every draw; each call makes a new one.
    static IBrush B(Color c) => new ImmutableSolidColorBrush(c);

    // Left to right, from one colour to the other.
    static IBrush HGrad(Color from, Color to) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) },
    };

    // A canvas op's stroke; null when it has no colour or no width.
    static Pen? CPen(uint color, float width) => RoundPen(color, width);

    // Avalonia's font metrics carry no cap height, so it is read from the face's own H.
    static double CapsHeight(Typeface face)
    {
        // Returns the H glyph's height as a fraction of the em, falling back to 0.7 when the glyph
        // has no metrics or the em height is zero.
        var g = face.GlyphTypeface;
        return g.TryGetGlyphMetrics(g.GetGlyph('H'), out var m) && g.Metrics.DesignEmHeight > 0
            ? Math.Abs(m.Height) / (double)g.Metrics.DesignEmHeight : 0.7;
    }

    /// <summary>
    /// The size is multiplied by _u, so text grows with the control's height like every other
    /// measurement.
    /// </summary>
    FormattedText Text(string s, Typeface face, double size, Color c) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size * _u, B(c));

    /// <summary>
    /// Returns the text's top so the capitals sit centred in the band: the centre is top +
    /// height/2, the baseline goes half a cap height below it, and Baseline is subtracted. For top
    /// 0, height 40, size 20, _u 1 and a 0.7 cap ratio, the baseline lands at 27.
    /// </summary>
    double MidY(FormattedText ft, Typeface face, double size, double top, double height) =>
        top + height / 2 + CapsHeight(face) * size * _u / 2 - ft.Baseline;

    /// <summary>
    /// Trailing spaces are counted, so spans laid end to end (as LabelW sums and DrawDialog
    /// advances) keep their spacing.
    /// </summary>
    double TextW(string s, Typeface face, double size) =>
        Text(s, face, size, Colors.White).WidthIncludingTrailingWhitespace;

    /// <summary>
    /// "Hg" spans both ascender and descender, giving a full line height.
    /// </summary>
    double FontH(Typeface face, double size) => Text("Hg", face, size, Colors.White).Height;

    // Avalonia keeps Rect.IsEmpty to itself; a rect with no area is an empty one here.
    static bool IsEmpty(Rect r) => r.Width <= 0 || r.Height <= 0;

    #endregion

    #region metrics

    /// <summary>
    /// Font style 1 picks bold monospace; any other value picks the semibold UI face.
    /// </summary>
    Typeface LabelFace => _st.Font != 1 ? UiBold : MonoBold;
    double LabelSize => _st.Size;

    double HelpHs => _st.Help ? HelpH : 0;
    double KeyWs => _st.Key != 4 ? KeyW : 0;             // "key 4" hides the gutter

    /// <summary>
    /// Takes space only for a bar title (style 1) with a non-empty title: the title's height plus
    /// 10 units.
    /// </summary>
    double TitleInside => _st.Title != 1 || _head!.Title.Length <= 0
        ? 0
        : Text(_head.Title, UiBold, 17, Colors.White).Height + 10 * _u;

    double LabelW(Item it) => it.Spans.Sum(s => TextW(s.Text, LabelFace, LabelSize));

    /// <summary>
    /// The tag's width plus 12 units of padding, or zero when there is no tag.
    /// </summary>
    double TagW(Item it) => it.Tag.Length <= 0 ? 0 : TextW(it.Tag, Ui, 13) + 12 * _u;

    // The terminal picture's area, else the whole control.
    Rect Picture(double w, double h) =>
        PictureRect?.Invoke() is { Width: > 0, Height: > 0 } pic ? pic : new Rect(0, 0, w, h);

    /// <summary>
    /// A deterministic mix of two integers: the same pair always gives the same value.
    /// Multiplications wrap on overflow in an unchecked context, and &gt;&gt;&gt; shifts without
    /// sign.
    /// </summary>
    static uint Hash(int a, int b)
    {
        int x = a * -1640531535 ^ b * 40503;
        int y = (x ^ x >>> 13) * 1540483477;
        return (uint)(y ^ y >>> 15);
    }

    /// <summary>
    /// Falls back to 25 rows when the screen reports none.
    /// </summary>
    int RainRows => _head!.ScreenRows <= 0 ? 25 : _head.ScreenRows;

    #endregion

    #region layout

    // Where the graphical header goes: across the picture area (or the whole control),
    // its height from the header rows of the screen or from the image's own aspect.
    Rect HeaderRect(double w, double h)
    {
        // An empty rect means no header: no image path, no width, or fit mode 2.
        if (_headerPath == null || _headerW <= 0 || _st.Fit == 2) return default;
        var area = Picture(w, h);
        // The header rows' share of the picture height: a 500-high area with 5 of 25 rows gives a
        // 100 band.
        double band = _head!.HdrRows > 0 && _head.ScreenRows > 0 ? area.Height * _head.HdrRows / _head.ScreenRows : 0;
        double hw = area.Width;
        // Fit 0 with a band fills the band, whatever the image's aspect; otherwise the height
        // follows the image's aspect across the full width (800×200 over 1000 gives 250).
        double hh = band > 0 && _st.Fit == 0 ? band : _headerH * hw / _headerW;
        // Fit 1 shrinks both sides to the band: 1000×250 into a 100 band becomes 400×100.
        if (_st.Fit == 1 && band > 0 && hh > band)
        {
            hw *= band / hh;
            hh = band;
        }
        // The header never takes more than 60% of the control's height, again shrinking both
        // sides.
        if (hh > h * 0.6)
        {
            hw *= h * 0.6 / hh;
            hh = h * 0.6;
        }
        return new Rect(area.X + (area.Width - hw) / 2, area.Y, hw, hh);
    }

    void LayoutMenu(double w, double h, double top)
    {
        // Cleared first so items left unplaced keep an empty box, which PlaceBox skips.
        foreach (var it in _items) it.Box = default;
        // Height left for rows after the status and help bands, the 6-unit offset, and the padding
        // with its 8 extra units.
        double avail = h - (StatusH + HelpHs + 6) * _u - top - (2 * Pad + 8) * _u;
        var vis = _items.Where(i => (i.Flags & 2) == 0).ToList();
        int breaks = _items.Count(i => (i.Flags & 2) != 0);
        if (_head!.Layout == 2)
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
                    // A break only opens a new column when the current one has items, so repeated
                    // breaks cannot make empty columns.
                    if (cols[^1].Count > 0 && cols.Count < 8) cols.Add(new());
                }
                else cols[^1].Add(it);
            }
        }
        else
        {
            // The starting column count is 1 unless layout 1 is set; there it takes Columns when 2
            // to 4, else 2.
            int n = _head.Layout != 1 ? 1 : _head.Columns >= 2 && _head.Columns <= 4 ? _head.Columns : 2;
            int fits = Math.Max(1, (int)(avail / (22 * _u)));
            while (n < 8 && (vis.Count + n - 1) / n > fits) n++;
            int per = Math.Max(1, (vis.Count + n - 1) / n);
            // Chunk can give fewer columns than n: 9 items with n=4 gives per=3 and so 3 columns.
            cols = vis.Chunk(per).Select(c => c.ToList()).ToList();
            // An empty menu keeps one empty column, since the Max below would throw on an empty
            // list.
            if (cols.Count == 0) cols.Add(new());
        }

        // a column never starts with an empty separator
        foreach (var col in cols)
            while (col.Count > 0 && (col[0].Flags & 1) != 0 && col[0].Spans.Length == 0)
                col.RemoveAt(0);

        // At least 1, so the division that follows never divides by zero.
        int rows = Math.Max(1, cols.Max(c => c.Count));
        double gap = _st.Gap * _u;
        double pitch = (_st.Height + _st.Gap) * _u;
        // The lower bound is taken as a minimum with pitch so it never passes the upper bound,
        // which Math.Clamp would reject.
        double row = Math.Clamp(avail / rows, Math.Min(20 * _u, pitch), pitch);
        // The gap is taken out of the row only when the row is taller than the gap plus the mark
        // width; otherwise the row keeps its full height.
        _rowH = row > gap + MarkW * _u ? row - gap : row;

        // Each column is as wide as its widest item (key gutter, 28 units, label and tag), and
        // never narrower than 120 units.
        double[] widths = cols.Select(c => Math.Max(120 * _u, c.Count == 0 ? 0 : c.Max(it => (KeyWs + 12 + 16) * _u + LabelW(it) + TagW(it)))).ToArray();
        double content = widths.Sum();
        double boxW = content + Gap * _u * (cols.Count - 1) + 2 * Pad * _u;
        if (_head.Width > 0)
            boxW = Math.Max(boxW, (_head.Width >= 80 ? w : w * _head.Width / 80.0) - 20 * _u);
        if (_st.Width > 0)
            boxW = Math.Max(boxW, w * _st.Width / 100);
        if (_head.Title.Length > 0 && _st.Title == 0)
            boxW = Math.Max(boxW, Text(_head.Title, UiBold, 17, Mcol(Mc.PanelTitle)).Width + 36 * _u);
        // This cap can make the spare below negative, narrowing every column.
        boxW = Math.Min(boxW, w - 20 * _u);

        // Extra width is shared equally among the columns.
        double spare = (boxW - 2 * Pad * _u - Gap * _u * (cols.Count - 1) - content) / cols.Count;
        double title = TitleInside;
        double boxH = rows * (_rowH + gap) - gap + 2 * Pad * _u + title;
        // Position 1 is left, 2 is right, and anything else is centred.
        double x = _head.Position == 1 ? 10 * _u : _head.Position == 2 ? w - boxW - 10 * _u : (w - boxW) / 2;
        _box = new Rect(x, top + 6 * _u, Math.Max(boxW, 0), Math.Max(boxH, 0));

        double left = _box.X + Pad * _u;
        for (int c = 0; c < cols.Count; c++)
        {
            widths[c] += spare;
            for (int r = 0; r < cols[c].Count; r++)
                cols[c][r].Box = new Rect(left, _box.Y + Pad * _u + title + r * (_rowH + gap), Math.Max(widths[c], 1), _rowH);
            left += widths[c] + Gap * _u;
        }
        PlaceBox(w, h, top);
    }

    void LayoutTiles(double w, double h, double top, List<Item> vis)
    {
        // Defaults of 18 and 5 give 162×65-unit tiles.
        double tileW = (_head!.TileCols > 0 ? _head.TileCols : 18) * 9 * _u;
        double tileH = (_head.TileRows > 0 ? _head.TileRows : 5) * 13 * _u;
        double gap = 10 * _u;
        int perRow = Math.Max(1, (int)((w - (2 * Pad + 40) * _u) / (tileW + gap)));
        double y = 0;
        int col = 0;
        int widest = 1;
        var placed = new List<(Item it, Rect at)>();
        foreach (var it in vis)
        {
            // A separator ends the current row. One with text gets a 24-unit band with a 28-unit
            // advance; its placeholder width of 1 is replaced by the full inner width below.
            if ((it.Flags & 1) != 0)
            {
                if (col > 0)
                {
                    y += tileH + gap;
                    col = 0;
                }
                if (it.Spans.Length != 0)
                {
                    placed.Add((it, new Rect(0, y, 1, 24 * _u)));
                    y += 28 * _u;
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
        // Closes the last row. The trailing gap this adds is taken off again in the box height.
        if (col > 0) y += tileH + gap;

        double boxW = widest * (tileW + gap) - gap + 2 * Pad * _u;
        double title = TitleInside;
        double x = _head.Position == 1 ? gap : _head.Position == 2 ? w - boxW - gap : (w - boxW) / 2;
        _box = new Rect(x, top + 6 * _u, boxW, Math.Max(y - gap, 0) + 2 * Pad * _u + title);
        foreach (var (it, at) in placed)
            it.Box = new Rect(_box.X + Pad * _u + at.X, _box.Y + Pad * _u + title + at.Y,
                              (it.Flags & 1) != 0 ? Math.Max(boxW - 2 * Pad * _u, 0) : at.Width, at.Height);
        // Unlike LayoutMenu, tiles are moved only when the style asks for an alignment or offset.
        if (_st.VAlign != 0 || _st.X != 0 || _st.Y != 0)
            PlaceBox(w, h, top);
    }

    // Moves the laid-out box (and every item in it) to the style's vertical alignment and offsets.
    void PlaceBox(double w, double h, double top)
    {
        // The lowest edge the box may reach, above the status and help bands.
        double bottom = h - (StatusH + HelpHs + 4) * _u;
        double y = _box.Y;
        double status = StatusH * _u;
        switch (_st.VAlign)
        {
            // 1 is top, 2 centres above the status band, 3 is bottom, and the default centres
            // between top and bottom without moving above the laid-out position.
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
        // Offsets are percentages of the control's size.
        y += h * _st.Y / 100;
        double x = _box.X + w * _st.X / 100;
        if (_st.VAlign != 0 || _st.X != 0 || _st.Y != 0)
        {
            // Keeps the box 4 units inside the control; Math.Max stops the clamp range inverting
            // when the box is larger than the control.
            x = Math.Clamp(x, 4 * _u, Math.Max(w - _box.Width - 4 * _u, 4 * _u));
            y = Math.Clamp(y, 4 * _u, Math.Max(h - status - _box.Height - 4 * _u, 4 * _u));
        }
        double dx = x - _box.X;
        double dy = y - _box.Y;
        if (dx == 0 && dy == 0) return;
        _box = _box.Translate(new Vector(dx, dy));
        // Only placed items move; empty boxes stay empty.
        foreach (var it in _items)
            if (!IsEmpty(it.Box))
                it.Box = it.Box.Translate(new Vector(dx, dy));
    }

    #endregion

    #region drawing

    void Draw(DrawingContext dc, double w, double h)
    {
        if (w <= 0 || h <= 0) return;
        // Uses its own scale of at least 0.75 for the status band, since _u is only set on the
        // next line.
        _gArea = R(0, 0, w, Math.Max(h - StatusH * Math.Max(h / 620, 0.75), 0));
        // The unit scale follows a 620-pixel reference height. Outside scenes it never goes below
        // 0.75; scenes bound it by one device pixel.
        _u = SceneBleeds ? Math.Max(h / 620, 1 / Math.Max(SceneDpi, 0.5)) : Math.Max(h / 620, 0.75);
        dc.DrawRectangle(B(Mcol(Mc.Bg)), null, new Rect(0, 0, w, h));
        DrawBackdrop(dc, w, h);
        // Flag 16 turns the rain on.
        if ((_head!.Flags & 16) != 0) DrawRain(dc, w, h);

        // the header is its own Image over the surface, placed here
        var hdr = SceneBleeds ? default : WireLayout(HeaderRect(w, h));
        // The header is a separate element over the surface. A render pass may not change another
        // visual, so it is placed once this frame is done, and only when its place changed.
        if (hdr != _headerAt)
        {
            _headerAt = hdr;
            Dispatcher.UIThread.Post(PlaceHeader);
        }

        // Content drawers get the header's bottom, and the plain menu gets that plus HdrGap.
        double below = IsEmpty(hdr) ? 0 : hdr.Bottom;
        double top = below + HdrGap * _u;
        // The first matching kind wins, and nothing is drawn until _complete.
        if (_complete && _isScene) DrawScene(dc, w, h, below);
        else if (_complete && _isNews) DrawNews(dc, w, h, below);
        else if (_complete && _isPic) DrawPicture(dc, w, h, below);
        else if (_complete && _isForm) DrawForm(dc, w, h, below);
        else if (_complete && _isPage) DrawPage(dc, w, h, below);
        else if (_complete && _isList) DrawList(dc, w, h, below);
        else if (_complete)
        {
            // Must run before DrawBox and DrawItem, which read the boxes it sets.
            LayoutMenu(w, h, top);
            DrawBox(dc);
            for (int i = 0; i < _items.Count; i++)
                DrawItem(dc, i);
            // The box is covered with menu background at alpha 255×(1−fade): a fade of 0.25 gives
            // 191.
            double fade = FadeIn();
            if (fade < 1)
                dc.DrawRectangle(B(WithA(Mcol(Mc.MenuBg), (byte)(255 * (1 - fade)))), null, _box);
            if (_st.Help) DrawHelp(dc, w, h);
        }
        // The status band is drawn last, over the content, and is skipped in bleeding scenes.
        if (_st.Status && !SceneBleeds) DrawStatus(dc, w, h);
    }

    void PlaceHeader()
    {
        // Runs after the render pass (posted from Draw) and hides the header when its rect is
        // empty.
        _header.IsVisible = !IsEmpty(_headerAt);
        _header.Width = _headerAt.Width;
        _header.Height = _headerAt.Height;
        _header.Margin = new Thickness(_headerAt.X, _headerAt.Y, 0, 0);
    }

    void Redraw()
    {
        _surface.InvalidateVisual();
        _overlay.InvalidateVisual();
    }

    void DrawDialog(DrawingContext dc, Dialog d, double w, double h)
    {
        // A translucent black scrim dims everything behind the dialog.
        dc.DrawRectangle(B(Color.FromArgb(110, 0, 0, 0)), null, new Rect(0, 0, w, h));
        double lineH = 24 * _u;
        double padX = 28 * _u;
        double padY = 22 * _u;
        double textW = d.Lines.Length == 0 ? 0 : d.Lines.Max(l => l.Sum(s => TextW(s.Text, Ui, 16)));
        var foot = Text(d.Foot, Ui, 13, C(d.FootFg));
        var title = Text(d.Title, UiBold, 17, Mcol(Mc.PanelTitle));
        // The width comes from the widest line, the footer, or the title plus 40 units, whichever
        // is largest, plus padding; it is capped at 24 units narrower than the control.
        double boxW = Math.Min(Math.Max(Math.Max(textW, foot.Width), title.Width + 40 * _u) + 2 * padX, w - 24 * _u);
        double boxH = Math.Min(d.Lines.Length * lineH + 2 * padY + foot.Height + 8 * _u, h - 24 * _u);
        var box = R((w - boxW) / 2, (h - boxH) / 2, boxW, boxH);
        double radius = _st.Radius * _u;

        // Flag 8 adds a shadow offset 6 units down and right.
        if ((_head!.Flags & 8) != 0)
        {
            var sh = Mcol(Mc.PanelShadow);
            dc.DrawRectangle(B(Color.FromArgb(90, sh.R, sh.G, sh.B)), null,
                new Rect(box.X + 6 * _u, box.Y + 6 * _u, box.Width, box.Height), radius, radius);
        }
        var pen = _st.Border > 0 ? new Pen(B(C(d.Border)), _st.Border * _u) : null;
        dc.DrawRectangle(B(WithA(C(d.Bg), BoxA)), pen, box, radius, radius);

        if (d.Title.Length > 0)
        {
            double tx = box.X + Gap * _u;
            // With a border, a 4-unit strip of the box colour hides the border behind the title,
            // which straddles the top edge.
            if (_st.Border > 0)
                dc.DrawRectangle(B(WithA(C(d.Bg), BoxA)), null,
                    new Rect(tx - 8 * _u, box.Y - 2 * _u, title.Width + 16 * _u, 4 * _u));
            dc.DrawText(title, new Point(tx, box.Y - title.Height / 2));
        }

        // Lines that overflow are cut off at the padded inner area.
        using (dc.PushClip(R(box.X + padX, box.Y + padY, box.Width - 2 * padX, box.Height - 2 * padY)))
        {
            double y = box.Y + padY;
            foreach (var line in d.Lines)
            {
                double x = box.X + padX;
                foreach (var s in line)
                {
                    double sw = TextW(s.Text, Ui, 16);
                    // Only spans whose background differs from None get a highlight strip, inset 2
                    // units top and bottom.
                    if (s.Bg != None)
                        dc.DrawRectangle(B(C(s.Bg)), null, new Rect(x, y + 2 * _u, sw, Math.Max(lineH - 4 * _u, 0)));
                    var ft = Text(s.Text, Ui, 16, s.Fg != None ? C(s.Fg) : C(d.Fg));
                    dc.DrawText(ft, new Point(x, y + (lineH - ft.Height) / 2));
                    x += sw;
                }
                y += lineH;
            }
        }

        // The footer is right-aligned at the bottom and left out once _dialogKeyed is set.
        if (!_dialogKeyed)
            dc.DrawText(foot, new Point(box.Right - padX - foot.Width, box.Bottom - padY / 2 - foot.Height));
    }

    // Fit an image into r under a fit mode: returns the drawn rectangle (hit target for
    // click/drag); smooth = bilinear vs nearest.
    Rect DrawFitted(DrawingContext dc, IImage src, double pw, double ph, Rect r, int fit, bool smooth)
    {
        // An empty rect is returned when there is nothing to draw, so nothing is hit either.
        if (r.Width <= 0 || r.Height <= 0 || pw <= 0 || ph <= 0) return default;
        Rect dest;
        switch (fit)
        {
            case 2: dest = r; break;   // stretch
            case 1:                    // cover
                // Cover fills r and may overflow: a 100×100 image in 200×100 scales by 2 to
                // 200×200 and is clipped.
                double cz = Math.Max(r.Width / pw, r.Height / ph);
                dest = CenterIn(r, pw * cz, ph * cz);
                break;
            case 3:                    // unscaled
                // Unscaled draws source pixels at one unit each, centred and clipped.
                dest = CenterIn(r, pw * _u, ph * _u);
                break;
            default:   // contain
                // Contain fits wholly inside r: a 100×100 image in 200×100 scales by 1 and is
                // centred.
                double kz = Math.Min(r.Width / pw, r.Height / ph);
                dest = CenterIn(r, pw * kz, ph * kz);
                break;
        }
        // Only cover and unscaled can spill outside r, so only they clip; a null state in a using
        // does nothing.
        using (fit == 1 || fit == 3 ? dc.PushClip(r) : default(DrawingContext.PushedState?))
        using (dc.PushRenderOptions(new RenderOptions
               { BitmapInterpolationMode = smooth ? Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality
                                                  : Avalonia.Media.Imaging.BitmapInterpolationMode.None }))
            dc.DrawImage(src, dest);
        return dest;
    }

    #endregion
}
