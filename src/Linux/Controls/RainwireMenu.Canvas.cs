namespace TERMinator.Linux.Controls;

/// <summary>The Slider and Canvas blocks. A worker streams vector ops into a canvas block and they are rasterized
/// here. A press or hover reports the tag of the topmost op under the pointer, because hit testing is done here
/// as well.</summary>
public sealed partial class RainwireMenu
{
    /// <summary>The room beside the track: the caption on the left, and on the right the widest value. The right
    /// side is 0 when step buttons carry the value.</summary>
    private (double Left, double Right) SliderSides(SBlock b)
    {
        double su = SU;
        var caption = b.S(73);
        // 0.6 SU of padding separates the caption from the track. The caption takes no room when
        // it is empty.
        double left = caption.Length > 0 ? TextW(caption, Ui, SSize) + 0.6 * su : 0;
        double right = b.Flag(171) ? 0
            : Math.Max(TextW(SliderText(b, SHi(b)), UiBold, SSize), TextW(SliderText(b, SLo(b)), UiBold, SSize)) + 0.6 * su;
        return (left, right);
    }

    /// <summary>The track and, with step buttons, the minus and plus buttons either side of it (otherwise empty).</summary>
    private (Avalonia.Rect Track, Avalonia.Rect Minus, Avalonia.Rect Plus) SliderParts(SBlock b)
    {
        var box = b.Box;
        var (left, right) = SliderSides(b);
        var mid = R(box.X + left, box.Y, box.Width - left - right, box.Height);
        // Without step buttons, the track is inset half an SU on each side so the dragger circle
        // is not cut off at the ends.
        if (!b.Flag(171)) return (R(mid.X + 0.5 * SU, mid.Y, mid.Width - SU, mid.Height), default, default);
        // The buttons are square, at most 1.6 SU, and centered vertically in a taller box.
        double side = Math.Min(mid.Height, 1.6 * SU);
        var minus = R(mid.X, mid.Y + (mid.Height - side) / 2, side, side);
        var plus = R(mid.Right - side, minus.Y, side, side);
        return (R(minus.Right, minus.Y, plus.X - minus.Right, side), minus, plus);
    }

    /// <summary>Snaps to the step, clamps to the range and reports the value. A final set always reports. A live
    /// slider also reports while it moves, at most once every 100 ms.</summary>
    private void SliderSet(SBlock b, double v, bool final)
    {
        double lo = SLo(b), hi = SHi(b), step = b.F(170, 0);
        // Snapping is relative to lo, so with lo=1 and step=2, v=4.2 becomes 5. Clamping comes
        // after snapping, so a hi that is not on the grid stays reachable.
        if (step > 0) v = lo + Math.Round((v - lo) / step) * step;
        v = Math.Clamp(v, lo, hi);
        b.Num = v;
        var now = DateTime.UtcNow;
        // Unchanged values are never resent, even when final. A block with id 0 or one that is
        // switched off updates locally only.
        if (b.Id != 0 && !b.Off && v != b.NumSent
            && (final || b.Flag(80) && (now - b.NumAt).TotalMilliseconds >= 100))
        {
            b.NumSent = v; b.NumAt = now;
            Reply($"Change;id={b.Id};v={v.ToString("R", Inv)}");
        }
        Redraw();
    }

    /// <summary>The declared step, else a hundredth of the range.</summary>
    private double SliderStep(SBlock b) => b.F(170, 0) > 0 ? b.F(170, 0) : (SHi(b) - SLo(b)) / 100;

    /// <summary>
    /// Keys adjust by the step and report as final. It returns false for other keys so they can be
    /// handled elsewhere.
    /// </summary>
    private bool SliderKey(SBlock b, Avalonia.Input.Key key)
    {
        double v = SliderValue(b), step = SliderStep(b);
        switch (key)
        {
            case Avalonia.Input.Key.Left:
            case Avalonia.Input.Key.Down:
                SliderSet(b, v - step, true);
                return true;
            case Avalonia.Input.Key.Up:
            case Avalonia.Input.Key.Right:
                SliderSet(b, v + step, true);
                return true;
            case Avalonia.Input.Key.PageDown:
                SliderSet(b, v - 10 * step, true);
                return true;
            case Avalonia.Input.Key.PageUp:
                SliderSet(b, v + 10 * step, true);
                return true;
            case Avalonia.Input.Key.Home:
                SliderSet(b, SLo(b), true);
                return true;
            case Avalonia.Input.Key.End:
                SliderSet(b, SHi(b), true);
                return true;
            default:
                return false;
        }
    }

    /// <summary>The caption, then either a rail with a filled track, a dragger and the value at the right end,
    /// or a field holding the value between minus and plus buttons.</summary>
    private void DrawSlider(Avalonia.Media.DrawingContext dc, SceneTree s, SBlock b)
    {
        double u = _u, su = SU;
        var box = b.Box;
        bool focused = Focused(s, b);
        double v = SliderValue(b), lo = SLo(b), hi = SHi(b);
        // When the range is empty or reversed, frac is 0 and the dragger sits at the left end.
        double frac = hi > lo ? (v - lo) / (hi - lo) : 0;
        var caption = b.S(73);
        if (caption.Length > 0)
        {
            // The caption is fitted to at most half the box width.
            var cap = Fit(caption, Ui, SSize, Ucol(b, 11) ?? Scol(Sc.Text), Math.Max(box.Width * 0.5, 1));
            dc.DrawText(cap, new Avalonia.Point(box.X, MidY(cap, Ui, SSize, box.Y, box.Height)));
        }
        var (track, minus, plus) = SliderParts(b);
        var value = Text(SliderText(b, v), UiBold, SSize, Scol(Sc.Text));
        if (b.Flag(171))
        {
            double rad = Math.Max(_st.SelRadius, 4) * u;
            var frame = new Avalonia.Media.Pen(B(focused ? Scol(Sc.Focus) : WithA(Scol(Sc.Border), 170)), (focused ? 1.5 : 1) * u);
            dc.DrawRectangle(B(Scol(Sc.FieldBg)), frame, R(minus.X, minus.Y, plus.Right - minus.X, minus.Height), rad, rad);
            foreach (var (btn, sign) in new[] { (minus, -1), (plus, 1) })
            {
                if (!b.Off && btn.Contains(_mouse))
                    dc.DrawRectangle(B(WithA(Scol(Sc.SelBg), 90)), null, Inset(btn, 2 * u), rad, rad);
                var ink = new Avalonia.Media.Pen(B(Scol(Sc.Text)), 1.6 * u) { LineCap = Avalonia.Media.PenLineCap.Round };
                double bx = btn.X + btn.Width / 2, by = btn.Y + btn.Height / 2, arm = btn.Height * 0.2;
                dc.DrawLine(ink, new Avalonia.Point(bx - arm, by), new Avalonia.Point(bx + arm, by));
                if (sign > 0) dc.DrawLine(ink, new Avalonia.Point(bx, by - arm), new Avalonia.Point(bx, by + arm));
            }
            dc.DrawText(value, new Avalonia.Point(track.X + (track.Width - value.Width) / 2, MidY(value, UiBold, SSize, track.Y, track.Height)));
            return;
        }
        double th = 0.3 * su, ty = box.Y + box.Height / 2;
        var rail = R(track.X, ty - th / 2, track.Width, th);
        dc.DrawRectangle(B(WithA(Scol(Sc.Text), 45)), null, rail, th / 2, th / 2);
        var fill = Ucol(b, 11) ?? Scol(Sc.Accent);
        dc.DrawRectangle(B(fill), null, R(rail.X, rail.Y, rail.Width * frac, th), th / 2, th / 2);
        double kx = track.X + track.Width * frac, kr = 0.45 * su;
        // Hot while it is being dragged, or while the pointer is near the dragger.
        bool hot = !b.Off && (_drag6 is { } drag && drag.Item1 == Drag6.Slider && ReferenceEquals(drag.Item3, b)
            || Inset(R(kx - kr, ty - kr, 2 * kr, 2 * kr), -3 * u).Contains(_mouse));
        if (focused)
            dc.DrawEllipse(null, new Avalonia.Media.Pen(B(WithA(Scol(Sc.Focus), 160)), 2 * u),
                new Avalonia.Point(kx, ty), kr + 3 * u, kr + 3 * u);
        dc.DrawEllipse(B(hot ? Mix(fill, Avalonia.Media.Colors.White, 0.25) : fill),
            new Avalonia.Media.Pen(B(Mix(fill, Avalonia.Media.Colors.Black, 0.3)), Math.Max(u, 1)),
            new Avalonia.Point(kx, ty), kr, kr);
        dc.DrawText(value, new Avalonia.Point(box.Right - value.Width, MidY(value, UiBold, SSize, box.Y, box.Height)));
    }

    /// <summary>The drawing's own width: the declared one when positive, else 100.</summary>
    private static double CanvasW(SBlock b) => b.Has(172) && b.F(172, 0) > 0 ? b.F(172, 0) : 100;

    /// <summary>The drawing's own height: the declared one when positive, else 100.</summary>
    private static double CanvasH(SBlock b) => b.Has(173) && b.F(173, 0) > 0 ? b.F(173, 0) : 100;

    /// <summary>A canvas update from the worker, ignored once the scene is gone.</summary>
    private void OnSceneDraw(byte[] p)
    {
        var s = _scene;
        if (s is null || !_isScene) return;   // a late update for a scene that closed out from under it
        SceneDrawInto(s, p);
    }

    /// <summary>Folds one canvas block's ops into its accumulator. A zero delta flag, or no drawing yet, starts
    /// a fresh one.</summary>
    private void SceneDrawInto(SceneTree s, byte[] p)
    {
        // The header is at least 10 bytes: the block id sits at offset 4, the delta flag at 6 and
        // the op count at 8. A short packet, an unknown id or a block that is not a Canvas is
        // dropped whole.
        if (p.Length < 10 || !s.ById.TryGetValue((ushort)U16(p, 4), out var b)
            || b.Kind != 36) return;                                             // 36: Canvas
        // A delta packet (p[6] != 0) appends to the existing ops. The first packet is always
        // treated as full.
        if (p[6] == 0 || b.Draw is null) { b.Draw = new(); b.DrawBytes = 0; }   // full: a fresh drawing
        var count = U16(p, 8);
        // Each op is framed as one opcode byte, a 16-bit payload length and the payload. The loop
        // stops at the declared count or when fewer than 3 bytes remain, whichever comes first.
        for (int o = 10, i = 0; i < count && o + 3 <= p.Length; i++)
        {
            int len = U16(p, o + 1);
            if (o + 3 + len > p.Length) break;                                  // a worker that got it wrong
            // Past the caps an op is dropped (not crashed): a misbehaving worker turns into lost
            // pixels, never into unbounded memory here.
            if (b.Draw.Count < CanvasMaxOps && b.DrawBytes + len <= CanvasMaxBytes)
            {
                b.Draw.Add((p[o], p[(o + 3)..(o + 3 + len)]));
                // The 3 framing bytes count against the byte cap along with the payload, so 10 ops
                // of 20 bytes add 230.
                b.DrawBytes += len + 3;
            }
            o += 3 + len;
        }
        // Any accepted packet invalidates the built callbacks and tag ranges, even when every op
        // in it was dropped.
        b.DrawCache = null;
        Redraw();
    }

    // ======================  rasterizing  ======================

    private static Avalonia.Media.Color? DCol(uint c) => (c & None) == 0 ? C(c) : null;

    /// <summary>Distance from a point to a segment (the stroke hit test).</summary>
    private static double SegDist(Avalonia.Point p, Avalonia.Point a, Avalonia.Point b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var t = dx * dx + dy * dy <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy), 0, 1);
        var x = a.X + t * dx - p.X; var y = a.Y + t * dy - p.Y;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>The op list as draw callbacks, built once per op set and redrawn per frame while the set stands.
    /// The tag ranges ride along (op + hit test), so a click walks the same list — what is drawn and what hits
    /// never diverge.</summary>
    private List<Action<Avalonia.Media.DrawingContext>> CanvasBuild(SBlock b)
    {
        // The cache is also rebuilt when the asset count changes, so an image op whose asset
        // arrives later gets drawn on the next build.
        if (b.DrawCache is not null && b.DrawAssets == _assets.Count) return b.DrawCache;   // the set stands
        var cmds = new List<Action<Avalonia.Media.DrawingContext>>();
        var tags = new List<(int Tag, Func<Avalonia.Point, bool> Hit)>();
        double cw = CanvasW(b), ch = CanvasH(b);
        // A tag op sets the tag for every shape that follows it until the next tag op. Tag 0 means
        // untagged, and such shapes never enter the hit list.
        int tag = 0;
        foreach (var (op, d) in b.Draw ?? new())
        {
            // Reads of the op's payload, fail-soft: a declared number that is not a number draws as 0.
            static float F(byte[] d, int at) =>
                at + 4 <= d.Length && float.IsFinite(BitConverter.ToSingle(d, at))
                    ? BitConverter.ToSingle(d, at) : 0f;
            static uint U(byte[] d, int at) => at + 4 <= d.Length ? BitConverter.ToUInt32(d, at) : None;
            Func<Avalonia.Point, bool>? hit = null;
            switch (op)
            {
                case 1 when d.Length >= 2:                                      // tag
                    tag = d[0] | d[1] << 8;
                    break;
                case 2 when d.Length >= 24:                                     // line
                    var lpen = CPen(U(d, 16), F(d, 20));
                    if (lpen is not null)
                    {
                        // The stroke's hit band is at least a hundredth of the drawing width. On a
                        // 100-wide drawing, a hairline line is still hit within 0.5 units of its
                        // axis.
                        var half = Math.Max(lpen.Thickness, cw / 100) / 2;
                        var a = new Avalonia.Point(F(d, 0), F(d, 4)); var b2 = new Avalonia.Point(F(d, 8), F(d, 12));
                        cmds.Add(dc => dc.DrawLine(lpen, a, b2));
                        hit = p => SegDist(p, a, b2) <= half;
                    }
                    break;
                case 3 when d.Length >= 32:                                     // rect
                    var rect = new Avalonia.Rect(F(d, 0), F(d, 4), Math.Max(F(d, 8), 0), Math.Max(F(d, 12), 0));
                    var radius = Math.Max(F(d, 28), 0);
                    Avalonia.Media.IBrush? rbrush = DCol(U(d, 16)) is { } rc ? B(rc) : null;
                    var rpen = CPen(U(d, 20), F(d, 24));
                    cmds.Add(dc => dc.DrawRectangle(rbrush, rpen, rect, radius, radius));
                    var rg = new Avalonia.Media.RectangleGeometry(rect, radius, radius);
                    hit = p => rg.FillContains(p);
                    break;
                case 4 when d.Length >= 28:                                     // ellipse
                    var ctr = new Avalonia.Point(F(d, 0), F(d, 4));
                    var rx = Math.Abs(F(d, 8)); var ry = Math.Abs(F(d, 12));
                    Avalonia.Media.IBrush? ebrush = DCol(U(d, 16)) is { } ec ? B(ec) : null;
                    var epen = CPen(U(d, 20), F(d, 24));
                    cmds.Add(dc => dc.DrawEllipse(ebrush, epen, ctr, rx, ry));
                    hit = p => rx > 0 && ry > 0 && Math.Pow((p.X - ctr.X) / rx, 2) + Math.Pow((p.Y - ctr.Y) / ry, 2) <= 1;
                    break;
                case 5 when d.Length >= 15:                                     // polyline / polygon
                    int n = d[13] | (d[14] << 8);
                    if (n >= 2 && 15 + n * 8 <= d.Length)
                    {
                        bool closed = d[12] != 0;
                        var geom = new Avalonia.Media.StreamGeometry();
                        using (var gc = geom.Open())
                        {
                            // A polygon is filled only when it is closed and its fill colour is
                            // not the None sentinel. The hit test still uses the fill area of the
                            // geometry.
                            gc.BeginFigure(new(F(d, 15), F(d, 19)), closed && DCol(U(d, 0)) is not null);
                            for (int k = 1; k < n; k++) gc.LineTo(new(F(d, 15 + k * 8), F(d, 19 + k * 8)));
                            gc.EndFigure(closed);
                        }
                        Avalonia.Media.IBrush? pbrush = closed && DCol(U(d, 0)) is { } pc ? B(pc) : null;
                        var ppen = CPen(U(d, 4), F(d, 8));
                        cmds.Add(dc => dc.DrawGeometry(pbrush, ppen, geom));
                        hit = p => geom.FillContains(p);
                    }
                    break;
                case 6 when d.Length >= 20:                                     // text
                    int tlen = d[18] | (d[19] << 8);
                    if (20 + tlen <= d.Length && F(d, 8) > 0 && DCol(U(d, 12)) is { } tc)
                    {
                        var ft = new Avalonia.Media.FormattedText(System.Text.Encoding.UTF8.GetString(d, 20, tlen), Inv,
                            Avalonia.Media.FlowDirection.LeftToRight, d[17] != 0 ? UiBold : Ui, F(d, 8), B(tc));
                        // The anchor is where the text STANDS: 1 centered, 2 right end.
                        var at = new Avalonia.Point(F(d, 0) - (d[16] == 1 ? ft.Width / 2 : d[16] == 2 ? ft.Width : 0), F(d, 4));
                        cmds.Add(dc => dc.DrawText(ft, at));
                        // The hit box starts at the shifted anchor, so with d[16] == 1 and a width
                        // of 40 the box spans x-20 to x+20.
                        var box = new Avalonia.Rect(at.X, F(d, 4), ft.Width, ft.Height);
                        hit = p => box.Contains(p);
                    }
                    break;
                // When the asset is unknown the op is skipped entirely, with no draw and no hit,
                // until a rebuild finds the asset.
                case 7 when d.Length >= 19 && _assets.TryGetValue(d[0] | d[1] << 8, out var img):   // image
                {
                    // Its own filtering, never inherited from whatever was drawn before it.
                    var rct = new Avalonia.Rect(F(d, 2), F(d, 6), Math.Max(F(d, 10), 0), Math.Max(F(d, 14), 0));
                    var mode = d[18] != 0 ? Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality
                                          : Avalonia.Media.Imaging.BitmapInterpolationMode.None;
                    cmds.Add(dc => { using var fc = dc.PushRenderOptions(new() { BitmapInterpolationMode = mode });
                                     dc.DrawImage(img, rct); });
                    hit = p => rct.Contains(p);
                    break;
                }
                case 8 when DCol(U(d, 0)) is { } clr:                           // clear
                    var all = new Avalonia.Rect(0, 0, cw, ch);
                    var cfill = B(clr);
                    cmds.Add(dc => dc.DrawRectangle(cfill, null, all));
                    break;
            }
            // Tags are appended in draw order, so the last entry is the topmost op.
            if (hit is not null && tag != 0) tags.Add((tag, hit));
        }
        b.DrawCache = cmds; b.DrawTags = tags; b.DrawAssets = _assets.Count;
        return cmds;
    }

    // `Aspect`: Stretch -> FillMin -> Uniform. One place, so the picture and the hit test agree.
    private (double X, double Y, double Sx, double Sy) CanvasMap(SBlock b)
    {
        var inner = b.Inner;
        double cw = CanvasW(b), ch = CanvasH(b);
        double sx = inner.Width / cw, sy = inner.Height / ch;
        switch (b.U(68, 0))
        {
            case 1: sx = sy = Math.Max(sx, sy); break;   // FillMin
            // Integer mode ignores the block size and scales by the UI unit. The drawing may
            // overflow the block, and the clip in DrawCanvas cuts it off.
            case 3: sx = sy = _u; break;                 // Integer
            case 2: break;                               // Stretch
            default: sx = sy = Math.Min(sx, sy); break;  // Uniform
        }
        // The scaled drawing is centered in the inner box. With FillMin it can be larger than the
        // box, so the offset goes negative.
        return (inner.X + (inner.Width - cw * sx) / 2, inner.Y + (inner.Height - ch * sy) / 2, sx, sy);
    }

    private void DrawCanvas(Avalonia.Media.DrawingContext dc, SBlock b)
    {
        var inner = b.Inner;
        if (inner.Width < 1 || inner.Height < 1 || b.Draw is null) return;
        var cmds = CanvasBuild(b);
        var (mx, my, sx, sy) = CanvasMap(b);
        // PicRect is recorded here for ClickWhere. Until the canvas has been drawn once, it holds
        // whatever value it had before.
        b.PicRect = R(mx, my, CanvasW(b) * sx, CanvasH(b) * sy);
        using var clip = dc.PushClip(inner);
        // Scale first, then translate, so the ops stay in the drawing's own units and the offset
        // is in screen units.
        using var place = dc.PushTransform(Avalonia.Matrix.CreateScale(sx, sy) * Avalonia.Matrix.CreateTranslation(mx, my));
        // No `Smooth` is pixel art: crisp, aliased edges; omitted = smooth.
        using var aa = !b.Has(69) || b.Flag(69) ? (Avalonia.Media.DrawingContext.PushedState?)null
            : dc.PushRenderOptions(new() { EdgeMode = Avalonia.Media.EdgeMode.Aliased });
        foreach (var c in cmds) c(dc);
    }
    private Avalonia.Point CanvasPoint(SBlock b, Avalonia.Point p)
    {
        var (mx, my, sx, sy) = CanvasMap(b);
        // The 1e-9 floor guards against division by zero when the inner box has collapsed to zero
        // size.
        return new((p.X - mx) / Math.Max(sx, 1e-9), (p.Y - my) / Math.Max(sy, 1e-9));
    }

    private int CanvasTagAt(SBlock b, Avalonia.Point p)
    {
        if (b.Kind != 36 || b.Draw is null) return 0;
        // The build must run before DrawTags is read. Otherwise a hit test before the first paint,
        // or after a new packet, would see stale or null ranges.
        CanvasBuild(b);                          // builds the tag ranges beside the ops (one walk, one fold)
        var c = CanvasPoint(b, p);
        if (b.DrawTags is null) return 0;
        for (int i = b.DrawTags.Count - 1; i >= 0; i--)   // the top op wins, the way the painter's order says
            if (b.DrawTags[i].Hit(c)) return b.DrawTags[i].Tag;
        return 0;
    }

    /// <summary>Click/Move coordinates in units: x/y/w/h place the pointer within the block. A Grid adds the
    /// cell under the pointer. A Picture or Icon adds the image pixel. A Canvas adds the drawing's own
    /// coordinates and the tag of the op under the pointer. A Chart adds the index there.</summary>
    private string ClickWhere(SBlock b, Avalonia.Point p)
    {
        double g = SU;
        var f = new System.Text.StringBuilder(
            $";x={F1((p.X - b.Box.X) / g)};y={F1((p.Y - b.Box.Y) / g)};w={F1(b.Box.Width / g)};h={F1(b.Box.Height / g)}");
        var pic = b.PicRect;
        if (b.Kind == 12 && !IsEmpty(pic) && pic.Contains(p))                  // 12: Grid
        {
            var (cols, rows) = CellDims(b);
            // Math.Min keeps a pointer on the right or bottom edge, where the fraction equals 1,
            // inside the last cell rather than one past it.
            f.Append($";col={Math.Min((int)((p.X - pic.X) / pic.Width * cols), cols - 1)};" +
                     $"row={Math.Min((int)((p.Y - pic.Y) / pic.Height * rows), rows - 1)}");
        }
        else if ((b.Kind == 11 || b.Kind == 32)                                 // 11/32: Picture, Icon
            && !IsEmpty(pic) && pic.Contains(p) && (b.Image ?? Asset(b)) is { } bmp)
        {
            int w = bmp.PixelSize.Width, h = bmp.PixelSize.Height;
            // The same edge clamp applies here: p on pic.Right maps to w-1, not w.
            f.Append($";px={Math.Min((int)((p.X - pic.X) / pic.Width * w), w - 1)};" +
                     $"py={Math.Min((int)((p.Y - pic.Y) / pic.Height * h), h - 1)}");
        }
        else if (b.Kind == 36)                                                  // 36: Canvas
        {
            // `cx`/`cy`: the drawing's own coordinates (`tag` only over a tagged op).
            var cv = CanvasPoint(b, p);
            f.Append($";cx={F1(cv.X)};cy={F1(cv.Y)}");
            int tag = CanvasTagAt(b, p);
            if (tag > 0) f.Append($";tag={tag}");
        }
        else if (b.Kind == 34)                                                  // 34: Chart
        {
            int i = ChartIndexAt(b, p);
            if (i >= 0) f.Append($";i={i}");
        }
        return f.ToString();
    }

    /// <summary>Move events for every block that asks for them (the notify bit 0x40). Only the topmost block of
    /// the current pass under the point counts (the Order is painter's order, last wins). A Move goes out when
    /// what the pointer is over changes. The block that was left gets one Move carrying out=1.</summary>
    private void MoveEvents(SceneTree s, Avalonia.Point p)
    {
        SBlock? over = null;
        for (int i = s.Order.Count - 1; i >= 0 && over is null; i--)
        {
            var b = s.Order[i];
            if (b.Pass == s.Pass && b.Id != 0 && !b.Off && (b.U(98, 0) & 0x40) != 0
                && b.Box.Contains(p) && b.Clip.Contains(p)) over = b;
        }
        // Moving to another scene clears the state without sending out=1, because the old block
        // belongs to a scene that is no longer current.
        if (_moveOn is { } prev && (!ReferenceEquals(prev.Scene, s) || !ReferenceEquals(prev.Block, over)))
        {
            if (ReferenceEquals(prev.Scene, s)) Reply($"Move;id={prev.Block.Id};out=1");   // the left one, once
            _moveOn = null; _moveKey = "";
        }
        if (over is null) return;
        _moveOn = (s, over);
        var f = ClickWhere(over, p);
        // The change key deliberately drops x/y: a Grid reports only on a cell change, and a
        // Canvas reports on tag or drawing coordinates.
        var key = over.Kind == 12 ? Part(f, "col") + "," + Part(f, "row")
                : over.Kind == 36 ? Part(f, "tag") + "," + Part(f, "cx") + "," + Part(f, "cy") : f;
        if (over.Kind == 36 && Part(f, "tag").Length > 0) key = Part(f, "tag");   // over an op, the tag alone
        // Throttled: at most one every 100 ms, and only when the key changed.
        var now = DateTime.UtcNow;
        // A new key inside the 100 ms window is dropped, not queued. If the pointer then rests,
        // that last position is never reported.
        if (key == _moveKey || (now - _moveAt).TotalMilliseconds < 100) return;
        _moveKey = key; _moveAt = now;
        Reply($"Move;id={over.Id}" + f);
    }

    private static string Part(string fields, string k)
    {
        // The leading ';' stops "x" from matching inside "cx". Every field, including the first,
        // starts with ';'.
        int i = fields.IndexOf(";" + k + "=", StringComparison.Ordinal);
        if (i < 0) return "";
        int start = i + k.Length + 2, end = fields.IndexOf(';', start);
        return end < 0 ? fields[start..] : fields[start..end];
    }
}
