using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    #region   PLACES — WHERE EACH GADGET SITS

    /// <summary>
    /// Ends a gadget drag at p. Returns false when no drag was under way or the pointer never
    /// moved; that case only redraws and no place changes.
    /// </summary>
    bool GadgetDragEnd(Point p)
    {
        if (_gDrag is not { } dr) return false;
        _gDrag = null;
        SurfaceRelease();
        _surface.Cursor = Cursor.Default;
        if (!dr.Moved) { Redraw(); return false; }

        var pl = PlaceOf(dr.Tag);
        double w = base.Bounds.Width, h = base.Bounds.Height;
        var area = IsEmpty(_gArea) ? R(0, 0, w, h) : _gArea;
        var box = dr.Box;
        var hdr = HeaderRect(w, h);

        if (dr.FromHeader)
        {
            // Sized: a floating box keeps its size as a share of the area, a docked one
            // its share of the height of the boxes in its column
            if (pl.Dock == 2) { pl.W = box.Width / area.Width; pl.H = box.Height / area.Height; }
            else
            {
                // Docked boxes with no entry in _gPlace count as dock 0, the same default Redock
                // uses, so the share here matches what the column lays out.
                double oth = WidgetBoxes().Where(w => !w.Strip && (_gPlace.TryGetValue(w.Name, out var q) ? q.Dock : 0) == pl.Dock)
                                          .Sum(w => w.Box.Height);
                // The new height is taken as a share of the column's total and clamped to
                // 0.15–0.9, so one box can neither vanish nor fill the column. Max(oth, 1) keeps
                // an empty column from dividing by zero. For example, a 120 px box in a 400 px
                // column gives 0.3.
                pl.H = Math.Clamp(box.Height / Math.Max(oth, 1), 0.15, 0.9);
            }
            GadgetMovedSay(dr.Tag);
        }
        else
        {
            double cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
            // tw is the width of the snap zone at each end of the header, as a percentage of the
            // header width. For example, a 1000 px header with width 22 gives a 220 px zone.
            double tw = hdr.Width * (_wire?.Width ?? _wx?.Width ?? 22) / 100;
            byte dock = 2;
            // A drop snaps to a dock only when its centre lies in the header band, or up to 20
            // units below it. The right zone is tested first, so if the two zones overlap, right
            // wins.
            if (!IsEmpty(hdr) && cy >= hdr.Y && cy <= hdr.Bottom + 20 * _u)
            {
                if (cx >= hdr.Right - tw) dock = 0;
                else if (cx <= hdr.X + tw) dock = 1;
            }
            if (dock == 2)
            {
                pl.Dock = 2; pl.X = Math.Clamp((box.X - area.X) / area.Width, 0, 1); pl.Y = Math.Clamp((box.Y - area.Y) / area.Height, 0, 1);
                // A box that had no floating size yet takes its current size, so it keeps its look
                // once it floats.
                if (pl.W <= 0 || pl.H <= 0) { pl.W = box.Width / area.Width; pl.H = box.Height / area.Height; }
                GadgetMovedSay(dr.Tag);
            }
            else Redock(dr.Tag, dock, cy);
        }
        Redraw();
        return true;
    }

    // Into the column at dock, among the boxes already there by their y, and say so
    void Redock(string name, byte dock, double y)
    {
        var pl = PlaceOf(name);
        var others = WidgetBoxes().Where(w => w.Name != name && (_gPlace.TryGetValue(w.Name, out var q) ? q.Dock : 0) == dock)
                                  .OrderBy(w => w.Box.Y).Select(w => (w.Name, w.Box)).ToList();
        // put counts the boxes whose middle lies above y. Callers from the menu pass y = 0, which
        // puts the box first in the column.
        int put = others.Count(o => o.Box.Y + o.Box.Height / 2 < y);
        var order = others.Select(o => o.Name).ToList();
        order.Insert(Math.Min(put, order.Count), name);
        // A new edge drops the old size
        if (pl.Dock != dock) pl.W = pl.H = 0;
        pl.Dock = dock;
        for (int i = 0; i < order.Count; i++)
        {
            var q = PlaceOf(order[i]);
            // Only boxes whose dock or order actually changed are reported, plus the moved box
            // itself, which is always reported.
            if (q.Dock != dock || q.Order != i || order[i] == name)
            {
                q.Dock = dock; q.Order = i;
                GadgetMovedSay(order[i]);
            }
        }
    }

    void GadgetMovedSay(string name)
    {
        var l = PlaceOf(name);
        // Order is clamped to 0 or more for the host. Numbers use the invariant format, so a
        // decimal comma never breaks the ';'-separated fields.
        string msg = "GadgetMoved;g=" + name + ";dock=" + l.Dock + ";order=" + Math.Max(l.Order, 0) +
            ";x=" + l.X.ToString("0.000", Inv) + ";y=" + l.Y.ToString("0.000", Inv) +
            ";w=" + l.W.ToString("0.000", Inv) + ";h=" + l.H.ToString("0.000", Inv) +
            ";collapsed=" + (l.Collapsed ? "1" : "0");
        if (IsUp) Send?.Invoke(msg);
        // While the host isn't up, a later move of the same gadget replaces the earlier one
        else { _gMovedLater.RemoveAll(m => m.StartsWith("GadgetMoved;g=" + name + ";", StringComparison.Ordinal)); _gMovedLater.Add(msg); }
        TrayUpdate();
    }

    void GadgetMovesFlush()
    {
        foreach (var m in _gMovedLater) Send?.Invoke(m);
        _gMovedLater.Clear();
    }

    #endregion
    #region   INPUT — THE HEADER, THE GRIP, THE EDGE

    bool WidgetClick(Point p)
    {
        // The title buttons first, since they sit on the strips and the boxes
        if (WidgetButtonAt(p) is var hit && hit != null)
        {
            if (hit.Value.Button == 0) { _gClosed.Add(hit.Value.Name); Reply("WidgetOff;w=" + hit.Value.Name); }
            else if (hit.Value.Button == 1) { if (!_gWide.Remove(hit.Value.Name)) _gWide.Add(hit.Value.Name); }
            else if (hit.Value.Button == 2) { PlaceOf(hit.Value.Name).Collapsed = !Collapsed(hit.Value.Name); GadgetMovedSay(hit.Value.Name); }
            _widgetBtnHot = null;
            // Setting this to -1 forces the strip layout to be worked out again on the next draw,
            // since the button may have changed which boxes are shown.
            _wireLaidW = -1;
            _surface.Cursor = Cursor.Default; Redraw(); return true;
        }
        // A collapsed gadget's pill expands it; a click on a header strip is taken and goes no further
        if (PillAt(p) is { } pn) { PlaceOf(pn).Collapsed = false; GadgetMovedSay(pn); _surface.Cursor = Cursor.Default; Redraw(); return true; }
        if (_gStrips.Any(s => s.Box.Contains(p))) return true;
        if (!IsEmpty(_wxBox) && _wxBox.Contains(p))
        {
            if (!_waiting && _complete) { _waiting = true; Reply("Widget;w=weather"); Redraw(); }
            return true;
        }
        // An open gadget: the click goes to its scene when it lands on something there, and a field it
        // focuses takes the keys; else a clickable gadget tells the host
        var gd = GadgetAt(p);
        if (gd == null) { _gFocus = null; return false; }
        // The click goes into the scene only when it hits a live element, a hand cursor spot or a
        // pane. Otherwise a gadget with flag 4 asks the host, once per pending reply.
        if (gd.Tree is { } go && (SceneHit(go, p) is { Off: false } || InGadget(gd, () => SceneHandAt(go, p) || PaneAt(go, p) != null)))
        {
            InGadget(gd, () => SceneClick(p));
            // Focus moves to the gadget only when the focused element's kind is one of these; any
            // other click leaves the earlier focus as it was.
            _gFocus = SceneFocused(go) is { Kind: 5 or 21 or 24 or 26 or 27 or 35 } ? gd : _gFocus;
        }
        else if ((gd.Flags & 4) != 0 && !_waiting && _complete)
        { _waiting = true; Reply("Widget;w=" + gd.Name); }
        Redraw(); return true;
    }

    // Right-click: the menu for whichever box, strip or pill is under the pointer, with the items its flags allow
    bool WidgetRightClick(Point p)
    {
        foreach (var (name, box, flags, fromHeader) in WidgetBoxes()
            .Concat(_gPills.Select(x => (x.Name, x.Box, WidgetFlags(x.Name), true))))
            if (TitleBand(box, fromHeader).Contains(p) || (fromHeader && box.Contains(p)))
        {
            var m = new ContextMenu();
            var pl = PlaceOf(name);
            if ((flags & 8) != 0)
                Add(pl.Collapsed ? "_Expand" : "_Collapse", true, () => { pl.Collapsed = !pl.Collapsed; GadgetMovedSay(name); });
            if ((flags & 32) != 0)
                Add("Reset _Size", pl.H > 0 || (pl.Dock == 2 && pl.W > 0), () =>
                { if (pl.Dock == 2) { pl.W = 0; pl.H = 0; } else pl.H = 0; GadgetMovedSay(name); });
            if ((flags & 16) != 0)
            {
                Add("Dock _Right", pl.Dock != 0, () => Redock(name, 0, 0));
                Add("Dock _Left", pl.Dock != 1, () => Redock(name, 1, 0));
                Add("_Float", pl.Dock != 2, () => { pl.Dock = 2; pl.X = 0.94; pl.Y = 0.35; GadgetMovedSay(name); });
                // The tray item is offered only to gadgets that carry flag 128.
                if (_gadgets.Values.Any(w => w.Name == name && (w.Flags & 128) != 0))
                    Add("Move to the _Tray", pl.Dock != 3, () => { pl.Dock = 3; GadgetMovedSay(name); });
            }
            if ((flags & 1) != 0)
                Add("_Hide", true, () => { _gClosed.Add(name); Reply("WidgetOff;w=" + name); Redraw(); });
            // The separator goes in only when gadget items came before it, so Reset Layout never
            // sits under a bare separator.
            if (m.Items.Count > 0) m.Items.Add(new Separator());
            Add("Reset _Layout", true, GadgetReset);
            m.Open(_surface);
            return true;

            void Add(string h, bool on, Action go)
            { if (on) { var i = new MenuItem { Header = h }; i.Click += (_, _) => go(); m.Items.Add(i); } }
        }
        return false;
    }

    void GadgetReset()
    {
        _gPlace.Clear();
        foreach (var (k, v) in _gBoard) _gPlace[k] = v.Copy();       // back to the board's placements
        _gWide.Clear();
        // Moves banked before the reset no longer count
        _gMovedLater.Clear();
        if (IsUp) Send?.Invoke("GadgetReset"); else _gMovedLater.Add("GadgetReset");
        TrayUpdate();
    }

    bool GadgetWheel(double delta)
    {
        var gd = GadgetAt(_mouse);
        if (gd == null) return false;
        if (gd.Tree is { } t)
        {
            InGadget(gd, () => { WheelIn(t, delta); });
            // A wheel step bumps the scene generation so cached scene layout is rebuilt.
            _sceneGen++;
            Redraw();
        }
        return true;
    }

    bool GadgetKey(Key key, KeyModifiers mods)
    {
        var gd = _gFocus;
        // Focus is dropped if the gadget has been removed since it was focused, so keys never
        // reach a stale scene.
        if (gd?.Tree is not { } t || !_gadgets.ContainsValue(gd)) { _gFocus = null; return false; }
        // Escape lets go of the gadget unless a popup of its own is open
        if (key == Key.Escape && t.Pops.Count == 0) { _gFocus = null; Redraw(); return true; }
        InGadget(gd, () => SceneKey(key, mods));
        Redraw(); return true;
    }

    bool GadgetText(string text)
    {
        var gd = _gFocus;
        if (gd?.Tree == null || !_gadgets.ContainsValue(gd)) return false;
        InGadget(gd, () => { SceneText(text); });
        Redraw(); return true;
    }

    // Runs f with the gadget's scene standing in for the paper's own, then puts the paper's state back
    T InGadget<T>(SGadget g, Func<T> f)
    {
        // Every field a scene call can touch is saved first and restored in finally, so a throwing
        // gadget handler still leaves the menu's own scene, scale and waiting state intact.
        var (scene, isScene, waiting, pressed, tag, scale, complete) = (_scene, _isScene, _waiting, _scenePressed, _gTag, _sScale, _complete);
        // Inside a gadget the menu's pending-reply gate is cleared and the scene is marked
        // complete, so the gadget's scene takes input even while the menu itself waits on the
        // host.
        _scene = g.Tree; _isScene = true; _waiting = false; _gTag = g.Name; _sScale = GadgetScale; _complete = true;
        try { return f(); }
        finally { (_scene, _isScene, _waiting, _scenePressed, _gTag, _sScale, _complete) = (scene, isScene, waiting, pressed, tag, scale, complete); }
    }

    void InGadget(SGadget g, Action f) => InGadget(g, () => { f(); return 0; });

    #endregion
    #region   GADGETS — FRAME, HEADER STRIPS, SIZES

    // Renders every ready gadget into its box, then the header strips, the pills and the drop outline.
    // A gadget that fails to draw is taken down rather than the backdrop.
    void DrawGadgets(DrawingContext dc)
    {
        List<int>? dead = null;
        foreach (var gd in _gadgets.Values)
            if (gd.Ready && !IsEmpty(gd.Box))
            {
                // A gadget that throws while drawing is gathered up and removed after the loop,
                // since removing entries from _gadgets while enumerating it would throw.
                try { DrawGadget(dc, gd, gd.Box, true); }
                catch (Exception) { (dead ??= new()).Add(gd.Slot); }
            }
        if (dead != null)
            foreach (int s in dead) _gadgets.Remove(s);
        foreach (var (nm, box) in _gStrips) DrawStrip(dc, nm, box);
        foreach (var (nm, box) in _gPills) DrawPill(dc, nm, box);
        if (_gDrag is { } d && d.Moved)                      // the dashed outline of the box where it'd go
        {
            var cv = Mcol(Mc.Accent); var pen = new Pen(B(WithA(cv, 220)), 2 * _u) { DashStyle = DashStyle.Dash };
            dc.DrawRectangle(B(WithA(cv, 30)), pen, d.Box, 8 * _u, 8 * _u);
        }
    }

    // The three colours of a gadget's frame — background, border, title — from its own scene, else the news or weather strip's, else the menu's
    (Color Bg, Color Border, Color Title) FrameColors(string name)
    {
        var g = _gadgets.Values.FirstOrDefault(x => x.Name == name)?.Tree;
        if (g != null) return (C(g.Colors[1]), C(g.Colors[2]), C(g.Colors[3]));
        if (name == "news" && _wire != null) return (Wcol(Wc.Bg), Wcol(Wc.Border), Wcol(Wc.Title));
        if (name == "weather" && _wx != null) return (Xw(Wc.Bg), Xw(Wc.Border), Xw(Wc.Title));
        return (Mcol(Mc.MenuBg), Mcol(Mc.MenuBorder), Mcol(Mc.PanelTitle));
    }

    string TitleOf(string name) => _gadgets.Values.FirstOrDefault(g => g.Name == name)?.Title is { Length: > 0 } t ? t
        : name == "news" ? _wire?.Title ?? "News" : name == "weather" ? _wx?.Title ?? "Weather" : name;

    // A title at (x, y), centred vertically, pulsing toward the accent when it flashes, with a count badge after it;
    // on the border it gets a patch of background behind it. Returns the x past it.
    double DrawGTitle(DrawingContext dc, string name, Color bg, Color tc, double x, double y, bool onBorder)
    {
        var got = _gState.TryGetValue(name, out var st);
        var (msgs, tag2, flash) = got ? st : default;
        var tcol = flash ? Mix(tc, Mcol(Mc.Accent), 0.5 + 0.5 * Math.Sin(Now / 1000.0 * 5)) : tc;
        var tf = Text(TitleOf(name).ToUpperInvariant(), UiBold, 12, tcol);
        double aw = 0; FormattedText? bf = null;
        // The badge shows 999+ above 999. aw reserves its width so that the patch of background on
        // the border covers the badge too.
        if (msgs > 0) { bf = Text(msgs > 999 ? "999+" : msgs.ToString(), UiBold, WireTagSize, Colors.Black); aw = bf.Width + 10 * _u + 6 * _u; }
        if (onBorder && _st.Border > 0)
            dc.DrawRectangle(B(WithA(bg, WireA)), null, R(x - 6 * _u, y - 2 * _u, tf.Width + aw + 12 * _u, 4 * _u));
        dc.DrawText(tf, new Point(x, y - tf.Height / 2));
        x += tf.Width;
        if (bf != null)
        {
            // A tag colour carrying the None bit means no colour of its own, so the accent is
            // used.
            var c = (tag2 & None) == 0 ? C(tag2) : Mcol(Mc.Accent);
            double h = bf.Height + 2 * _u, ax = x + 6 * _u;
            dc.DrawRectangle(B(c), null, R(ax, y - h / 2, bf.Width + 10 * _u, h), h / 2, h / 2);
            dc.DrawText(bf, new Point(ax + 5 * _u, y - bf.Height / 2));
            x = ax + bf.Width + 10 * _u;
        }
        return x;
    }

    void DrawStrip(DrawingContext dc, string name, Rect box)
    {
        var (bg, brd, tc) = FrameColors(name);
        // The corner radius is capped at half the strip's height, so a thin strip does not get
        // corners larger than the strip itself.
        double r = Math.Min(_st.Radius * _u, box.Height / 2);
        var pen = _st.Border > 0 ? new Pen(B(brd), _st.Border * _u) : null;
        dc.DrawRectangle(B(WithA(bg, WireA)), pen, box, r, r);
        DrawGTitle(dc, name, bg, tc, box.X + 12 * _u, box.Y + box.Height / 2, false);
        DrawWidgetButtons(dc, box, name, WidgetFlags(name), bg, brd, tc, true);
    }

    void DrawGadget(DrawingContext dc, SGadget g, Rect box, bool buttons)
    {
        var tr = g.Tree;
        var bg = C(tr.Colors[1]);                       // the gadget's own script put them there: its background,
        var brd = C(tr.Colors[2]);                      // its border and its title — not the host's own three
        var tc = C(tr.Colors[3]);
        double r = _st.Radius * _u;
        var pen = _st.Border > 0 || _gFocus == g ? new Pen(B(_gFocus == g ? Mcol(Mc.Accent) : brd), Math.Max(_st.Border, 1) * _u) : null;
        dc.DrawRectangle(B(WithA(bg, WireA)), pen, box, r, r);
        if (g.Title.Length > 0)
            DrawGTitle(dc, g.Name, bg, tc, box.X + 14 * _u, box.Y, true);
        if (buttons)
        {
            DrawWidgetButtons(dc, box, g.Name, g.Flags, bg, brd, tc, false);
            if ((g.Flags & 32) != 0 && _gPlace.TryGetValue(g.Name, out var pl) && pl.Dock == 2)
            {
                var grip = new Pen(B(WithA(brd, 200)), Math.Max(_u, 1));
                for (int i = 1; i <= 3; i++)
                    dc.DrawLine(grip, new Point(box.Right - 4 * _u - 4 * i * _u, box.Bottom - 4 * _u), new Point(box.Right - 4 * _u, box.Bottom - 4 * _u - 4 * i * _u));
            }
        }
        double gap = 10 * _u;
        // The inner area is at least 1 unit on each side, so clipping and size reports never see a
        // zero or negative size.
        var inner = R(box.X + gap, box.Y + gap + 2 * _u, Math.Max(box.Width - 2 * gap, 1), Math.Max(box.Height - 2 * gap - 2 * _u, 1));
        using (dc.PushClip(inner))
        {
            double keep = _sScale; string? tag = _gTag;
            (_sScale, _gTag) = (GadgetScale, g.Name);
            try { DrawTree(dc, tr, inner); GadgetSizeCheck(g, inner); }
            finally { _sScale = keep; _gTag = tag; }
        }
    }

    // Per frame: when the drawing area has settled on new dimensions, send them in a GadgetSize line
    void GadgetSizeCheck(SGadget g, Rect inner)
    {
        // Nothing is sent or tracked while the host is down. SizeCur keeps its old value, so the
        // first frame after the host comes up counts as a change.
        if (!IsUp) return;
        var sz = (Math.Round(inner.Width / SU, 1), Math.Round(inner.Height / SU, 1));
        var t = DateTime.UtcNow;
        // The first size ever seen is backdated by one second, so it goes out on that same frame.
        // Later changes wait until the size has held for 300 ms, which keeps a live resize from
        // flooding the host.
        if (sz != g.SizeCur) { bool first = g.SizeCur.W < 0; g.SizeCur = sz; g.SizeAt = first ? t.AddSeconds(-1) : t; g.SizePending = true; }
        if (g.SizePending && (t - g.SizeAt).TotalMilliseconds >= 300)
        { g.SizePending = false; Send?.Invoke("GadgetSize;g=" + g.Name + ";w=" + F1(sz.Item1) + ";h=" + F1(sz.Item2)); }
    }

    #endregion
    #region   THE TRAY

    public Control Tray => _tray ??= new TrayBar(this);

    // The gadgets that go in the tray: those that ask for it while the host isn't up, and those docked there
    List<SGadget> TrayGadgets() => _gadgets.Values.Where(g => g.Ready && !_gClosed.Contains(g.Name)
        && ((g.Flags & 128) != 0 && !IsUp || (_gPlace.TryGetValue(g.Name, out var pl) && pl.Dock == 3))).ToList();

    // Show the tray bar only while it has gadgets, and close its open view when it has none
    void TrayUpdate()
    {
        if (_tray == null) return;
        bool some = TrayGadgets().Count > 0;
        _tray.IsVisible = some;
        _tray.Ticking(some);
        _tray.InvalidateMeasure(); _tray.InvalidateVisual();
        if (!some) TrayClose();
    }
    void TrayClose() => _tray?.CloseView();
    void TrayOpen(SGadget g, Rect pill) => _tray?.OpenView(g, pill);

    #endregion

    #region host API

    /// <summary>Fires with each line for the host.</summary>
    public event Action<string>? Send;

    /// <summary>Whether the host is up, so lines may go out at once.</summary>
    public bool IsUp { get; private set; }

    public event Action? Hidden;

    public event Action? UpChanged;

    /// <summary>Supplies the picture area's rectangle, if any.</summary>
    public Func<Rect?>? PictureRect { get; set; }

    /// <summary>Smooth pixel scaling; setting it rescales the header.</summary>
    public bool SmoothPixels
    {
        get => _smoothPixels;
        set { _smoothPixels = value; ScaleHeader(); }
    }
    #endregion
}
