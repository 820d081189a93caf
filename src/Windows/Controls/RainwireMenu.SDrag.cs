using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using GifCs = System.Windows.Input.Cursors;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu: Grid
{
    // a canvas block's records drawn once and frozen, cached on the block until the
    // number of loaded assets changes; tagged figures keep their regions for hit tests.
    private DrawingGroup CanvasBuild(SBlock b)
    {
        // The cache is reused only while the asset count is unchanged, because a picture record
        // whose asset was missing draws nothing and must be rebuilt once assets arrive.
        if (b.DrawCache != null && b.DrawAssets == _assets.Count) return b.DrawCache;
        var group = new DrawingGroup();
        var tags = new List<(int, Geometry)>();
        double bw = CanvasW(b), bh = CanvasH(b);
        using (var dc = group.Open())
        {
            // A transparent rectangle over the whole canvas fixes the drawing's bounds at 0,0 to
            // width by height, so the transform in DrawCanvas maps record space the same way
            // whatever the figures cover.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, bw, bh));
            // Figures after a tag record carry that tag until the next one; a tag of 0 leaves
            // figures out of the hit test.
            int tag = 0;
            foreach ((byte op, byte[] rec) in b.Draw ?? [])
            {
                // a short record draws nothing rather than throwing (the input contract)
                float F(int o) { if (o + 4 > rec.Length) return 0; float v = BitConverter.ToSingle(rec, o); return float.IsFinite(v) ? v : 0; }
                // A read past the record's end gives None, which the colour and pen helpers are
                // relied on to treat as no colour.
                uint U(int o) => o + 4 > rec.Length ? None : BitConverter.ToUInt32(rec, o);
                // the figure's region, kept for the tag hit test
                Geometry? region = null;
                switch (op)
                {
                    case 1: // tag: its number, read by the hit test
                        // The tag is a little-endian 16-bit number, so it ranges from 0 to 65535.
                        if (rec.Length >= 2) tag = rec[0] | rec[1] << 8;
                        break;
                    case 2: // line
                        // 24 is a byte length here; a line needs at least the four
                        // coordinates, the colour at 16 and the width at 20.
                        if (rec.Length < 24) break;
                        if (StrokePen(U(16), F(20)) is Pen lp)
                        {
                            var line = new LineGeometry(new Point(F(0), F(4)), new Point(F(8), F(12)));
                            dc.DrawGeometry(null, lp, line);
                            // The hit region is widened to at least a hundredth of the canvas
                            // width, so a hairline stays clickable; with a width of 400 that is 4
                            // units.
                            region = line.GetWidenedPathGeometry(new Pen(Brushes.Black, Math.Max(lp.Thickness, bw / 100.0)));
                        }
                        break;
                    case 3: // rectangle: x y w h fill outline corner
                        if (rec.Length < 32) break;
                        {
                            // Negative width and height are clamped to 0; the corner radius at 28
                            // is used for both axes.
                            var v = new RectangleGeometry(new Rect(F(0), F(4), Math.Max(F(8), 0), Math.Max(F(12), 0)), F(28), F(28));
                            dc.DrawGeometry(DCol(U(16)) is Color k ? B(k) : null, StrokePen(U(20), F(24)), v);
                            region = v;
                        }
                        break;
                    // Negative radii are taken as their absolute value rather than dropped.
                    case 4: // ellipse: cx cy rx ry fill outline
                        if (rec.Length < 28) break;
                        { var ve = new EllipseGeometry(new Point(F(0), F(4)), Math.Abs(F(8)), Math.Abs(F(12)));
                          dc.DrawGeometry(DCol(U(16)) is Color kc ? B(kc) : null, StrokePen(U(20), F(24)), ve); region = ve; }
                        break;
                    case 5: // polyline: fill outline closed count then xy floats
                        // Byte 12 is the closed flag, bytes 13 and 14 the point count, and the
                        // points start at 15, eight bytes each.
                        if (rec.Length < 15) break;
                        { int n = rec[13] | rec[14] << 8;
                          // At least two points are needed, and all n points must fit; for n = 3
                          // the record must be at least 39 bytes long.
                          if (n < 2 || 15 + 8 * n > rec.Length) break;
                          bool closed = rec[12] != 0;
                          var geo = new StreamGeometry();
                          // The figure is filled only when it is closed and has a fill colour,
                          // which keeps an open polyline from being painted as a shape.
                          using (var spgc = geo.Open()) { spgc.BeginFigure(new Point(F(15), F(19)), (closed) && DCol(U(0)) is not null, closed);
                              for (int i = 1; i < n; i++) spgc.LineTo(new Point(F(15 + 8 * i), F(19 + 8 * i)), true, true); }
                          // The geometry is frozen here because it is also kept as a hit region
                          // after the group is frozen.
                          geo.Freeze();
                          dc.DrawGeometry(closed && DCol(U(0)) is Color fk ? B(fk) : null, StrokePen(U(4), F(8)), geo);
                          region = closed && DCol(U(0)) is not null ? geo : geo.GetWidenedPathGeometry(new Pen(Brushes.Black, Math.Max(F(8), bw / 100.0))); }
                        break;
                    case 6: // text: x y size color align bold length text (y is the TOP)
                        if (rec.Length < 20) break;
                        { int n = rec[18] | rec[19] << 8;
                          // A size of zero or below, or text running past the record, draws
                          // nothing.
                          if (20 + n > rec.Length || F(8) <= 0) break;
                          if (DCol(U(12)) is Color tk) {
                              var ft = new FormattedText(Encoding.UTF8.GetString(rec, 20, n), Inv,
                                  FlowDirection.LeftToRight, rec[17] != 0 ? UiBold : Ui, F(8), B(tk), 1);
                              // Alignment 1 centres the text on x and 2 right-aligns it; any other
                              // value left-aligns. A 60-wide text at x 100 centred starts at 70.
                              double tx = F(0) - (rec[16] == 1 ? ft.Width / 2 : rec[16] == 2 ? ft.Width : 0);
                              dc.DrawText(ft, new Point(tx, F(4)));
                              // The region is the text's measured box, so a click anywhere in it
                              // hits, not only on the glyphs.
                              region = new RectangleGeometry(new Rect(tx, F(4), ft.Width, ft.Height)); } }
                        break;
                    case 7: // picture: asset x y w h smooth
                        // The asset number is a little-endian 16-bit value in bytes 0 and 1; an
                        // unloaded asset draws nothing until the asset count changes.
                        if (rec.Length < 19 || !_assets.TryGetValue(rec[0] | rec[1] << 8, out var img)) break;
                        { var dst = new Rect(F(2), F(6), Math.Max(F(10), 0), Math.Max(F(14), 0));
                          // The picture is wrapped in its own group so its scaling mode applies to
                          // it alone; byte 18 picks smooth or nearest-neighbour scaling.
                          var pdg_ = new DrawingGroup();
                          RenderOptions.SetBitmapScalingMode(pdg_, rec[18] != 0 ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
                          pdg_.Children.Add(new ImageDrawing(img, dst));
                          dc.DrawDrawing(pdg_);
                          region = new RectangleGeometry(dst); }
                        break;
                    case 8: // fill: color
                        // A fill paints the whole canvas but keeps no region, so it is never a tag
                        // target.
                        if (DCol(U(0)) is Color ek) dc.DrawRectangle(B(ek), null, new Rect(0, 0, bw, bh));
                        break;
                }
                // Regions are listed in drawing order; the hit test walks them backwards so the
                // topmost figure wins.
                if (region is not null && tag != 0) tags.Add((tag, region));
            }
        }
        // Edges are aliased only when flag 69 is present and off; an absent flag keeps
        // antialiasing.
        if (b.Has(69) && !b.Flag(69))
            RenderOptions.SetEdgeMode(group, EdgeMode.Aliased);
        group.Freeze(); b.DrawCache = group; b.DrawTags = tags; b.DrawAssets = _assets.Count;
        return group;
    }
    private (double, double, double, double) CanvasMap(SBlock b)
    {
        Rect c = b.Inner;
        // The two ratios scale record space to the inner box: a 200 by 100 canvas in a 400 by 400
        // box gives 2 and 4.
        double bw = CanvasW(b), bh = CanvasH(b), sx = c.Width / bw, sy = c.Height / bh;
        // 0 one ratio that fits, 1 one ratio that fills, 2 two independent ratios, 3 the UI scale
        switch (b.U(68, 0))
        {
            // Filling uses the larger ratio, so the canvas overflows one axis and DrawCanvas clips
            // it.
            case 1: sx = sy = Math.Max(sx, sy); break;
            case 3: sx = sy = _u; break;
            case 2: break;
            default: sx = sy = Math.Min(sx, sy); break;
        }
        // The scaled canvas is centred in the inner box on both axes; with a ratio of 2 above, x
        // offset 0 and y offset 100.
        return (c.X + (c.Width - bw * sx) / 2, c.Y + (c.Height - bh * sy) / 2, sx, sy);
    }
    private void DrawCanvas(DrawingContext dc, SBlock b)
    {
        Rect c = b.Inner;
        if (c.Width < 1 || c.Height < 1 || b.Draw == null) return;
        // Building first also refreshes DrawTags, which hit tests read later.
        DrawingGroup dc_ = CanvasBuild(b);
        (double cx, double cy, double sx, double sy) = CanvasMap(b);
        b.PicRect = R(cx, cy, CanvasW(b) * sx, CanvasH(b) * sy);
        // The clip is the inner box, which bounds a filling canvas that overflows it.
        dc.PushClip(new RectangleGeometry(c));
        dc.PushTransform(new MatrixTransform(sx, 0, 0, sy, cx, cy));
        dc.DrawDrawing(dc_);
        dc.Pop(); dc.Pop();
    }
    // a client point in record space.
    private Point CanvasPoint(SBlock b, Point p)
    {
        (double cx, double cy, double sx, double sy) = CanvasMap(b);
        // The ratios are floored at 1e-9 so a zero-size box never divides by zero.
        return new((p.X - cx) / Math.Max(sx, 1e-9), (p.Y - cy) / Math.Max(sy, 1e-9));
    }
    // the tag of the topmost tagged figure at a client point (0 off every one).
    private int CanvasTagAt(SBlock b, Point p)
    {
        if (b.Kind != 36 || b.Draw == null) return 0;
        // Built here as well so the tags match the current assets even before the block is drawn.
        CanvasBuild(b);
        var pt = CanvasPoint(b, p);
        if (b.DrawTags == null) return 0;
        for (int i = b.DrawTags.Count - 1; i >= 0; i--)
            if (b.DrawTags[i].Item2.FillContains(pt)) return b.DrawTags[i].Item1;
        return 0;
    }
    // a click's fields: position and size in SU units, then the cell, picture pixel,
    // canvas point and tag, or chart index under the point.
    private string ClickWhere(SBlock b, Point p)
    {
        double a = SU;
        var j = new StringBuilder($";x={F1((p.X - b.Box.X) / a)};y={F1((p.Y - b.Box.Y) / a)};w={F1(b.Box.Width / a)};h={F1(b.Box.Height / a)}");
        Rect pic = b.PicRect;
        if (b.Kind == 12 && !pic.IsEmpty && pic.Contains(p))
        {
            (int cols, int rows) = CellDims(b);
            // Columns and rows are capped at the last index, because a point on the right or
            // bottom edge would compute one past it.
            j.Append($";col={Math.Min((int)((p.X - pic.X) / pic.Width * cols), cols - 1)};row={Math.Min((int)((p.Y - pic.Y) / pic.Height * rows), rows - 1)}");
        }
        else if (b.Kind is 11 or 32 && !pic.IsEmpty && pic.Contains(p) && (b.Image ?? Asset(b)) is { } src)
            j.Append($";px={Math.Min((int)((p.X - pic.X) / pic.Width * src.PixelWidth), src.PixelWidth - 1)};py={Math.Min((int)((p.Y - pic.Y) / pic.Height * src.PixelHeight), src.PixelHeight - 1)}");
        else if (b.Kind == 36)
        {
            var cp = CanvasPoint(b, p);
            j.Append($";cx={F1(cp.X)};cy={F1(cp.Y)}");
            if (CanvasTagAt(b, p) is int tg and > 0) j.Append($";tag={tg}");
        }
        else if (b.Kind == 34 && ChartIndexAt(b, p) is int ci and >= 0) j.Append($";i={ci}");
        return j.ToString();
    }
    // a block under the pointer with flag 0x40 reports Move while the pointer crosses it
    // (only when its key changes, at most every 100 ms) and out=1 when the pointer leaves.
    private void MoveEvents(SceneTree s, Point p)
    {
        SBlock? over = null;
        for (int i = s.Order.Count - 1; i >= 0 && over == null; i--)
        {
            SBlock m = s.Order[i];
            // Only the topmost block with flag 0x40 and an id counts, and only when the pointer is
            // inside both its box and its clip.
            if (m.Pass == s.Pass && m.Id != 0 && !m.Off && (m.U(98, 0) & 0x40) != 0 && m.Box.Contains(p) && m.Clip.Contains(p)) over = m;
        }
        if (_moveOn is (var om, var ob) && (!ReferenceEquals(om, s) || !ReferenceEquals(ob, over)))
        {
            // The leave report goes only when the old block belongs to this scene; a move into
            // another scene drops the old state without sending it.
            if (ReferenceEquals(om, s)) Reply($"Move;id={ob.Id};out=1");
            _moveOn = null; _moveKey = "";
        }
        if (over == null) return;
        _moveOn = (s, over);
        string w = ClickWhere(over, p);
        // The key controls repeats: a grid reports a change of cell, a canvas a change of tag or
        // point, anything else any change in the fields.
        string key = over.Kind == 12 ? Part(w, "col") + "," + Part(w, "row") : over.Kind == 36 ? Part(w, "tag") + "," + Part(w, "cx") + "," + Part(w, "cy") : w;
        // Over a tagged canvas figure only the tag counts, so moving within one figure sends no
        // further Move.
        if (over.Kind == 36 && Part(w, "tag").Length > 0) key = Part(w, "tag");
        DateTime now = DateTime.UtcNow;
        // The 100 ms limit also drops a real key change, which then goes out on a later move once
        // the limit has passed.
        if (key == _moveKey || (now - _moveAt).TotalMilliseconds < 100) return;
        _moveKey = key; _moveAt = now;
        Reply($"Move;id={over.Id}" + w);
    }
    private static string Part(string fields, string k)
    {
        int i = fields.IndexOf(";" + k + "=", StringComparison.Ordinal);
        if (i < 0) return "";
        // The value starts after the semicolon, the name and the equals sign, hence the 2.
        int start = i + k.Length + 2, end = fields.IndexOf(';', start);
        return end < 0 ? fields[start..] : fields[start..end];
    }
    // the mouse wheel over a scene: a block may report it itself and a slider steps;
    // otherwise a scrollable block under the pointer (Shift picks the lists flagged for
    // it), the focused list or the scene itself scrolls.
    private void WheelIn(SceneTree s, int delta)
    {
        Point p = _mouse;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock m3 = s.Order[i];
            if (m3.Pass == s.Pass && !m3.Off && m3.Box.Contains(p) && m3.Clip.Contains(p))
            {
                // a block with flag 0x80 reports its wheel itself
                if ((m3.U(98, 0) & 0x80) != 0 && m3.Id != 0) { Reply($"Wheel;id={m3.Id};d={(-(delta / 120.0)).ToString("0.##", Inv)}" + ClickWhere(m3, p)); return; }
                // A slider moves one step in the wheel's direction whatever the size of delta, and
                // ends the wheel handling.
                if (m3.Kind == 35) { SliderSet(m3, SliderValue(m3) + Math.Sign(delta) * SliderStep(m3), true); return; }
            }
        }
        // One notch scrolls 4.5 SU; scrolling up gives a negative offset.
        double d = 4.5 * SU * -(delta / 120.0);
        SBlock? byFlag = null, scroller = null;
        for (int i = s.Order.Count - 1; i >= 0 && byFlag == null; i--)
        {
            SBlock m = s.Order[i];
            if ((m.Kind is 5 or 24 or 27 or 32) && m.Pass == s.Pass && m.ScrollMax > 0 && m.Box.Contains(p) && m.Clip.Contains(p))
            {
                // prefer the block that matches the Shift state; otherwise the topmost
                // scrollable block under the pointer
                if ((m.Kind == 5 && m.U(0x25, 0) == 1) == shift) byFlag = m;
                else scroller ??= m;
            }
        }
        // otherwise the focused list scrolls
        scroller = byFlag ?? scroller ?? (SceneFocused(s) is { } fo && fo.Kind is 5 or 27 && fo.ScrollMax > 0 ? fo : null);
        if (scroller != null)
        {
            ScrollBlock(scroller, scroller.Scroll + d);
            // Auto-scroll waits four seconds after a wheel scroll before resuming.
            scroller.AutoHold = DateTime.UtcNow.AddSeconds(4);
            scroller.AutoEnded = false;
        }
        else if (s.ScrollMax > 0)
        {
            s.Scroll = Math.Clamp(s.Scroll + d, 0, s.ScrollMax);
            // The counter is bumped after a scene scroll so the scene is laid out again.
            _sceneArr++;
        }
    }
    // scrolls a block: kinds 24 and 32 clamp their own offset and hide the selection,
    // every other kind goes through SetScroll.
    private void ScrollBlock(SBlock b, double v)
    {
        // 24 is compared here as a block kind, the list.
        if (b.Kind is 24 or 32) { b.Scroll = Math.Clamp(v, 0, b.ScrollMax); b.ShowSel = false; }
        else SetScroll(b, v);
        Redraw();
    }
    // a middle-button press on a block with flag 0x20 under it reports Click with btn=m.
    private void SceneMiddle(SceneTree s, Point p)
    {
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock m = s.Order[i];
            if (m.Pass != s.Pass || m.Off || m.Id == 0 || !m.Box.Contains(p) || !m.Clip.Contains(p)) continue;
            if (HoverHidden(m) || (m.U(98, 0) & 0x20) == 0) continue;
            Reply($"Click;id={m.Id};n=1;btn=m" + ClickWhere(m, p));
            return;
        }
    }
    // the middle button: the scene when one is shown, else the gadget under the pointer.
    private void OnMiddle(Point p)
    {
        if (!IsUp || _dialog != null) return;
        _active = true;
        if (_isScene && _scene != null && _complete) { SceneMiddle(_scene, p); return; }
        var g = GadgetAt(p);
        if (g?.Tree != null) InGadget(g, () => SceneMiddle(g.Tree, p));
    }
    // the navigation buttons: back presses Escape; forward sends nav=fwd to a scene.
    private void OnNav(bool forward)
    {
        if (!IsUp) return;
        _active = true;
        if (!forward)
        {
            HandleKey(Key.Escape);
            return;
        }
        if (_isScene && _scene != null && _complete && _dialog == null) SceneSendKeyX(_scene, "nav=fwd");
    }
    // a left press the drag handling takes: a scene's bars, dividers and sliders, or
    // a gadget's; true when the press is swallowed.
    private bool Down6(Point p)
    {
        if (!IsUp || _dialog != null) return false;
        if (_isScene) return _scene != null && _complete && SceneDown6(_scene, p, null);
        return GadgetDown(p);
    }
    // ends a scene drag and a gadget drag; both always run.
    private bool Up6(Point p) => SceneUp6() | GadgetDragEnd(p);
    /// <summary>
    /// Only a bar drag gives a value; split and slider drags give null.
    /// </summary>
    private (SceneTree, SBlock)? _barDrag => _drag6 is (var k, var s, var b, _, _) && k == Drag6.Bar ? (s, b) : null;
    // a press on a scroll bar (the thumb drags, the track pages), a split divider (a
    // double click resets it) or a slider.
    private bool SceneDown6(SceneTree s, Point p, SGadget? g)
    {
        for (int ib = s.Bars.Count - 1; ib >= 0; ib--)
        {
            SBar bar = s.Bars[ib];
            if (!bar.Track.Contains(p)) continue;
            // The grab offset inside the thumb is kept so the thumb does not jump to the pointer.
            if (bar.Thumb.Contains(p)) { _drag6 = (Drag6.Bar, s, bar.B!, bar.Horiz ? p.X - bar.Thumb.X : p.Y - bar.Thumb.Y, g); _surface.CaptureMouse(); }
            else
            {
                // the block's own view sets how far a track press moves
                double vw = bar.B is { View: > 0 } bb ? bb.View : s.Space.Height;
                double v = bar.B?.Scroll ?? s.Scroll;
                // a track press moves nine tenths of a view toward the press
                double px = v + ((bar.Horiz ? p.X > bar.Thumb.Right : p.Y > bar.Thumb.Bottom) ? 1 : -1) * vw * 0.9;
                BarSet(s, bar.B, px);
            }
            Redraw();
            return true;
        }
        // a SPLIT block's divider band wants a press too (before slider and pane)
        for (int i2 = s.Order.Count - 1; i2 >= 0; i2--)
        {
            SBlock sp = s.Order[i2];
            if (sp.Pass != s.Pass || sp.Off || !sp.Clip.Contains(p)) continue;
            // The divider's hit band is widened by 3 UI units on each side so a thin bar is easy
            // to grab.
            if (sp.Kind == 33 && !sp.SplitBar.IsEmpty && Inset(sp.SplitBar, -3 * _u).Contains(p))
            {
                var now2 = DateTime.UtcNow;
                // A second press on the same divider within 400 ms resets it to its default share
                // instead of starting a drag.
                if (ReferenceEquals(_splitClicked, sp) && (now2 - _splitClickedAt).TotalMilliseconds < 400)
                {
                    sp.SplitAt = -1; _sceneArr++;
                    if (sp.Id != 0) Reply($"Split;id={sp.Id};at={SplitShare(sp).ToString("0.000", Inv)}");
                    _splitClicked = null;
                    Redraw();
                    return true;
                }
                _splitClicked = sp; _splitClickedAt = now2;
                _drag6 = (Drag6.Split, s, sp, 0, g); _surface.CaptureMouse();
                return true;
            }
            if (sp.Kind == 35 && sp.Box.Contains(p))
            {
                if (sp.Id != 0) s.Focus = sp.Id;
                (Rect track, Rect minus_, Rect plus_) = SliderParts(sp);
                // With flag 0xAB only the minus and plus parts step the value; a press elsewhere
                // is swallowed without a change.
                if (sp.Flag(0xAB))
                {
                    if (minus_.Contains(p)) SliderSet(sp, SliderValue(sp) - SliderStep(sp), true);
                    else if (plus_.Contains(p)) SliderSet(sp, SliderValue(sp) + SliderStep(sp), true);
                    return true;
                }
                _drag6 = (Drag6.Slider, s, sp, 0.0, g); _surface.CaptureMouse();
                // A press on the slider moves the value at once, not as the final value, so the
                // release still reports it.
                SliderFromX(sp, track, p.X, false);
                return true;
            }
        }
        return false;
    }
    private void SliderFromX(SBlock b, Rect track, double x, bool final)
    {
        // A track with no width maps every point to the low end.
        double frac = track.Width > 0 ? Math.Clamp((x - track.X) / track.Width, 0, 1) : 0;
        SliderSet(b, SLo(b) + frac * (SHi(b) - SLo(b)), final);
    }
    // sets a bar's value: the scene's own scroll, or its block's
    private void BarSet(SceneTree s, SBlock? b, double v)
    {
        if (b == null) { s.Scroll = Math.Clamp(v, 0, s.ScrollMax); _sceneArr++; }
        else ScrollBlock(b, v);
    }
    // moves the drag in progress; a released button ends it instead.
    private bool SceneDrag6(Point p)
    {
        if (_drag6 is not { } d) return false;
        // When the release was missed, the drag ends as if released.
        if (Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed) { SceneUp6(); return true; }
        // A gadget's drag runs inside that gadget so its state is the current one.
        if (d.Item5 != null) InGadget(d.Item5, () => SceneDrag6Body(d, p));
        else SceneDrag6Body(d, p);
        Redraw();
        return true;
    }
    // ends the drag in progress and releases the mouse capture.
    private bool SceneUp6()
    {
        if (_drag6 is not { } d) return false;
        // The drag is cleared before the body runs, so a nested call cannot end it twice.
        _drag6 = null;
        if (_surface.IsMouseCaptured) _surface.ReleaseMouseCapture();
        if (d.Item5 != null) InGadget(d.Item5, () => SceneUp6Body(d));
        else SceneUp6Body(d);
        Redraw();
        return true;
    }
    // the pointer's shape over a scene: resize arrows over split dividers, a hand over
    // sliders and live canvas or chart parts, an arrow over bars and while dragging.
    private Cursor? CursorAt6(SceneTree s, Point p)
    {
        if (_drag6 is (Drag6.Split, _, var sb, _, _))
            return sb.U(0x25, 0) != 0 ? GifCs.SizeNS : GifCs.SizeWE;
        if (_drag6 != null) return GifCs.Arrow;
        foreach (SBar bar in s.Bars)
        {
            if (bar.Track.Contains(p)) return GifCs.Arrow;
        }
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock b = s.Order[i];
            if (b.Pass != s.Pass || b.Off || !b.Clip.Contains(p)) continue;
            if (b.Kind == 33 && !b.SplitBar.IsEmpty && Inset(b.SplitBar, -3 * _u).Contains(p))
                return b.U(0x25, 0) != 0 ? GifCs.SizeNS : GifCs.SizeWE;
            if (!b.Box.Contains(p)) continue;
            if (b.Kind == 35) return GifCs.Hand;           // slider: a track press works
            int fl = b.U(98, 0);
            // A canvas shows a hand only when flag bits 1 or 2 are set and the pointer is on a
            // tagged figure.
            if (b.Kind == 36 && (fl & 3) != 0 && CanvasTagAt(b, p) > 0) return GifCs.Hand;
            if (b.Kind == 34 && (fl & 1) != 0 && ChartIndexAt(b, p) >= 0) return GifCs.Hand;
        }
        return null;
    }
}
