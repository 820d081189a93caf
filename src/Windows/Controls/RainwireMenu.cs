/*
 * Manages the menu's gadgets and widgets: docking and ordering them, routing clicks, wheel, keys
 * and text to them, drawing their frames, and keeping the tray in sync. Placement changes are
 * reported through Send as "GadgetMoved" lines. While IsUp is false these lines are queued per
 * gadget, and GadgetMovesFlush sends and clears that queue. Input and drawing for a gadget run
 * through InGadget or a similar save-and-restore block. These point the shared scene fields
 * (_scene, _sScale, _gTag and others) at the gadget's own tree and then put them back. Size
 * reports are debounced during drawing, and gadgets docked to 3 appear in a popup-driven tray.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    /// <summary>
    /// Outgoing protocol lines such as "GadgetMoved;...", "GadgetReset", "GadgetSize;...",
    /// "WidgetOff;..." go out through this event when a handler is attached.
    /// </summary>
    public event Action<string> Send;

    /// <summary>
    /// While false, move and reset messages are queued instead of sent, size reports are skipped,
    /// and gadgets with flag 128 are listed in the tray.
    /// </summary>
    public bool IsUp { get; private set; }

    public event Action Hidden;

    public Func<Rect?> PictureRect { get; set; }

    /// <summary>
    /// ScaleHeader runs on every assignment, even when the value is unchanged.
    /// </summary>
    public bool SmoothPixels { get => _smoothPixels; set { _smoothPixels = value; ScaleHeader(); } }

    /// <summary>
    /// Rebuilds the order of column "dock" with the widget inserted by vertical position. Widgets
    /// with no _gPlace entry count as dock 0.
    /// </summary>
    void Redock(string name, byte dock, double y)
    {
        GPlace me = PlaceOf(name);
        var col = (from w in WidgetBoxes()
                   where w.Name != name && (_gPlace.TryGetValue(w.Name, out var p) ? p.Dock : (byte)0) == dock
                   orderby w.Box.Y
                   select (w.Name, w.Box)).ToList();
        // Insertion index is the number of column members whose vertical midpoint lies above y.
        // For example, boxes at Y=0 and Y=120, both 100 high, have midpoints 50 and 170, so y=130
        // gives index 1.
        int idx = col.Count(o => o.Box.Y + o.Box.Height / 2 < y);
        var order = col.Select(o => o.Name).ToList();
        order.Insert(Math.Min(idx, order.Count), name);

        // Changing dock zeroes the stored size, the same value Reset Size writes.
        if (me.Dock != dock) me.W = me.H = 0;
        me.Dock = dock;
        for (int i = 0; i < order.Count; i++)
        {
            GPlace p = PlaceOf(order[i]);
            // Only entries whose dock or order actually changed, plus the moved widget itself, are
            // renumbered and reported. This keeps untouched neighbours silent.
            if (p.Dock != dock || p.Order != i || order[i] == name)
            {
                p.Dock = dock; p.Order = i;
                GadgetMovedSay(order[i]);
            }
        }
    }

    void GadgetMovedSay(string name)
    {
        GPlace p = PlaceOf(name);
        // Coordinates use three decimals with the Inv format provider, and a negative order is
        // sent as 0.
        string line = "GadgetMoved;g=" + name
            + ";dock=" + p.Dock + ";order=" + Math.Max(p.Order, 0)
            + ";x=" + p.X.ToString("0.000", Inv)
            + ";y=" + p.Y.ToString("0.000", Inv)
            + ";w=" + p.W.ToString("0.000", Inv)
            + ";h=" + p.H.ToString("0.000", Inv)
            + ";collapsed=" + (p.Collapsed ? 1 : 0);
        // When queuing, any older line for this gadget is dropped first, so only its latest state
        // is kept. The trailing ";" in the prefix stops "news" from matching a name like
        // "newsfeed".
        if (IsUp) Send?.Invoke(line);
        else { _gMovedLater.RemoveAll(m => m.StartsWith("GadgetMoved;g=" + name + ";", StringComparison.Ordinal)); _gMovedLater.Add(line); }
        TrayUpdate();
    }

    /// <summary>
    /// Sends queued lines in queue order, including a queued "GadgetReset", then empties the queue.
    /// </summary>
    void GadgetMovesFlush()
    {
        foreach (string m in _gMovedLater) Send?.Invoke(m);
        _gMovedLater.Clear();
    }

    /// <summary>
    /// Hit targets are tried in priority order: title buttons, collapsed pills, strips, the weather
    /// box, then a gadget body. Returns true when the click was consumed.
    /// </summary>
    bool WidgetClick(Point p)
    {
        (string Name, int Btn)? b;
        if ((b = WidgetButtonAt(p)) is { } hit)
        {
            switch (hit.Btn)
            {
                // Button 0 hides the widget and reports it, button 1 toggles the wide state
                // locally with no message, and button 2 toggles collapse and reports the move.
                case 0: _gClosed.Add(hit.Name); Reply("WidgetOff;w=" + hit.Name); break;
                case 1: if (!_gWide.Remove(hit.Name)) _gWide.Add(hit.Name); break;
                case 2: PlaceOf(hit.Name).Collapsed = !Collapsed(hit.Name); GadgetMovedSay(hit.Name); break;
            }
            _widgetBtnHot = null;
            _wireLaidW = -1;
            _surface.Cursor = null;
            Redraw();
            return true;
        }

        string pill;
        if ((pill = PillAt(p)) is not null)
        {
            PlaceOf(pill).Collapsed = false;
            GadgetMovedSay(pill);
            _surface.Cursor = null;
            Redraw();
            return true;
        }

        // Clicks on strips are consumed without any action here.
        if (_gStrips.Any(s => s.Box.Contains(p))) return true;

        if (!_wxBox.IsEmpty && _wxBox.Contains(p))
        {
            // A request is sent only when none is pending and _complete is set. Setting _waiting
            // blocks repeat requests while it stays true.
            if (!_waiting && _complete) { _waiting = true; Reply("Widget;w=weather"); Redraw(); }
            return true;
        }

        SGadget g = GadgetAt(p);
        if (g is null) { _gFocus = null; return false; }

        SceneTree tree = g.Tree;
        // A click counts as a scene hit if SceneHit finds a node that is not Off. Failing that,
        // evaluated with the gadget's own state, it counts if it lands on a hand area or a pane.
        bool sceneHit = tree is not null && ((SceneHit(tree, p) is { Off: false }) || InGadget(g, () => SceneHandAt(tree, p) || PaneAt(tree, p) is not null));
        if (sceneHit)
        {
            InGadget(g, () => SceneClick(p));
            // Focus moves to this gadget only for the listed node kinds; otherwise the previous
            // focus is kept.
            _gFocus = SceneFocused(tree) is { Kind: 5 or 21 or 24 or 26 or 27 or 35 } ? g : _gFocus;
        }
        else
        {
            // Gadgets with flag 4 send a Widget request for clicks outside their scene content.
            if ((g.Flags & 4) != 0 && !_waiting && _complete) { _waiting = true; Reply("Widget;w=" + g.Name); }
        }
        Redraw();
        return true;
    }

    /// <summary>
    /// Widget boxes are checked first, then pills, which are treated as gadgets. The first whose
    /// title band contains the point (or, for gadgets, whose whole box does) gets a context menu
    /// built from its flag bits: 8 collapse, 32 size reset, 16 docking, 1 hide.
    /// </summary>
    bool WidgetRightClick(Point p)
    {
        foreach (var (name, box, flags, isGadget) in WidgetBoxes().Concat(_gPills.Select(x => (x.Name, x.Box, WidgetFlags(x.Name), true))))
        {
            if (!(TitleBand(box, isGadget).Contains(p) || (isGadget && box.Contains(p)))) continue;

            ContextMenu menu = new();
            GPlace pl = PlaceOf(name);
            void Item(string h, bool on, Action f) { MenuItem m = new() { Header = h, IsEnabled = on }; m.Click += (_, _) => f(); menu.Items.Add(m); }

            if ((flags & 8) != 0) Item(pl.Collapsed ? "_Expand" : "_Collapse", true, () => { pl.Collapsed = !pl.Collapsed; GadgetMovedSay(name); });
            // Enabled when a height is stored, or when floating (dock 2) with a stored width.
            if ((flags & 32) != 0) Item("Reset _Size", pl.H > 0 || (pl.Dock == 2 && pl.W > 0), () => { pl.W = pl.H = 0; GadgetMovedSay(name); });
            if ((flags & 16) != 0)
            {
                Item("Dock _Right", pl.Dock != 0, () => { Redock(name, 0, box.Y); Redraw(); });
                Item("Dock _Left", pl.Dock != 1, () => { Redock(name, 1, box.Y); Redraw(); });
                Item("_Float", pl.Dock != 2, () => { Redock(name, 2, box.Y); Redraw(); });
                // Only names belonging to a live gadget may go to the tray.
                if (_gadgets.Values.Any(g => g.Name == name)) Item("Move to the _Tray", pl.Dock != 3, () => { Redock(name, 3, box.Y); Redraw(); });
            }
            if ((flags & 1) != 0) Item("_Hide", true, () => CloseWidget(name));
            // The separator is added only when some flag item precedes "Reset Layout".
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            Item("Reset _Layout", true, GadgetReset);
            menu.PlacementTarget = _surface;
            menu.IsOpen = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds placements from _gBoard through Copy and clears wide states and pending moves,
    /// since a reset supersedes them.
    /// </summary>
    void GadgetReset()
    {
        _gPlace.Clear();
        foreach ((string name, GPlace pl) in _gBoard) _gPlace[name] = pl.Copy();
        _gWide.Clear();
        _gMovedLater.Clear();
        if (IsUp) Send?.Invoke("GadgetReset");
        else _gMovedLater.Add("GadgetReset");
        TrayUpdate();
    }

    /// <summary>
    /// Goes to the gadget under the last mouse position, not the focused one. Returns true even if
    /// that gadget has no tree, so the wheel is swallowed.
    /// </summary>
    bool GadgetWheel(int delta)
    {
        SGadget g = GadgetAt(_mouse);
        if (g is null) return false;
        if (g.Tree is { } t) { InGadget(g, () => WheelIn(t, delta)); _sceneGen++; Redraw(); }
        return true;
    }

    /// <summary>
    /// Focus is dropped if the focused gadget is no longer in _gadgets, for example after
    /// DrawGadgets removed it. Escape with no open pops releases focus instead of reaching the
    /// scene.
    /// </summary>
    bool GadgetKey(Key key)
    {
        SGadget g = _gFocus;
        if (g is not { Tree: { } t } || !_gadgets.ContainsValue(g)) { _gFocus = null; return false; }
        if (key == Key.Escape && t.Pops.Count == 0) { _gFocus = null; Redraw(); return true; }
        InGadget(g, () => SceneKey(key));
        Redraw();
        return true;
    }

    bool GadgetText(string text)
    {
        SGadget g = _gFocus;
        if (g is not { Tree: not null } || !_gadgets.ContainsValue(g)) return false;
        InGadget(g, () => SceneText(text));
        Redraw();
        return true;
    }

    /// <summary>
    /// Saves the shared scene fields and points them at the gadget's tree, scale and tag, with
    /// _waiting false and _complete true, then runs f. The finally block restores every field even
    /// on exceptions, so nested calls unwind correctly. _scenePressed is only saved and restored,
    /// so changes made during f are discarded.
    /// </summary>
    T InGadget<T>(SGadget g, Func<T> f)
    {
        SceneTree ps = _scene; bool pi = _isScene, pw = _waiting; ushort pp = _scenePressed; string pt = _gTag; double psc = _sScale;
        bool pc = _complete;
        try
        {
            _scene = g.Tree; _isScene = true; _waiting = false;
            _gTag = g.Name; _sScale = GadgetScale; _complete = true;
            return f();
        }
        finally { _scene = ps; _isScene = pi; _waiting = pw; _scenePressed = pp; _gTag = pt; _sScale = psc; _complete = pc; }
    }

    void InGadget(SGadget g, Action f) => InGadget(g, () => { f(); return 0; });

    /// <summary>
    /// A gadget whose drawing throws is collected and removed after the loop, because removing from
    /// a dictionary during its foreach throws. Strips and pills are drawn over gadgets, and a
    /// dashed outline then shows a tear drag at its current rectangle.
    /// </summary>
    void DrawGadgets(DrawingContext dc)
    {
        List<int> gone = null;
        foreach (SGadget g in _gadgets.Values)
            if (g.Ready && !g.Box.IsEmpty)
                try { DrawGadget(dc, g, g.Box, true); }
                catch (Exception) { (gone ??= new()).Add(g.Slot); }
        if (gone is not null) foreach (int s in gone) _gadgets.Remove(s);
        foreach ((string n, Rect b) in _gStrips) DrawStrip(dc, n, b);
        foreach ((string n, Rect b) in _gPills) DrawPill(dc, n, b);
        if (_gDrag is { Tear: true, Cur: var cur })
        {
            Color ac = Mcol(RainwireMenu.Mc.Accent);
            Pen pen = new(B(WithA(ac, 220)), 2 * _u) { DashStyle = DashStyles.Dash };
            pen.Freeze();
            dc.DrawRoundedRectangle(B(WithA(ac, 30)), pen, cur, 8 * _u, 8 * _u);
        }
    }

    (Color Bg, Color Border, Color Title) FrameColors(string name)
    {
        // Colours come from the gadget tree's entries 1 to 3, else the news or weather palette,
        // else the menu defaults.
        SceneTree tree = _gadgets.Values.FirstOrDefault(x => x.Name == name)?.Tree;
        if (tree is not null)
            return (C(tree.Colors[1]), C(tree.Colors[2]), C(tree.Colors[3]));
        if (name == "news" && _wire is not null) return (Wcol(RainwireMenu.Wc.Bg), Wcol(RainwireMenu.Wc.Border), Wcol(RainwireMenu.Wc.Title));
        if (name == "weather" && _wx is not null) return (Wxcol(RainwireMenu.Wc.Bg), Wxcol(RainwireMenu.Wc.Border), Wxcol(RainwireMenu.Wc.Title));
        return (Mcol(RainwireMenu.Mc.MenuBg), Mcol(RainwireMenu.Mc.MenuBorder), Mcol(RainwireMenu.Mc.PanelTitle));
    }

    string TitleOf(string name)
    {
        SGadget m = _gadgets.Values.FirstOrDefault(g => g.Name == name);
        // A non-empty gadget title wins, then the news or weather title with fallbacks, then the
        // raw name.
        return m?.Title is { Length: > 0 } t ? t : name == "news" ? _wire?.Title ?? "News" : name == "weather" ? _wx?.Title ?? "Weather" : name;
    }

    /// <summary>
    /// Draws the uppercase title vertically centred on y, plus an optional count badge, and returns
    /// the x just past whatever was drawn last.
    /// </summary>
    double DrawGTitle(DrawingContext dc, string name, Color bg, Color tc, double x, double y, bool onBorder)
    {
        (uint n, uint color, bool pendx) = _gState.TryGetValue(name, out var gs) ? gs : default;
        // With pendx set, the title colour pulses between tc and the accent along a sine of Now.
        Color col = pendx ? Mix(tc, Mcol(RainwireMenu.Mc.Accent), 0.5 + 0.5 * Math.Sin(Now / 1000 * 5)) : tc;
        FormattedText t = Text(TitleOf(name).ToUpperInvariant(), UiBold, 12, col);

        double extra = 0;
        FormattedText tag = null;
        if (n > 0)
        {
            // Counts above 999 are shown as "999+".
            tag = Text(n > 999 ? "999+" : n.ToString(), UiBold, WireTagSize, Colors.Black);
            // Reserves the badge width, its 10-unit padding and 6-unit gap, matching tw and tx
            // below, for the border-cutting band.
            extra = tag.Width + 10 * _u + 6 * _u;
        }

        // On a border, a background band behind the text hides the frame line under the title.
        if (onBorder && _st.Border > 0)
            dc.DrawRectangle(B(WithA(bg, WireA)), null, R(x - 6 * _u, y - 2 * _u, t.Width + extra + 12 * _u, 4 * _u));
        dc.DrawText(t, new Point(x, y - t.Height / 2));
        x += t.Width;

        if (tag is not null)
        {
            // The stored colour is used only when (color & None) is zero; otherwise the accent is
            // used.
            Color tagBg = (color & None) == 0 ? C(color) : Mcol(RainwireMenu.Mc.Accent);
            double th = tag.Height + 2 * _u, tw = tag.Width + 10 * _u;
            double tx = x + 6 * _u;
            dc.DrawRoundedRectangle(B(tagBg), null, R(tx, y - th / 2, tw, th), th / 2, th / 2);
            dc.DrawText(tag, new Point(tx + 5 * _u, y - tag.Height / 2));
            x = tx + tw;
        }
        return x;
    }

    void DrawStrip(DrawingContext dc, string name, Rect box)
    {
        (Color bg, Color border, Color tc) = FrameColors(name);
        // Radius is capped at half the height so short strips get fully round ends.
        double r = Math.Min(_st.Radius * _u, box.Height / 2);
        Pen bp = null;
        if (_st.Border > 0) { bp = new Pen(B(border), _st.Border * _u); bp.Freeze(); }
        dc.DrawRoundedRectangle(B(WithA(bg, WireA)), bp, box, r, r);
        DrawGTitle(dc, name, bg, tc, box.X + 12 * _u, box.Y + box.Height / 2, false);
        DrawWidgetButtons(dc, box, name, WidgetFlags(name), bg, border, tc, true);
    }

    void DrawGadget(DrawingContext dc, SGadget g, Rect box, bool buttons)
    {
        SceneTree tree = g.Tree;
        Color bg = C(tree.Colors[1]), border = C(tree.Colors[2]), tc = C(tree.Colors[3]);
        double r = _st.Radius * _u;
        Pen frame = null;
        // A focused gadget gets an accent frame at least 1 unit thick even when the style border
        // is 0.
        if (_st.Border > 0 || _gFocus == g)
        {
            frame = new Pen(B(_gFocus == g ? Mcol(RainwireMenu.Mc.Accent) : border), Math.Max(_st.Border, 1) * _u);
            frame.Freeze();
        }
        dc.DrawRoundedRectangle(B(WithA(bg, WireA)), frame, box, r, r);

        if (g.Title.Length > 0)
            DrawGTitle(dc, g.Name, bg, tc, box.X + MarkW * _u, box.Y, true);

        if (buttons)
        {
            DrawWidgetButtons(dc, box, g.Name, g.Flags, bg, border, tc, false);
            // Floating gadgets with flag 32 get three diagonal grip lines in the bottom-right
            // corner.
            if ((g.Flags & 32) != 0 && _gPlace.TryGetValue(g.Name, out var pl) && pl.Dock == 2)
            {
                Pen gp = new(B(WithA(border, 200)), Math.Max(_u, 1));
                gp.Freeze();
                for (int i = 1; i <= 3; i++)
                    dc.DrawLine(gp,
                        new Point(box.Right - 4 * _u - (4 * i * _u), box.Bottom - 4 * _u),
                        new Point(box.Right - 4 * _u, box.Bottom - 4 * _u - (4 * i * _u)));
            }
        }

        double pad = 10 * _u;
        // Content is inset 10 units on each side plus 2 extra at the top, with a minimum of 1.
        // With _u=1, a 200×100 box at the origin gives an inner area at (10,12) sized 180×78.
        Rect inner = R(box.X + pad, box.Y + pad + 2 * _u, Math.Max(box.Width - 2 * pad, 1), Math.Max(box.Height - 2 * pad - 2 * _u, 1));
        dc.PushClip(new RectangleGeometry(inner));
        double psc = _sScale; string pt = _gTag;
        _sScale = GadgetScale; _gTag = g.Name;
        try
        {
            DrawTree(dc, tree, inner);
            GadgetSizeCheck(g, inner);
        }
        finally { _sScale = psc; _gTag = pt; dc.Pop(); }
    }

    /// <summary>
    /// Size is measured in SU units, rounded to 0.1. A change restarts a 300 ms timer, and the size
    /// is sent once it has stayed stable that long. Because this runs only while drawing, the send
    /// happens on the first draw after the timer expires.
    /// </summary>
    void GadgetSizeCheck(SGadget g, Rect inner)
    {
        if (!IsUp) return;
        (double w, double h) cur = (Math.Round(inner.Width / SU, 1), Math.Round(inner.Height / SU, 1));
        DateTime now = DateTime.UtcNow;
        // The first measurement, marked by a negative stored width, is backdated one second so it
        // is sent on the same call.
        if (cur != g.SizeCur) { bool first = g.SizeCur.Item1 < 0; g.SizeCur = cur; g.SizeAt = first ? now.AddSeconds(-1) : now; g.SizePending = true; }
        if (g.SizePending && (now - g.SizeAt).TotalMilliseconds >= 300)
        {
            g.SizePending = false;
            Send?.Invoke("GadgetSize;g=" + g.Name + ";w=" + F1(cur.w) + ";h=" + F1(cur.h));
        }
    }

    /// <summary>
    /// The tray bar is created on first access.
    /// </summary>
    public FrameworkElement Tray => _tray ??= new TrayBar(this);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a gadget qualifies through flag 128 while not up, or by
    /// being docked to 3.
    /// </summary>
    List<SGadget> TrayGadgets() =>
        _gadgets.Values.Where(g => g.Ready && !_gClosed.Contains(g.Name)
            && ((g.Flags & 128) != 0 && !IsUp || _gPlace.TryGetValue(g.Name, out var p) && p.Dock == 3)).ToList();

    /// <summary>
    /// Hides the tray and closes its popup when no gadget qualifies.
    /// </summary>
    void TrayUpdate()
    {
        if (_tray is null) return;
        bool any = TrayGadgets().Count > 0;
        _tray.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        _tray.InvalidateMeasure(); _tray.InvalidateVisual();
        if (!any) TrayClose();
    }

    void TrayClose() { if (_trayPop is not null) _trayPop.IsOpen = false; }

    void TrayOpen(SGadget g, Rect pill)
    {
        // Clicking the pill of the gadget already shown closes the popup instead of reopening it.
        if (_trayPop is { IsOpen: true } p && p.Tag == g) { p.IsOpen = false; return; }
        TrayClose();
        TrayView view = new(this, g) { Width = 340, Height = 250 };
        // StaysOpen false closes the popup on an outside click, and HorizontalOffset lines it up
        // with the pill.
        _trayPop = new Popup { Child = view, PlacementTarget = _tray, Placement = PlacementMode.Top, StaysOpen = false,
            AllowsTransparency = true, HorizontalOffset = pill.X, Tag = g };
        _trayPop.IsOpen = true;
    }
}
