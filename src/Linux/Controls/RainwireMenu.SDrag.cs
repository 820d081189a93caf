using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace TERMinator.Linux.Controls;

// Pointer input for a live SCENE tree (wheel, middle click, bar/divider/slider drags, cursors)
// and the drawing of the weather widget.
public sealed partial class RainwireMenu
{
    private void WheelIn(SceneTree s, double notches)
    {
        Point p = _mouse;
        bool shift = _wheelShift;
        // Wheel-up notches are positive and scroll toward the top, so the sign flips; one notch up
        // gives dy = -4.5 * SU.
        double dy = 4.5 * SU * -notches;
        SBlock? hit = null,
            same = null;
        // the topmost block under the pointer that asks for the wheel gets it reported (the nav
        // Wheel is id + Wheel;d=); a slider under the pointer steps one step each way instead
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock b = s.Order[i];
            // A block from another pass, switched off, or with the pointer outside its box or clip
            // takes no wheel.
            if (b.Pass != s.Pass || b.Off || !b.Box.Contains(p) || !b.Clip.Contains(p))
                continue;
            if ((b.U(98) & 128) != 0 && b.Id != 0)
            {
                Reply($"Wheel;id={b.Id};d={(-notches).ToString("0.##", Inv)}" + ClickWhere(b, p));
                return;
            }
            if (b.Kind == 35)
            {
                // Only the sign of notches counts, so a slider moves one step per wheel event
                // however many notches it carried.
                SliderSet(b, SliderValue(b) + Math.Sign(notches) * SliderStep(b), true);
                return;
            }
        }

        // a scrollable list under the pointer whose direction matches shift wins, else any
        // scrollable list under it, else the focused list
        for (int i = s.Order.Count - 1; i >= 0 && hit == null; i--)
        {
            SBlock b = s.Order[i];
            if (
                (b.Kind is 5 or 24 or 27 or 32)
                && b.Pass == s.Pass
                && b.ScrollMax > 0
                && b.Box.Contains(p)
                && b.Clip.Contains(p)
            )
            {
                // A kind-5 block with U(37) == 1 matches only while shift is held; every other
                // list matches only without shift. A mismatched list is kept in same as a
                // fallback.
                bool match = (b.Kind == 5 && b.U(37) == 1) == shift;
                if (match)
                    hit = b;
                else
                    same ??= b;
            }
        }

        if (hit == null)
        {
            hit =
                same
                ?? (SceneFocused(s) is { ScrollMax: > 0 } f && (f.Kind == 5 || f.Kind == 27) ? f : null);
        }

        if (hit != null)
        {
            ScrollBlock(hit, hit.Scroll + dy);
            // The wheel holds off the block's automatic scrolling for 4 seconds and clears
            // AutoEnded.
            hit.AutoHold = DateTime.UtcNow.AddSeconds(4.0);
            hit.AutoEnded = false;
        }
        else if (s.ScrollMax > 0)
        {
            // With no list to take it, the tree scrolls itself, clamped to 0..ScrollMax.
            s.Scroll = Math.Clamp(s.Scroll + dy, 0, s.ScrollMax);
            // _sceneArr is bumped whenever the tree's own scroll or a split changes.
            _sceneArr++;
        }
    }

    // One block's own scroll: kinds 24 and 32 clamp to their own ScrollMax and drop the
    // selection highlight; anything else takes the SetScroll path. Either way it repaints.
    private void ScrollBlock(SBlock b, double v)
    {
        if (b.Kind is 24 or 32)
        {
            b.Scroll = Math.Clamp(v, 0, b.ScrollMax);
            b.ShowSel = false;
        }
        else
            SetScroll(b, v);
        Redraw();
    }

    private void SceneMiddle(SceneTree s, Point p)
    {
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock b = s.Order[i];
            if (
                b.Pass == s.Pass
                && !b.Off
                && b.Id != 0
                && b.Box.Contains(p)
                && b.Clip.Contains(p)
                && !HoverHidden(b)
                && (b.U(98) & 32) != 0
            )
            {
                // a middle click reported to the page, with where it landed
                Reply($"Click;id={b.Id};n=1;btn=m" + ClickWhere(b, p));
                return;
            }
        }
    }

    // A middle-click in a live page or in a gadget: reported to the topmost block that asks for it.
    private void OnMiddle(Point p)
    {
        // Ignored while the menu is down or a dialog is open.
        if (!IsUp || _dialog != null)
            return;
        _active = true;
        if (_isScene && _scene is { } s && _complete)
        {
            SceneMiddle(s, p);
            return;
        }
        if (GadgetAt(p) is { Tree: { } tree } g)
            InGadget(g, () => SceneMiddle(tree, p));
    }

    // Back closes like Escape; forward goes to a live page as a nav key
    private void OnNav(bool forward)
    {
        if (!IsUp)
            return;
        _active = true;
        if (!forward)
        {
            // Back behaves exactly like an Escape press.
            HandleKey(Key.Escape, KeyModifiers.None);
            return;
        }
        if (_isScene && _scene is { } s && _complete && _dialog == null)
            SceneSendKeyX(s, "nav=fwd");
    }

    // Pointer-down on a live page or a gadget: true when a bar, a divider or a slider took the
    // press.
    private bool Down6(Point p)
    {
        if (!IsUp || _dialog != null)
            return false;
        if (_isScene)
        {
            if (_scene is { } s && _complete)
                return SceneDown6(s, p, null);
            return false;
        }
        return GadgetDown(p);
    }

    /// <summary>
    /// The non-short-circuit | runs both ends, so a scene grab and a gadget drag are each released.
    /// </summary>
    private bool Up6(Point p) => SceneUp6() | GadgetDragEnd(p);

    // The tree and block of a scroll-bar drag in hand, else null.
    private (SceneTree, SBlock)? _barDrag => _drag6 is { Item1: Drag6.Bar, Item2: var s, Item3: var b } ? (s, b) : null;

    // Claims a pointer-down for a scroll bar: its thumb starts a drag, its track pages.
    // Else a split divider or a slider under the press; else false, and the click goes through
    // untouched.
    private bool SceneDown6(SceneTree s, Point p, SGadget? g)
    {
        for (int i = s.Bars.Count - 1; i >= 0; i--)
        {
            SBar bar = s.Bars[i];
            if (!bar.Track.Contains(p))
                continue;
            if (bar.Thumb.Contains(p))
            {
                // the drag keeps the pointer's offset into the thumb
                _drag6 = (Drag6.Bar, s, bar.B, bar.Horiz ? p.X - bar.Thumb.X : p.Y - bar.Thumb.Y, g);
                SurfaceCapture();
            }
            else
            {
                // A track press pages by 90% of the view, or of the tree's space height when the
                // bar has no block; a view of 400 pages by 360.
                double vp = (bar.B is { View: > 0 } v ? v.View : s.Space.Height) * 0.9;
                double cur = bar.B?.Scroll ?? s.Scroll;
                bool fwdP = bar.Horiz ? p.X > bar.Thumb.Right : p.Y > bar.Thumb.Bottom;
                BarSet(s, bar.B, cur + (fwdP ? 1 : -1) * vp);
            }
            Redraw();
            return true;
        }
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock b = s.Order[i];
            if (b.Pass != s.Pass || b.Off || !b.Clip.Contains(p))
                continue;
            if (b.Kind == 33 && !IsEmpty(b.SplitBar))
            {
                // a thin divider takes a wider grip, and the drag moves the boundary
                if (Inset(b.SplitBar, -3 * _u).Contains(p))
                {
                    DateTime now = DateTime.UtcNow;
                    // A second press on the same divider within 400 ms counts as a double-press.
                    if (ReferenceEquals(_splitClicked, b) && (now - _splitClickedAt).TotalMilliseconds < 400)
                    {
                        // a double-press drops the override
                        b.SplitAt = -1;
                        _sceneArr++;
                        if (b.Id != 0)
                            Reply($"Split;id={b.Id};at={SplitShare(b).ToString("0.000", Inv)}");
                        // Clearing it stops a third press from counting as another double-press.
                        _splitClicked = null;
                        Redraw();
                        return true;
                    }
                    _splitClicked = b;
                    _splitClickedAt = now;
                    // Item4 is 0 for a split drag, so the drag follows the pointer's exact
                    // position.
                    _drag6 = (Drag6.Split, s, b, 0, g);
                    SurfaceCapture();
                    return true;
                }
            }
            if (b.Kind == 35 && b.Box.Contains(p))
            {
                // focus follows the press, arrow keys after it go here
                if (b.Id != 0)
                    s.Focus = b.Id;
                (Rect track, Rect dec, Rect inc) = SliderParts(b);
                // With flag 171 a press never starts a drag.
                if (b.Flag(171))
                {
                    // with this flag the press only steps the value through the end buttons
                    if (!IsEmpty(dec) && dec.Contains(p))
                        SliderSet(b, SliderValue(b) - SliderStep(b), true);
                    else if (!IsEmpty(inc) && inc.Contains(p))
                        SliderSet(b, SliderValue(b) + SliderStep(b), true);
                    return true;
                }
                _drag6 = (Drag6.Slider, s, b, 0, g);
                SurfaceCapture();
                // the press itself already moves the value to the pointer
                SliderFromX(b, track, p.X, false);
                return true;
            }
        }
        return false;
    }

    // Maps a pointer x on the slider's track to a value between its ends
    private void SliderFromX(SBlock b, Rect track, double x, bool final)
    {
        // A zero-width track gives the low end. Track X 100, width 200, x 150 gives f = 0.25, so
        // lo 0 and hi 100 give 25.
        double f = track.Width > 0 ? Math.Clamp((x - track.X) / track.Width, 0, 1) : 0;
        SliderSet(b, SLo(b) + f * (SHi(b) - SLo(b)), final);
    }

    // A bar's own scroll: a nested block through ScrollBlock, else the tree's own scroll
    private void BarSet(SceneTree s, SBlock? b, double v)
    {
        if (b == null)
        {
            s.Scroll = Math.Clamp(v, 0, s.ScrollMax);
            _sceneArr++;
        }
        else
            ScrollBlock(b, v);
    }

    // Drag update while the grab lasts; once the left button is no longer held it ends the grab
    private bool SceneDrag6(Point p)
    {
        if (_drag6 is not { } d)
            return false;
        // The button can be released without an up event reaching here, so the first move after
        // release closes the grab instead of dragging.
        if (!_sceneLeftHeld)
        {
            SceneUp6();
            return true;
        }
        if (d.Item5 is { } g)
            InGadget(g, drag);
        else
            drag();
        Redraw();
        return true;

        void drag()
        {
            switch (d.Item1)
            {
                case Drag6.Bar:
                    foreach (SBar bar in d.Item2.Bars)
                    {
                        if (!ReferenceEquals(bar.B, d.Item3))
                            continue;
                        double run = bar.Horiz ? bar.Track.Width - bar.Thumb.Width : bar.Track.Height - bar.Thumb.Height;
                        double at = bar.Horiz ? p.X - bar.Track.X - d.Item4 : p.Y - bar.Track.Y - d.Item4;
                        // run is zero when the thumb fills the track, and the guard keeps that
                        // from dividing by zero. Run 150 with at 75 sets half of ScrollMax.
                        if (run > 0)
                            BarSet(d.Item2, d.Item3, at / run * (d.Item3?.ScrollMax ?? d.Item2.ScrollMax));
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
    }

    // Drag end: releases the grab and sends the final value; true when a grab was in hand
    private bool SceneUp6()
    {
        if (_drag6 is not { } d)
            return false;
        // The grab is cleared before the release, so anything called from here sees no grab in
        // hand.
        _drag6 = null;
        SurfaceRelease();
        if (d.Item5 is { } g)
            InGadget(g, act);
        else
            act();
        Redraw();
        return true;

        void act()
        {
            switch (d.Item1)
            {
                case Drag6.Slider:
                    // The value is taken from the block's field 168 in thousandths, so the release
                    // resends the last value set, not the pointer's position.
                    SliderSet(d.Item3, d.Item3.I(168, 0) / 1000.0, true);
                    break;
                case Drag6.Split:
                    SplitShift(d.Item2, d.Item3, 0, final: true);
                    break;
            }
        }
    }

    // Cursor for a live page under the pointer: resize arrows over a split divider, the hand over
    // a slider or over a canvas's or chart's hit target; null when nothing there asks for one.
    private Cursor CursorAt6(SceneTree s, Point p)
    {
        if (_drag6.HasValue)
        {
            var d = _drag6.GetValueOrDefault();
            if (d.Item1 == Drag6.Split)
                return d.Item3.U(37) != 0 ? SizeNSCursor : SizeWECursor;
            return ArrowCursor;
        }
        foreach (SBar bar in s.Bars)
        {
            // Over any bar track the arrow cursor is used, ahead of the blocks under it.
            if (bar.Track.Contains(p))
                return ArrowCursor;
        }
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            SBlock b = s.Order[i];
            if (b.Pass != s.Pass || b.Off || !b.Clip.Contains(p))
                continue;
            if (b.Kind == 33 && !IsEmpty(b.SplitBar) && Inset(b.SplitBar, -3 * _u).Contains(p))
                return b.U(37) != 0 ? SizeNSCursor : SizeWECursor;
            if (!b.Box.Contains(p))
                continue;
            if (b.Kind == 35)
                return HandCursor;
            // a canvas's and a chart's own hit tables, each under its mode's own bit
            int cvF = b.U(98);
            // A canvas needs either of the low two bits and a positive tag under the pointer; a
            // chart needs bit 1 and a point index.
            if (b.Kind == 36 && (cvF & 3) != 0 && CanvasTagAt(b, p) > 0)
                return HandCursor;
            if (b.Kind == 34 && (cvF & 1) != 0 && ChartIndexAt(b, p) >= 0)
                return HandCursor;
        }
        return null;
    }

    private void OnWeather(byte[] p)
    {
        // The header starts at byte 4. Bytes o..o+4 hold kind, day, day count, colour count and
        // width; the header is 8 bytes long in all.
        int o = 4;
        // Each string has a one-byte length in front of it.
        string S() => Str(p, ref o, p[o++]);
        int days = p[o + 2],
            colors = p[o + 3];
        Weather w = new()
        {
            Kind = Math.Min((int)p[o], 11),
            Day = p[o + 1] != 0,
            Width = Math.Clamp((int)p[o + 4], 15, 50),
        };
        o += 8;
        // Every colour takes 4 bytes and is skipped over, but only the first 10 are kept, without
        // their top byte.
        for (int i = 0; i < colors; i++, o += 4)
            if (i < 10)
                w.Colors[i] = U32(p, o) & 0xFFFFFF;
        w.Title = S();
        w.Place = S();
        w.Temp = S();
        w.Cond = S();
        w.Line1 = S();
        w.Line2 = S();
        // The day list stops early when fewer than 4 bytes are left, so a short packet yields
        // fewer days.
        for (int i = 0; i < days && o + 4 <= p.Length; i++)
        {
            int k = Math.Min((int)p[o], 11),
                n = p[o + 1];
            o += 4;
            string name = S(),
                hi = S(),
                lo = S();
            // A chance of 255 (no value) is stored as -1.
            w.Days.Add(new(k, n == 255 ? -1 : n, name, hi, lo));
        }
        _wx = w;
        Redraw();
    }

    // An icon in one colour, centred in r: up to 11 the weather art, above that a few simple
    // glyphs.
    private void DrawIcon(DrawingContext dc, int icon, Color col, Rect r)
    {
        static Geometry Poly(Point[] pts)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(pts[0], true);
                for (int i = 1; i < pts.Length; i++)
                    c.LineTo(pts[i]);
                c.EndFigure(true);
            }
            return g;
        }
        double s = Math.Min(r.Width, r.Height);
        // Icons smaller than 4 pixels are not drawn.
        if (s < 4)
            return;
        var ctr = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        Point P(double x, double y) => new(ctr.X + x * s, ctr.Y + y * s);
        if (icon <= 11)
        {
            DrawWxIcon(dc, icon, true, ctr, s);
            return;
        }
        var brush = B(col);
        var pen = new Pen(
            brush,
            Math.Max(s * 0.11, 1.0),
            lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round
        );
        switch (icon)
        {
            case IcDot:
                dc.DrawEllipse(brush, null, ctr, s * 0.22, s * 0.22);
                break;
            case IcStar: // star
                var pts = new Point[10];
                for (int n = 0; n < 10; n++)
                {
                    // Ten points 36° apart, starting at the top, alternate between radius 0.48 and
                    // 0.2. The 0.04 drop centres the star in the box.
                    double a = -Math.PI / 2 + n * Math.PI / 5,
                        rr = n % 2 == 0 ? 0.48 : 0.2;
                    pts[n] = P(Math.Cos(a) * rr, Math.Sin(a) * rr + 0.04);
                }
                dc.DrawGeometry(brush, null, Poly(pts));
                break;
            case IcHeart:
                dc.DrawEllipse(brush, null, P(-0.18, -0.12), s * 0.22, s * 0.22);
                dc.DrawEllipse(brush, null, P(0.18, -0.12), s * 0.22, s * 0.22);
                dc.DrawGeometry(brush, null, Poly([P(-0.39, -0.04), P(0.39, -0.04), P(0, 0.4)]));
                break;
            case IcCheck: // ok
                dc.DrawLine(pen, P(-0.32, 0.02), P(-0.1, 0.26));
                dc.DrawLine(pen, P(-0.1, 0.26), P(0.34, -0.26));
                break;
            case IcCross: // x
                dc.DrawLine(pen, P(-0.28, -0.28), P(0.28, 0.28));
                dc.DrawLine(pen, P(-0.28, 0.28), P(0.28, -0.28));
                break;
            case IcUp:
                dc.DrawGeometry(brush, null, Poly([P(0, -0.36), P(0.36, 0.26), P(-0.36, 0.26)]));
                break;
            case IcDown:
                dc.DrawGeometry(brush, null, Poly([P(0, 0.36), P(0.36, -0.26), P(-0.36, -0.26)]));
                break;
            case IcClock: // clock
                dc.DrawEllipse(null, pen, ctr, s * 0.4, s * 0.4);
                dc.DrawLine(pen, ctr, P(0, -0.24));
                dc.DrawLine(pen, ctr, P(0.17, 0.06));
                break;
            case IcMoon:
                SunOrMoon(dc, false, ctr, s * 0.5, col);
                break;
        }
    }

    // Xw: one of the weather widget's colours by its index
    private Color Xw(Wc c) => C(_wx!.Colors[(int)c]);

    private void DrawWeather(DrawingContext dc)
    {
        if (_wx == null || IsEmpty(_wxBox))
            return;
        Weather w = _wx;
        Rect box = _wxBox;
        var bg = Xw(Wc.Bg);
        double rr = _st.Radius * _u;
        var edge =
            _st.Border > 0 ? new Pen(B(Xw(Wc.Border)), _st.Border * _u, lineJoin: PenLineJoin.Miter) : null;
        dc.DrawRectangle(B(WithA(bg, WireA)), edge, box, rr, rr);
        if (_wxHot)
            dc.DrawRectangle(B(WithA(Xw(Wc.Hover), 40)), null, box, rr, rr);
        var title = Text(w.Title.ToUpperInvariant(), UiBold, 12, Xw(Wc.Title));
        double tX = box.X + 14 * _u;
        // A patch in the background colour behind the title breaks the border line, so the title
        // sits on the edge.
        if (_st.Border > 0)
            dc.DrawRectangle(
                B(WithA(bg, WireA)),
                null,
                new(tX - 6 * _u, box.Y - 2 * _u, title.Width + 12 * _u, 4 * _u)
            );
        dc.DrawText(title, new Point(tX, box.Y - title.Height / 2));
        DrawWidgetButtons(
            dc,
            box,
            "weather",
            WidgetFlags("weather"),
            bg,
            Xw(Wc.Border),
            Xw(Wc.Title),
            false
        );
        double pad = 12 * _u;
        var con = new Rect(
            box.X + pad,
            box.Y + pad + 2 * _u,
            Math.Max(box.Width - 2 * pad, 1),
            Math.Max(box.Height - 2 * pad - 2 * _u, 1)
        );
        var pop = dc.PushClip(con);
        try
        {
            // Two columns are used only when the widget is wide and its content is over 160 units;
            // the current conditions take the left 40%.
            bool right = Wide("weather") && con.Width > 160 * _u;
            var left = right ? new Rect(con.X, con.Y, con.Width * 0.4, con.Height) : con;
            double lY = WxLine(dc, w.Place, Ui, WireTagSize, Xw(Wc.Dim), left.X, left.Y - 2 * _u, left.Width) + 2 * _u;
            var tempFt = Text(w.Temp, UiBold, 22, Xw(Wc.Text));
            double hh = Math.Max(Math.Min(tempFt.Height, left.Bottom - lY), 0),
                glyph = Math.Min(hh, 32 * _u);
            // The icon is skipped below 8 units, and the temperature then starts at the left edge.
            if (glyph >= 8 * _u)
                DrawWxIcon(dc, w.Kind, w.Day, new(left.X + glyph / 2, lY + hh / 2), glyph);
            double rX = left.X + (glyph >= 8 * _u ? glyph + 8 * _u : 0);
            dc.DrawText(tempFt, new Point(rX, lY));
            rX += tempFt.Width + 10 * _u;
            // the condition then the first line beside the temperature, centred on its height
            double cB = Text("X", Ui, WireTagSize, Avalonia.Media.Colors.White).Height;
            double cY =
                lY + Math.Max(hh - 2 * Text("X", Ui, WireTagSize, Avalonia.Media.Colors.White).Height - 2 * _u, 0) / 2;
            cY = WxLine(dc, w.Cond, UiBold, 12, Xw(Wc.Text), rX, cY, Math.Max(left.Right - rX, 10));
            WxLine(dc, w.Line1, Ui, WireTagSize, Xw(Wc.Dim), rX, cY, Math.Max(left.Right - rX, 10));
            lY += hh + 2 * _u;
            // The second line is drawn only if a full line still fits, with 1 pixel of slack.
            if (lY + cB <= left.Bottom + 1)
                lY = WxLine(
                    dc,
                    w.Line2,
                    Ui,
                    WireTagSize,
                    Xw(Wc.Dim),
                    left.X,
                    lY,
                    left.Width
                );
            Rect dayR = right
                ? new(left.Right + 12 * _u, con.Y, con.Right - left.Right - 12 * _u, con.Height)
                : new(con.X, lY + 6 * _u, con.Width, con.Bottom - lY - 6 * _u);
            // The forecast needs at least 28 by 60 units. Below that it is dropped rather than
            // crushed.
            if (w.Days.Count > 0 && dayR.Height >= 28 * _u && dayR.Width >= 60 * _u)
            {
                if (!right)
                    dc.DrawRectangle(
                        B(WithA(Xw(Wc.Border), 80)),
                        null,
                        new(dayR.X, dayR.Y - 4 * _u, dayR.Width, Math.Max(1, _u))
                    );
                // Each day column gets at least 32 units beside the conditions or 46 below them;
                // 300 units wide gives 6 columns below. At least one is always shown.
                int shown = Math.Min(w.Days.Count, Math.Max(1, (int)(dayR.Width / ((right ? 32 : 46) * _u))));
                double colW = dayR.Width / shown;
                for (int i = 0; i < shown; i++)
                {
                    var d = w.Days[i];
                    double cx = dayR.X + colW * i + colW / 2;
                    var nm = Text(d.Name, UiBold, WireTagSize, Xw(Wc.Dim));
                    dc.DrawText(nm, new Point(cx - nm.Width / 2, dayR.Y));
                    var rng = Text(d.Hi + " " + d.Lo, Ui, WireTagSize, Xw(Wc.Text));
                    // High and low are stacked when on one line they would leave under 6 units of
                    // margin in the column.
                    bool stack = rng.Width > colW - 6 * _u;
                    var hi = stack ? Text(d.Hi, UiBold, WireTagSize, Xw(Wc.Text)) : rng;
                    var lo = stack ? Text(d.Lo, Ui, WireTagSize, Xw(Wc.Dim)) : null;
                    if (stack)
                    {
                        double tw = Math.Max(hi.Width, lo!.Width),
                            th = hi.Height + lo.Height - _u;
                        double gs = Math.Min(Math.Min(colW - tw - 7 * _u, th), 20 * _u);
                        // An icon under 8 units is dropped, and its 3-unit gap goes with it.
                        if (gs < 8 * _u)
                            gs = 0;
                        double gx = cx - (gs + (gs > 0 ? 3 * _u : 0) + tw) / 2,
                            hy = dayR.Y + nm.Height + _u;
                        if (gs > 0)
                            DrawWxIcon(dc, d.Kind, true, new(gx + gs / 2, hy + th / 2), gs);
                        double htx = gx + gs + (gs > 0 ? 3 * _u : 0) + tw / 2;
                        dc.DrawText(hi, new Point(htx - hi.Width / 2, hy));
                        dc.DrawText(lo, new Point(htx - lo.Width / 2, hy + hi.Height - _u));
                    }
                    else
                    {
                        // The icon takes what height is left under the name and temperatures,
                        // capped at 60% of the column and 34 units.
                        double gl = Math.Min(Math.Min(colW * 0.6, dayR.Height - nm.Height - hi.Height - 4 * _u), 34 * _u);
                        if (gl >= 10 * _u)
                            DrawWxIcon(
                                dc,
                                d.Kind,
                                true,
                                new(cx, dayR.Y + nm.Height + gl / 2 + _u),
                                gl
                            );
                        dc.DrawText(
                            hi,
                            new Point(
                                cx - hi.Width / 2,
                                dayR.Y + nm.Height + Math.Max(gl, 0) + 2 * _u
                            )
                        );
                    }
                }
            }
        }
        finally
        {
            // The clip is popped in finally, so a failed draw cannot leave it applied to later
            // drawing.
            pop.Dispose();
        }
    }

    // One line of text, trimmed with an ellipsis to the width; returns the y below it
    private double WxLine(DrawingContext dc, string s, Typeface face, double size, Color c, double x, double y, double width)
    {
        // An empty string draws nothing and leaves y unchanged.
        if (s.Length == 0)
            return y;
        var f = Text(s, face, size, c);
        // The width is never under 10, so a tight column still shows an ellipsis.
        f.MaxTextWidth = Math.Max(width, 10);
        f.MaxLineCount = 1;
        f.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(f, new Point(x, y));
        return y + f.Height;
    }
}
