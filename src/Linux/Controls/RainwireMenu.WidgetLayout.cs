/*
 * Computes where the menu's widgets go on each layout pass and then uses those rectangles for
 * drawing and for pointer hit-testing. The widgets are the news wire, the weather box and every
 * ready gadget. WidgetLayout must run first: it clears and refills _wireBox, _wxBox, each gadget's
 * Box, _gStrips and _gPills, and every later method reads those fields. WidgetBoxes turns them
 * into one sequence that button, grab and hover checks all walk. A press on a title band or resize
 * grip stores a drag tuple in _gDrag, GadgetDragMove updates that tuple's preview box while the
 * left button stays held, and WidgetMove defers to the drag while it lasts.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TERMinator.Linux.Controls
{
    public sealed partial class RainwireMenu
    {
        // Height of a collapsed widget strip.
        private double StripH => 24 * _u;

        // Places every open widget: docked left/right columns, floating boxes,
        // collapsed strips, and (with a status bar) pills for collapsed ones.
        private void WidgetLayout(Rect hr)
        {
            // Boxes from the previous pass are cleared first, so a widget that is closed or
            // skipped this time keeps an empty box and can no longer be hit.
            _wxBox = _wireBox = default;
            _gStrips.Clear();
            _gPills.Clear();
            foreach (var g in _gadgets.Values)
                g.Box = default;
            // In any of these full-screen modes, or before _complete, the layer stays empty
            // because everything was just cleared.
            if (!_complete || _isNews || _isPage || _isList || _isForm || _isPic || _isScene)
                return;

            // Each entry carries a name, a weight, a default order and a callback that stores its
            // box: news comes first with weight 66, weather second with weight 34, and gadgets
            // follow at 2 plus their slot.
            var entries = new List<GEntry>();
            if (_wire != null && !_gClosed.Contains("news"))
                entries.Add(new GEntry("news", 66, 0, r => _wireBox = r));
            if (_wx != null && !_gClosed.Contains("weather"))
                entries.Add(new GEntry("weather", 34, 1, r => _wxBox = r));
            foreach (var g in _gadgets.Values)
            {
                if (g.Ready && !_gClosed.Contains(g.Name))
                {
                    // The lambda writes the computed rectangle back into this gadget's Box.
                    var gg = g;
                    entries.Add(new GEntry(g.Name, g.Weight, 2 + g.Slot, r => gg.Box = r));
                }
            }
            if (entries.Count == 0)
                return;

            // With a status bar and a gadget area, collapsed widgets become pills and leave the
            // layout, so they get no strip; without one they stay and LayoutColumn or the floating
            // pass turns them into strips.
            if (_st.Status && !IsEmpty(_gArea))
            {
                StatusPills(entries.Where(e => Collapsed(e.Name)).Select(e => e.Name).ToList());
                entries = entries.Where(e => !Collapsed(e.Name)).ToList();
            }

            // Widgets with no saved placement count as dock 0, which is laid out as the right
            // column; dock 1 is the left column and dock 2 (floating) matches neither. Sorting
            // uses the saved order when it is 0 or more, else DefOrder, and ties fall back to
            // DefOrder: if weather is saved at order 0 and news has no placement, both keys are 0
            // and news still comes first.
            foreach (byte dock in new byte[] { 0, 1 })
            {
                var col = entries
                    .Where(e => (_gPlace.TryGetValue(e.Name, out var p) ? p.Dock : 0) == dock)
                    .OrderBy(e => _gPlace.TryGetValue(e.Name, out var p) && p.Order >= 0 ? p.Order : e.DefOrder)
                    .ThenBy(e => e.DefOrder)
                    .ToList();
                if (col.Count > 0 && !IsEmpty(hr))
                    LayoutColumn(hr, col, dock == 1);
            }

            // Floating widgets, placed relative to the gadget area.
            foreach (var e in entries)
            {
                // Saved X, Y, W and H are fractions of the gadget area, and a W or H of zero means
                // the default size.
                if (_gPlace.TryGetValue(e.Name, out var p) && p.Dock == 2 && !IsEmpty(_gArea))
                {
                    var area = _gArea;
                    // The Math.Min keeps the lower bound no larger than the upper one, so Clamp
                    // does not throw when the area is narrower than 110 units.
                    double w = Math.Clamp(p.W > 0 ? p.W * area.Width : 220 * _u, Math.Min(110 * _u, area.Width), area.Width);
                    double h = Math.Clamp(p.H > 0 ? p.H * area.Height : 160 * _u, Math.Min(60 * _u, area.Height), area.Height);
                    // This keeps the box inside the area: with area X 0 and width 1000, a box
                    // width of 300 and p.X 0.9, x is clamped from 900 down to 700.
                    double x = Math.Clamp(area.X + p.X * area.Width, area.X, Math.Max(area.Right - w, area.X));
                    // The top is kept 10 units below the area's top because the title band reaches
                    // 9 units above box.Y.
                    double y = Math.Clamp(area.Y + p.Y * area.Height, area.Y + 10 * _u, Math.Max(area.Bottom - h, area.Y + 10 * _u));
                    if (p.Collapsed)
                        _gStrips.Add((e.Name, R(x, y, w, StripH)));
                    else
                        e.Set(R(x, y, w, h));
                }
            }
        }

        // Status pills: collapsed widgets shown in the status strip, after the
        // title and before the right-aligned node/clock text.
        private void StatusPills(List<string> names)
        {
            if (names.Count == 0)
                return;
            // The pills sit in the band directly below the gadget area and are 8 units shorter
            // than that band, so they are inset by 4 units at top and bottom.
            double band = StatusH * _u;
            double top = _gArea.Bottom;
            double pillH = band - 8 * _u;
            // When _minutes is 65535 the minutes part is left out of the right-aligned text.
            string left = _minutes == 65535 ? "" : $" · {_minutes}m left";
            double bbsX = _gArea.Width - 12 * _u - TextW(_bbs, UiBold, 13);
            // limit is where the right-aligned node, clock and _bbs text begins, minus a 16-unit
            // margin.
            double limit = bbsX - TextW($"node {_node} · {(_clock.Length > 0 ? _clock : "--:--")}{left} · ", Ui, 13) - 16 * _u;
            // The first pill starts after the ">" mark, the title and a 24-unit gap.
            double x = 12 * _u + TextW(">", UiBold, 13) + 8 * _u + TextW(_head.Title, Ui, 13) + 24 * _u;
            foreach (var name in names)
            {
                double w = PillW(name);
                // The first pill that would cross limit ends the loop, so it and every later name
                // get no pill and, having been removed from entries, no strip either.
                if (x + w > limit)
                    return;
                _gPills.Add((name, R(x, top + (band - pillH) / 2, w, pillH)));
                x += w + 6 * _u;
            }
        }

        /// <summary>
        /// The 22 units cover 11 units of padding on each side of the label, matching DrawPill's
        /// label offset, and 24 more units are reserved for a count badge when the count is above
        /// zero.
        /// </summary>
        private double PillW(string name)
        {
            return TextW(TitleOf(name).ToUpperInvariant(), UiBold, 11) + 22 * _u
                + (_gState.TryGetValue(name, out var st) && st.Item1 > 0 ? 24 * _u : 0);
        }

        private void DrawPill(DrawingContext dc, string name, Rect box)
        {
            // In _gState, Item1 is the badge count, Item2 the badge colour and Item3 the attention
            // flag.
            var (bg, border, fg) = FrameColors(name);
            var st = _gState.TryGetValue(name, out var s) ? s : default;
            bool hot = box.Contains(_mouse);
            var accent = Mcol(Mc.Accent);
            // While Item3 is set, the border blends between its own colour and the accent with a
            // factor that swings from 0 to 1 over time; on hover it is plain accent.
            var pen = new Pen(B(st.Item3 ? Mix(border, accent, 0.5 + 0.5 * Math.Sin(Now / 1000 * 5)) : hot ? accent : border), Math.Max(_u, 1));
            // A radius of half the height gives a capsule shape.
            double radius = box.Height / 2;
            dc.DrawRectangle(B(hot ? Mix(bg, accent, 0.25) : WithA(bg, 230)), pen, box, radius, radius);
            var label = Text(TitleOf(name).ToUpperInvariant(), UiBold, 11, fg);
            dc.DrawText(label, new Point(box.X + 11 * _u, box.Y + (box.Height - label.Height) / 2));
            if (st.Item1 > 0)
            {
                var count = Text(st.Item1 > 99 ? "99+" : st.Item1.ToString(), UiBold, 10, Colors.Black);
                double bh = box.Height - 6 * _u;
                double bw = Math.Max(count.Width + 8 * _u, bh);
                double bx = box.Right - 9 * _u - bw;
                // If Item2 shares any bit with None, the accent colour is used for the badge
                // instead.
                var badge = (st.Item2 & None) == 0 ? C(st.Item2) : accent;
                dc.DrawRectangle(B(badge), null, R(bx, box.Y + 3 * _u, bw, bh), bh / 2, bh / 2);
                dc.DrawText(count, new Point(bx + (bw - count.Width) / 2, box.Y + (box.Height - count.Height) / 2));
            }
        }

        /// <summary>
        /// A miss returns the default tuple, whose Item1 is null.
        /// </summary>
        private string PillAt(Point p) => _gPills.FirstOrDefault(x => x.Item2.Contains(p)).Item1;

        // Stacks one docked column; open widgets share the remaining height
        // by fixed share or by weight, collapsed ones get a strip.
        private void LayoutColumn(Rect hr, List<GEntry> col, bool left)
        {
            var place = _gPlace.TryGetValue(col[0].Name, out var gp) ? gp : null;
            // The width percent comes from the first entry's saved W as a fraction times 100;
            // otherwise it is the news width, then the weather width, then 22.
            double pct = place == null || !(place.W > 0) ? (_wire?.Width ?? _wx?.Width ?? 22) : place.W * 100;
            double pad = 8 * _u;
            double gap = Gap * _u;
            double colW = hr.Width * pct / 100;
            double top = hr.Y + 14 * _u;
            double avail = hr.Height - 14 * _u - pad;
            int open = col.Count(IsOpenEntry);
            double strips = col.Count(IsStripEntry) * StripH;
            // room is the height left for open widgets after gaps and strips: with _u at 1, avail
            // 600, a gap of 8, three entries and one strip, room is 600 - 16 - 24 = 560.
            double room = avail - gap * (col.Count - 1) - strips;
            // && binds tighter than ||, so the column is skipped when open widgets would get under
            // 60 units each or when it is narrower than 110 units; nothing in it then gets a box.
            if (open > 0 && room < 60 * _u * open || colW < 110 * _u)
                return;
            var shared = col.Where(TakesShare).ToList();
            double fixedSum = shared.Sum(e => FixedShare(e));
            double weightSum = shared.Where(IsWeighted).Sum(e => e.Weight);
            // With weighted widgets present, fixed shares are scaled so they total at most 0.85:
            // shares of 0.6 and 0.5 give a scale of 0.85/1.1, leaving 0.15 for the rest. With no
            // weighted widgets, fixed shares are normalised to sum to 1, and 1e-9 keeps both
            // divisions finite.
            double scale = weightSum > 0 ? Math.Min(1, 0.85 / Math.Max(fixedSum, 1e-9)) : 1 / Math.Max(fixedSum, 1e-9);
            double rest = Math.Max(1 - fixedSum * scale, 0);
            double y = top;
            foreach (var e in col)
            {
                // A wide widget takes two column widths, capped at the full width minus two pads,
                // and one pad is then subtracted.
                double w = Math.Min(colW * (Wide(e.Name) ? 2 : 1), hr.Width - 2 * pad) - pad;
                double x = left ? hr.X + pad * 2 : hr.Right - pad - w;
                if (Collapsed(e.Name))
                {
                    _gStrips.Add((e.Name, R(x, y, w, StripH)));
                    y += StripH + gap;
                }
                else
                {
                    // With room 560, rest 1 and news and weather weighted 66 and 34, the heights
                    // come out as 369.6 and 190.4.
                    double h = FixedShare(e) > 0 ? room * FixedShare(e) * scale : weightSum > 0 ? room * rest * e.Weight / weightSum : room;
                    e.Set(R(x, y, w, h));
                    y += h + gap;
                }
            }
        }

        // Title-bar buttons sit right-aligned, one slot per present button.
        private Rect WidgetButton(Rect box, int btn, byte flags, bool strip)
        {
            // Button 0 (close) is rightmost; every present button with a lower index pushes this
            // one 19 units further left.
            double size = 14 * _u;
            double x = box.Right - 12 * _u - size;
            for (int i = 0; i < btn; i++)
            {
                if (HasBtn(i, flags, strip))
                    x -= size + 5 * _u;
            }
            // Strip buttons are centred vertically; on a full box the button is centred on the top
            // edge.
            return R(x, strip ? box.Y + (box.Height - size) / 2 : box.Y - size / 2, size, size);
        }

        private static bool HasBtn(int btn, byte flags, bool strip)
        {
            // BtnFlags maps a button index to its flag bit, and button 1 (widen) never appears on
            // a strip.
            return (flags & BtnFlags[btn]) != 0 && (!strip || btn != 1);
        }

        private void DrawWidgetButtons(DrawingContext dc, Rect box, string name, byte flags, Color bg, Color border, Color fg, bool strip = false)
        {
            for (int btn = 0; btn < 3; btn++)
            {
                if (!HasBtn(btn, flags, strip))
                    continue;
                var r = WidgetButton(box, btn, flags, strip);
                bool hot = _widgetBtnHot is { } wh && wh.Item1 == name && wh.Item2 == btn;
                var frame = new Pen(B(hot ? fg : border), Math.Max(1, 1.2 * _u));
                dc.DrawRectangle(B(hot ? Mix(bg, border, 0.5) : WithA(bg, 240)), frame, r, 4 * _u, 4 * _u);
                var glyph = new Pen(B(fg), 1.4 * _u) { LineCap = PenLineCap.Round };
                double cx = r.X + r.Width / 2;
                double cy = r.Y + r.Height / 2;
                double s = 3 * _u;
                switch (btn)
                {
                    case 0:
                        // close
                        dc.DrawLine(glyph, new Point(cx - s, cy - s), new Point(cx + s, cy + s));
                        dc.DrawLine(glyph, new Point(cx - s, cy + s), new Point(cx + s, cy - s));
                        break;
                    case 1:
                        // widen / narrow
                        double dir = Wide(name) ? -1 : 1;
                        double half = 1.5 * _u;
                        foreach (int side in new[] { -1, 1 })
                        {
                            double tip = cx + side * (half + 2 * _u) * dir;
                            double tail = tip - side * 2.5 * _u * dir;
                            dc.DrawLine(glyph, new Point(tail, cy - 3 * _u), new Point(tip, cy));
                            dc.DrawLine(glyph, new Point(tip, cy), new Point(tail, cy + 3 * _u));
                        }
                        break;
                    case 2:
                        // collapse / expand
                        double up = strip || _st.Status ? 1 : -1;
                        dc.DrawLine(glyph, new Point(cx - s, cy - up * 1.5 * _u), new Point(cx, cy + up * 1.5 * _u));
                        dc.DrawLine(glyph, new Point(cx, cy + up * 1.5 * _u), new Point(cx + s, cy - up * 1.5 * _u));
                        break;
                }
            }
        }

        /// <summary>
        /// Pills are not included; strips come after the boxes, in the order news, weather,
        /// gadgets.
        /// </summary>
        private IEnumerable<(string Name, Rect Box, byte Flags, bool Strip)> WidgetBoxes()
        {
            if (!IsEmpty(_wireBox))
                yield return ("news", _wireBox, WidgetFlags("news"), false);
            if (!IsEmpty(_wxBox))
                yield return ("weather", _wxBox, WidgetFlags("weather"), false);
            foreach (var g in _gadgets.Values)
            {
                if (!IsEmpty(g.Box))
                    yield return (g.Name, g.Box, g.Flags, false);
            }
            foreach (var (name, box) in _gStrips)
                yield return (name, box, WidgetFlags(name), true);
        }

        private (string Name, int Button)? WidgetButtonAt(Point p)
        {
            foreach (var (name, box, flags, strip) in WidgetBoxes())
            {
                for (int btn = 0; btn < 3; btn++)
                {
                    if (HasBtn(btn, flags, strip) && WidgetButton(box, btn, flags, strip).Contains(p))
                        return (name, btn);
                }
            }
            return null;
        }

        private Rect TitleBand(Rect box, bool strip)
        {
            // The 22-unit band starts 9 units above the box so it covers the buttons centred on
            // the top edge.
            return strip ? box : R(box.X, box.Y - 9 * _u, box.Width, 22 * _u);
        }

        // Topmost resize grip or title band under the point.
        private (string Name, bool Resize, Rect Box)? GrabAt(Point p)
        {
            // The reverse walk tests the last-yielded boxes first, so strips win over boxes and
            // later gadgets win over earlier ones.
            foreach (var (name, box, flags, strip) in WidgetBoxes().Reverse())
            {
                bool floating = _gPlace.TryGetValue(name, out var gp) && gp.Dock == 2;
                // Flag bit 32 enables resizing and bit 16 enables dragging by the title; the grip
                // is checked first, so it wins where the two overlap.
                if (!strip && (flags & 32) != 0)
                {
                    // A floating box gets a corner square that overhangs by 2 units, while a
                    // docked box gets a strip along its bottom edge, since docked widgets resize
                    // only in height.
                    var grip = floating
                        ? R(box.Right - 14 * _u, box.Bottom - 14 * _u, 16 * _u, 16 * _u)
                        : R(box.X, box.Bottom - 4 * _u, box.Width, 9 * _u);
                    if (grip.Contains(p))
                        return (name, true, box);
                }
                if ((flags & 16) != 0 && TitleBand(box, strip).Contains(p))
                    return (name, false, box);
            }
            return null;
        }

        private SGadget GadgetAt(Point p)
        {
            return _gadgets.Values.FirstOrDefault(g => !IsEmpty(g.Box) && g.Box.Contains(p));
        }

        // Hover handling over the widget layer: hot buttons, cursors, and
        // clearing a widget's attention flag once the pointer reaches it.
        private bool WidgetMove(Point p)
        {
            // While a drag is active the move is reported as handled and GadgetDragMove does the
            // work.
            if (_gDrag.HasValue)
                return true;
            var btn = WidgetButtonAt(p);
            bool overWx = !btn.HasValue && !IsEmpty(_wxBox) && _wxBox.Contains(p);
            var gadget = !btn.HasValue && !overWx ? GadgetAt(p) : null;
            // A redraw happens only when the hot button or the weather hover actually changes.
            if (!Equals(btn, _widgetBtnHot) || overWx != _wxHot)
            {
                _widgetBtnHot = btn;
                _wxHot = overWx;
                Redraw();
            }
            // The state tuple is a copy, so the cleared attention flag must be written back into
            // _gState.
            foreach (var (name, box, _, _) in WidgetBoxes())
            {
                if (box.Contains(p) && _gState.TryGetValue(name, out var st) && st.Item3)
                {
                    st.Item3 = false;
                    _gState[name] = st;
                    Redraw();
                }
            }
            var pill = PillAt(p);
            if (pill != null)
            {
                if (_gState.TryGetValue(pill, out var ps) && ps.Item3)
                {
                    ps.Item3 = false;
                    _gState[pill] = ps;
                }
                _surface.Cursor = HandCursor;
                _overWidget = true;
                Redraw();
                return true;
            }
            // Grabs are skipped when over a button, so buttons take priority over the title band
            // they sit in.
            var grab = btn.HasValue ? default : GrabAt(p);
            bool overStrip = _gStrips.Any(s => s.Item2.Contains(p));
            if (btn.HasValue || overWx || gadget != null || grab.HasValue || overStrip)
            {
                // Cursor precedence is button or weather first, then a grab (move, corner resize
                // or vertical resize), then the gadget tree's own cursor, then what the scene hit
                // suggests.
                Cursor cursor = btn.HasValue || overWx ? HandCursor : null;
                if (cursor is null && grab is { } gr)
                    cursor = !gr.Resize ? SizeAllCursor : _gPlace.TryGetValue(gr.Name, out var gp) && gp.Dock == 2 ? SizeNWSECursor : SizeNSCursor;
                if (cursor is null && gadget?.Tree != null)
                {
                    var tree = gadget.Tree;
                    InGadget(gadget, () => { MoveEvents(tree, p); });
                    cursor = InGadget<Cursor>(gadget, () => CursorAt6(tree, p));
                    if (cursor is null)
                    {
                        var hit = SceneHit(tree, p);
                        if (hit != null && !hit.Off)
                            cursor = hit.Kind == 21 || hit.Kind == 26 ? IBeamCursor : HandCursor;
                        else
                            cursor = (gadget.Flags & 4) != 0 || InGadget<bool>(gadget, () => SceneHandAt(tree, p)) ? HandCursor : null;
                    }
                }
                _surface.Cursor = cursor ?? Cursor.Default;
                _overWidget = true;
                return true;
            }
            // The cursor is reset only once, on leaving the layer.
            if (_overWidget)
            {
                _overWidget = false;
                _surface.Cursor = Cursor.Default;
            }
            return false;
        }

        private bool GadgetDown(Point p)
        {
            if (WidgetButtonAt(p).HasValue)
                return false;
            if (GrabAt(p) is { } grab)
            {
                // The drag tuple holds the name, the resize flag, the press point, the start box,
                // a preview box and a moved flag; capture keeps moves arriving outside the
                // surface.
                _gDrag = (grab.Name, grab.Resize, p, grab.Box, grab.Box, false);
                SurfaceCapture();
                return true;
            }
            var g = GadgetAt(p);
            // A press that the gadget's scene accepts also gives that gadget focus.
            if (g != null && g.Tree != null && InGadget<bool>(g, () => SceneDown6(g.Tree, p, g)))
            {
                _gFocus = g;
                return true;
            }
            return false;
        }

        private bool GadgetDragMove(Point p)
        {
            if (_gDrag is not { } drag)
                return false;
            // If the left button is no longer held, the drag is ended here instead of waiting for
            // a release.
            if (!_sceneLeftHeld)
            {
                GadgetDragEnd(p);
                return true;
            }
            double dx = p.X - drag.Item3.X;
            double dy = p.Y - drag.Item3.Y;
            // Once the total of |dx| and |dy| exceeds 5 units the drag counts as moved and stays
            // so: dx 3 and dy 3 at _u 1 gives 6.
            bool moved = drag.Item6 || Math.Abs(dx) + Math.Abs(dy) > 5 * _u;
            var start = drag.Item4;
            bool floating = _gPlace.TryGetValue(drag.Item1, out var gp) && gp.Dock == 2;
            // A move shifts the start box; a resize keeps the origin and enforces at least 110 by
            // 60 units when floating, or a height of at least 60 when docked.
            var box = !drag.Item2
                ? new Rect(start.X + dx, start.Y + dy, start.Width, start.Height)
                : floating
                    ? R(start.X, start.Y, Math.Max(start.Width + dx, 110 * _u), Math.Max(start.Height + dy, 60 * _u))
                    : R(start.X, start.Y, start.Width, Math.Max(start.Height + dy, 60 * _u));
            drag.Item5 = box;
            drag.Item6 = moved;
            // drag is a copy, so the updated tuple must be stored back into _gDrag.
            _gDrag = drag;
            _surface.Cursor = drag.Item2 ? floating ? SizeNWSECursor : SizeNSCursor : SizeAllCursor;
            Redraw();
            return true;
        }
    }
}
