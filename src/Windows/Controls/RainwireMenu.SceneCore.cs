using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

/// <summary>
/// The scene's measure pass (natural sizes, row widths, minimums, wrapping), its text looks, the
/// scene's space and layout entry, and the pointer drags of bars, dividers and sliders.
/// </summary>
public sealed partial class RainwireMenu : Grid
{
    #region measure

    /// <summary>
    /// The result is cached per scene generation, once for unbounded width and once for the last
    /// finite width; widths within a quarter pixel share the cache.
    /// </summary>
    Size SMeasure(SBlock b, double maxW)
    {
        if (b.Flag(1)) return default;
        bool inf = double.IsPositiveInfinity(maxW);
        if (inf && b.MInfGen == _sceneGen) return b.MInf;
        if (!inf && b.MGen == _sceneGen && Math.Abs(b.MW - maxW) < 0.25) return b.MSize;
        double fw = Units(b, 6), fh = Units(b, 7);
        double pad = Pad(b);
        // A fixed width overrides the offered width, so children are laid out inside the block's
        // own width.
        double inner = Math.Max((fw > 0 ? fw : maxW) - 2 * pad, 0);
        var nat = Natural(b, inner, fh > 0 ? Math.Max(fh - 2 * pad, 0) : -1);
        double w = fw > 0 ? fw : nat.Width + 2 * pad;
        double h = fh > 0 ? fh : nat.Height + 2 * pad;
        // minw and minh raise the result even above a fixed size.
        var r = new Size(Math.Max(w, Units(b, 9)), Math.Max(h, Units(b, 10)));
        if (inf) { b.MInfGen = _sceneGen; b.MInf = r; }
        else { b.MGen = _sceneGen; b.MW = maxW; b.MSize = r; }
        return r;
    }

    /// `inner` is the padded width; `fixH` is the padded height the parent gave, negative when the
    /// height is natural.
    Size Natural(SBlock b, double inner, double fixH)
    {
        double u = SU;
        switch (b.Kind)
        {
            case 1:
            { // document
                var n = FlexNatural(b, inner, false);
                var title = b.S(36);
                double w = title.Length > 0 && _st.Title != 2
                    ? TextW(title, UiBold, 17) + 40 * _u - 2 * Pad(b) : 0;
                // The title can widen the document up to the offered width but never beyond it.
                return new Size(Math.Min(Math.Max(n.Width, w), Math.Max(inner, n.Width)), n.Height);
            }
            case 3:
                return FlexNatural(b, inner, false);
            case 2:
                return FlexNatural(b, inner, true);
            case 4:
            {
                double w = 0, h = 0;
                foreach (var k in VisibleKids(b))
                {
                    var s = SMeasure(k, inner);
                    w = Math.Max(w, s.Width);
                    h = Math.Max(h, s.Height);
                }
                return new Size(w, h);
            }
            case 5:
            {
                var k = VisibleKids(b).FirstOrDefault();
                if (k == null) return default;
                bool word = b.U(37, 0) == 1;
                // With word mode the child is measured unbounded, so it never wraps.
                return SMeasure(k, word ? double.PositiveInfinity : inner);
            }
            case 6:
            {
                int n = VisibleKids(b).Count;
                if (n == 0) return default;
                var (cols, cw, rh) = GridDims(b, inner, n);
                int rows = (n + cols - 1) / cols;
                double gap = Units(b, 32);
                return new Size(cols * cw + gap * (cols - 1), rows * rh + gap * (rows - 1));
            }
            case 11 or 12:
                return PicNatural(b, inner, fixH);
            case 13:
                return RuleAcross(b) ? new Size(0, u) : new Size(u, 0);
            case 14:
            {
                var m = b.S(73);
                double mw = m.Length > 0 ? TextW(m, Ui, SmallSize) + 0.6 * u : 0;
                return new Size(12 * u + mw, Math.Max(0.8 * u, mw > 0 ? LineH(Ui, SmallSize) : 0));
            }
            case 15 or 25:
                return default;
            case 16:
                return new Size(1.5 * u, 1.5 * u);
            case 28 or 29 or 31:
                return FlexNatural(b, inner, false);
            case 26 or 27 or 30 or 32:
                return NaturalV2(b, inner, fixH);
            case 33 or 34 or 35 or 36:
                return NaturalV6(b, inner, fixH);
            case 20:
                return new Size(ButtonTextW(b) + 2 * ButtonPadX(b), 1.6 * u);
            case 21:
                return new Size(16 * u, b.Flag(79) ? 1.6 * u + 3 * FieldLineH() : 1.6 * u);
            case 22:
            {
                var places = PillPlaces(b, inner);
                double x = 0, y = 1.6 * u;
                foreach (var r in places)
                {
                    x = Math.Max(x, r.Right);
                    y = Math.Max(y, r.Bottom + 0.10 * u);
                }
                return new Size(x, y);
            }
            case 23:
                return new Size(1.5 * u + TextW(b.S(73), Ui, SSize), 1.5 * u);
            case 24:
            {
                var widths = b.F32s(85);
                int cols = Math.Max(widths.Length, Math.Max(b.Strs(86).Length, 1));
                double sum = 0;
                bool flex = widths.Length < cols;
                foreach (var cw in widths)
                {
                    if (cw > 0) sum += cw * u;
                    else flex = true;
                }
                double head = b.Strs(86).Length != 0 ? 1.5 * u : 0;
                // Unsized or missing columns add 10 units of slack; the table is never narrower
                // than 12 units.
                return new Size(Math.Max(sum + (flex ? 10 * u : 0), 12 * u) + 0.6 * u + 10 * _u,
                    head + 15 * u + 0.6 * u);
            }
            default:
                return TextNatural(b, inner);
        }
    }

    Size FlexNatural(SBlock b, double inner, bool horiz)
    {
        var kids = VisibleKids(b);
        if (kids.Count == 0) return default;
        double gap = Units(b, 32);
        if (!horiz)
        {
            double w = 0, h = 0;
            foreach (var k in kids)
            {
                var s = SMeasure(k, inner);
                w = Math.Max(w, s.Width);
                h += s.Height;
            }
            return new Size(w, h + gap * (kids.Count - 1));
        }
        if (b.Flag(35) && !double.IsInfinity(inner))
        {
            var lines = WrapLines(kids, inner, gap);
            double w = 0, h = 0;
            foreach (var line in lines)
            {
                var (sz, wide, _) = RowWidths(line, inner, gap);
                double lh = 0;
                for (int i = 0; i < line.Count; i++) lh = Math.Max(lh, SMeasure(line[i], sz[i]).Height);
                // A line that fits keeps its total; an overflowing line reports the shrunk widths.
                w = Math.Max(w, wide <= inner ? wide : sz.Sum() + gap * (line.Count - 1));
                h += lh;
            }
            return new Size(w, h + gap * (lines.Count - 1));
        }
        var (size, total, _) = RowWidths(kids, inner, gap);
        double rh = 0;
        for (int i = 0; i < kids.Count; i++) rh = Math.Max(rh, SMeasure(kids[i], size[i]).Height);
        return new Size(total <= inner ? total : size.Sum() + gap * (kids.Count - 1), rh);
    }

    /// One row's children at the widths a row gives them: own width sets each, and the rest is
    /// shared in proportion to grow, or taken back down to each child's minimum. `shared` is
    /// whether the leftover width was handed out.
    (double[] size, double total, bool shared) RowWidths(List<SBlock> kids, double inner, double gap)
    {
        int n = kids.Count;
        var size = new double[n];
        var min = new double[n];
        for (int i = 0; i < n; i++)
        {
            double? f = FracW(kids[i], inner - gap * Math.Max(n - 1, 0));
            double nat = f ?? Units(kids[i], 6);
            // With no fixed or fractional width, a child starts at its unwrapped natural width.
            size[i] = nat > 0 ? nat : SMeasure(kids[i], double.PositiveInfinity).Width;
            if (!double.IsFinite(size[i])) size[i] = 0;
            min[i] = nat > 0 ? nat : MinW(kids[i], size[i]);
            if (!double.IsFinite(min[i])) min[i] = 0;
        }
        double total = size.Sum() + gap * Math.Max(n - 1, 0);
        bool shared = false;
        if (double.IsInfinity(inner)) return (size, total, false);
        double left = inner - total;
        if (left > 0)
        {
            double grow = 0;
            foreach (var k in kids) grow += GrowPoints(k);
            if (grow > 0)
            {
                for (int i = 0; i < n; i++) size[i] += left * GrowPoints(kids[i]) / grow;
                shared = true;
            }
        }
        else if (left < 0)
        {
            // Children that grow give width back first; if the row still overflows, every child
            // shrinks, never below its minimum.
            Shrink(size, min, -left, i => kids[i].F(8, 0) > 0);
            double over = size.Sum() + gap * Math.Max(n - 1, 0) - inner;
            if (over > 0) Shrink(size, min, over, _ => true);
        }
        return (size, total, shared);
    }

    // A block's grow weight; none below zero.
    double GrowPoints(SBlock k) => Math.Max(k.F(8, 0), 0);

    /// Spread `over` pixels across the children that still hold room over their minimum, in
    /// proportion to that room.
    static void Shrink(double[] size, double[] min, double over, Func<int, bool> pick)
    {
        double give = 0;
        for (int i = 0; i < size.Length; i++)
            if (pick(i) && size[i] > min[i]) give += size[i] - min[i];
        if (give <= 0) return;
        double take = Math.Min(over, give);
        for (int i = 0; i < size.Length; i++)
            if (pick(i) && size[i] > min[i]) size[i] -= (size[i] - min[i]) * take / give;
    }

    /// The narrowest a child may be made: its own `minw`, else its fixed width, else a floor by kind.
    double MinW(SBlock k, double nat)
    {
        if (k.Has(9)) return Units(k, 9);
        if (Units(k, 6) > 0) return nat;
        double u = SU, pad = Pad(k);
        switch (k.Kind)
        {
            case 10: return Math.Min(nat, 6 * u);
            case 13 or 20 or 23: return nat;
            case 5 or 11 or 12 or 14 or 21 or 22 or 26 or 27 or 32 or 34 or 35 or 36: return Math.Min(nat, 3 * u);
            case 33: return Math.Min(nat, 2 * MinPane(k) + 0.6 * u); // a split needs both panes
            case 24: return Math.Min(nat, 8 * u);
            case 2:
                var rk = VisibleKids(k);
                double gap = Units(k, 32), w = 0, best = 0;
                foreach (var c in rk)
                {
                    double m = MinW(c, Units(c, 6) > 0 ? Units(c, 6) : SMeasure(c, double.PositiveInfinity).Width);
                    w += m; best = Math.Max(best, m);
                }
                // A wrapping row needs only its widest child.
                return Math.Min(nat, (k.Flag(35) ? best : w + gap * Math.Max(rk.Count - 1, 0)) + 2 * pad);
            case 1 or 3 or 4:
            {
                double w2 = 0;
                foreach (var c in VisibleKids(k))
                {
                    double cw = Units(c, 6) > 0 ? Units(c, 6) : SMeasure(c, double.PositiveInfinity).Width;
                    w2 = Math.Max(w2, MinW(c, cw));
                }
                return Math.Min(nat, w2 + 2 * pad);
            }
            case 6:
                double tw = GridDims(k, double.PositiveInfinity, 1).Item2;
                return Math.Min(nat, tw + 2 * pad);
            default: return 0;
        }
    }

    /// The shortest a child may be made at width `w`: its own `minh`, else its fixed height,
    /// else a floor by kind. Memoized on the block per (generation, width).
    double MinH(SBlock k, double w, double nat)
    {
        if (k.Has(10)) return Units(k, 10);
        if (Units(k, 7) > 0) return nat;
        if (k.MinHGen == _sceneGen && Math.Abs(k.MinHWidth - w) < 0.25) return Math.Min(k.MinHCached, nat);
        double u = SU, pad = Pad(k), cw = Math.Max(w - 2 * pad, 0), r = nat;
        switch (k.Kind)
        {
            case 5: r = Math.Min(nat, 3 * u); break;
            case 33 or 34 or 36: r = Math.Min(nat, 2 * u); break;
            case 24: r = Math.Min(nat, 6 * u); break;
            case 11 or 12: r = Math.Min(nat, 2 * u); break;
            case 21: if (k.Flag(79)) r = Math.Min(nat, 1.6 * u); break;
            case 1 or 3:
            {
                var rk = VisibleKids(k);
                double gap = Units(k, 32), th = 0;
                foreach (var c in rk) { double m = Units(c, 6) > 0 ? Units(c, 6) : cw; th += MinH(c, m, SMeasure(c, m).Height); }
                r = Math.Min(nat, th + gap * Math.Max(rk.Count - 1, 0) + 2 * pad);
                break;
            }
            case 2:
            {
                var rk = VisibleKids(k);
                if (!k.Flag(35))
                {
                    var (sz, _, _) = RowWidths(rk, cw, Units(k, 32));
                    double best = 0;
                    for (int i = 0; i < rk.Count; i++) best = Math.Max(best, MinH(rk[i], sz[i], SMeasure(rk[i], sz[i]).Height));
                    r = Math.Min(nat, best + 2 * pad);
                }
                break;
            }
            case 4:
            {
                double best = 0;
                foreach (var c in VisibleKids(k)) best = Math.Max(best, MinH(c, cw, SMeasure(c, cw).Height));
                r = Math.Min(nat, best + 2 * pad);
                break;
            }
        }
        k.MinHGen = _sceneGen; k.MinHWidth = w; k.MinHCached = r;
        return r;
    }

    /// Splits a wrapping row's children into lines that fit width `w`.
    List<List<SBlock>> WrapLines(List<SBlock> kids, double w, double gap)
    {
        var lines = new List<List<SBlock>> { new() };
        double used = 0;
        foreach (var k in kids)
        {
            double cw = Units(k, 6) > 0 ? Units(k, 6) : Math.Min(SMeasure(k, double.PositiveInfinity).Width, w);
            // A child wider than the line still gets a line to itself.
            if (lines[^1].Count > 0 && used + gap + cw > w) { lines.Add(new()); used = 0; }
            used += (lines[^1].Count > 0 ? gap : 0) + cw;
            lines[^1].Add(k);
        }
        return lines;
    }

    /// cols, cell_w, cell_h. Unset dimensions derive from what is known.
    (int cols, double cw, double rh) GridDims(SBlock b, double w, int n)
    {
        double u = SU, gap = Units(b, 32);
        double cw = Units(b, 40), rh = Units(b, 41);
        // When the grid shares dimensions with others, those override its own props.
        if (GridShared(b, w) is { } shared) return shared;
        int cols = b.U(39, 0);
        bool inf = double.IsInfinity(w);
        if (cw <= 0)
            cw = cols > 0 && !inf ? Math.Max((w - gap * (cols - 1)) / cols, u) : 8 * u;
        if (rh <= 0)
            rh = Units(b, 40) > 0 || cols == 0 ? 6 * u * cw / (8 * u) : cw * 0.75;
        if (cols <= 0)
            cols = inf ? Math.Clamp(n, 1, 4) : Math.Max(1, (int)((w + gap) / (cw + gap)));
        return (cols, cw, rh);
    }

    Size PicNatural(SBlock b, double maxW, double fixH)
    {
        var (w, h) = PicPixels(b);
        if (w <= 0 || h <= 0) return default;
        double gw = w * _u, gh = h * _u;
        // A fixed height scales the width to keep the aspect ratio; the width cap then applies.
        if (fixH > 0) { gw *= fixH / gh; gh = fixH; }
        if (gw > maxW) { gh *= maxW / gw; gw = maxW; }
        return new Size(gw, gh);
    }

    (double w, double h) PicPixels(SBlock b)
    {
        if (b.Kind == 12)
        {
            var (cols, rows) = CellDims(b);
            // Each cell counts as 8 by 16 pixels.
            return (cols * 8, rows * 16);
        }
        var bm = b.Image ?? Asset(b);
        return bm is { } ? (bm.PixelWidth, bm.PixelHeight) : (0, 0);
    }

    /// Cells past 400 columns (or 65536 in all) are clamped.
    static (int cols, int rows) CellDims(SBlock b)
    {
        int c = b.U(70, 0), r = Math.Max(b.U(71, 0), b.Cells.Count);
        foreach (var row in b.Cells) c = Math.Max(c, row.Length);
        c = Math.Min(c, CellsMaxCols);
        r = c > 0 ? Math.Min(r, Math.Min(2000, CellsMax / c)) : 0;
        return (c, r);
    }

    bool TextEmpty(SBlock b)
        => b.Kind == 10 ? b.Spans(64).Length == 0 && b.S(65).Length == 0 && !b.Has(162)
        : b.S(4).Length == 0;

    Size TextNatural(SBlock b, double maxW)
    {
        if (double.IsNaN(maxW) || maxW < 0) maxW = 0;
        if (TextEmpty(b))
        {
            if (b.Kind != 10) return default;
            // An empty text block still keeps one line of height.
            return new Size(0, TextFt(b, double.PositiveInfinity).Height);
        }
        var ft = TextFt(b, double.PositiveInfinity);
        // Rounding up and adding a pixel stops the text from wrapping again at its own width.
        double nw = Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 1;
        if (nw <= maxW) return new Size(nw, ft.Height);
        ft = TextFt(b, maxW);
        return new Size(Math.Min(Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 1, maxW), ft.Height);
    }

    (Typeface Face, double Size, Color Fg) TextLook(SBlock b)
    {
        double size = SSize;
        Typeface tf = Ui;
        Color fg = Known(b.Kind) ? Scol(Sc.Text) : Scol(Sc.Dim);
        switch (b.U(5, 0))
        {
            case 1: fg = Scol(Sc.Title); tf = UiBold; size *= 1.3; break;
            case 2: fg = Scol(Sc.Accent); tf = UiBold; break;
            case 3: fg = Scol(Sc.Dim); break;
            case 4: fg = Scol(Sc.Accent); break;
            case 5: tf = Mono; break;
            case 6: fg = Scol(Sc.Dim); size *= 0.85; break;
            case 7: fg = Scol(Sc.Good); break;
            case 8: fg = Scol(Sc.Bad); break;
        }
        var own = Ucol(b, 11); // the authored colour wins
        if (own is { } o) fg = o;
        if (b.Flag(118)) tf = Mono;
        return (tf, size, fg);
    }

    private Color RoleColor(SBlock b, Color def) =>
        !b.Has(5) ? def : b.U(5) switch
        {
            1 => Scol(Sc.Title), 2 or 4 => Scol(Sc.Accent), 3 or 6 => Scol(Sc.Dim),
            7 => Scol(Sc.Good), 8 => Scol(Sc.Bad), 0 or 5 => Scol(Sc.Text), _ => def
        };

    // Text is laid once per (block, width); a width within a quarter point of the cached one
    // reuses the cached text.
    private FormattedText TextFt(SBlock b, double w)
    {
        // An infinite width asks for the natural, unwrapped layout, cached apart from the wrapped one.
        bool nat = double.IsPositiveInfinity(w);
        if (nat && b.FtNatGen == _sceneGen && b.FtNat != null) return b.FtNat;
        if (!nat && b.FtGen == _sceneGen && b.Ft != null && Math.Abs(b.FtW - w) < .25) return b.Ft;
        var (tf, sz, normal) = TextLook(b);
        bool clock = b.Kind == 10 && b.Has(162);
        Span[]? spans = b.Kind == 10 && !clock ? b.Spans(64) : null;
        // Runs are rebuilt on every layout because later foreground brushes index into the text by
        // these offsets.
        b.Runs.Clear();
        string text;
        if (spans is { Length: > 0 })
        {
            var sb = new System.Text.StringBuilder();
            b.Links.Clear();
            foreach (var sp in spans)
            {
                var r = sp;
                if (r.Fx == 8)
                {
                    // Split on \x01: the href goes to Links, only the visible text into the runs.
                    var sepi = r.Text.IndexOf('\x01');
                    if (sepi >= 0) { b.Links.Add((sb.Length, sepi, r.Text[(sepi + 1)..])); r = r with { Text = r.Text[..sepi], Fx = 0 }; }
                }
                b.Runs.Add((sb.Length, r.Text.Length, r));
                sb.Append(r.Text);
            }
            text = sb.ToString();
        }
        else text = clock ? ClockString(b) : b.Kind == 10 ? b.S(65) : b.S(4);
        // An empty string is replaced by one space so the text still has a line height to measure.
        var ft = Text(text.Length > 0 ? text : " ", tf, sz, normal);
        if (!nat)
        {
            ft.MaxTextWidth = double.IsNaN(w) ? 1 : Math.Max(w, 1);
            ft.TextAlignment = b.U(67) switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left };
        }
        int mx = b.U(66);
        if (mx > 0) { ft.MaxLineCount = mx; ft.Trimming = TextTrimming.CharacterEllipsis; }
        foreach (var (rs, rl, rsp) in b.Runs)
            if (rl > 0 && (rsp.Fg & None) == 0)
                ft.SetForegroundBrush(B(C(rsp.Fg)), rs, rl);
        // The gradient applies only when no span runs exist, so per-run colors win over it.
        if (b.Has(94) && (b.U32(94) & None) == 0 && b.Runs.Count == 0)
        {
            var grad = new LinearGradientBrush(normal, C(b.U32(94)), 0d);
            grad.Freeze();
            ft.SetForegroundBrush(grad);
        }
        if (nat) { b.FtNat = ft; b.FtNatGen = _sceneGen; }
        else { b.Ft = ft; b.FtGen = _sceneGen; b.FtW = w; }
        return ft;
    }

    /// <summary>
    /// A negative padding is floored at 0; with no padding set the default is 0.6 units.
    /// </summary>
    private double ButtonPadX(SBlock b) => (b.Has(13) ? Math.Max(b.F(13), 0) : 0.6) * SU;

    private double ButtonTextW(SBlock b)
    {
        var sp = b.Spans(64);
        return sp.Length == 0 ? TextW(b.S(73), UiBold, SSize) : sp.Sum(s => TextW(s.Text, UiBold, SSize));
    }

    // Pill cloud layout: each pill is its text width plus padding, and a pill that would overflow
    // w starts a new row.
    private List<Rect> PillPlaces(SBlock b, double w)
    {
        double su = SU;
        double cx = 0, y = 0.10 * su, hP = 1.4 * su, gx = 0.4 * su;
        var r = new List<Rect>();
        foreach (var p in b.Strs(82))
        {
            double pw = TextW(p, Ui, SSize) + 1.2 * su;
            if (cx > 0 && cx + pw > w) { cx = 0; y += hP + gx; }
            r.Add(new Rect(cx, y, pw, hP)); cx += pw + gx;
        }
        return r;
    }

    #endregion

    #region layout

    // A bleeding scene takes the whole screen instead of the space between header and status line.
    private bool SceneBleeds => _complete && _isScene && _scene != null && (_scene.Flags & 4) != 0;

    private Rect SceneSpace(double w, double h, double hdrBottom)
    {
        if (SceneBleeds) return R(0, 0, w, h);
        double top = hdrBottom, bot = h - StatusHs * _u;
        // The pane is kept at least 120 units tall by moving its top up, never above 0.
        if (bot - top < 120 * _u) top = Math.Max(bot - 120 * _u, 0);
        return Inset(R(0, top, w, bot - top), SU);
    }

    // Per arrange pass: Box/Clip/Off/Inner are final and Order holds the blocks arranged this pass.
    private void LayoutScene(SceneTree s, Rect space)
    {
        s.Pass++;
        s.Order.Clear();
        // s_sceneW records the pane width in units.
        s_sceneW = space.Width / Math.Max(_u, 0.01);
        s.Space = space;
        var top = s.Top; double w = space.Width, h = space.Height;
        bool backdrop = (s.Flags & 2) != 0;
        bool full = (s.Flags & 1) != 0 && !backdrop;
        // Natural width capped to the pane; one re-measure at the capped width.
        var natw = SMeasure(top, w);
        double rw = backdrop ? Math.Min(natw.Width, w) : w;
        if (rw != w) natw = SMeasure(top, rw);
        double rh = full ? h : Math.Min(natw.Height, h); s.ScrollMax = 0;
        // The tree scrolls only when even its shrunk minimum height exceeds the pane.
        if (natw.Height > h)
        {
            double mn = MinH(top, rw, natw.Height);
            if (mn > h) { rh = mn; s.ScrollMax = mn - h; }
        }
        s.Scroll = Math.Clamp(s.Scroll, 0, s.ScrollMax);
        double rx = space.X + (w - rw) / 2;
        // A scrolling tree always starts at the top minus the offset; VAlign only places trees
        // that fit, with 0 and 2 both centering.
        double ry = s.ScrollMax > 0
            ? space.Y - s.Scroll
            : backdrop || _st.Valign is 0 or 2
                ? space.Y + (h - rh) / 2
                : _st.Valign == 1 ? space.Y : space.Y + h - rh;
        // Scrolled trees clip to the pane; others get a small outset so edge decoration is not cut.
        var clip = s.ScrollMax > 0 ? space : Inset(space, -2 * SU);
        SArrange(s, top, R(rx, ry, rw, rh), clip, false);
        LayoutPops(s, space);
    }

    #endregion

    #region drags

    // Moves a bar, divider or slider drag to the pointer.
    private void SceneDrag6Body((Drag6, SceneTree, SBlock, double, SGadget?) d, Point p)
    {
        switch (d.Item1)
        {
            case Drag6.Bar:
                foreach (SBar bar in d.Item2.Bars)
                {
                    if (!ReferenceEquals(bar.B, d.Item3)) continue;
                    double run = bar.Horiz ? bar.Track.Width - bar.Thumb.Width : bar.Track.Height - bar.Thumb.Height;
                    double at = bar.Horiz ? p.X - bar.Track.X - d.Item4 : p.Y - bar.Track.Y - d.Item4;
                    // run is zero when the thumb fills the track.
                    if (run > 0) BarSet(d.Item2, d.Item3, at / run * (d.Item3?.ScrollMax ?? d.Item2.ScrollMax));
                    break;
                }
                break;
            case Drag6.Split:
                SplitShift(d.Item2, d.Item3, d.Item3.U(37) == 0 ? p.X - d.Item4 - d.Item2.Space.X : p.Y - d.Item4 - d.Item2.Space.Y, final: false);
                break;
            case Drag6.Slider:
                // Only X is used, so vertical movement during a slider drag is ignored.
                SliderFromX(d.Item3, SliderParts(d.Item3).Item1, p.X, false);
                break;
        }
    }

    // Ends a drag: a slider sends its last value, a divider reports where it ended.
    private void SceneUp6Body((Drag6, SceneTree, SBlock, double, SGadget?) d)
    {
        switch (d.Item1)
        {
            case Drag6.Slider:
                SliderSet(d.Item3, double.IsNaN(d.Item3.Num) ? SLo(d.Item3) : d.Item3.Num, true);
                break;
            case Drag6.Split:
                SplitShift(d.Item2, d.Item3, 0, final: true);
                break;
        }
    }

    /// <summary>
    /// A divider drag: at is the pointer's offset along the split from the scene's own space. The
    /// share follows the pointer while the drag lasts; the release reports where it ended.
    /// </summary>
    void SplitShift(SceneTree s, SBlock b, double at, bool final)
    {
        if (final)
        {
            // Only a divider that was moved has a share of its own to report.
            if (b.SplitAt >= 0 && b.Id != 0) Reply($"Split;id={b.Id};at={SplitShare(b).ToString("0.000", Inv)}");
            return;
        }
        bool across = b.U(37, 0) == 0;
        double bar = .6 * SU, free = (across ? b.Inner.Width : b.Inner.Height) - bar;
        if (free <= 0) return;
        // The divider's middle follows the pointer.
        double pos = at + (across ? s.Space.X - b.Inner.X : s.Space.Y - b.Inner.Y) - bar / 2;
        b.SplitAt = Math.Clamp(pos / free, .05, .95);
        _sceneArr++;
    }

    #endregion

    // A canvas op's stroke; null when it has no colour or no width.
    static Pen? StrokePen(uint col, double w) => CellPen(col, w);

    // The context menu's Hide: the widget goes away and the host hears of it.
    void CloseWidget(string name)
    {
        _gClosed.Add(name);
        Reply("WidgetOff;w=" + name);
        Redraw();
    }
}
