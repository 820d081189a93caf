/*
 * Lays out and draws the list, input bar, chip and viewer block kinds, along with the
 * hover-visibility rules, glow and edge decorations, and the animation overlays shared with other
 * blocks. NaturalV2 and ChipSize give preferred sizes. ArrangeVList then measures rows, restores
 * the scroll position, places nearby rows and asks the host through Reply for rows that are not
 * loaded yet. DrawV2 dispatches to drawing methods that read the Inner, RowY, RowH and Scroll
 * state that arrange left behind, so a list must be arranged before it is drawn. ScrollToBlock
 * writes the same scroll state directly, and PipeRuns turns |NN codes into colored text runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    /// Draws the enter, exit and flash overlays while their animation runs.
    private void AnimAfter(DrawingContext dc, SBlock b)
    {
        // Kinds 1 and 2 share the outline branch below and kind 3 is the flash; once AnimT reaches
        // 1 nothing is drawn.
        if (b.Anim is not (1 or 2 or 3)) return;
        var t = AnimT(b);
        if (t >= 1d) return;
        var accent = Scol(Sc.Accent);
        var r = 6d * _u;
        if (b.Anim == 3)
        {
            // Sine bell: alpha rises from 0 to 90 at t = 0.5 and falls back to 0, so the flash
            // fades in and out.
            var k = Math.Sin(t * Math.PI);
            dc.DrawRoundedRectangle(B(WithA(accent, (byte)(90d * k))), null, b.Box, r, r);
        }
        else
        {
            // For kind 1 the overlay holds full strength until it ends. For kind 2 it fades
            // linearly: at t = 0.25, k = 0.75, giving fill alpha 33 (truncated from 33.75) and
            // outline alpha 165.
            var ee = b.Anim == 2 ? t : 0d;
            var k = 1d - ee;
            dc.DrawRoundedRectangle(B(WithA(accent, (byte)(45d * k))),
                new Pen(B(WithA(accent, (byte)(220d * k))), 1.2 * _u), b.Box, r, r);
        }
    }

    /// A block is hidden while a hover-only ancestor's hover boundary is not hovered.
    /// List children show only on a hovered or selected row, or under the mouse.
    private bool HoverHidden(SBlock b)
    {
        // Walks from the block itself up to the root, so a flag on any ancestor can hide every
        // descendant.
        for (var a = b; a != null; a = a.Parent)
        {
            if (a.Flag(SBlockFlags.HoverInvisible))
            {
                // The hover boundary is the nearest ancestor above the flagged block that has a
                // HoverBg field; if there is none, the block stays hidden.
                SBlock p = a.Parent;
                while (p != null && !p.Has(SFields.HoverBg)) p = p.Parent;
                if (p == null || !IsHover(p)) return true;
            }
            if (a.Flag(SBlockFlags.HoverListChild))
            {
                var row = a.Parent;
                while (row != null && !row.Flag(SBlockFlags.HoverListRow) && row.Parent?.Kind != Kind.VList) row = row.Parent;
                if (row == null) return true;
                var parent = row.Parent;
                // A row counts as selected only when its parent is a VList with a Rows list and
                // Sel holds the row's index in it.
                var selected = parent is { Kind: Kind.VList, Rows: { } prv } && parent.Sel.Contains(prv.IndexOf(row));
                // Showing the block needs any one of: the row is hovered, the row is selected, or
                // the mouse is inside the block itself.
                if (!IsHover(row) && !selected && !a.Box.Contains(_mouse)) return true;
            }
        }
        return false;
    }

    private void DrawDecor(DrawingContext dc, SBlock b)
    {
        // A decoration is drawn only when its field is present and its value shares no bits with
        // None.
        if (b.Has(SFields.Glow) && (b.U32(SFields.Glow) & None) == 0)
        {
            var glow = C(b.U32(SFields.Glow));
            // Three outlines, outermost first: step 3 is pushed out 3u with width 6u and alpha 13
            // (40/3), and step 1 is pushed out 1u with width 2u and alpha 40.
            for (int step = 3; step >= 1; step--)
                dc.DrawRoundedRectangle(null, new Pen(B(WithA(glow, (byte)(40 / step))), 2 * step * _u), Inset(b.Box, -step * _u), 8d * _u, 8d * _u);
        }
        // The edge is a 3u bar on the left side, inset 4u top and bottom, and never shorter than
        // 2u.
        if (b.Has(SFields.Edge) && (b.U32(SFields.Edge) & None) == 0)
            dc.DrawRoundedRectangle(B(C(b.U32(SFields.Edge))), null, R(b.Box.X, b.Box.Y + 4d * _u, 3d * _u, Math.Max(b.Box.Height - 8d * _u, 2d * _u)), 1.5 * _u, 1.5 * _u);
    }

    private double? FracW(SBlock k, double inner)
    {
        // Null means the width is not fractional, or the available width is infinite or NaN, so
        // the caller must size the block some other way.
        if (!k.Has(SFields.FracWidth) || !double.IsFinite(inner)) return null;
        var w = inner * k.F(SFields.FracWidth, 0d);
        var min = k.F(SFields.MinW, 0d) * _u;
        var max = k.F(SFields.MaxW, 0d) * _u;
        if (max > 0d) w = Math.Min(w, max);
        // The minimum is applied after the maximum, so it wins on a conflict. With inner 400,
        // fraction 0.5, MaxW 150 and MinW 180 at _u = 1: 200, then 150, then 180.
        return Math.Max(w, min);
    }

    private void DrawFlat(DrawingContext dc, SBlock b)
    {
        var fill = Ucol(b, SFields.BgRgb);
        var active = Ucol(b, SFields.BorderRgb);
        // The hover color replaces the fill only while not _waiting and while the block is
        // hovered.
        if (b.Has(SFields.HoverBg) && !_waiting && IsHover(b) && Ucol(b, SFields.HoverBg) is { } hover) fill = hover;
        if (fill == null && active == null) return;
        Brush brush = null;
        if (fill != null)
        {
            var c = fill.Value;
            // Opacity overrides only the fill's alpha; the border keeps its own color.
            if (b.Has(SFields.Opacity)) c = WithA(c, (byte)b.U(SFields.Opacity, 0));
            if (Ucol(b, SFields.Gradient) is { } stop)
            {
                // Angle 0 gives a left-to-right gradient from the fill color to the Gradient
                // color.
                var lg = new LinearGradientBrush(c, stop, 0d);
                lg.Freeze();
                brush = lg;
            }
            else brush = B(c);
        }
        Pen pen = null;
        if (active != null)
        {
            var c = active.Value;
            pen = new Pen(B(c), Math.Max(_u, 1d));
            pen.Freeze();
        }
        var radius = b.F(SFields.Radius) * _u;
        // Insetting by half the pen width keeps the whole stroke inside Box.
        Rect inner = pen != null ? Inset(b.Box, pen.Thickness / 2d) : b.Box;
        if (radius > 0d) dc.DrawRoundedRectangle(brush, pen, inner, radius, radius);
        else dc.DrawRectangle(brush, pen, inner);
    }

    private bool DrawGradPanel(DrawingContext dc, SBlock b, Color bg, Pen pen, double radius)
    {
        // Returning false lets the caller fall back to its own background when there is no usable
        // Gradient color.
        if (!b.Has(SFields.Gradient) || (b.U32(SFields.Gradient) & None) != 0) return false;
        var glow = C(b.U32(SFields.Gradient));
        // With GradPulse, the middle stop swings between 0 and 1 along a sine of Now/4000;
        // otherwise it sits at the center.
        var amt = b.Flag(SBlockFlags.GradPulse)
            ? 0.5 + 0.5 * Math.Sin(Now / 4000d)
            : 0.5;
        // Runs diagonally from top-left to bottom-right, with bg at both ends and a 75% mix toward
        // the glow color at amt.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop(bg, 0d));
        brush.GradientStops.Add(new GradientStop(Mix(bg, glow, 0.75), amt));
        brush.GradientStops.Add(new GradientStop(bg, 1d));
        brush.Freeze();
        dc.DrawRoundedRectangle(brush, pen, b.Box, radius, radius);
        return true;
    }

    private Size NaturalV2(SBlock b, double inner, double fixH)
    {
        var a = SU;
        switch (b.Kind)
        {
            case Kind.InputBar:
            {
                // LineCount defaults to 3 and is raised to at least 1. A multi-line bar is 0.6 SU
                // plus one FieldLineH per line; a single-line bar is 1.8 SU tall.
                var lines = b.Flag(SBlockFlags.MultiLine) ? Math.Max(b.U(SFields.LineCount, 3), 1) : 1;
                return new Size(16d * a, b.Flag(SBlockFlags.MultiLine) ? (0.6d * a) + lines * FieldLineH() : 1.8d * a);
            }
            case Kind.VList:
                // An infinite available width falls back to StatH SU. A positive fixH overrides
                // the default height of 8 SU for lists and 12 SU for viewers.
                return new Size(double.IsInfinity(inner) ? StatH * a : inner, fixH > 0 ? fixH : 8d * a);
            case Kind.Viewer:
                return new Size(double.IsInfinity(inner) ? StatH * a : inner, fixH > 0 ? fixH : 12d * a);
            case Kind.Chip:
                return ChipSize(b);
            default:
                // Other kinds report a zero size here.
                return default;
        }
    }

    private Size ChipSize(SBlock b)
    {
        var a = SU;
        var h = 1.35 * a;
        var w = 0.9 * a;
        var label = b.S(SFields.Label);
        // The icon adds 1 SU, plus a 0.3 SU gap only when a label or tag follows. With SU 10, an
        // icon and a 40-wide label give 9 + 13 + 40 = 62.
        if (b.Has(SFields.Icon) || b.Has(SFields.AssetName)) w += a + (label.Length > 0 || b.Has(SFields.Tag) ? 0.3 * a : 0d);
        if (label.Length > 0) w += TextW(label, UiBold, SmallSize);
        // The 0.35 SU gap before the tag matches the advance that DrawChip adds after the label.
        if (b.Has(SFields.Tag)) w += TextW(b.U(SFields.Tag, 0).ToString(), UiBold, SmallSize) + (label.Length > 0 ? 0.35 * a : 0d);
        if (b.Flag(SBlockFlags.Dismiss)) w += 1d * a;
        return new Size(w, h);
    }

    private void ArrangeVList(SceneTree s, SBlock v, Rect view, Rect clip)
    {
        // Rows can be sparse: VTotal may exceed Rows.Count, and indices with no bound block get
        // placeholder heights.
        v.Rows ??= new List<SBlock>();
        var total = VTotal(v);
        // RowHeight is a multiple of SU and defaults to 1.6.
        var rowStart = v.Has(SFields.RowHeight) ? v.F(SFields.RowHeight, 0d) : 1.6;
        var rh = rowStart * SU;
        var width = view.Width - 10 * _u;
        // A width change of more than 0.25 forces every bound row to be measured again.
        var rebind = Math.Abs(v.RowsW - width) > 0.25;

        while (v.RowH.Count < total) v.RowH.Add(rh);
        // Drops stale heights when the total shrinks, so RowH always has exactly total entries.
        if (v.RowH.Count > total) v.RowH.RemoveRange(total, v.RowH.Count - total);
        for (int i = 0; i < total; i++)
        {
            var bound = i < v.Rows.Count ? v.Rows[i] : null;
            if (bound == null) v.RowH[i] = rh;
            else if (rebind || bound.MGen != _sceneGen) v.RowH[i] = bound.Flag(SBlockFlags.DividerRow) ? 1.7 * SU : SMeasure(bound, width).Height;
        }
        v.RowsW = width;
        v.RowY.Clear();
        var at = 0d;
        // Prefix sums: heights 16, 16 and 20 give RowY 0, 16, 32 and a content height of 52.
        for (int i = 0; i < total; i++) { v.RowY.Add(at); at += v.RowH[i]; }

        // Follow-end sticks to the bottom; otherwise the anchored row keeps its place.
        var old = v.Scroll;
        // With 52 units of content in a 40-unit view, ScrollMax is 12.
        v.ScrollMax = Math.Max(at - view.Height, 0d);
        v.View = view.Height;
        if (v.Flag(SBlockFlags.FollowEnd) && v.AtEnd) v.Scroll = v.ScrollMax;
        else if (v.AnchorRow >= 0 && v.AnchorRow < total) v.Scroll = v.RowY[v.AnchorRow] - v.AnchorOff;
        v.Scroll = Math.Clamp(v.Scroll, 0d, v.ScrollMax);
        ScrollPosApply(v);
        // Being within 1 unit of the bottom counts as at the end and clears the new-row counter.
        v.AtEnd = v.Scroll >= v.ScrollMax - 1d;
        if (v.AtEnd) v.NewCount = 0;
        // Any real scroll movement over 0.5 restarts the SeenAt timing and re-arms SeenSent.
        if (Math.Abs(old - v.Scroll) > 0.5) { v.SeenAt = DateTime.UtcNow; v.SeenSent = false; }

        // Pixel-round the shared scroll offset so rows land on device pixels.
        var off = Math.Round((view.Y - v.Scroll) * _dpi) / _dpi;
        var inner = Rect.Intersect(clip, view);
        var first = -1; var probeF = -1; var probeL = -1;
        for (int i = 0; i < total; i++)
        {
            var y = off + v.RowY[i];
            // Rows more than 200u outside the view are skipped; those within that margin are still
            // arranged so they are ready when scrolled in.
            if (y + v.RowH[i] < view.Y - 200d * _u || y > view.Bottom + 200d * _u) continue;
            // The anchor is the first row that actually overlaps the view. Its AnchorOff is
            // negative when its top is scrolled above the view.
            if (y + v.RowH[i] > view.Y && y < view.Bottom && first < 0) { first = i; v.AnchorOff = v.RowY[i] - v.Scroll; }
            var row = i < v.Rows.Count ? v.Rows[i] : null;
            if (row == null)
            {
                // probeF and probeL bracket the unbound rows inside the arranged margin.
                if (probeF < 0) probeF = i;
                probeL = i;
            }
            else SArrange(s, row, R(view.X, y, width, v.RowH[i]), inner.IsEmpty ? Rect.Empty : inner, v.Off);
        }
        v.AnchorRow = first;
        // Keeps the cursor inside the row range; with zero rows it becomes -1.
        v.SelCur = Math.Min(v.SelCur, total - 1);
        if (probeF >= 0 && v.Id != 0)
        {
            int from = Math.Max(probeF - 16, 0);
            // Pads 16 rows on each side and spans at least 64 rows, capped at the last row. With
            // probeF 100, probeL 110 and total 500: from 84, to 147.
            int to = Math.Min(Math.Max(probeL + 16, from + 63), total - 1);
            // A request repeats only when the range changes or after more than 5 seconds.
            if ((from, to) != v.Asked || (DateTime.UtcNow - v.AskedAt).TotalSeconds > 5d)
            {
                v.Asked = (from, to); v.AskedAt = DateTime.UtcNow;
                Reply($"Rows;id={v.Id};from={from};to={to}");
            }
        }
        // Asks for older content when scrolled into the top quarter of a view height, at most once
        // per 2 seconds.
        if (v.Flag(SBlockFlags.OlderOnReveal) && v.Id != 0 && v.Scroll < view.Height * 0.25)
        {
            if ((DateTime.UtcNow - v.OlderAt).TotalSeconds > 2d)
            {
                v.OlderAt = DateTime.UtcNow;
                Reply($"Older;id={v.Id}");
            }
        }
        // DrawVList clips to and measures against this rectangle.
        v.Inner = view;
    }

    private void ScrollToBlock(SceneTree s, SBlock b, bool center, bool flash)
    {
        var cur = b;
        while (cur != null && (cur.Parent == null || cur.Parent.Kind != Kind.VList)) cur = cur.Parent;
        if (cur?.Parent is { Kind: Kind.VList, Rows: { } rows })
        {
            var ri = rows.IndexOf(cur);
            if (ri >= 0 && ri < cur.Parent.RowY.Count)
            {
                // Centering subtracts half the leftover space: RowY 200, View 100 and RowH 20 give
                // a scroll of 160, clamped to the valid range.
                cur.Parent.Scroll = Math.Clamp(cur.Parent.RowY[ri] - (center ? (cur.Parent.View - cur.Parent.RowH[ri]) / 2d : 0d), 0d, cur.Parent.ScrollMax);
                // Clearing the anchor stops the next ArrangeVList from replacing this scroll with
                // the anchored position. Recomputing AtEnd stops FollowEnd from snapping back to
                // the bottom.
                cur.Parent.AnchorRow = -1;
                cur.Parent.AtEnd = cur.Parent.Scroll >= cur.Parent.ScrollMax - 1d;
                _sceneArr++;
            }
        }
        else SceneIntoView(s, b);
        // The flash is animation kind 3, drawn by AnimAfter as a rising and falling accent fill.
        if (flash) StartAnim(b, 3, 1300);
        Redraw();
    }

    private void DrawV2(DrawingContext dc, SceneTree s, SBlock b, Rect clip)
    {
        switch (b.Kind)
        {
            case Kind.InputBar: DrawInput(dc, s, b); break;
            case Kind.VList: DrawVList(dc, s, b, clip); break;
            case Kind.Chip: DrawChip(dc, b); break;
            case Kind.Viewer: DrawViewer(dc, s, b); break;
        }
    }

    private void DrawVList(DrawingContext dc, SceneTree s, SBlock v, Rect clip)
    {
        // Uses the Inner rectangle stored by ArrangeVList, so drawing depends on a prior arrange.
        var vis = Rect.Intersect(clip, v.Inner);
        if (!vis.IsEmpty && v.Rows != null)
        {
            dc.PushClip(new RectangleGeometry(vis));
            for (int i = 0; i < v.Rows.Count; i++)
            {
                var row = v.Rows[i];
                if (row == null || row.Pass != s.Pass) continue;
                var sel = v.Sel.Contains(i);
                // Hover highlighting is on only when RowHover is greater than 0.
                var hover = v.U(SFields.RowHover, 0) > 0 && IsHover(row);
                if (sel || hover || (i == v.SelCur && Focused(s, v)))
                {
                    // Selection wins over hover and cursor: SelBg at alpha 120, otherwise
                    // ButtonHot at alpha 60.
                    var bgc = sel ? WithA(Scol(Sc.SelBg), 120) : WithA(Scol(Sc.ButtonHot), 60);
                    dc.DrawRoundedRectangle(B(bgc), null, row.Box, 6d * _u, 6d * _u);
                }
                if (row.Flag(SBlockFlags.DividerRow)) DrawDivider(dc, row);
                else DrawBlock(dc, s, row, vis);
            }
            // Unbound rows in view are drawn as dim bars at 60% width, so the layout shows while
            // their content is requested.
            for (int i = 0; i < v.RowY.Count && i < VTotal(v); i++)
            {
                if (i < v.Rows.Count && v.Rows[i] != null) continue;
                var y = v.Inner.Y - v.Scroll + v.RowY[i];
                if (y + v.RowH[i] < vis.Y || y > vis.Bottom) continue;
                dc.DrawRoundedRectangle(B(WithA(Scol(Sc.Dim), 30)), null, R(v.Inner.X + 4d * _u, y + 4d * _u, v.Inner.Width * 0.6, Math.Max(v.RowH[i] - 8d * _u, 2d)), 4d * _u, 4d * _u);
            }
            dc.Pop();
        }
        // The scrollbar is drawn after the clip is popped, so the row clip does not cut it.
        SScrollbar(dc, v.Inner, v.Scroll, v.ScrollMax, false, s, v);
        if (v.NewCount > 0)
        {
            string t = v.S(SFields.NewPill);
            // The NewPill template replaces %d with the count: "%d more" with 3 gives "3 more". An
            // empty template gives "3 new ↓".
            t = t.Length > 0 ? t.Replace("%d", v.NewCount.ToString()) : $"{v.NewCount} new ↓";
            var ft = Text(t, UiBold, SmallSize, Scol(Sc.ButtonFg));
            var pw = ft.Width + 1.4 * SU;
            var ph = 1.5 * SU;
            // The pill is centered horizontally, 0.6 SU above the list's bottom edge.
            var pr = R(v.Inner.X + (v.Inner.Width - pw) / 2, v.Inner.Bottom - ph - 0.6 * SU, pw, ph);
            dc.DrawRoundedRectangle(B(Scol(Sc.Accent)), null, pr, ph / 2d, ph / 2d);
            // The pill text is drawn black; ft, made with ButtonFg, serves only for measuring and
            // centering.
            dc.DrawText(Text(t, UiBold, SmallSize, Colors.Black), new Point(pr.X + 0.7 * SU, MidY(ft, UiBold, SmallSize, pr.Y, pr.Height)));
            // Hits is replaced only while the pill shows, with the pill registered under id -2.
            v.Hits.Clear();
            v.Hits.Add((pr, -2));
        }
    }

    private void DrawDivider(DrawingContext dc, SBlock row)
    {
        var box = row.Box;
        var label = row.S(SFields.Label);
        var accent = Ucol(row, SFields.FgRgb) ?? Scol(Sc.Accent);
        var y = box.Y + box.Height / 2d;
        var h = Math.Max(1d * _u, 1d);
        if (label.Length == 0)
        {
            // Without a label, one line at alpha 160 crosses the full row at its vertical middle.
            dc.DrawRectangle(B(WithA(accent, 160)), null, R(box.X, y, box.Width, h));
            return;
        }
        var ft = Text(label, UiBold, SmallSize, accent);
        var padW = ft.Width + 1.2 * SU;
        // A gap of label width plus 1.2 SU is centered. The side lines are clamped to zero width
        // when the label is wider than the row.
        var lx = box.X + (box.Width - padW) / 2;
        dc.DrawRectangle(B(WithA(accent, 140)), null, R(box.X, y, Math.Max(lx - box.X, 0d), h));
        dc.DrawRectangle(B(WithA(accent, 140)), null, R(lx + padW, y, Math.Max(box.Right - lx - padW, 0d), h));
        // The label starts 0.6 SU into the gap, which is half of its padding.
        dc.DrawText(ft, new Point(lx + 0.6 * SU, MidY(ft, UiBold, SmallSize, box.Y, box.Height)));
    }

    private void DrawChip(DrawingContext dc, SBlock b)
    {
        var box = b.Box;
        var a = SU;
        var h = box.Height;
        var sel = b.Flag(SBlockFlags.Selected);
        // The default fill mixes 35% accent into the panel color for a selected chip, and 8% text
        // color otherwise.
        var fill = Ucol(b, SFields.BgRgb) ?? (sel ? Mix(Scol(Sc.Panel), Scol(Sc.Accent), 0.35) : Mix(Scol(Sc.Panel), Scol(Sc.Text), 0.08));
        var fore = Ucol(b, SFields.FgRgb) ?? (sel ? Scol(Sc.Text) : RoleColor(b, Scol(Sc.Text)));
        var pen = new Pen(B(sel ? Scol(Sc.Accent) : WithA(Scol(Sc.Border), 160)), (sel ? 1.3 : 1.0) * _u);
        pen.Freeze();
        // Only chips with a nonzero Id or a dismiss cross brighten on hover.
        var hot = IsHover(b) && (b.Id != 0 || b.Flag(SBlockFlags.Dismiss));
        // A radius of half the height gives the pill shape.
        dc.DrawRoundedRectangle(B(hot ? Mix(fill, Scol(Sc.Text), 0.12) : fill), pen, box, h / 2d, h / 2d);
        double xx = box.X + 0.45 * a;
        // An asset image takes precedence over Icon. Both advance by 1.3 SU, matching ChipSize.
        if (Asset(b) is { } img)
        {
            DrawFitted(dc, img, img.PixelWidth, img.PixelHeight, R(xx, box.Y + (h - 1d * a) / 2, 1d * a, 1d * a), 0, true);
            xx += 1d * a + 0.3 * a;
        }
        else if (b.Has(SFields.Icon))
        {
            DrawIcon(dc, b.U(SFields.Icon), fore, R(xx, box.Y + (h - 1d * a) / 2, 1d * a, 1d * a));
            xx += 1d * a + 0.3 * a;
        }
        var label = b.S(SFields.Label);
        if (label.Length > 0)
        {
            var ft = Text(label, UiBold, SmallSize, fore);
            dc.DrawText(ft, new Point(xx, MidY(ft, UiBold, SmallSize, box.Y, h)));
            xx += ft.Width + 0.35 * a;
        }
        if (b.Has(SFields.Tag))
        {
            var ft = Text(b.U(SFields.Tag, 0).ToString(), UiBold, SmallSize, fore);
            dc.DrawText(ft, new Point(xx, MidY(ft, UiBold, SmallSize, box.Y, h)));
        }
        if (b.Flag(SBlockFlags.Dismiss))
        {
            // The cross is centered 0.6 SU from the right edge, with arms reaching 0.22 SU each
            // way.
            var cx = box.Right - 0.6 * a;
            var cy = box.Y + h / 2d;
            var m = 0.22 * a;
            var xp = new Pen(B(fore), 1.3 * _u) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            xp.Freeze();
            dc.DrawLine(xp, new Point(cx - m, cy - m), new Point(cx + m, cy + m));
            dc.DrawLine(xp, new Point(cx - m, cy + m), new Point(cx + m, cy - m));
        }
    }

    private void DrawViewer(DrawingContext dc, SceneTree s, SBlock b)
    {
        var y = b.Inner;
        var bmp = Asset(b);
        // Without a bitmap of positive width, the scroll state is left untouched and nothing is
        // drawn.
        if (bmp == null || bmp.PixelWidth <= 0) return;
        double iw = bmp.PixelWidth;
        double ih = bmp.PixelHeight;
        var sx = ViewerScale(b, y, iw, ih);
        // The drawn size is the pixel size times the viewer scale times _u.
        var dw = iw * sx * _u;
        var dh = ih * sx * _u;
        // An image narrower than the area is centered; a wider one starts at its left edge. Both
        // positions are rounded to device pixels.
        var dx = Math.Round((y.X + Math.Max((y.Width - dw) / 2, 0d)) * _dpi) / _dpi;
        // ViewerFromTop aligns the image to the top; otherwise a shorter image is centered
        // vertically.
        var dy = Math.Round((b.Flag(SBlockFlags.ViewerFromTop) ? y.Y : y.Y + Math.Max((y.Height - dh) / 2, 0d)) * _dpi) / _dpi;
        // Only vertical overflow scrolls; a wider image is clipped at the right.
        b.ScrollMax = Math.Max(dh - y.Height, 0d);
        b.View = y.Height;
        b.Scroll = Math.Clamp(b.Scroll, 0d, b.ScrollMax);
        ScrollPosApply(b);
        dc.PushClip(new RectangleGeometry(y));
        // The last argument is true only when sx is below 1, that is, when the image is shrunk.
        b.PicRect = DrawFitted(dc, bmp, iw, ih, R(dx, dy - b.Scroll, dw, dh), 2, sx < 1d);
        dc.Pop();
        SScrollbar(dc, y, b.Scroll, b.ScrollMax, false, s, b);
    }

    /// Splits text on |NN color codes: 00-15 set the foreground (00 restores the default),
    /// 16-23 set the background (16 clears it); the codes themselves become dim runs.
    private List<(int Off, int Len, Color Fg, Color? Bg)> PipeRuns(string v, Color def)
    {
        var runs = new List<(int, int, Color, Color?)>();
        var fg = def;
        Color? bg = null;
        var start = 0;
        for (int i = 0; i < v.Length; i++)
        {
            // A code needs '|' followed by two digits; "|5" at the end or "|ab" stays ordinary
            // text.
            if (v[i] != '|' || i + 2 >= v.Length || !char.IsDigit(v[i + 1]) || !char.IsDigit(v[i + 2])) continue;
            if (i > start) runs.Add((start, i - start, fg, bg));
            // The three code characters become a run of their own in dim color.
            runs.Add((i, 3, WithA(Scol(Sc.Dim), 150), null));
            var code = (v[i + 1] - '0') * 10 + (v[i + 2] - '0');
            // "a|04b" yields (0,1,def), (1,3,dim) and (4,1,PipeFg[4]). Codes 24 to 99 still form
            // dim runs but change no color.
            if (code < 16) fg = code == 0 ? def : C(PipeFg[code]);
            else if (code < 24) bg = code == 16 ? null : C(PipeFg[code - 16]);
            i += 2;
            // Steps past both digits so the next run begins after the code.
            start = i + 1;
        }
        // Text after the last code keeps the colors in effect at that point.
        if (start < v.Length) runs.Add((start, v.Length - start, fg, bg));
        return runs;
    }

    /// <summary>
    /// Counts encoded UTF-8 bytes, not chars: "é" gives 2.
    /// </summary>
    private static int Utf8Len(string v) => Encoding.UTF8.GetByteCount(v);
}
