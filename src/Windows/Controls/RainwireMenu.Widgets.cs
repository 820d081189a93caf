using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu
{
    //! This file holds the docked-widget system of RainwireMenu: the columns and floaters that hold the
    //! built-in widgets and any open gadgets, their title-bar buttons, the status-bar pills for collapsed
    //! gadgets, and the drag gestures that move and resize them.

    private void WidgetLayout(Rect hr)
    {
        // Every box and list is rebuilt from scratch on each layout, so a widget that is closed or
        // hidden this pass leaves no stale rectangle behind for hit-testing or drawing.
        _wireBox = _wxBox = Rect.Empty;
        this._gStrips.Clear();
        this._gPills.Clear();
        foreach (SGadget g in this._gadgets.Values) g.Box = Rect.Empty;

        // The full-panel apps draw their own chrome, so docked widgets never join them.
        if (!this._complete || this._isNews || this._isPage || this._isList || this._isForm || this._isPic || this._isScene) return;

        List<GEntry> all = new();
        if (this._wire != null && !this._gClosed.Contains("news"))
            all.Add(new GEntry("news", 66, 0, r => this._wireBox = r));
        if (this._wx != null && !this._gClosed.Contains("weather"))
            all.Add(new GEntry("weather", 34, 1, r => this._wxBox = r));
        foreach (SGadget g in this._gadgets.Values)
            if (g.Ready && !this._gClosed.Contains(g.Name))
                all.Add(new GEntry(g.Name, g.Weight, 2 + g.Slot, r => g.Box = r));
        if (all.Count == 0) return;

        if (this._st.Status && !this._gArea.IsEmpty)
        {
            // Pill names are taken before the filter below, because collapsed entries are dropped
            // from the columns and shown only as pills while the status bar is up.
            this.StatusPills(all.Where(e => this.Collapsed(e.Name)).Select(e => e.Name).ToList());
            all = all.Where(e => !this.Collapsed(e.Name)).ToList();
        }

        for (byte dock = 0; dock <= 1; dock++)
        {
            // A widget with no saved placement counts as dock 0. Within a column, an explicit
            // non-negative Order sorts first and DefOrder breaks ties, so built-ins (0, 1) come
            // before gadgets (2 + slot).
            List<GEntry> col = all.Where(e => (this._gPlace.TryGetValue(e.Name, out GPlace? pl) ? pl.Dock : (byte)0) == dock)
                .OrderBy(e => this._gPlace.TryGetValue(e.Name, out GPlace? pl) && pl.Order >= 0 ? pl.Order : e.DefOrder).ThenBy(e => e.DefOrder).ToList();
            if (col.Count == 0 || hr.IsEmpty) continue;
            this.LayoutColumn(hr, col, dock == 1);
        }

        // Float gadgets take the area they were dragged to, clamped back onto the panel if a re-fit
        // shrank it; collapsed ones keep just a strip there.
        foreach (GEntry e in all)
        {
            if (!this._gPlace.TryGetValue(e.Name, out GPlace? pl) || pl.Dock != 2 || this._gArea.IsEmpty) continue;
            Rect a = this._gArea;
            // Stored sizes are fractions of the area, and a missing size falls back to 220×160
            // units. Example: W 0.3 in a 1000-wide area gives 300, which is then held between 110
            // units (or the full width, if smaller) and the full width.
            double w = Math.Clamp(pl.W > 0 ? pl.W * a.Width : 220 * this._u, Math.Min(110 * this._u, a.Width), a.Width);
            double h = Math.Clamp(pl.H > 0 ? pl.H * a.Height : 160 * this._u, Math.Min(60 * this._u, a.Height), a.Height);
            // X is clamped so the right edge stays inside the area, which pulls the floater back
            // on screen after the panel shrinks.
            double x = Math.Clamp(a.X + pl.X * a.Width, a.X, a.Right - w);
            // The upper bound is kept at or above the lower one because Math.Clamp throws when min
            // exceeds max, which a floater taller than the area below its top 10 units would otherwise
            // cause.
            double y = Math.Clamp(a.Y + pl.Y * a.Height, a.Y + 10 * this._u, Math.Max(a.Bottom - h, a.Y + 10 * this._u));
            Rect box = R(x, y, w, h);
            if (pl.Collapsed) this._gStrips.Add((e.Name, R(x, y, w, this.StripH)));
            else e.Set(box);
        }
    }

    /// <summary>A collapsed gadget still in use keeps its title bar, just slimmer - there has to be
    /// something on screen to grab and drag it back open from.</summary>
    private double StripH => StatH * this._u;

    /// <summary>
    /// The status-bar pills for collapsed gadgets, laid out left to right after the title in the order
    /// given, as many as fit before the node / clock block.
    /// </summary>
    private void StatusPills(List<string> names)
    {
        if (names.Count == 0) return;
        double h = 26 * this._u, baseline = this._gArea.Bottom, baseH = h - 8 * this._u;
        // A minutes value of 65535 leaves the time-left part out of the measured text.
        string mins = this._minutes == 65535 ? "" : $" · {this._minutes}m left";
        double right = this._gArea.Width - 12 * this._u - this.TextW(this._bbs, UiBold, MonoSize);
        // The limit mirrors the right-hand node/clock text so pills never run under it. It has to
        // be measured with the same fonts that draw it.
        double limit = right - this.TextW($"node {this._node} · {(this._clock.Length > 0 ? this._clock : "--:--")}{mins} · ", Ui, MonoSize) - 16 * this._u;
        double x = 12 * this._u + this.TextW(">", UiBold, MonoSize) + 8 * this._u + this.TextW(this._head.Title, Ui, MonoSize) + StatH * this._u;
        foreach (string name in names)
        {
            double pw = this.PillW(name);
            // Placement stops at the first pill that doesn't fit, so later, narrower pills are not
            // squeezed in after it.
            if (x + pw > limit) return;
            this._gPills.Add((name, R(x, baseline + (h - baseH) / 2, pw, baseH)));
            x += pw + 6 * this._u;
        }
    }

    private double PillW(string name) =>
        this.TextW(TitleOf(name).ToUpperInvariant(), UiBold, 11) + 22 * this._u
        + (this._gState.TryGetValue(name, out (uint Count, uint Tone, bool Ack) s) && s.Count > 0 ? StatH * this._u : 0);

    private void DrawPill(DrawingContext dc, string name, Rect box)
    {
        var (fr, bd, fg) = this.FrameColors(name);
        (uint Count, uint Tone, bool Ack) s = this._gState.TryGetValue(name, out var x) ? x : default;
        bool hov = box.Contains(this._mouse);
        Color acc = Mcol(Mc.Accent);
        Color border = s.Ack
            ? Mix(bd, acc, 0.5 + 0.5 * Math.Sin(Now / 1000d * 5)) // until acknowledged: breathing attention
            : hov ? acc : bd;
        Pen bp = new(B(border), Math.Max(this._u, 1));
        bp.Freeze();
        double r = box.Height / 2;
        dc.DrawRoundedRectangle(B(hov ? Mix(fr, acc, 0.25) : WithA(fr, 230)), bp, box, r, r);
        FormattedText lab = Text(TitleOf(name).ToUpperInvariant(), UiBold, 11, fg);
        dc.DrawText(lab, new Point(box.X + 11 * this._u, box.Y + (box.Height - lab.Height) / 2));
        if (s.Count > 0)
        {
            // Counts above 99 show as "99+" so the badge width stays bounded. PillW reserves badge
            // room only when Count > 0, which matches this test.
            FormattedText ct = Text(s.Count > 99 ? "99+" : s.Count.ToString(), UiBold, 10, Colors.Black);
            double bh = box.Height - 6 * this._u, bw = Math.Max(ct.Width + 8 * this._u, bh);
            double bx = box.Right - 9 * this._u - bw;
            // A tone with any None bit set falls back to the accent colour.
            Color g = (s.Tone & None) == 0 ? C(s.Tone) : acc;
            dc.DrawRoundedRectangle(B(g), null, R(bx, box.Y + 3 * this._u, bw, bh), bh / 2, bh / 2);
            dc.DrawText(ct, new Point(bx + (bw - ct.Width) / 2, box.Y + (box.Height - ct.Height) / 2));
        }
    }

    /// <summary>The name of the status-bar pill under a point, if any.</summary>
    private string PillAt(Point p) => this._gPills.FirstOrDefault(x => x.Box.Contains(p)).Name;

    /// <summary>
    /// Stacks one column down the holding's body rectangle. A gadget with a height share of its own
    /// keeps it; the others share what is left by weight.
    /// </summary>
    private void LayoutColumn(Rect hr, List<GEntry> col, bool left)
    {
        GPlace? pl = this._gPlace.TryGetValue(col[0].Name, out GPlace? g) ? g : null;
        double Share(GEntry e) => this._gPlace.TryGetValue(e.Name, out GPlace? q) && q.H > 0 ? q.H : 0;
        double wpct = pl is { W: > 0 } ? pl.W * 100 : this._wire?.Width ?? this._wx?.Width ?? 22;
        double pad = 8 * this._u, gap = Gap * this._u, usable = hr.Width * wpct / 100,
            y0 = hr.Y + MarkW * this._u;
        double avail = hr.Height - MarkW * this._u - pad;
        // Too short or too narrow for its gadgets: the column stays out until there is room again.
        int open = col.Count(e => !this.Collapsed(e.Name));
        double strips = col.Count(e => this.Collapsed(e.Name)) * this.StripH;
        double shared = avail - (gap * (col.Count - 1)) - strips;
        // Each open gadget needs at least 60 units of height and the column at least 110 units of
        // width. Otherwise nothing is placed and the widgets stay empty.
        if ((open > 0 && shared < 60 * this._u * open) || usable < 110 * this._u) return;
        List<GEntry> sh = col.Where(e => !this.Collapsed(e.Name)).ToList();
        double total = sh.Sum(e => Share(e));
        double loose = sh.Where(e => Share(e) <= 0).Sum(e => e.Weight);
        // When some open gadgets have no height share, the fixed shares are scaled to fill at most
        // 85% of the column, so the loose ones keep at least 15%. Without loose gadgets the shares
        // are normalised to fill it exactly. Example: shares 0.5 and 0.6 next to one loose gadget
        // give total 1.1, take ≈ 0.773 and free 0.15. With no loose gadget, take = 1/1.1 and free
        // is 0.
        double take = loose > 0 ? Math.Min(1, 0.85 / Math.Max(total, 1e-9)) : 1 / Math.Max(total, 1e-9);
        double free = Math.Max(1 - total * take, 0);
        double yy = y0;
        foreach (GEntry e in col)
        {
            // A wide gadget takes twice the column width, capped at the body width less padding on
            // both sides.
            double cw = Math.Min(usable * (this.Wide(e.Name) ? 2 : 1), hr.Width - 2 * pad) - pad,
                x = left ? hr.X + pad * 2 : hr.Right - pad - cw;
            if (this.Collapsed(e.Name))
            {
                this._gStrips.Add((e.Name, R(x, yy, cw, this.StripH)));
                yy += this.StripH + gap;
            }
            else
            {
                // With no fixed shares and no loose weight, take and free leave nothing to split,
                // and the gadget simply gets all of the shared height.
                double ch = Share(e) > 0 ? shared * Share(e) * take
                    : loose > 0 ? shared * free * e.Weight / loose : shared;
                e.Set(R(x, yy, cw, ch));
                yy += ch + gap;
            }
        }
    }

    private Rect WidgetButton(Rect box, int btn, byte flags, bool strip)
    {
        double s = MarkW * this._u;
        double x = box.Right - 12 * this._u - s;
        // Buttons are laid out right to left from the box's right edge, shifting only for the
        // lower-numbered buttons that are actually present, so absent buttons leave no gap.
        for (int b = 0; b < btn; b++) if (HasBtn(b, flags, strip)) x -= s + 5 * this._u;
        // On a full box the button sits centred on the top edge. On a strip it is centred
        // vertically inside it.
        return R(x, strip ? box.Y + (box.Height - s) / 2 : box.Y - s / 2, s, s);
    }

    /// <summary>
    /// Button 1, the wide toggle, is never offered on a collapsed strip.
    /// </summary>
    private static bool HasBtn(int btn, byte flags, bool strip) => (flags & BtnFlags[btn]) != 0 && (!strip || btn != 1);

    private void DrawWidgetButtons(DrawingContext dc, Rect box, string name, byte flags, Color bg, Color border, Color fg, bool strip = false)
    {
        for (int b = 0; b < 3; b++)
        {
            if (!HasBtn(b, flags, strip)) continue;
            Rect r = this.WidgetButton(box, b, flags, strip);
            bool hot = this._widgetBtnHot is { } h && h.Name == name && h.Btn == b;
            Pen p = new(B(hot ? fg : border), Math.Max(1, 1.2 * this._u));
            p.Freeze();
            dc.DrawRoundedRectangle(B(hot ? Mix(bg, border, 0.5) : WithA(bg, 240)), p, r, 4 * this._u, 4 * this._u);
            Pen q = new(B(fg), 1.4 * this._u) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            q.Freeze();
            double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, d = 3 * this._u;
            switch (b)
            {
                // 0: a cross. 1: ‹ ›, turned round while the gadget is wide. 2: a chevron, pointing up
                // on a strip or with the status bar, down otherwise.
                case 0:
                    dc.DrawLine(q, new(cx - d, cy - d), new(cx + d, cy + d));
                    dc.DrawLine(q, new(cx - d, cy + d), new(cx + d, cy - d));
                    break;
                case 1:
                    double left = Wide(name) ? -1 : 1, g = 1.5 * this._u;
                    foreach (int bd in new[] { -1, 1 })
                    {
                        double tip = cx + bd * (g + 2 * this._u) * left, body = tip - bd * 2.5 * this._u * left;
                        dc.DrawLine(q, new(body, cy - 3 * this._u), new(tip, cy));
                        dc.DrawLine(q, new(tip, cy), new(body, cy + 3 * this._u));
                    }
                    break;
                case 2:
                    double up = strip || this._st.Status ? 1 : -1;
                    dc.DrawLine(q, new(cx - d, cy - up * 1.5 * this._u), new(cx, cy + up * 1.5 * this._u));
                    dc.DrawLine(q, new(cx, cy + up * 1.5 * this._u), new(cx + d, cy - up * 1.5 * this._u));
                    break;
            }
        }
    }

    /// <summary>Every visible widget box in paint order: built-ins, open gadgets, then collapsed strips -
    /// so hit-testing picks whatever is drawn on top.</summary>
    private IEnumerable<(string Name, Rect Box, byte Flags, bool Strip)> WidgetBoxes()
    {
        if (!this._wireBox.IsEmpty) yield return ("news", this._wireBox, this.WidgetFlags("news"), false);
        if (!this._wxBox.IsEmpty) yield return ("weather", this._wxBox, this.WidgetFlags("weather"), false);
        foreach (SGadget gg in this._gadgets.Values)
            if (!gg.Box.IsEmpty) yield return (gg.Name, gg.Box, gg.Flags, false);
        foreach (var (nm, r) in this._gStrips) yield return (nm, r, this.WidgetFlags(nm), true);
    }

    /// <summary>The drawn widget button under a point, if any.</summary>
    private (string Name, int Btn)? WidgetButtonAt(Point p)
    {
        foreach (var (name, box, flags, strip) in this.WidgetBoxes())
            for (int b = 0; b < 3; b++)
                if (HasBtn(b, flags, strip) && this.WidgetButton(box, b, flags, strip).Contains(p)) return (name, b);
        return null;
    }

    /// <summary>The band a gadget is grabbed and dragged by: its title band, or - once collapsed
    /// to a strip - the strip itself.</summary>
    private Rect TitleBand(Rect box, bool strip) => strip ? box : R(box.X, box.Y - 9 * this._u, box.Width, 22 * this._u);

    /// <summary>Hit-test for a gadget's resize handle (a floater's corner, a docked gadget's bottom
    /// edge) and its title band. Iterates top-most first so the gadget drawn on top wins; only
    /// gadgets whose flags allow it respond.</summary>
    private (string Name, bool Resize, Rect Box)? GrabAt(Point p)
    {
        // Reversed paint order makes the top-most drawn box win when boxes overlap.
        foreach (var (name, box, flags, strip) in this.WidgetBoxes().Reverse())
        {
            bool float0 = this._gPlace.TryGetValue(name, out GPlace? pl) && pl.Dock == 2;
            // Flag 32 enables resizing and flag 16 enables dragging by the title. Strips can't be
            // resized.
            if (!strip && (flags & 32) != 0)
            {
                Rect hand = float0 ? R(box.Right - MarkW * this._u, box.Bottom - MarkW * this._u, 16 * this._u, 16 * this._u)
                    : R(box.X, box.Bottom - 4 * this._u, box.Width, 9 * this._u);
                if (hand.Contains(p)) return (name, true, box);
            }
            if ((flags & 16) != 0 && this.TitleBand(box, strip).Contains(p)) return (name, false, box);
        }
        return null;
    }

    /// <summary>The first gadget whose drawn box contains a point.</summary>
    private SGadget? GadgetAt(Point p) => this._gadgets.Values.FirstOrDefault(g => !g.Box.IsEmpty && g.Box.Contains(p));

    private bool WidgetMove(Point p)
    {
        // Mid-drag: the gesture owns every move, wherever the pointer strays, until the button comes up.
        if (this._gDrag != null) return true;
        (string Name, int Btn)? btn = this.WidgetButtonAt(p);
        // The weather box is hot as a whole only where no title-bar button is under the pointer.
        bool hbtn = btn == null && this._wxBox is { IsEmpty: false } w && w.Contains(p);
        SGadget? hot = btn == null && !hbtn ? this.GadgetAt(p) : null;
        // A redraw happens only when the hot button or weather hover actually changes, not on
        // every move.
        if (!object.Equals(btn, this._widgetBtnHot) || hbtn != this._wxHot)
        {
            this._widgetBtnHot = btn;
            this._wxHot = hbtn;
            this.Redraw();
        }
        // A fresh alert is acknowledged as soon as the pointer is over its gadget.
        foreach ((string Name, Rect Box, byte Flags, bool Strip) gp in this.WidgetBoxes())
        {
            if (gp.Box.Contains(p) && this._gState.TryGetValue(gp.Name, out var gs) && gs.Ack)
            {
                // The alert stays counted, but its breathing border stops.
                this._gState[gp.Name] = gs with { Ack = false };
                this.Redraw();
            }
        }

        // Over a status-bar pill: the hand, and its alert counts as seen.
        if (this.PillAt(p) is string pill)
        {
            if (this._gState.TryGetValue(pill, out var pillSt) && pillSt.Ack) this._gState[pill] = pillSt with { Ack = false };
            this._surface.Cursor = Cursors.Hand;
            this._overWidget = true;
            this.Redraw();
            return true;
        }
        (string Name, bool Resize, Rect Box)? hov = btn != null ? null : this.GrabAt(p);
        bool hstrip = this._gStrips.Any(s => s.Box.Contains(p));
        if (btn != null || hbtn || hot != null || hov != null || hstrip)
        {
            Cursor? cur = btn != null || hbtn ? Cursors.Hand : null;
            // A title band moves the gadget; a handle resizes it - corner-wise for a floater.
            if (cur == null && hov is { Resize: var rz, Name: var n })
                cur = !rz ? Cursors.SizeAll : this._gPlace.TryGetValue(n, out GPlace? ph) && ph.Dock == 2 ? Cursors.SizeNWSE : Cursors.SizeNS;
            // Inside a gadget its scene sees the move first and may pick the cursor; otherwise
            // status and editor blocks take the I-beam, other hits and links the hand.
            if (cur == null && hot is { Tree: { } tr })
            {
                this.InGadget(hot, () => MoveEvents(tr, p));
                cur = this.InGadget(hot, () => CursorAt6(tr, p))
                    ?? (SceneHit(tr, p) is { Off: false } t ? t.Kind == 21 || t.Kind == 26 ? Cursors.IBeam : Cursors.Hand
                        : ((hot.Flags & 4) != 0 || this.InGadget(hot, () => SceneHandAt(tr, p)) ? Cursors.Hand : null));
            }
            this._surface.Cursor = cur;
            this._overWidget = true;
            return true;
        }
        if (this._overWidget)
        {
            this._overWidget = false;
            this._surface.Cursor = null;
        }
        return false;
    }

    /// <summary>Mouse-down on a gadget: a button press is left to the mouse-up; a grab on a title band
    /// or a resize handle starts a drag (committed on mouse-up once the pointer has moved); otherwise
    /// the gadget's scene gets the press. Returns <c>true</c> when the press belonged to a gadget.</summary>
    private bool GadgetDown(Point p)
    {
        if (this.WidgetButtonAt(p) != null) return false; // button click - the mouse-up does it
        if (this.GrabAt(p) is { Name: var gn, Resize: var rz, Box: var box })
        {
            // The drag holds the start point, the original box, the current box (starting equal to
            // the original) and a moved flag. Capture keeps moves coming when the pointer leaves
            // the surface.
            this._gDrag = (gn, rz, p, box, box, false);
            this._surface.CaptureMouse();
            return true;
        }
        // Focus follows the press.
        if (this.GadgetAt(p) is { Tree: { } tree } gg && this.InGadget(gg, () => SceneDown6(tree, p, gg)))
        {
            this._gFocus = gg;
            return true;
        }
        return false;
    }

    private bool GadgetDragMove(Point p)
    {
        if (this._gDrag is not var (name, resize, start, initial, _, over)) return false;
        // If the button was released where no mouse-up reached us, the drag is ended here instead.
        if (Mouse.LeftButton != MouseButtonState.Pressed) { this.GadgetDragEnd(p); return true; }
        double dx = p.X - start.X, dy = p.Y - start.Y;
        // Once the pointer has moved more than 5 units in total (|dx| + |dy|), the gesture counts
        // as a drag for good, even if it returns to the start.
        over = over || Math.Abs(dx) + Math.Abs(dy) > 5 * this._u;
        Rect e = initial;
        bool floater = this._gPlace.TryGetValue(name, out GPlace? gp) && gp.Dock == 2;
        // The minimum sizes here match the layout minimums of 110 × 60 units, so a resize never
        // commits a box the layout would reject.
        Rect cur = !resize ? new(e.X + dx, e.Y + dy, e.Width, e.Height)
            : floater ? R(e.X, e.Y, Math.Max(e.Width + dx, 110 * this._u), Math.Max(e.Height + dy, 60 * this._u))
            : R(e.X, e.Y, e.Width, Math.Max(e.Height + dy, 60 * this._u));
        this._gDrag = (name, resize, start, initial, cur, over);
        this._surface.Cursor = resize ? floater ? Cursors.SizeNWSE : Cursors.SizeNS : Cursors.SizeAll;
        this.Redraw();
        return true;
    }

    private bool GadgetDragEnd(Point p)
    {
        if (this._gDrag is not var (name, resize, _, _, box, over)) return false;
        this._gDrag = null;
        if (this._surface.IsMouseCaptured) this._surface.ReleaseMouseCapture();
        this._surface.Cursor = null;
        if (!over) { this.Redraw(); return false; } // a press that never moved is just a press

        GPlace pl = this.PlaceOf(name);
        // Before the first layout there is no gadget area, so the whole control stands in for it
        // and the fractions below still divide by a real size.
        Rect area = this._gArea.IsEmpty ? R(0, 0, this.ActualWidth, this.ActualHeight) : this._gArea;
        Rect hr = this.HeaderRect(this.ActualWidth, this.ActualHeight);
        if (resize)
        {
            if (pl.Dock == 2)
            {
                // The size is stored as fractions of the area. Example: 300 × 200 in a 1000 × 800
                // area stores W 0.3 and H 0.25.
                pl.W = box.Width / area.Width;
                pl.H = box.Height / area.Height;
            }
            else
            {
                // Docked: the height becomes this column's share - the others keep theirs and the
                // slack is still distributed by weight, so the body never shows a gap.
                double total = this.WidgetBoxes().Where(w => !w.Strip && (this._gPlace.TryGetValue(w.Name, out GPlace? q) ? q.Dock : (byte)0) == pl.Dock).Sum(w => w.Box.Height);
                // The new height is this gadget's fraction of the column's total open height, held
                // to 0.15–0.9 so neither it nor its neighbours can vanish. Example: 300 of 600
                // gives 0.5.
                pl.H = Math.Clamp(box.Height / Math.Max(total, 1), 0.15, 0.9);
            }
            this.GadgetMovedSay(name);
        }
        else
        {
            // Where the gadget was dropped decides where it goes: near a side of the header's band it
            // joins that side's column, otherwise it floats free.
            double cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
            double colW = hr.Width * (this._wire?.Width ?? this._wx?.Width ?? 22) / 100;
            byte target = 2;
            // The drop band reaches 20 units below the header, so a drop just under it still
            // docks.
            if (!hr.IsEmpty && cy >= hr.Y && cy <= hr.Bottom + 20 * this._u)
            {
                // A drop near the right edge joins dock 0 and one near the left edge joins dock 1,
                // matching LayoutColumn's left = (dock == 1).
                if (cx >= hr.Right - colW) target = 0;
                else if (cx <= hr.X + colW) target = 1;
            }
            if (target == 2)
            {
                pl.Dock = 2;
                pl.X = Math.Clamp((box.X - area.X) / area.Width, 0, 1);
                pl.Y = Math.Clamp((box.Y - area.Y) / area.Height, 0, 1);
                // A floater keeps any size it had before. Only a first-time float adopts the
                // dragged box's size.
                if (pl.W <= 0 || pl.H <= 0)
                {
                    pl.W = box.Width / area.Width;
                    pl.H = box.Height / area.Height;
                }
                this.GadgetMovedSay(name);
            }
            else
                this.Redock(name, target, cy);
        }
        this.Redraw();
        return true;
    }
}
