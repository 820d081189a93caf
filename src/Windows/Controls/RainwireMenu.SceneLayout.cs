/*
 * Lays out and paints the menu's retained block tree. SArrange stamps each block with the current
 * pass, box, clip, inner rectangle and off state, appends it to the scene's order list, and hands
 * it to the flex, stack, grid, scroll and other arrangers by kind; these call SArrange again for
 * each child. Each frame, DrawScene calls DrawTree, which reruns LayoutScene only when the key of
 * space, unit, generation and arrangement counter changes. Scroll setters bump _sceneArr so that
 * their moves are laid out. DrawBlock then walks the tree and skips blocks that are stale, clipped
 * away or popovers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TERMinator.Windows.RainwireWm;
using TERMinator.Windows.Services;
using M = System.Math;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu
{
    // ---------------------------------------------------- retained-mode layout (SArrange)

    void SArrange(SceneTree s, SBlock b, Rect r, Rect clip, bool off)
    {
        // Stamping the pass lets drawing, auto-scroll and focus scrolling ignore blocks left over
        // from an earlier layout that were not placed this time.
        b.Pass = s.Pass;
        b.Box = r;
        b.Clip = clip;
        // Off state is inherited: each child receives b.Off as its off argument, so an off
        // ancestor makes its whole subtree off.
        b.Off = off || b.Flag(2);
        // Order is filled depth-first, with a parent ahead of its children; AutoScroll walks this
        // list.
        s.Order.Add(b);
        Rect inner = Inset(r, Pad(b));
        b.Inner = inner;
        switch (b.Kind)
        {
            case 1:
            case 3:
                ArrangeFlex(s, b, inner, false, clip); break;
            case 2:
                ArrangeFlex(s, b, inner, true, clip); break;
            case 4:   // stack
                // A stack's default child alignment comes from attribute 33 and falls back to 3,
                // which stretches the child to the whole inner rectangle; each child's attribute
                // 14 overrides it.
                int sa = b.Has(33) ? b.U(33) : 3;
                foreach (SBlock kid in VisibleKids(b))
                {
                    int a = kid.Has(14) ? kid.U(14) : sa;
                    if (a == 3) { SArrange(s, kid, inner, clip, b.Off); continue; }
                    Size want = SMeasure(kid, inner.Width);
                    double cw = M.Min(want.Width, inner.Width), ch = M.Min(want.Height, inner.Height);
                    // f is the fraction of the spare room placed before the child: alignment 1
                    // centres it, 2 pushes it to the far edge, and anything else keeps it at the
                    // start. For example, an inner width of 100, a child width of 40 and a=1 put
                    // the child at inner.X + 30.
                    double f = a == 1 ? 0.5 : a == 2 ? 1 : 0;
                    SArrange(s, kid, R(inner.X + (inner.Width - cw) * f,
                        inner.Y + (inner.Height - ch) * f, cw, ch), clip, b.Off);
                }
                break;
            case 5: ArrangeScroll(s, b, inner, clip); break;
            case 27: ArrangeVList(s, b, inner, clip); break;
            case 33: ArrangeSplit(s, b, inner, clip); break;
            case 6:   // grid
            {
                List<SBlock> kids = VisibleKids(b);
                double gap = Units(b, 32);
                (int cols, double cw, double ch) = GridDims(b, inner.Width, kids.Count);
                // Cells fill row by row: column i % cols, row i / cols. With cols = 3, child 4
                // lands in column 1, row 1, at inner.X + cw + gap and inner.Y + ch + gap.
                for (int i = 0; i < kids.Count; i++)
                    SArrange(s, kids[i], R(inner.X + (i % cols) * (cw + gap), inner.Y + (i / cols) * (ch + gap),
                        cw, ch), clip, b.Off);
                break;
            }
        }
        // Attached popovers position over their anchor, outside flow.
        foreach (SBlock c in b.Kids)
            if (c.Flag(90) && !c.Flag(1))
            {
                // The popover is measured with unbounded width. Its right edge sits 0.4 SU inside
                // the anchor's right edge, and it is raised by 45% of its own height, so it
                // straddles the anchor's top edge.
                Size cs = SMeasure(c, double.PositiveInfinity);
                SArrange(s, c, R(r.Right - cs.Width - .4 * SU, r.Y - cs.Height * .45, cs.Width, cs.Height),
                    Inset(clip, -SU), b.Off);
            }
    }

    /// <summary>
    /// Kinds 1 and 3 arrive here as columns and kind 2 as a row; the method sizes each child along
    /// the main axis, then hands the sizes to PlaceLine.
    /// </summary>
    void ArrangeFlex(SceneTree s, SBlock b, Rect inner, bool horiz, Rect clip)
    {
        List<SBlock> kids = VisibleKids(b);
        if (kids.Count == 0) return;
        double gap = Units(b, 32);
        // Cross alignment defaults to 3 (stretch), and justification comes from attribute 34; both
        // feed PlaceLine.
        int align = b.Has(33) ? b.U(33) : 3, just = b.U(34);

        // Wrapping row: lines placed one under another.
        if (horiz && b.Flag(35))
        {
            // Wrapped lines stack downward. Each line is as tall as its tallest child, using the
            // pinned height (attribute 7) or the height measured at the width RowWidths gave that
            // child.
            double y = inner.Y;
            foreach (List<SBlock> line in WrapLines(kids, inner.Width, gap))
            {
                (double[] widths, _, bool lineGrew) = RowWidths(line, inner.Width, gap);
                double height = 0;
                for (int i = 0; i < line.Count; i++)
                    height = M.Max(height, Units(line[i], 7) > 0 ? Units(line[i], 7)
                        : SMeasure(line[i], widths[i]).Height);
                PlaceLine(s, b, line, widths, R(inner.X, y, inner.Width, height), true,
                    align, just, gap, lineGrew, clip);
                // The y position only advances; lines that run past the inner height are still
                // placed, and the clip hides them.
                y += height + gap;
            }
            return;
        }
        if (horiz)
        {
            (double[] widths, _, bool rowGrew) = RowWidths(kids, inner.Width, gap);
            PlaceLine(s, b, kids, widths, inner, true, align, just, gap, rowGrew, clip);
            return;
        }

        int n = kids.Count;
        double[] mainv = new double[n], lo = new double[n];
        for (int i = 0; i < n; i++)
        {
            SBlock k = kids[i];
            int a = k.Has(14) ? k.U(14) : align;
            // The width used to measure a child is its pinned width (attribute 6), the full width
            // when it stretches, or else its measured width capped to the inner width.
            double w = Units(k, 6) > 0 ? Units(k, 6)
                : a == 3 ? inner.Width : M.Min(SMeasure(k, inner.Width).Width, inner.Width);
            double pinned = Units(k, 7);
            mainv[i] = pinned > 0 ? pinned : SMeasure(k, w).Height;
            // A pinned child's floor equals its pinned height, so shrinking can never reduce it.
            lo[i] = pinned > 0 ? pinned : MinH(k, w, mainv[i]);
        }
        // Example: an inner height of 300, children of 80 and 100 and a gap of 10 leave freeH =
        // 300 − 180 − 10 = 110.
        double freeH = inner.Height - mainv.Sum() - gap * (n - 1);
        bool grew = false;
        // Whether this is the scene's top block in a filling scene.
        bool grab = ReferenceEquals(b, s.Top) && (s.Flags & 1) != 0
            && (s.Flags & 2) == 0;
        if (freeH > 0)     // spare room is shared by grow points
        {
            double gt = 0;
            foreach (SBlock k in kids) gt += GrowPoints(k);
            if (gt > 0)
            {
                // Spare height is shared in proportion to grow points: with 110 free and points 1
                // and 3, the children gain 27.5 and 82.5.
                for (int i = 0; i < n; i++) mainv[i] += freeH * GrowPoints(kids[i]) / gt;
                grew = true;
            }
        }
        else if (freeH < 0)    // shrink blocks down to their floors
        {
            // Growing blocks give up height first, as in a row; only if that leaves an overflow
            // are the other blocks shrunk too, and never below their floors.
            Shrink(mainv, lo, -freeH, k => GrowPoints(kids[k]) > 0);
            // This is the overflow left after the first shrink, gaps included; a positive value
            // means the growing blocks alone could not absorb it.
            double rem = mainv.Sum() + gap * (n - 1) - inner.Height;
            // The second pass lets every child give up height down to its floor; any overflow
            // still left simply runs past the rectangle.
            if (rem > 0) Shrink(mainv, lo, rem, _ => true);
        }
        // Passing grew stops PlaceLine from justifying, since growing already used up the spare
        // room.
        PlaceLine(s, b, kids, mainv, inner, false, align, just, gap, grew, clip);
    }

    /// <summary>
    /// Lays out one line of children along the main axis from the given sizes. Justification
    /// applies only to leftover room, and cross-axis alignment applies per child.
    /// </summary>
    void PlaceLine(SceneTree s, SBlock b, List<SBlock> kids, double[] main, Rect r, bool horiz,
        int align, int just, double gap, bool grew, Rect clip)
    {
        int n = kids.Count;
        double avail = horiz ? r.Width : r.Height;
        double origin = horiz ? r.X : r.Y, extra = 0;
        // A negative free value means the line overflows; no justification runs, and the children
        // start at the origin.
        double free = avail - main.Sum() - gap * (n - 1);
        if (!grew && free > 0)   // leftover room is spread only when nothing grew
            switch (just)
            {
                case 1: origin += free / 2; break;
                case 2: origin += free; break;
                // With justification 3, a free space of 30 and four children, each gap widens by
                // 10. A single child gets no extra and stays at the start.
                case 3: if (n > 1) extra = free / (n - 1); break;
            }
        double crossSpan = horiz ? r.Height : r.Width;
        for (int i = 0; i < n; i++)
        {
            SBlock k = kids[i];
            int a = k.Has(14) ? k.U(14) : align;
            // In a row the cross axis is height, pinned by attribute 7; in a column it is width,
            // pinned by attribute 6.
            double pin = Units(k, horiz ? (byte)7 : (byte)6);
            double cross = pin > 0 ? pin : a == 3 ? crossSpan
                : M.Min(horiz ? SMeasure(k, main[i]).Height : SMeasure(k, crossSpan).Width, crossSpan);
            // Example: a cross span of 50, a cross size of 20 and alignment 1 give an offset of
            // 15; alignment 2 gives 30.
            double co = a == 2 ? crossSpan - cross : a == 1 ? (crossSpan - cross) / 2 : 0;
            SArrange(s, k, horiz ? R(origin, r.Y + co, main[i], cross) : R(r.X + co, origin, cross, main[i]),
                clip, b.Off);
            // Each step adds the child's size, the gap and any justification extra, so the
            // positions accumulate.
            origin += main[i] + gap + extra;
        }
    }

    /// <summary>
    /// Computes ScrollMax and View for the pane, clamps and applies the scroll position, and then
    /// places the single child offset by the scroll inside the pane-limited clip.
    /// </summary>
    void ArrangeScroll(SceneTree s, SBlock b, Rect view, Rect clip)
    {
        SBlock child = VisibleKids(b).FirstOrDefault();
        // Resetting ScrollMax first means a pane with no visible child reports nothing to scroll.
        b.ScrollMax = 0;
        if (child == null) return;
        Rect subclip = Rect.Intersect(clip, view);
        double trackPad = 10 * _u;   // reserve the overlay scrollbar track so content wraps clear of it
        if (b.U(37) == 1)   // horizontal: pan the child
        {
            // The horizontal child is measured with unbounded width, so its full natural width
            // sets the pan range.
            double cw = SMeasure(child, double.PositiveInfinity).Width;
            b.ScrollMax = M.Max(cw - view.Width, 0);
            b.View = view.Width;
            FollowClamp(b);
            ScrollPosApply(b);
            // The child is at least as wide as the view. Its height gives up the track reservation
            // only when there is something to scroll.
            SArrange(s, child, R(view.X - b.Scroll, view.Y, M.Max(cw, view.Width),
                view.Height - (b.ScrollMax > 0 ? trackPad : 0)), subclip, b.Off);
            return;
        }
        double ch = SMeasure(child, view.Width).Height;
        // Content that overflows is measured again beside the track; narrower wrapping can make it
        // taller, and ScrollMax uses that new height.
        if (ch > view.Height)
            ch = SMeasure(child, M.Max(view.Width - trackPad, 0)).Height;   // content beside the track
        else
            trackPad = 0;
        b.ScrollMax = M.Max(ch - view.Height, 0);
        b.View = view.Height;
        FollowClamp(b);
        ScrollPosApply(b);
        // Snapping to multiples of 1/_dpi keeps the scrolled content on whole device pixels. With
        // _dpi 1.5, a y of 10.3 becomes 15.45, rounds to 15, and ends at 10.0.
        double y = M.Round((view.Y - b.Scroll) * _dpi) / _dpi;
        SArrange(s, child, R(view.X, y, view.Width - trackPad, M.Max(ch, view.Height)), subclip, b.Off);
    }

    /// <summary>
    /// Advances every pane that has attribute 42 at that many units per second. The pane pauses
    /// while the pointer is over it, and at the end it holds, jumps back to the top and holds
    /// again.
    /// </summary>
    void AutoScroll(SceneTree s)
    {
        DateTime now = DateTime.UtcNow;
        // The time step is capped at 0.25 s, so a long pause between frames, or the first frame,
        // cannot make the pane jump.
        double dt = M.Min((now - s.AutoTick).TotalSeconds, 0.25);
        s.AutoTick = now;
        foreach (SBlock b in s.Order)
        {
            // Only scroll panes placed in the current pass that actually have room to scroll are
            // moved.
            if (b.Kind != 5 || !b.Has(42) || b.Pass != s.Pass || b.ScrollMax <= 0) continue;
            if (now < b.AutoHold) continue;
            if (b.Box.Contains(_mouse) && b.Clip.Contains(_mouse)) continue;   // pointer over the pane
            // Being within half a unit of the end counts as the end. The first arrival holds for
            // 2.5 s; the next visit after that hold resets the scroll to 0 and holds for 1.5 s.
            if (b.Scroll >= b.ScrollMax - 0.5)   // pause at the end: hold, wrap, hold
            {
                if (!b.AutoEnded) { b.AutoEnded = true; b.AutoHold = now.AddSeconds(2.5); }
                else
                {
                    b.AutoEnded = false;
                    SetScroll(b, 0);
                    b.AutoHold = now.AddSeconds(1.5);
                }
            }
            else
            {
                // Example: a speed of 20 with _u = 1 and dt = 0.05 moves the pane by 1 unit in
                // that frame.
                SetScroll(b, b.Scroll + b.U(42) * _u * dt);
            }
        }
    }

    // Follow-bottom panes stay pinned to the end while content grows.
    static void FollowClamp(SBlock b)
    {
        // This runs before each placement; AtEnd is set by SetScroll, so a pane the user left at
        // the bottom follows growing content.
        if (b.Flag(38) && b.AtEnd)
            b.Scroll = b.ScrollMax;
        b.Scroll = M.Clamp(b.Scroll, 0, b.ScrollMax);
    }

    /// <summary>
    /// Clamps the scroll, clears AnchorRow to −1 and recomputes AtEnd, which uses a 1-unit
    /// tolerance so a pane sitting just short of the bottom still counts as following.
    /// </summary>
    void SetScroll(SBlock b, double v)
    {
        b.Scroll = M.Clamp(v, 0, b.ScrollMax);
        b.AnchorRow = -1;
        b.AtEnd = b.Scroll >= b.ScrollMax - 1;
        _sceneArr++;   // the layout is re-run
    }

    // Focus autoscrolls the enclosing scrolled panes and the whole-scene scroll.
    void SceneIntoView(SceneTree s, SBlock b)
    {
        // A block not placed in the current pass has a stale box, so it is ignored.
        if (b.Pass != s.Pass) return;
        // Every enclosing vertical scroll pane is adjusted, from the innermost outward, using
        // boxes from the last layout.
        for (SBlock p = b.Parent; p != null; p = p.Parent)
            if (p.Kind == 5 && p.Pass == s.Pass && p.ScrollMax > 0 && p.U(37) != 1)
                if (b.Box.Top < p.Inner.Top) SetScroll(p, p.Scroll - (p.Inner.Top - b.Box.Top));
                else if (b.Box.Bottom > p.Inner.Bottom)
                    SetScroll(p, p.Scroll + M.Min(b.Box.Bottom - p.Inner.Bottom, b.Box.Top - p.Inner.Top));
        if (s.ScrollMax > 0)
        {
            // The whole-scene scroll is set directly and clamped between 0 and ScrollMax, without
            // going through SetScroll.
            if (b.Box.Top < s.Space.Top) s.Scroll = M.Max(s.Scroll - (s.Space.Top - b.Box.Top), 0);
            else if (b.Box.Bottom > s.Space.Bottom)
                s.Scroll = M.Min(s.Scroll + b.Box.Bottom - s.Space.Bottom, s.ScrollMax);
            _sceneArr++;   // pane/space scrolls moved; the layout is re-run
        }
    }

    // ---------------------------------------------------------------- retained-mode paint

    // One frame: the scene is laid out again only when the scene, its view or the bounds change.
    void DrawScene(DrawingContext dc, double w, double h, double hdrBottom)
    {
        SceneTree s = _scene;
        if (s == null) return;
        // A change of unit, size or DPI bumps _sceneGen; that also changes DrawTree's layout key,
        // so the scene is laid out again.
        if (_sceneU != _u || _sceneSize != _st.Size || _sceneDpi != _dpi)
        { _sceneU = _u; _sceneSize = _st.Size; _sceneDpi = _dpi; _sceneGen++; }   // invalidate pixel-addressed caches
        Rect space = SceneSpace(w, h, hdrBottom);
        SceneSizeCheck(s, space);
        // Entry fade-in: an opacity ramp over the whole scene.
        double fade = FadeIn;
        // Scenes with flag 2 first draw the tree beneath them and a dimming scrim, which stops
        // above the status strip.
        bool wasComposit = (s.Flags & 2) != 0;
        bool faded = false;
        try
        {
        if (wasComposit)
        {
        if (s.Under != null) DrawTree(dc, s.Under, space);
        dc.DrawRectangle(B(Color.FromArgb(0x6E, 0, 0, 0)), null,          // the scrim
            R(0, 0, w, h - StatusHs * _u));
        }
        // The faded variable records whether the opacity push happened, so the Pop that follows
        // the try block runs only when it did.
        if (fade < 1) { dc.PushOpacity(fade); faded = true; }
        DrawTree(dc, s, space);
        }
        catch (Exception ex)
        {
            // A scene that fails to draw is dropped for the rest of this screen; the host is told.
            _scene = null;
            _complete = false;
            Reply($"Closed;error=scene draw {ex.GetType().Name}");
            Dispatcher.BeginInvoke(Redraw);
        }
        if (faded) dc.Pop();
        // Drawing the under tree set _sc to that tree's colours, so the scene's own colours are
        // restored for the overlays that follow.
        _sc = s.Colors;
        SceneTooltip(dc, s, w, h);
        DrawSceneDrop(dc);
        DrawSceneDrag(dc, w, h);
    }

    /// <summary>
    /// Auto-scroll and the timers run before the layout check, so any scroll change they make bumps
    /// _sceneArr and is laid out in this same frame.
    /// </summary>
    void DrawTree(DrawingContext dc, SceneTree s, Rect space)
    {
        _sc = s.Colors;
        s.Bars.Clear();
        AutoScroll(s);
        SceneTimers(s);
        SceneTimers6(s);
        // Layout reruns only on geometry edits (generation) or a view change (viewport/unit/arrangements).
        var lk = (space, _u, _sceneGen, _sceneArr);
        if (s.LaidFor != lk) { LayoutScene(s, space); s.LaidFor = lk; }
        // A scrolling scene is clipped to its space and gets a scrollbar; otherwise the blocks may
        // draw up to 2 SU beyond the space.
        if (s.ScrollMax > 0)
        {
            dc.PushClip(new RectangleGeometry(space));
            DrawBlock(dc, s, s.Top, space);
            dc.Pop();
            SScrollbar(dc, Inset(space, -.5 * SU), s.Scroll, s.ScrollMax, false, s);
        }
        else
        {
            DrawBlock(dc, s, s.Top, Inset(space, -2 * SU));
        }
        DrawPops(dc, s);   // popovers draw last, outside the block clipping
    }

    void DrawBlock(DrawingContext dc, SceneTree s, SBlock b, Rect clip)
    {
        // The count returned by AnimPush is popped at the end, so the animation pushes stay
        // balanced.
        if (b.Pass != s.Pass || !b.Box.IntersectsWith(clip) || IsPop(b.Kind) || HoverHidden(b)) return;
        int steps = AnimPush(dc, b);

        DrawDecor(dc, b);
        // Blocks with flag 2 are drawn at 45% opacity. The one exception is kind 26 when attribute
        // 146 is present but yields no colour.
        bool dim = b.Flag(2) && (b.Kind != 26 || !b.Has(146) || Ucol(b, 146).HasValue);
        if (dim) dc.PushOpacity(.45);
        // The listed kinds draw no background fill here; every other kind is filled over its whole
        // box.
        if (Ucol(b, 12) is Color bg)
            switch (b.Kind)
            {
                case 1: case 2: case 3: case 4: case 6: case 14:
                case 20: case 21: case 22: case 23: case 24:
                    break;
                default: dc.DrawRectangle(B(bg), null, b.Box); break;
            }
        switch (b.Kind)
        {
            case 1:
                DrawSPanel(dc, b); DrawKids(dc, s, b, clip); break;
            case 2:
            case 3:
            case 4:
            case 6:
                DrawFlat(dc, b); DrawKids(dc, s, b, clip); break;
            case 5:
            {
                // Children of a scroll pane are clipped to both the outer clip and the pane's
                // inner rectangle. When these do not overlap, the children are skipped, but the
                // scrollbar is still drawn.
                Rect sub = Rect.Intersect(clip, b.Inner);
                if (!sub.IsEmpty)
                {
                    dc.PushClip(new RectangleGeometry(sub));
                    DrawKids(dc, s, b, sub);
                    dc.Pop();
                }
                SScrollbar(dc, b.Inner, b.Scroll, b.ScrollMax, b.U(37) == 1, s, b);
                // Only a focused pane that asks for it shows the focus border.
                if (b.Flag(102) && Focused(s, b)) DrawPaneFocus(dc, b);
                break;
            }
            case 10: DrawSText(dc, b); break;
            case 11:
                BitmapSource img = b.Image ?? Asset(b);
                // Images that have not loaded or have no pixels draw nothing and leave PicRect
                // unchanged.
                if (img == null || img.PixelWidth <= 0 || img.PixelHeight <= 0) break;
                // The fitted rectangle is kept as the hit target.
                b.PicRect = DrawFitted(dc, img, img.PixelWidth, img.PixelHeight, b.Inner, b.U(68),
                    b.Flag(69));
                break;
            case 12:   // cell art: 8x16 px cells
            {
                (int cols, int rows) = CellDims(b);
                BitmapSource cells = CellsBitmap(b);
                if (cells == null) break;
                // The cell bitmap's pixel size is cols × 8 by rows × 16, which gives DrawFitted
                // the right aspect ratio.
                b.PicRect = DrawFitted(dc, cells, cols * 8, rows * 16, b.Inner, b.U(68), b.Flag(69));
                break;
            }
            case 13:   // rule
            {
                Rect rc = b.Box;
                // The colour is attribute 11 if set, else the role colour when attribute 5 is
                // present, else the border colour at alpha 160.
                Color c = Ucol(b, 11) ?? (b.Has(5) ? RoleColor(b, Scol(Sc.Border)) : WithA(Scol(Sc.Border), 160));
                // The thickness never falls below one unit, even when the scale is small.
                double t = M.Max(1 * _u, 1);
                dc.DrawRectangle(B(c), null, RuleAcross(b)
                    ? R(rc.X, rc.Y + (rc.Height - t) / 2, rc.Width, t)
                    : R(rc.X + (rc.Width - t) / 2, rc.Y, t, rc.Height));
                break;
            }
            case 14: DrawSProgress(dc, b); break;
            case 16:
                DrawIcon(dc, b.U(89), Ucol(b, 11) ?? RoleColor(b, Scol(Sc.Text)), b.Inner);
                break;
            case 20: DrawSButton(dc, s, b); break;
            case 21: DrawSField(dc, s, b); break;
            case 22: DrawSChoice(dc, s, b); break;
            case 23: DrawSCheck(dc, s, b); break;
            case 24: DrawSList(dc, s, b); break;
            case 26:
            case 27:
            case 30:
            case 32:
                DrawV2(dc, s, b, clip); break;
            case 33: DrawSplit(dc, s, b, clip); break;
            case 34: DrawChart(dc, b); break;
            case 35: DrawSlider(dc, s, b); break;
            case 36: DrawCanvas(dc, b); break;
            case 15:
            case 25:
                break;
            default:
                DrawSText(dc, b); break;
        }
        if (dim) dc.Pop();
        AnimAfter(dc, b);

        for (int k = 0; k < steps; k++) dc.Pop();
    }

    void DrawKids(DrawingContext dc, SceneTree s, SBlock b, Rect clip)
    {
        foreach (SBlock c in b.Kids)
            DrawBlock(dc, s, c, clip);
    }

    // Focus 0 means nothing is focused.
    bool Focused(SceneTree s, SBlock b) =>
        (ReferenceEquals(s, _scene) || ReferenceEquals(s, _gFocus?.Tree)) && s.Focus != 0 && s.Focus == b.Id;

    /// <summary>
    /// Hover also requires the pointer to be inside the block's clip, so a block scrolled out of
    /// its pane cannot be hovered.
    /// </summary>
    bool IsHover(SBlock b) => !b.Off && b.Box.Contains(_mouse) && b.Clip.Contains(_mouse);

    // Common panel plate.
    void DrawSPanel(DrawingContext dc, SBlock b)
    {
        Color p = Ucol(b, 12) ?? Scol(Sc.Panel);
        Panel(dc, b.Box, p, Scol(Sc.Border), 4.0 / 3);

        // Gradient panel in this block's colour, with the accent border.
        if (b.Has(94))
        {
            // The pen exists only when the style has a border width; it is frozen before use.
            Pen gp = _st.Border > 0 ? new Pen(B(Scol(Sc.Border)), _st.Border * _u) : null;
            gp?.Freeze();
            DrawGradPanel(dc, b, p, gp, _st.Radius * _u * 8 / 6);
        }

        // Section title: a bold line set on the panel's top edge.
        string t = b.S(36);
        // No title is drawn when the text is empty or when the title style is 2.
        if (t.Length == 0 || _st.Title == 2) return;
        // Example: a border of 1.5 gives a bar 4 units tall, a border of 3 gives 5.5, and a border
        // of 0 stays at the minimum of 4.
        double q = _u, hh = M.Max(4, 4 + (_st.Border - 1.5)) * q;   // header accent bar height
        double x = b.Box.X + 20 * q;
        FormattedText ttl = Fit(t, UiBold, 17, Ucol(b, 11) ?? Scol(Sc.Title), M.Max(b.Box.Width - 40 * q, 1));
        if (_st.Border > 0)
            dc.DrawRectangle(B(WithA(p, Alpha)), null,
                R(x - 8 * q, b.Box.Y - hh / 2, ttl.Width + 16 * q, hh));
        // The title is centred vertically on the panel's top edge.
        dc.DrawText(ttl, new Point(x, b.Box.Y - ttl.Height / 2));
    }
    void DrawSText(DrawingContext dc, SBlock b)
    {
        Rect r = b.Inner;
        if (TextEmpty(b) || r.Width <= 0) return;
        FormattedText ft = TextFt(b, r.Width);
        Point origin = new(r.X, r.Y);
        Color defaultFg = TextLook(b).Fg;
        // Per-span backgrounds/foregrounds plus effects, anchored to the same origin as the
        // glyph run so highlight and ink stay aligned.
        foreach ((int start, int len, Span span) in b.Runs)
        {
            if (len == 0) continue;
            // The span background is drawn unless its Bg carries the None bit. For blink (Fx 3),
            // it is also skipped on odd half-second ticks.
            if ((span.Bg & None) == 0 && (span.Fx != 3 || (long)(Now / 500) % 2 != 1)
                && ft.BuildHighlightGeometry(origin, start, len) is { } hl)
                dc.DrawGeometry(B(C(span.Bg)), null, hl);
            Color fg = (span.Fg & None) == 0 ? C(span.Fg) : defaultFg;
            // Pulse re-strikes this range's brush each frame; shimmer sweeps a bright band
            // across the run every 1.4 s; blink drops the highlight every other half second.
            if (span.Fx == 2)
            {
                // The tint swings between fg half-mixed with the panel colour and pure fg, about
                // once every 1.75 s (2π/3.6).
                Color tint = Mix(Mix(fg, Scol(Sc.Panel), .5), fg, .5 + .5 * Math.Sin(Now / 1000.0 * 3.6));
                ft.SetForegroundBrush(B(tint), start, len);
            }
            else if (span.Fx == 1
                     && ft.BuildHighlightGeometry(origin, start, len) is { } run)
            {
                Rect bounds = run.Bounds;
                double period = 1400.0;
                // The band's centre sweeps across the run's bounds plus 60 units and is shifted
                // back by KeyW units.
                double x = bounds.X + Now / period % 1.8 * (bounds.Width + 60 * _u) - KeyW * _u;
                var brush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(x - StatH * _u, 0), EndPoint = new Point(x + StatH * _u, 0) };
                brush.GradientStops.Add(new GradientStop(fg, 0));
                brush.GradientStops.Add(new GradientStop(Mix(fg, Colors.White, .85), .5));
                brush.GradientStops.Add(new GradientStop(fg, 1));
                brush.Freeze();
                ft.SetForegroundBrush(brush, start, len);
            }
        }
        // The clip extends 2 units beyond the box so that glyph overhangs stay visible.
        dc.PushClip(new RectangleGeometry(Inset(b.Box, -2 * _u)));
        dc.DrawText(ft, origin);
        DrawLinks(dc, b);
        dc.Pop();
    }

    // Fit an image into r under a fit mode: returns the drawn rectangle (hit target for
    // click/drag); smooth = bilinear vs nearest.
    Rect DrawFitted(DrawingContext dc, ImageSource src, double pw, double ph, Rect r, int fit, bool smooth)
    {
        if (r.Width <= 0 || r.Height <= 0 || pw <= 0 || ph <= 0) return Rect.Empty;
        Rect dest;
        switch (fit)
        {
            case 2: dest = r; break;   // stretch
            case 1:                    // cover
                // Cover example: a 200×100 target and a 100×100 image give a scale of max(2, 1) =
                // 2, so a 200×200 image is centred and clipped. Contain would use 1 and draw
                // 100×100.
                double cz = M.Max(r.Width / pw, r.Height / ph);
                dest = CenterIn(r, pw * cz, ph * cz);
                break;
            case 3:                    // unscaled
                dest = CenterIn(r, pw * _u, ph * _u);
                break;
            default:   // contain
                double kz = M.Min(r.Width / pw, r.Height / ph);
                dest = CenterIn(r, pw * kz, ph * kz);
                break;
        }
        var vis = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(vis,
            smooth ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        vis.Children.Add(new ImageDrawing(src, dest));
        vis.Freeze();
        // Only cover and unscaled can spill past r, so only they push a clip.
        bool clip = fit == 1 || fit == 3;
        if (clip) dc.PushClip(new RectangleGeometry(r));
        dc.DrawDrawing(vis);
        if (clip) dc.Pop();
        return dest;
    }

    TERMinator.Windows.RainwireWm.WmFont CellFont()
    {
        // The font is looked up at most once; after a failed attempt, every later call returns
        // null without asking again.
        if (_cellFont != null || _cellFontTried) return _cellFont;
        _cellFontTried = true;
        try
        {
            // The native font bitmap: glyph height at [1], then 256 glyphs of h rows each.
            var buf = new byte[2 + 256 * 32];
            int n = NativeBridge.syncterm_get_font_bitmap(buf, buf.Length);
            int h = n > 2 ? buf[1] : 0;
            // The bitmap is used only when the height is 1–32 and the returned bytes hold all 256
            // glyphs of h rows each.
            if (h > 0 && h <= 32 && n - 2 >= 256 * h)   // rasterizer copies h bytes per glyph
            {
                _cellFont = new WmFont { Height = h, Data = buf[2..n] };
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _cellFont = null; }
        return _cellFont;
    }
}
