/*
 * Lays out and paints a tree of scene blocks inside the menu control. DrawScene picks the screen
 * area and bumps a text generation when unit, size or DPI change. It then calls DrawTree, which
 * runs auto-scroll and timers and re-arranges only when the layout key changes. LayoutScene sizes
 * the top block and recurses through SArrange, which dispatches by block kind to flex, overlay,
 * grid, scroll and split arrangers. Each arranged block is stamped with the tree's Pass and
 * appended to Order, and DrawBlock paints only blocks whose Pass matches. SetScroll and
 * SceneIntoView bump _sceneArr, which forces the next paint to re-arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Rendering;
using Avalonia.Skia;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu
{
    /// <summary>
    /// Maps the role number in field 5 to a scheme color, for example role 4 to Accent. A block
    /// without field 5, or with a role outside 0–8, gets def.
    /// </summary>
    private Color RoleColor(SBlock b, Color def) =>
        !b.Has(5) ? def : b.U(5) switch {
            1 => Scol(Sc.Title), 2 or 4 => Scol(Sc.Accent), 3 or 6 => Scol(Sc.Dim),
            7 => Scol(Sc.Good), 8 => Scol(Sc.Bad), 0 or 5 => Scol(Sc.Text), _ => def };

    // Text is laid once per (block, width): the caller hands the width it will
    // place the block at and free-wraps inside it. A width within a quarter point
    // of the cached one reuses the cached text.
    private FormattedText TextFt(SBlock b, double w) {
        // An infinite width asks for natural, unwrapped text. It is cached in FtNat apart from the
        // wrapped copy, so a natural-width measure does not evict text laid at a real width.
        bool nat = double.IsPositiveInfinity(w);
        if (nat && b.FtNatGen == _sceneGen && b.FtNat != null) return b.FtNat;
        // Both caches are valid only for the current _sceneGen. For example, text cached at width
        // 200 is reused for 200.2 but laid again for 200.3.
        if (!nat && b.FtGen == _sceneGen && b.Ft != null && Math.Abs(b.FtW - w) < .25) return b.Ft;
        var look = TextLook(b);
        Typeface tf = look.Item1; double sz = look.Item2; Color normal = look.Item3;
        // Clock blocks (kind 10 with field 162) skip the span path and show ClockString instead.
        bool clock = b.Kind == 10 && b.Has(162);
        Span[]? spans = b.Kind == 10 && !clock ? b.Spans(64) : null;
        // Runs are rebuilt on every lay, so offsets from older text never color new text.
        b.Runs.Clear();
        string text;
        if (spans is { Length: > 0 }) {
            // Assemble the display string plus per-run offsets so runs keep
            // their own colors.
            var sb = new System.Text.StringBuilder();
            b.Links.Clear();
            foreach (var sp in spans) {
                var r = sp;
                if (r.Fx == 8) {
                    // Split on \x01: the href goes to Links, only the visible text into sb/Runs.
                    var sepi = r.Text.IndexOf('\x01');
                    // The link tuple holds the start offset in the display string, the visible
                    // length and the href. "Docs\x01target" adds a link of length 4 at the current
                    // offset and keeps only "Docs" as a plain run with Fx 0.
                    if (sepi >= 0) { b.Links.Add((sb.Length, sepi, r.Text[(sepi+1)..])); r = r with { Text = r.Text[..sepi], Fx = 0 }; }
                }
                // A run's start is the builder length before its text is appended, so the runs
                // tile the string in order.
                b.Runs.Add((sb.Length, r.Text.Length, r));
                sb.Append(r.Text);
            }
            text = sb.ToString();
        }
        else text = clock ? ClockString(b) : b.Kind == 10 ? b.S(65) : b.S(4);
        // Empty text is replaced by one space, so the laid text still has a line height.
        var ft = Text(text.Length > 0 ? text : " ", tf, sz, normal);
        if (!nat) {
            // A NaN width collapses to 1, and widths under 1 are raised to 1. Alignment from field
            // 67 only matters when a wrap width is set.
            ft.MaxTextWidth = double.IsNaN(w) ? 1 : Math.Max(w, 1);
            ft.TextAlignment = b.U(67) switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left };
        }
        int mx = b.U(66);
        // Field 66 caps the line count, and overflow ends in an ellipsis.
        if (mx > 0) { ft.MaxLineCount = mx; ft.Trimming = TextTrimming.CharacterEllipsis; }
        // A run colors its own range only if it is non-empty and its color has none of the None
        // bits. Other runs keep the normal color.
        foreach (var (rs, rl, rsp) in b.Runs)
            if (rl > 0 && (rsp.Fg & None) == 0)
                ft.SetForegroundBrush(B(C(rsp.Fg)), rs, rl);
        // The horizontal gradient toward field 94's color applies only when no run was laid.
        if (b.Has(94) && (b.U32(94) & None) == 0 && b.Runs.Count == 0)
            // .grad end brush
            ft.SetForegroundBrush(HGrad(normal, C(b.U32(94))));
        if (nat) { b.FtNat = ft; b.FtNatGen = _sceneGen; }
        else { b.Ft = ft; b.FtGen = _sceneGen; b.FtW = w; }
        return ft;
    }

    /// <summary>
    /// Horizontal button padding is field 13 in units with negatives clamped to 0, or 0.6 units
    /// when the field is absent.
    /// </summary>
    private double ButtonPadX(SBlock b) => (b.Has(13) ? Math.Max(b.F(13), 0) : 0.6) * SU;
    /// <summary>
    /// With spans, the width is the sum of their bold widths. Otherwise it is the width of field
    /// 73's text.
    /// </summary>
    private double ButtonTextW(SBlock b) {
        var sp = b.Spans(64);
        return sp.Length == 0 ? TextW(b.S(73), UiBold, SSize) :
            sp.Sum(s => TextW(s.Text, UiBold, SSize));
    }

    // Pill cloud layout: each pill is its text width plus padding, and a pill
    // that would overflow w starts a new row.
    private List<Rect> PillPlaces(SBlock b, double w) {
        double SU = this.SU;
        // Rows are 1.4 units tall with 0.4-unit gaps, and the first row starts 0.1 units down.
        double cx = 0, y = 0.10 * SU, hP = 1.4 * SU, gx = 0.4 * SU;
        var r = new List<Rect>();
        foreach (var p in b.Strs(82)) {
            double pw = TextW(p, Ui, SSize) + 1.2 * SU;
            // The cx > 0 guard puts an over-wide pill alone on a row rather than wrapping forever.
            // With SU 10 and w 100, pills of 50, 40 and 30 place at x 0 and 54, then at 0 on the
            // next row at y 19.
            if (cx > 0 && cx + pw > w) { cx = 0; y += hP + gx; }
            r.Add(new Rect(cx, y, pw, hP)); cx += pw + gx;
        }
        return r;
    }

    // A bleeding scene takes the whole screen instead of the space between
    // header and status line.
    private bool SceneBleeds => _complete && _isScene && _scene != null && (_scene.Flags & 4) != 0;
    private Rect SceneSpace(double w, double h, double hdrBottom) {
        // Otherwise the space runs from the header bottom to the status line. It is kept at least
        // 120 units tall by moving the top up, never above 0, and is then inset by one unit.
        if (SceneBleeds) return R(0, 0, w, h);
        double top = hdrBottom, bot = h - StatusH * _u;
        if (bot - top < 120 * _u) top = Math.Max(bot - 120 * _u, 0);
        return Inset(R(0, top, w, bot - top), SU);
    }
    // ── Layout (measure + arrange) ─────────────────────────────────────────────
    // Per arrange pass: Box/Clip/Off/Inner are final and Order holds the blocks
    // arranged this pass.
    private void LayoutScene(SceneTree s, Rect space) {
        // A new Pass marks every block from earlier arrangements as stale. Drawing, auto-scroll
        // and SceneIntoView all compare against it.
        s.Pass++;
        s.Order.Clear();
        s_sceneW = space.Width / Math.Max(_u, 0.01);
        s.Space = space;
        var top = s.Top; double w = space.Width, h = space.Height;
        // Flag bit 2 makes a backdrop tree, and bit 1 a full-height tree; a backdrop is never full
        // height.
        bool backdrop = (s.Flags & 2) != 0;
        bool full = (s.Flags & 1) != 0 && !backdrop;
        // Natural width capped to the pane; one re-measure at the capped width.
        var natw = SMeasure(top, w);
        // Only backdrop trees shrink to their natural width. All others take the pane width.
        double rw = backdrop ? Math.Min(natw.Width, w) : w;
        if (rw != w) natw = SMeasure(top, rw);
        double rh = full ? h : Math.Min(natw.Height, h); s.ScrollMax = 0;
        // Scrolling starts only when even the minimum height exceeds the pane. For example, with h
        // 500, natural height 800 and minimum 650, the box is 650 tall and ScrollMax is 150. With
        // a minimum of 450, the box stays 500 and the kids shrink.
        if (natw.Height > h) {
            double mn = MinH(top, rw, natw.Height);
            if (mn > h) { rh = mn; s.ScrollMax = mn - h; }
        }
        // The old scroll offset survives relayout but is clamped to the new range.
        s.Scroll = Math.Clamp(s.Scroll, 0, s.ScrollMax);
        double rx = space.X + (w - rw) / 2;
        // A scrolling tree is shifted up by Scroll. Otherwise backdrops and VAlign 0 or 2 center
        // vertically, VAlign 1 pins to the top, and any other value pins to the bottom.
        double ry = s.ScrollMax > 0
            ? space.Y - s.Scroll
            : backdrop || _st.VAlign is 0 or 2
                ? space.Y + (h - rh) / 2
                : _st.VAlign == 1 ? space.Y : space.Y + h - rh;
        // Scrolled trees clip to the pane; others get a small outset so decoration
        // at the edge is not cut.
        var clip = s.ScrollMax > 0 ? space : Inset(space, -2 * SU);
        SArrange(s, top, R(rx, ry, rw, rh), clip, false);
        // Popups are laid out after the tree, so they can use its final boxes.
        LayoutPops(s, space);
    }

    // r = resolved box; clip = scissor for the block's painting. off = disabled
    // anywhere up the chain, inherited by every kid.
    private void SArrange(SceneTree s, SBlock b, Rect r, Rect clip, bool off) {
        // Off combines every ancestor's disabled state with this block's flag 2, so a disabled
        // container disables all its descendants.
        b.Pass = s.Pass; b.Box = r; b.Clip = clip; b.Off = off || b.Flag(2);
        s.Order.Add(b);
        var inner = Inset(r, BlockPad(b)); b.Inner = inner;
        switch (b.Kind) {
            case 1 or 3: ArrangeFlex(s, b, inner, false, clip); break;
            case 2: ArrangeFlex(s, b, inner, true, clip); break;
            // An overlay stacks kids in the same inner box, with alignment from field 33 by
            // default (3 stretches) or field 14 per kid. One factor serves both axes: a 40×20 kid
            // centered in a 100×100 box lands at offset (30, 40).
            case 4:
                var oa = b.Has(33) ? b.U(33) : 3;
                foreach (var k in VisibleKids(b)) {
                    int ka = k.Has(14) ? k.U(14) : oa;
                    if (ka == 3) { SArrange(s, k, inner, clip, b.Off); continue; }
                    var mk = SMeasure(k, inner.Width);
                    double kw = Math.Min(mk.Width, inner.Width), kh = Math.Min(mk.Height, inner.Height);
                    double ox = ka == 1 ? .5 : ka == 2 ? 1 : 0;
                    SArrange(s, k, R(inner.X + (inner.Width - kw) * ox,
                        inner.Y + (inner.Height - kh) * ox, kw, kh), clip, b.Off);
                }
                break;
            case 5: ArrangeScroll(s, b, inner, clip); break;
            case 33: ArrangeSplit(s, b, inner, clip); break;
            case 27: ArrangeVList(s, b, inner, clip); break;
            case 6:
                var gk = VisibleKids(b);
                double gg = Units(b, 32);
                // Grid cells fill row by row. With 3 columns, index 5 goes to column 2, row 1.
                var (cols, cellw, cellh) = GridDims(b, inner.Width, gk.Count);
                for (int i = 0; i < gk.Count; i++)
                    SArrange(s, gk[i], R(inner.X + i % cols * (cellw + gg),
                        inner.Y + i / cols * (cellh + gg), cellw, cellh), clip, b.Off);
                break;
        }
        // Corner badges sit at the top-right, 0.4 units in from the right edge and
        // 45% above the top edge; their clip is widened by one unit.
        foreach (var k in b.Kids)
            if (k.Flag(90) && !k.Flag(1)) {
                var mk = SMeasure(k, double.PositiveInfinity);
                SArrange(s, k, R(r.Right - mk.Width - .4 * SU,
                    r.Y - mk.Height * .45, mk.Width, mk.Height), Inset(clip, -SU), b.Off);
            }
    }

    // Main-axis arrange for rows and columns: measure, grow into leftover space,
    // and shrink toward each block's minimum when the content is too big.
    private void ArrangeFlex(SceneTree s, SBlock b, Rect inner, bool horiz, Rect clip) {
        FlexKids c = new(); c.kids = VisibleKids(b);
        if (c.kids.Count == 0) return;
        // Gap comes from field 32, cross alignment from field 33 (default 3, stretch), and
        // main-axis placement from field 34.
        double gap = Units(b, 32); int cross = b.Has(33) ? b.U(33) : 3;
        int pos = b.U(34);
        if (horiz && b.Flag(35)) {
            // Wrapped rows: each line is sized and placed on its own.
            double yy = inner.Y; var all = WrapLines(c.kids, inner.Width, gap);
            foreach (var line in all) {
                var (lw, lb, lpart) = RowWidths(line, inner.Width, gap);
                double lh = 0;
                // A wrapped line is as tall as its tallest kid, using field 7 heights where set
                // and measured heights at the assigned width elsewhere.
                for (int i = 0; i < line.Count; i++) lh = Math.Max(lh,
                    Units(line[i], 7) > 0 ? Units(line[i], 7) : SMeasure(line[i], lw[i]).Height);
                PlaceLine(s, b, line, lw, R(inner.X, yy, inner.Width, lh), true, cross, pos, gap, lpart, clip);
                yy += lh + gap;
            }
            return;
        }
        if (horiz) {
            var (sizes, _, partial) = RowWidths(c.kids, inner.Width, gap);
            PlaceLine(s, b, c.kids, sizes, inner, true, cross, pos, gap, partial, clip);
        }
        else {
            int n = c.kids.Count; var main = new double[n]; var min = new double[n];
            for (int i = 0; i < n; i++) {
                var k = c.kids[i]; int kc = k.Has(14) ? k.U(14) : cross;
                // The width used to measure height is field 6 if set, the full width for stretched
                // kids, or else the natural width capped to the pane.
                double basis = Units(k, 6) > 0 ? Units(k, 6) :
                    kc == 3 ? inner.Width : Math.Min(SMeasure(k, inner.Width).Width, inner.Width);
                double g = Units(k, 7);
                main[i] = g > 0 ? g : SMeasure(k, basis).Height;
                min[i] = g > 0 ? g : MinH(k, basis, main[i]);
            }
            double left = inner.Height - main.Sum() - gap * (n - 1); bool grew = false;
            // fill is set before growth weights are read, and only for the top block of a full,
            // non-backdrop tree.
            c.fill = b == s.Top && (s.Flags & 1) != 0 && (s.Flags & 2) == 0;
            if (left > 0) {
                double tot = 0; foreach (var k in c.kids) tot += c.GrowWeight(k);
                // Leftover space is shared by grow weight. For example, 60 spare between weights 1
                // and 2 adds 20 and 40.
                if (tot > 0) { for (int i = 0; i < n; i++) main[i] += left * c.GrowWeight(c.kids[i]) / tot; grew = true; }
            } else if (left < 0) {
                // Overflow is first taken only from kids the CanGrow test accepts. Anything still
                // left over is then taken from every kid, each stopping at its minimum.
                Shrink(main, min, -left, c.CanGrow);
                double still = main.Sum() + gap * (n - 1) - inner.Height;
                if (still > 0) Shrink(main, min, still, _ => true);
            }
            PlaceLine(s, b, c.kids, main, inner, false, cross, pos, gap, grew, clip);
        }
    }

    private void PlaceLine(SceneTree s, SBlock b, List<SBlock> kids, double[] main,
            Rect r, bool horiz, int cross, int pos, double gap, bool grew, Rect clip) {
        int n = kids.Count; double len = horiz ? r.Width : r.Height;
        double pos0 = horiz ? r.X : r.Y, extra = 0;
        double free = len - main.Sum() - gap * (n - 1);
        // Field 34 positions only when nothing grew. 1 centers, 2 pushes to the end, and 3 spreads
        // the space between kids. For example, length 300, sizes summing 200, gap 10 and 3 kids
        // leave 80 free, and mode 3 adds 40 after each kid.
        if (!grew && free > 0) {
            switch (pos) { case 1: pos0 += free / 2; break; case 2: pos0 += free; break;
                case 3: if (n > 1) extra = free / (n - 1); break; }
        }
        double xs = horiz ? r.Height : r.Width;
        for (int i = 0; i < n; i++) {
            var k = kids[i]; int ck = k.Has(14) ? k.U(14) : cross;
            // An explicit width/height wins over the cross mode.
            double forced = Units(k, horiz ? (byte)7 : (byte)6);
            double len2 = forced > 0 ? forced : ck == 3 ? xs :
                // A measured block never exceeds the cross size.
                Math.Min(horiz ? SMeasure(k, main[i]).Height : SMeasure(k, xs).Width, xs);
            // Cross alignment 2 puts the kid at the far side and 1 centers it. Other modes start
            // at the near edge.
            double t = ck == 2 ? xs - len2 : ck == 1 ? (xs - len2) / 2 : 0;
            SArrange(s, k, horiz ? R(pos0, r.Y + t, main[i], len2) : R(r.X + t, pos0, len2, main[i]),
                clip, b.Off);
            pos0 += main[i] + gap + extra;
        }
    }

    private void ArrangeScroll(SceneTree s, SBlock b, Rect view, Rect clip) {
        // Only the first visible kid scrolls; any further kids are not arranged here.
        var kid = VisibleKids(b).FirstOrDefault();
        b.ScrollMax = 0;
        if (kid == null) return;
        Rect childClip = Isect(clip, view);
        // The bar band is 10 units thick, and the kid gives up that space only when the pane
        // overflows.
        double bar = 10 * _u;
        if (b.U(37) == 1) {
            // Horizontal pane: the kid measures at natural width, and overflow
            // reserves a bottom band for the bar.
            double rw = SMeasure(kid, double.PositiveInfinity).Width;
            b.ScrollMax = Math.Max(rw - view.Width, 0); b.View = view.Width;
            FollowClamp(b); ScrollPosApply(b);
            // The kid is at least as wide as the view and slides left by Scroll.
            SArrange(s, kid, R(view.X - b.Scroll, view.Y, Math.Max(rw, view.Width),
                view.Height - (b.ScrollMax > 0 ? bar : 0)), childClip, b.Off);
            return;
        }
        // Vertical pane: overflowing content re-measures without the bar width.
        double h = SMeasure(kid, view.Width).Height, w = view.Width;
        if (h > view.Height) {
            // Overflowing content is re-measured narrower, since wrapped text can grow taller once
            // the bar takes its width.
            h = SMeasure(kid, Math.Max(view.Width - bar, 0)).Height;
        } else bar = 0;
        b.ScrollMax = Math.Max(h - view.Height, 0); b.View = view.Height;
        FollowClamp(b); ScrollPosApply(b);
        // Snap the scrolled offset to physical pixels.
        double dpi = VisualRoot?.RenderScaling ?? 1, arr = Math.Round((view.Y - b.Scroll) * dpi) / dpi;
        SArrange(s, kid, R(view.X, arr, w - bar, Math.Max(h, view.Height)), childClip, b.Off);
    }

    private void AutoScroll(SceneTree s) {
        var now = DateTime.UtcNow;
        // The step is capped at 0.25 s, so a stalled frame does not jump the pane.
        double dt = Math.Min((now - s.AutoTick).TotalSeconds, 0.25); s.AutoTick = now;
        foreach (var b in s.Order) {
            // Only scroll panes (kind 5) with a speed in field 42 scroll themselves, and only when
            // arranged this pass, scrollable and past any hold.
            if (b.Kind != 5 || !b.Has(42) || b.Pass != s.Pass || b.ScrollMax <= 0 || now < b.AutoHold) continue;
            if (b.Box.Contains(_mouse) && b.Clip.Contains(_mouse)) continue; // hover holds
            // Reaching the end first pauses 2.5 s. The next tick jumps back to 0 and pauses 1.5 s
            // before scrolling resumes at field 42 units per second.
            if (b.Scroll >= b.ScrollMax - .5) {
                if (!b.AutoEnded) { b.AutoEnded = true; b.AutoHold = now.AddSeconds(2.5); }
                else { b.AutoEnded = false; SetScroll(b, 0); b.AutoHold = now.AddSeconds(1.5); }
            } else SetScroll(b, b.Scroll + b.U(42) * _u * dt);
        }
    }

    // A tail pane stays pinned to the end while it is scrolled to the bottom.
    private static void FollowClamp(SBlock b) {
        // Flag 38 panes already at the end follow growing content. Every pane is then clamped to
        // its new range.
        if (b.Flag(38) && b.AtEnd) b.Scroll = b.ScrollMax;
        b.Scroll = Math.Clamp(b.Scroll, 0, b.ScrollMax);
    }

    private void SetScroll(SBlock b, double v) {
        // AtEnd allows one pixel of slack. Bumping _sceneArr changes DrawTree's layout key, so the
        // next paint re-arranges with the new offset.
        b.Scroll = Math.Clamp(v, 0, b.ScrollMax); b.AnchorRow = -1;
        b.AtEnd = b.Scroll >= b.ScrollMax - 1;
        _sceneArr++;
    }

    /// <summary>
    /// Scrolls each vertical ancestor pane and then the tree so the block becomes visible. Going
    /// down, it scrolls at most the block's distance from the pane top, so a tall block keeps its
    /// top showing. For example, with a pane from 0 to 100 and a block from 80 to 200, it scrolls
    /// by 80, not 100.
    /// </summary>
    private void SceneIntoView(SceneTree s, SBlock b) {
        if (b.Pass != s.Pass) return;
        for (var p = b.Parent; p != null; p = p.Parent)
            if (p.Kind == 5 && p.Pass == s.Pass && p.ScrollMax > 0 && p.U(37) != 1) {
                if (b.Box.Top < p.Inner.Top) SetScroll(p, p.Scroll - (p.Inner.Top - b.Box.Top));
                else if (b.Box.Bottom > p.Inner.Bottom) SetScroll(p, p.Scroll + Math.Min(b.Box.Bottom - p.Inner.Bottom, b.Box.Top - p.Inner.Top));
            }
        if (s.ScrollMax > 0) {
            if (b.Box.Top < s.Space.Top) s.Scroll = Math.Max(s.Scroll - (s.Space.Top - b.Box.Top), 0);
            else if (b.Box.Bottom > s.Space.Bottom) s.Scroll = Math.Min(s.Scroll + b.Box.Bottom - s.Space.Bottom, s.ScrollMax);
            _sceneArr++;
        }
    }

    // ── Drawing ────────────────────────────────────────────────────────────────
    private void DrawScene(DrawingContext dc, double w, double h, double hdrBottom) {
        var s = _scene; if (s == null) return;
        if (_sceneU != _u || _sceneSize != _st.Size || _sceneDpi != SceneDpi) {
            // A unit, size or DPI change bumps the generation so cached text is laid again.
            _sceneU = _u; _sceneSize = _st.Size; _sceneDpi = SceneDpi; _sceneGen++;
        }
        var space = SceneSpace(w, h, hdrBottom);
        SceneSizeCheck(s, space);
        IDisposable? fade = null;
        try {
            // A backdrop tree paints the tree beneath it and dims everything but the status line
            // with black at alpha 110.
            if ((s.Flags & 2) != 0) {
                if (s.Under != null) DrawTree(dc, s.Under, space);
                dc.DrawRectangle(B(Color.FromArgb(110, 0, 0, 0)), null, R(0, 0, w, h - StatusH * _u));
            }
            fade = dc.PushOpacity(FadeIn());
            DrawTree(dc, s, space);
        } catch (Exception ex) {
            // A faulting tree is dropped and reported instead of being drawn again.
            _scene = null; _complete = false;
            // On failure the scene is cleared, so it is not drawn again. A redraw is queued to
            // repaint without it.
            Reply("Closed;error=scene draw " + ex.GetType().Name);
            Dispatcher.UIThread.Post(Redraw);
        } finally { fade?.Dispose(); }
        // Overlays paint above the tree.
        _sc = s.Colors;
        SceneTooltip(dc, s, w, h);
        DrawSceneDrop(dc);
        DrawSceneDrag(dc, w, h);
    }

    // Lays the tree out when its inputs changed, then paints it and its popups.
    private void DrawTree(DrawingContext dc, SceneTree s, Rect space) {
        _sc = s.Colors; s.Bars.Clear();
        // Auto-scroll and timers run before the layout check, so any scroll change they make is
        // laid out in this same frame.
        AutoScroll(s);
        SceneTimers(s);
        SceneTimers6(s);
        // Relayout only when space, unit, text generation or arrange count changed:
        // hover/focus repaints reuse the arranged boxes.
        var key = (space, _u, _sceneGen, _sceneArr);
        if (s.LaidFor != key) { LayoutScene(s, space); s.LaidFor = key; }
        if (s.ScrollMax > 0) {
            // A scrolling tree clips its content to the pane and draws the scrollbar in a band
            // slightly outset from it.
            using (dc.PushClip(space)) DrawBlock(dc, s, s.Top, space);
            SScrollbar(dc, Inset(space, -.5 * SU), s.Scroll, s.ScrollMax, false, s, null);
        } else DrawBlock(dc, s, s.Top, Inset(space, -2 * SU));
        DrawPops(dc, s);
    }

    // Depth-first in doc order: parents paint first, so kids layer above them.
    private void DrawBlock(DrawingContext dc, SceneTree s, SBlock b, Rect clip) {
        // Stale, off-clip, popup-kind and hover-hidden blocks are skipped; popups are painted by
        // DrawPops.
        if (b.Pass != s.Pass || !Overlaps(b.Box, clip) || IsPop(b.Kind) || HoverHidden(b)) return;
        var pushed = AnimPush(dc, b);
        DrawingContext.PushedState? op = null;
        try {
        DrawDecor(dc, b);
        // Disabled blocks draw at 45% opacity. Kind 26 blocks are exempt when field 146 is present
        // but gives no color.
        op = b.Flag(2) && (b.Kind != 26 || !b.Has(146) || Ucol(b, 146).HasValue) ? dc.PushOpacity(.45) : null;
        // Containers and controls that paint their own surface are excluded from this generic
        // background fill.
        if (Ucol(b, 12) is Color bg && b.Kind is not (1 or 2 or 3 or 4 or 6 or 14 or 20 or 21 or 22 or 23 or 24))
            dc.DrawRectangle(B(bg), null, b.Box);
        switch (b.Kind) {
            case 1: DrawSPanel(dc, b); DrawKids(dc, s, b, clip); break;
            case 2 or 3 or 4 or 6: DrawFlat(dc, b); DrawKids(dc, s, b, clip); break;
            case 5:
                // Kids draw clipped to the inner box, the bar and focus ring after them.
                var view = Isect(clip, b.Inner);
                if (!IsEmpty(view)) using (dc.PushClip(view)) DrawKids(dc, s, b, view);
                SScrollbar(dc, b.Inner, b.Scroll, b.ScrollMax, b.U(37) == 1, s, b);
                if (b.Flag(102) && Focused(s, b)) DrawPaneFocus(dc, b);
                break;
            case 10: DrawSText(dc, b); break;
            case 11: {
                var bmp = b.Image ?? Asset(b); if (bmp == null) break;
                if (bmp.PixelSize.Width <= 0 || bmp.PixelSize.Height <= 0) break;
                b.PicRect = DrawFitted(dc, bmp, bmp.PixelSize.Width, bmp.PixelSize.Height,
                    b.Inner, b.U(68), b.Flag(69));
                break;
            }
            case 12: {
                var (cw2, ch2) = CellDims(b);
                var art = CellsBitmap(b);
                if (art == null) break;
                // Cell art is fitted as 8×16 pixels per cell.
                b.PicRect = DrawFitted(dc, art, cw2 * 8, ch2 * 16, b.Inner, b.U(68), b.Flag(69));
                break;
            }
            case 13: { // rule: a thin line across or along the box
                var bx = b.Box;
                // The rule color is field 11 if set, else the role color, else the border color at
                // alpha 160.
                var rc = Ucol(b, 11) ?? (b.Has(5) ? RoleColor(b, Scol(Sc.Border)) : WithA(Scol(Sc.Border), 160));
                // Rules are at least one device-independent pixel thick and centered across the
                // box.
                double t = Math.Max(1 * _u, 1);
                dc.DrawRectangle(B(rc), null, RuleAcross(b)
                    ? R(bx.X, bx.Y + (bx.Height - t) / 2, bx.Width, t)
                    : R(bx.X + (bx.Width - t) / 2, bx.Y, t, bx.Height));
                break;
            }
            case 14: DrawSProgress(dc, b); break;
            case 16: DrawIcon(dc, b.U(89), Ucol(b, 11) ?? RoleColor(b, Scol(Sc.Text)), b.Inner); break;
            case 20: DrawSButton(dc, s, b); break;
            case 21: DrawSField(dc, s, b); break;
            case 22: DrawSChoice(dc, s, b); break;
            case 23: DrawSCheck(dc, s, b); break;
            case 24: DrawSList(dc, s, b); break;
            case 26 or 27 or 30 or 32: DrawV2(dc, s, b, clip); break;
            case 33: DrawSplit(dc, s, b, clip); break;
            case 34: DrawChart(dc, b); break;
            case 35: DrawSlider(dc, s, b); break;
            case 36: DrawCanvas(dc, b); break;
            // Kinds 15 and 25 paint only decoration and background.
            case 15: break;
            case 25: break;
            // Any other kind is drawn as text.
            default: DrawSText(dc, b); break;
        }
        // Opacity is popped before AnimAfter, so after-effects are not dimmed. It is cleared so
        // the finally block does not pop it twice.
        if (op.HasValue) { op.Value.Dispose(); op = null; }
        AnimAfter(dc, b);
        } finally {
            if (op.HasValue) op.Value.Dispose();
            AnimUnpush(pushed);
        }
    }

    private void DrawKids(DrawingContext dc, SceneTree s, SBlock b, Rect clip) {
        foreach (var k in b.Kids) DrawBlock(dc, s, k, clip);
    }

    /// <summary>
    /// Focus 0 means no focus, and only the active scene or the globally focused tree shows focus.
    /// </summary>
    private bool Focused(SceneTree s, SBlock b) => (s == _scene || s == _gFocus?.Tree) && s.Focus != 0 && s.Focus == b.Id;
    /// <summary>
    /// Requiring the clip as well as the box keeps parts scrolled out of view from reacting to
    /// hover.
    /// </summary>
    private bool IsHover(SBlock b) => !b.Off && b.Box.Contains(_mouse) && b.Clip.Contains(_mouse);

    private void DrawSPanel(DrawingContext dc, SBlock b) {
        Color fill = Ucol(b, 12) ?? Scol(Sc.Panel);
        // The corner radius is the style radius scaled by 8/6, so radius 6 gives 8 units.
        Panel(dc, b.Box, fill, Scol(Sc.Border), _st.Radius * 8.0 / 6 * _u);
        // .grad: gradient fill over the panel.
        if (b.Has(94)) DrawGradPanel(dc, b, fill,
            _st.Border > 0 ? new Pen(B(Scol(Sc.Border)), _st.Border * _u) : null, _st.Radius * 8.0 / 6 * _u);
        var title = b.S(36);
        if (title.Length == 0 || _st.Title == 2) return; // title style 2 hides the title
        // The title strip is at least 4 units tall and grows with borders thicker than 1.5; a
        // border of 3.5 gives 6 units.
        double u = _u, stripH = Math.Max(4 + (_st.Border - 1.5), 4) * u, titleX = b.Box.X + 20 * u;
        var tf = Fit(title, UiBold, 17, Ucol(b, 11) ?? Scol(Sc.Title), Math.Max(b.Box.Width - 40 * u, 1));
        // A strip of panel fill behind the title breaks the border line under the text, which is
        // centered on the panel's top edge.
        if (_st.Border > 0) dc.DrawRectangle(B(WithA(fill, BoxA)), null, R(titleX - 8 * u, b.Box.Y - stripH / 2, tf.Width + 16 * u, stripH));
        dc.DrawText(tf, new Point(titleX, b.Box.Y - tf.Height / 2));
    }
}
