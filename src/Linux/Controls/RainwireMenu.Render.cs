/*
 * Draws a scene's multi-column list blocks, their scrollbars and hover tooltips, and turns keys
 * and control actions into text replies sent through Reply. Drawing also writes state: DrawSList
 * updates each list's View, ScrollMax and Scroll and rebuilds its Hits, and SScrollbar appends an
 * SBar to the scene. Focus is kept as a block id in s.Focus and is checked again on every read
 * through SFocusable. Replies that expect an answer first call SceneWait, which sets _waiting; the
 * senders that check it return early while it is set, and SceneWaitCheck clears it after two
 * seconds. SceneKey hands a key to the focused control first, then uses it to move focus, and
 * otherwise sends a key code to the host.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu
{
    /// <summary>
    /// Paints the frame, an optional bold header row and the visible rows inside a clip, then the
    /// scrollbar. It also writes b.View, b.ScrollMax and b.Scroll and refills b.Hits, so code that
    /// reads those sees the results of the last draw.
    /// </summary>
    private void DrawSList(DrawingContext dc, SceneTree s, SBlock b)
    {
        var u = this._u;
        var su = this.SU;
        var sz = this.SSize;
        var rh = 1.5 * su;                         // rows share a height; columns line up across rows
        var box = b.Box;
        var act = this.Focused(s, b);
        // A focused list gets the focus colour at alpha 220; otherwise it gets the border colour
        // at 110.
        var stroke = new Pen(B(WithA(act ? this.Scol(Sc.Focus) : this.Scol(Sc.Border),
            (byte)(act ? 220 : 110))), 1.0 * u);
        var rad = this._st.SelRadius * u;
        // The frame is filled only when Ucol(b, 12) yields a colour; otherwise only the outline is
        // drawn.
        dc.DrawRectangle(Ucol(b, 12) is { } um ? B(um) : null, stroke, Inset(box, 0.5 * u),
            rad, rad);
        var view = Inset(box, 0.3 * su);
        var headers = b.Strs(86);
        var items = this.Items(b);
        // The column count is the largest of the header count, the F32s(85) length and 1, then
        // raised by each item's cell count capped at 16. Two headers and an item with 3 cells give
        // 3 columns; an item with 20 cells adds only 16.
        var cols = Math.Max(headers.Length,
            Math.Max(b.F32s(85).Length, 1));
        foreach (var it in items)
            cols = Math.Max(cols, Math.Min(it.Strs(87).Length, 16));

        // Ten units are kept free on the right, the width of the track SScrollbar draws there, so
        // cells and row highlights stop short of the bar.
        var avail = Math.Max(view.Width - 10.0 * u, 1.0);
        // Headers and cells both take their left edges and widths from this one call, so the
        // columns line up.
        var (pos, extent) = this.SListCols(b, view.X, avail, cols);

        var y = view.Y;
        if (headers.Length > 0)                    // header: bold per cell, rule under
        {
            for (var c = 0; c < headers.Length && c < cols; c++)
            {
                // Columns no wider than 8u are skipped, because each cell is padded 4u on both
                // sides and would have no room left.
                if (headers[c].Length == 0 || extent[c] <= 8.0 * u)
                    continue;
                var f = Fit(headers[c], UiBold, sz,
                    this.Scol(Sc.Accent), extent[c] - 8.0 * u);
                dc.DrawText(f, new Point(pos[c] + 4.0 * u, this.MidY(f, UiBold, sz, y, rh)));
            }
            dc.DrawRectangle(B(WithA(this.Scol(Sc.Border), 160)), null,
                R(view.X, y + rh, view.Width, Math.Max(1.0 * u, 1.0)));
            // The header uses one row plus a 0.2*su gap before the rows begin.
            y += rh + 0.2 * su;
        }

        var rows = R(view.X, y, view.Width, view.Bottom - y);
        // This first pass only measures: hidden items take no height, and selY stays -1 when the
        // selected item is hidden or out of range, so no scroll-to happens.
        double ty = 0, selY = -1;                  // virtual row tops, shared by all of a block's columns
        foreach (var (it, i) in items.Select((it, i) => (it, i)))
        {
            if (it.Flag(PHidden))
                continue;
            if (i == b.Index)
                selY = ty;
            ty += rh;
        }
        b.View = rows.Height;
        // Ten visible rows of 30 make ty 300; with a 200-high viewport, ScrollMax is 100.
        b.ScrollMax = Math.Max(ty - rows.Height, 0.0);
        // ShowSel is a one-shot request set by ListSelect. It scrolls by the least amount that
        // shows the whole selected row: selY 240, rh 30, height 200 and scroll 0 give 270 > 200,
        // so scroll becomes 70.
        if (b.ShowSel && selY >= 0)
        {
            if (selY < b.Scroll)
                b.Scroll = selY;
            if (selY + rh > b.Scroll + rows.Height)
                b.Scroll = selY + rh - rows.Height;
            b.ShowSel = false;
        }

        // Clamped every draw, because content may have shrunk or Scroll may have been set out of
        // range.
        b.Scroll = Math.Clamp(b.Scroll, 0, b.ScrollMax);
        // Hits is rebuilt from scratch, and only drawn, enabled rows are added, each paired with
        // its item index.
        b.Hits.Clear();
        using (dc.PushClip(rows))
        {
            double vy = 0;
            var rowRad = this._st.SelRadius * u;
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it.Flag(PHidden))
                    continue;
                var top = rows.Y + vy - b.Scroll;
                // vy advances before the culling test, so rows that are scrolled away still take
                // their space.
                vy += rh;
                // Rows wholly above or below the viewport are neither drawn nor added to Hits.
                if (top + rh < rows.Y || top > rows.Bottom)
                {
                    continue;
                }

                // Bits of field 88: 4 disables the row, 1 makes it bold, 2 dims its colour. A
                // disabled row is never shown as selected, even when Index points at it.
                var flags = it.U(88, 0);
                var disabled = (flags & 4) != 0;
                var sel = !disabled && i == b.Index;
                var rr = R(rows.X, top + 1.0 * u, avail, rh - 2.0 * u);
                // A selected row gets full SelBg when the list is focused and alpha 150 otherwise.
                // An unselected enabled row gets a faint hover fill only in the current scene, in
                // an enabled list, when the mouse is inside both the row and the block's clip.
                if (sel)
                {
                    dc.DrawRectangle(B(act ? this.Scol(Sc.SelBg) : WithA(this.Scol(Sc.SelBg), 150)),
                        null, rr, rowRad, rowRad);
                    if (this._st.Marker && act)
                        dc.DrawRectangle(B(this.Scol(Sc.Focus)), null,
                            R(rr.X, rr.Y, 3.0 * u, rr.Height));
                }
                else if (!disabled && s == this._scene && !b.Off && rr.Contains(this._mouse)
                    && b.Clip.Contains(this._mouse))
                    dc.DrawRectangle(B(WithA(this.Scol(Sc.SelBg), 60)), null, rr, rowRad, rowRad);
                // Disabled rows are also drawn bold.
                var typeface = disabled || (flags & 1) != 0 ? UiBold : Ui;
                // Colour precedence: selection, then disabled, then the item's own colour from
                // Ucol(it, 11), then the dim flag, then plain text.
                var color = sel ? this.Scol(Sc.SelFg)
                    : disabled ? this.Scol(Sc.Accent2)
                    : Ucol(it, 11) is { } uc ? uc
                    : (flags & 2) != 0 ? this.Scol(Sc.Dim) : this.Scol(Sc.Text);
                var cs = it.Strs(87);
                // A disabled row ignores the columns: its cells are joined with two spaces across
                // the full width, and it leaves before the Hits entry is added.
                if (disabled)
                {
                    var f = Fit(string.Join("  ", cs), typeface, sz, color,
                        Math.Max(avail - 8.0 * u, 1.0));
                    dc.DrawText(f, new Point(rows.X + 4.0 * u, this.MidY(f, typeface, sz, top, rh)));
                    continue;
                }
                for (var c = 0; c < cs.Length && c < cols; c++)
                {
                    if (extent[c] <= 8.0 * u || cs[c].Length == 0)
                        continue;
                    var f = Fit(cs[c], typeface, sz, color, extent[c] - 8.0 * u);
                    dc.DrawText(f, new Point(pos[c] + 4.0 * u, this.MidY(f, typeface, sz, top, rh)));
                }

                // The hit rectangle is cut to the viewport, so a half-visible row registers only
                // its visible part.
                b.Hits.Add((Isect(R(rows.X, top, avail, rh), rows), i));
            }
        }

        // Drawn after the clip is popped, along the right edge of the rows area; it draws nothing
        // when ScrollMax is 0.
        this.SScrollbar(dc, rows, b.Scroll, b.ScrollMax, false, s, b);
    }

    /// <summary>
    /// Draws a track and thumb along the bottom or right edge of view; both grow thicker while
    /// hovered or dragged. When a scene is given, an SBar holding the track, the thumb, the
    /// direction, max and the thumb's free travel (size - len) is appended to s.Bars.
    /// </summary>
    private void SScrollbar(DrawingContext dc, Rect view, double scroll, double max, bool horiz,
        SceneTree s = null, SBlock b = null)
    {
        if (max <= 0 || IsEmpty(view))
            return;
        var u = this._u;
        var tr = this.Scol(Sc.Border);
        var track = horiz
            ? R(view.X, view.Bottom - 10.0 * u, view.Width, 10.0 * u)
            : R(view.Right - 10.0 * u, view.Y, 10.0 * u, view.Height);
        var drag = this._barDrag is { } bd && ReferenceEquals(bd.Item1, s) && ReferenceEquals(bd.Item2, b);
        var over = drag || track.Contains(this._mouse);
        var th = over ? 7.0 * u : 4.0 * u;         // thumb thickness
        var tt = over ? 8.0 * u : 6.0 * u;         // track thickness
        var rad = th / 2.0;
        if (horiz)
        {
            var size = view.Width;
            // Thumb length is proportional to the visible share of the content: size 200 and max
            // 200 give 200*200/400 = 100. It is never shorter than 24*u, and never longer than
            // the track.
            var len = Math.Clamp(size * size / (size + max), Math.Min(24.0 * u, size), size);
            // The thumb is placed at the fraction scroll/max of its free travel: size 200, len
            // 100, scroll 50 and max 200 put it 25 past view.X.
            var pos = view.X + (size - len) * (scroll / max);
            dc.DrawRectangle(B(WithA(tr, (byte)(over ? 80 : 50))), null,
                R(view.X, view.Bottom - tt, size, th), rad, rad);
            dc.DrawRectangle(B(WithA(drag ? this.Scol(Sc.Accent) : tr, 220)), null,
                R(pos, view.Bottom - tt, len, th), rad, rad);
            s?.Bars.Add(new SBar(b, track, R(pos, track.Y, len, track.Height), true, max, size - len));
        }
        else
        {
            var size = view.Height;
            // Same length rule as the horizontal case, applied to the height.
            var len = Math.Clamp(size * size / (size + max), Math.Min(24.0 * u, size), size);
            var pos = view.Y + (size - len) * (scroll / max);
            dc.DrawRectangle(B(WithA(tr, (byte)(over ? 80 : 50))), null,
                R(view.Right - tt, view.Y, th, size), rad, rad);
            dc.DrawRectangle(B(WithA(drag ? this.Scol(Sc.Accent) : tr, 220)), null,
                R(view.Right - tt, pos, th, len), rad, rad);
            s?.Bars.Add(new SBar(b, track, R(track.X, pos, track.Width, len), false, max, size - len));
        }
    }

    /// <summary>
    /// After 500 ms since _sceneMoveAt, shows the tooltip text S(3) of a block in the current pass
    /// that holds the mouse, inside a shadowed box kept within w by h.
    /// </summary>
    private void SceneTooltip(DrawingContext dc, SceneTree s, double w, double h)
    {
        if ((DateTime.UtcNow - this._sceneMoveAt).TotalMilliseconds < 500)
            return;
        SBlock tip = null;
        // Walks Order backwards, so the last matching block in Order wins.
        for (var i = s.Order.Count - 1; i >= 0 && tip is null; i--)
        {
            var b = s.Order[i];
            if (b.Pass == s.Pass && b.Has(PTooltip) && b.Box.Contains(this._mouse)
                && b.Clip.Contains(this._mouse))
                tip = b;
        }

        if (tip is null)
            return;
        var u = this._u;
        var t = Text(tip.S(3), Ui, 13.0, this.Scol(Sc.Text));
        // Wrapping width is at most 400u, at least 40u narrower than the surface, and never below
        // 1.
        t.MaxTextWidth = Math.Max(Math.Min(400.0 * u, w - 40.0 * u), 1.0);
        var bw = t.Width + 16.0 * u;
        var bh = t.Height + 10.0 * u;
        var x = this._mouse.X + 14.0 * u;
        var y = this._mouse.Y + Gap * u;
        // With w 800, u 1, mouse x 700 and bw 150, the box would end at 864, past 796, so it flips
        // left of the pointer to x = 540, but never nearer than 4u to the edge.
        if (x + bw > w - 4.0 * u)
            x = Math.Max(this._mouse.X - bw - 10.0 * u, 4.0 * u);
        if (y + bh > h - 4.0 * u)
            y = Math.Max(this._mouse.Y - bh - 6.0 * u, 4.0 * u);
        dc.DrawRectangle(B(Color.FromArgb(90, 0, 0, 0)), null, new Rect(x + 2.0 * u, y + 3.0 * u, bw, bh),
            6.0 * u, 6.0 * u);
        dc.DrawRectangle(B(WithA(this.Mix(this.Scol(Sc.Panel), Colors.Black, 0.25), 245)),
            new Pen(B(this.Scol(Sc.Border)), 1.0 * u, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0),
            new Rect(x, y, bw, bh), 6.0 * u, 6.0 * u);
        dc.DrawText(t, new Point(x + 8.0 * u, y + 5.0 * u));
    }

    // focus: buttons, checks and fields – the controls that 'get used'. lists and radio options
    // drive through their own selection; the key panel, images, shapes etc take none.
    static bool SFocusable(SceneTree s, SBlock b) =>
        b.Id != 0 && b.Pass == s.Pass && !b.Off && (IsControl(b.Kind)
            ? b.Kind != 27 || b.U(125, 0) != 0 || b.Flag(PPane)
            : b.Kind == 5 && b.Flag(PPane));
    /// <summary>
    /// Yields null when no id is set, the id is unknown, or the block is no longer focusable, so a
    /// stale focus id reads as no focus.
    /// </summary>
    static SBlock SceneFocused(SceneTree s) =>
        s.Focus != 0 && s.ById.TryGetValue(s.Focus, out var b) && SFocusable(s, b) ? b : null;
    static List<SBlock> Focusables(SceneTree s) => s.Order.Where(b => SFocusable(s, b)).ToList();
    /// <summary>
    /// Restarts the caret timer and scrolls the block into view along with the id change.
    /// </summary>
    private void FocusTo(SceneTree s, SBlock b)
    {
        s.Focus = b.Id;
        this._caretAt = DateTime.UtcNow;
        this.SceneIntoView(s, b);
    }

    // Tab / shift-tab walk the focusables in document order, wrapping; none focusable falls
    // through to the host.
    private bool FocusStep(SceneTree s, int d)
    {
        var fs = Focusables(s);
        if (fs.Count == 0)
            return false;
        var i = SceneFocused(s) is { } f ? fs.IndexOf(f) : -1;
        // With no focus, forward picks the first focusable and backward the last; otherwise the
        // index wraps: with 4 focusables at index 0, d = -1 gives (0 - 1 + 4) % 4 = 3.
        this.FocusTo(s, fs[i < 0 ? d > 0 ? 0 : fs.Count - 1 : (i + d + fs.Count) % fs.Count]);
        return true;
    }

    // The arrows move between controls on screen: the distance across the direction of travel
    // counts three times. A direction with no control that way falls through, so a list keeps
    // scrolling.
    private bool FocusMove(SceneTree s, SBlock f, int dx, int dy)
    {
        var fs = Focusables(s);
        if (fs.Count == 0)
            return false;
        if (f is null)
        {
            // With nothing focused, Right or Down picks the first focusable and Left or Up the
            // last.
            this.FocusTo(s, dx + dy > 0 ? fs[0] : fs[fs.Count - 1]);
            return true;
        }

        var c = f.Box;
        SBlock best = null;
        var bd = double.MaxValue;
        foreach (var q in fs)
        {
            if (ReferenceEquals(q, f))
                continue;
            var qx = q.Box.X + q.Box.Width / 2.0 - (c.X + c.Width / 2.0);
            var qy = q.Box.Y + q.Box.Height / 2.0 - (c.Y + c.Height / 2.0);
            // A candidate must lie more than 1 unit beyond the current centre in the direction of
            // travel.
            if (dx != 0 && (dx > 0 ? qx <= 1.0 : qx >= -1.0) || dy != 0 && (dy > 0 ? qy <= 1.0 : qy >= -1.0))
                continue;
            // Moving right, a control 100 to the right and 10 down scores 100 + 30 = 130, which
            // beats one 40 right and 40 down at 40 + 120 = 160. On a tie the earlier control in
            // Order is kept.
            var d = dx != 0 ? Math.Abs(qx) + 3.0 * Math.Abs(qy) : Math.Abs(qy) + 3.0 * Math.Abs(qx);
            if (d < bd)
            {
                bd = d;
                best = q;
            }
        }

        if (best is null)
            return false;
        this.FocusTo(s, best);
        return true;
    }

    // A button that answers to a key of its own.
    static bool KeyMatch(int k, int cp) => k == cp || (k > 32 && k < 65536 && cp > 32 && cp < 65536
        && char.ToUpperInvariant((char)k) == char.ToUpperInvariant((char)cp));
    /// <summary>
    /// Returns the first enabled button (kind 20) in Order, in the current pass and with an id,
    /// whose PKey code matches cp exactly, or without regard to case for codes 33 to 65535.
    /// </summary>
    static SBlock HotkeyButton(SceneTree s, int cp)
    {
        foreach (var b in s.Order)
            if (b.Kind == 20 && b.Pass == s.Pass && !b.Off && b.Id != 0
                && b.Has(PKey) && KeyMatch(b.U(PKey, 0), cp))
                return b;
        return null;
    }

    // A reply is outstanding: drop the wait after two seconds in case it never comes.
    private void SceneWaitCheck()
    {
        if (this._waiting && (DateTime.UtcNow - this._sceneWaitAt).TotalSeconds > 2.0)
        {
            this._waiting = false;
            this._scenePressed = 0;
        }
    }

    /// <summary>
    /// pressed holds the button id for a press and 0 for other replies.
    /// </summary>
    private void SceneWait(ushort pressed)
    {
        this._waiting = true;
        this._sceneWaitAt = DateTime.UtcNow;
        this._scenePressed = pressed;
    }

    // Every named field block as id=length|utf8 pairs, base64d as the wire's b64= value.
    static string SceneFieldsB64(SceneTree s)
    {
        // Each field is written as id low, id high, length low, length high, then the bytes: id 5
        // with value "ab" gives 05 00 02 00 61 62. Values longer than 65535 bytes are cut to that
        // length.
        var d = new List<byte>();

        void Walk(SBlock b)
        {
            // Only kinds 21 and 26 with a nonzero id are written, depth first from s.Top, each
            // parent before its children.
            if (b.Kind is 21 or 26 && b.Id != 0)
            {
                var u = System.Text.Encoding.UTF8.GetBytes(b.Value);
                var n = Math.Min(u.Length, ushort.MaxValue);
                d.AddRange([(byte)b.Id, (byte)(b.Id >> 8), (byte)n, (byte)(n >> 8)]);
                d.AddRange(u.AsSpan(0, n).ToArray());
            }

            foreach (var k in b.Kids)
                Walk(k);
        }

        Walk(s.Top);
        return Convert.ToBase64String(d.ToArray());
    }

    // A press sends the button's id, with the named fields when the button asks for them.
    private void ScenePress(SceneTree s, SBlock b)
    {
        // Ignored while a reply is pending; otherwise the wait records this button's id.
        if (this._waiting || b.Off || b.Id == 0)
            return;
        this.SceneWait(b.Id);
        this.Reply($"Press;id={b.Id}" + (b.Flag(PSubmit) ? ";b64=" + SceneFieldsB64(s) : ""));
    }

    // Submit from a field, with all named fields.
    private void SceneSubmit(SceneTree s, SBlock f)
    {
        if (this._waiting || f.Off || f.Id == 0)
            return;
        this.SceneWait(0);
        this.Reply($"Submit;id={f.Id};b64={SceneFieldsB64(s)}");
        // Runs only for kind 26, after the Submit reply is sent.
        if (f.Kind == 26)
            InputSubmitted(f);
    }

    // Go back a step.
    private void SceneBack()
    {
        if (this._waiting)
            return;
        this.SceneWait(0);
        this.Reply("Back");
    }

    // Keys with no control of their own: the host decides what the key means now.
    private void SceneSendKey(SceneTree s, int vk, bool alt, bool ctrl, int cp, string fields = null)
    {
        if (this._waiting)
            return;
        this.SceneWait(0);
        // Shift comes from _keyMods, which SceneKey stores before it calls here, not from a
        // parameter.
        var shift = (this._keyMods & KeyModifiers.Shift) != 0;
        this.Reply($"Key;vk={vk};key={cp};focus={SceneFocused(s)?.Id ?? 0}"
            + (alt ? ";alt=1" : "") + (ctrl ? ";ctrl=1" : "") + (shift ? ";shift=1" : "")
            + (fields != null ? ";b64=" + fields : ""));
    }

    /// <summary>
    /// Sends vk 0 and key 0 with the extra text in what. It checks the wait but does not start one.
    /// Alt is not added here, so callers put alt=1 into what themselves.
    /// </summary>
    private void SceneSendKeyX(SceneTree s, string what)
    {
        if (this._waiting)
            return;
        var m = this._keyMods;
        this.Reply($"Key;vk=0;key=0;focus={SceneFocused(s)?.Id ?? 0};{what}"
            + ((m & KeyModifiers.Control) != 0 ? ";ctrl=1" : "")
            + ((m & KeyModifiers.Shift) != 0 ? ";shift=1" : ""));
    }

    // Radio options and checks each send a Change with their new state.
    private void SChoiceSet(SBlock b, int i)
    {
        // Out-of-range, unchanged or disabled choices are ignored; the range is the Strs(82)
        // count. The index changes even when the block has no id and so sends nothing.
        if (b.Off || i == b.Index || i < 0 || i >= b.Strs(82).Length)
            return;
        b.Index = i;
        if (b.Id != 0)
            this.Reply($"Change;id={b.Id};i={i}");
    }

    private void CheckToggle(SBlock b)
    {
        if (b.Off)
            return;
        // The check flips locally even without an id, in which case no reply is sent.
        b.On = !b.On;
        if (b.Id != 0)
            this.Reply($"Change;id={b.Id};on={(b.On ? 1 : 0)}");
    }

    // Immediate fields send each edit as a Change, or mark it pending; the rest keep their
    // buffer.
    private void FieldChanged(SBlock b)
    {
        // ChangedAt is stamped on every edit, live or not.
        b.ChangedAt = DateTime.UtcNow;
        if (!b.Flag(PLive) || b.Id == 0)
            return;
        // Debounced fields defer their Change; the pending flag is left for other code to send.
        if (b.Has(PDebounce))
            b.ChangePending = true;
        else
            this.Reply($"Change;id={b.Id};b64="
                + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(b.Value)));
    }

    private void ListSelect(SBlock b, int i)
    {
        // No range check is made here; setting ShowSel makes the next DrawSList scroll the new row
        // into view.
        if (i == b.Index)
            return;
        b.Index = i;
        b.ShowSel = true;
        if (b.Id != 0)
            this.Reply($"Select;id={b.Id};i={i}");
    }

    private void ListActivate(SBlock b, int i)
    {
        if (this._waiting || b.Off || b.Id == 0)
            return;
        this.SceneWait(0);
        this.Reply($"Activate;id={b.Id};i={i}");
    }

    // Keys. The focused control gets first say; Tab and the arrows move focus; Enter presses
    // the focused button or flips the focused check. Unhandled keys return false.
    private bool SceneKey(Key key, KeyModifiers mods)
    {
        // Without a scene, or before it is complete, only Escape is handled, and it goes to
        // NewsBack.
        var s = this._scene;
        if (s is null || !this._complete)
        {
            if (key == Key.Escape)
                this.NewsBack();
            return key == Key.Escape;
        }

        this.SceneWaitCheck();
        this._keyMods = mods;
        var alt = (mods & KeyModifiers.Alt) != 0;
        var ctrl = (mods & KeyModifiers.Control) != 0;
        var shift = (mods & KeyModifiers.Shift) != 0;
        var fc = SceneFocused(s);
        // Escape first closes a popup through PopClose. When the focused control is an input (kind
        // 26) with an open menu, PopClose is skipped and Escape goes to the input's own handlers.
        if (key == Key.Escape && (fc?.Kind != 26 || this.OpenMenuFor(s, fc) is null)
            && this.PopClose(s))
        {
            this.Redraw();
            return true;
        }

        if (fc != null)
            this._caretAt = DateTime.UtcNow;               // caret solid while editing
        // Handlers are tried in this order, and the first that returns true consumes the key. Alt
        // skips all of them; Ctrl also skips the list, choice, pane and slider handlers. An input
        // tries InputKey before InputEdit.
        if (fc is { } ff && !alt && ff.Kind == 21 && this.FieldKey(s, ff, key, ctrl, shift)
            || fc is { } ffp && !alt && ffp.Kind == 26
            && (this.InputKey(s, ffp, key, ctrl, shift) || this.InputEdit(s, ffp, key, ctrl, shift))
            || fc is { } fl && !alt && fl.Kind == 27 && this.VListKey(s, fl, key, ctrl, shift)
            || fc is { } fs && !alt && !ctrl && fs.Kind == 24 && this.SListKey(fs, key)
            || fc is { } fr && !alt && !ctrl && fr.Kind == 22
                && (key == Key.Left || key == Key.Right)
                && this.ChoiceStep(fr, key == Key.Left ? -1 : 1)
            || fc is { } fp && !alt && !ctrl && fp.Kind == 5 && this.PaneKey(s, fp, key)
            || fc is { } fm && !alt && !ctrl && fm.Kind == 35 && this.SliderKey(fm, key))
        {
            this.Redraw();
            return true;   // the control consumed it
        }

        switch (key)
        {
            case Key.Tab:
                // Ctrl+Tab, or Tab with nothing focusable, is sent to the host as vk 5.
                if (ctrl || !this.FocusStep(s, shift ? -1 : 1))
                    this.SceneSendKey(s, 5, alt, ctrl, 0);
                break;
            case Key.Escape:
                // a button whose key is Escape takes it; else go back
                if (HotkeyButton(s, 27) is { } eb)
                    this.ScenePress(s, eb);
                else
                    this.SceneBack();
                break;
            case Key.Enter:
                // Enter presses a focused button or flips a focused check; otherwise a button
                // bound to code 13 is pressed; otherwise vk 9 goes to the host.
                if (fc?.Kind == 20)
                    this.ScenePress(s, fc);
                else if (fc?.Kind == 23)
                    this.CheckToggle(fc);
                else if (HotkeyButton(s, 13) is { } b)
                    this.ScenePress(s, b);
                else
                    this.SceneSendKey(s, 9, alt, ctrl, 0);
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down:
                var ddx = key == Key.Left ? -1 : key == Key.Right ? 1 : 0;
                var ddy = key == Key.Up ? -1 : key == Key.Down ? 1 : 0;
                // With Alt or Ctrl, or with no control in that direction, arrows go to the host as
                // vk 1, 2, 6 and 7 for Left, Right, Up and Down.
                if (!alt && !ctrl && this.FocusMove(s, fc, ddx, ddy))
                    break;
                this.SceneSendKey(s, key == Key.Left ? 1 : key == Key.Right ? 2 : key == Key.Up ? 6 : 7,
                    alt, ctrl, 0);
                break;
            case Key.Home or Key.End or Key.PageUp or Key.PageDown:
                // the scene scrolls first; the host gets the key otherwise
                if (alt || ctrl || !this.SceneScrollKey(s, key))
                    this.SceneSendKey(s, key == Key.PageUp ? 10 : key == Key.PageDown ? 11
                        : key == Key.Home ? 12 : 13, alt, ctrl, 0);
                break;
            case Key.Delete:
                this.SceneSendKey(s, 3, alt, ctrl, 0);
                break;
            case Key.Back:
                this.SceneSendKey(s, 4, alt, ctrl, 0);
                break;
            case Key.F1:
                this.SceneSendKey(s, 8, alt, ctrl, 0);
                break;
            // Ctrl+C sends key=67 with ctrl=1. F1 is caught above, so this branch sends fn=2 to
            // fn=12. For Alt+digit, '0' + offset is an int, so Alt+3 sends ch=51.
            default:
                // letters with ctrl, the other function keys, and letters and digits with alt
                // go to the host; anything else is not ours.
                if (ctrl && key >= Key.A && key <= Key.Z)
                    this.SceneSendKey(s, 0, alt, true, 'A' + (key - Key.A));
                else if (key >= Key.F1 && key <= Key.F12)
                    this.SceneSendKeyX(s, $"fn={key - Key.F1 + 1}");
                else if (alt && !ctrl && key is >= Key.D0 and <= Key.Z)
                    this.SceneSendKeyX(s, $"alt=1;ch={(key <= Key.D9 ? '0' + (key - Key.D0) : 'A' + (key - Key.A))}");
                else
                    return false;
                break;
        }

        // Every handled key ends with a redraw, including keys passed to the host.
        this.Redraw();
        return true;
    }
}
