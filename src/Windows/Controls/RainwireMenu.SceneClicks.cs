/*
 * Routes pointer and keyboard input on a scene of blocks, runs its timed reports, and measures,
 * arranges and draws pop-ups, links and splits. Hit tests walk s.Order from last to first, so the
 * topmost block wins, and they skip any block whose Pass differs from the scene's. Host actions go
 * out through Reply as semicolon-separated key=value text. Local changes bump _sceneArr or
 * _sceneGen, and many also call Redraw. Open pop-ups sit on the s.Pops stack with the last one on
 * top, and click timing in _clickAt is shared by SceneClickV2 and VSelectClick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu
{
    /// <summary>
    /// Draws each pop-up of the current pass in stack order, so later ones paint over earlier ones.
    /// Each gets a translucent black shadow offset 3 by 4 units, then the dimmed panel with a
    /// border.
    /// </summary>
    private void DrawPops(DrawingContext dc, SceneTree s)
    {
        foreach (var b in s.Pops)
        {
            if (b.Pass != s.Pass) continue;
            // Kind 31 gets square corners; every other kind gets an 8-unit radius.
            var r = (b.Kind == 31 ? 0 : 8) * _u;
            var bg = Mix(Scol(Sc.Panel), Colors.Black, Dim);
            var pen = new Pen(B(Scol(Sc.Border)), 1 * _u);
            pen.Freeze();
            var rect = new Rect(b.Box.X + 3 * _u, b.Box.Y + 4 * _u, b.Box.Width, b.Box.Height);
            dc.DrawRoundedRectangle(B(Color.FromArgb(110, 0, 0, 0)), null, rect, r, r);
            dc.DrawRoundedRectangle(B(bg), pen, b.Box, r, r);
            // Kind-20 rows inside a kind-28 pop-up that are on or hovered get their highlight
            // before the kids draw on top of it.
            if (b.Kind == 28)
            {
                foreach (var k in b.Kids)
                    if (k.Kind == 20 && k.Pass == s.Pass && (k.On || IsHover(k)))
                        dc.DrawRoundedRectangle(B(WithA(Scol(Sc.SelBg), 140)), null, k.Box, 5 * _u, 5 * _u);
            }
            DrawKids(dc, s, b, b.Box);
        }
    }

    /// <summary>
    /// Searches from the top of the stack, so the most recently opened pop-up containing p wins;
    /// returns null when p lies in none.
    /// </summary>
    private static SBlock PopAt(SceneTree s, Point p)
    {
        for (var i = s.Pops.Count - 1; i >= 0; i--)
            if (s.Pops[i].Box.Contains(p)) return s.Pops[i];
        return null;
    }

    /// <summary>
    /// Closes the top pop-up and leaves any pop-ups below it open; returns false on an empty stack.
    /// </summary>
    private bool PopClose(SceneTree s)
    {
        if (s.Pops.Count == 0) return false;
        var b = s.Pops[s.Pops.Count - 1];
        b.Open = false;
        b.Closed = true;
        // Back is reported only for pop-ups with flag 135 and a nonzero id.
        if (b.Flag(135) && b.Id != 0) Reply($"Back;id={b.Id}");
        s.Pops.RemoveAt(s.Pops.Count - 1);
        _sceneArr++;
        Redraw();
        return true;
    }

    /// <summary>
    /// The first eligible block under p that either opens a menu or reports a right click ends the
    /// search; blocks doing neither let it continue downward.
    /// </summary>
    private bool SceneRightClick(SceneTree s, Point p)
    {
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || !b.Box.Contains(p) || !b.Clip.Contains(p) || HoverHidden(b)) continue;
            var pm = b.Kids.FirstOrDefault(k => k.Kind == 28 && k.Flag(131));
            if (pm != null)
            {
                // Every other pop-up is marked closed first, so only the menu just opened stays
                // open, placed at the pointer.
                foreach (var o in s.Pops) o.Open = false;
                pm.Open = true;
                pm.Closed = false;
                pm.OpenAt = p;
                _sceneArr++;
                Redraw();
                return true;
            }
            // Bit 8 of prop 98 asks for right clicks to be reported.
            if ((b.U(98, 0) & 8) != 0 && b.Id != 0)
            {
                Reply($"Click;id={b.Id};n=1;btn=r" + ClickWhere(b, p));
                return true;
            }
        }
        return false;
    }

    /// <summary>Left click on the scene: bottom-bar rows, links and pop-ups first, then the blocks from the top down.</summary>
    private bool SceneClickV2(SceneTree s, Point p)
    {
        // bottom bar: its rows take the click
        foreach (var f in s.Order)
            if (f.Kind == 26 && f.Pass == s.Pass)
                foreach (var k in f.Kids)
                    if (k.Kind == 30 && k.Pass == s.Pass && k.Box.Contains(p) && k.Id != 0)
                    {
                        // Bottom-bar rows are tested before links and pop-ups, scanning s.Order
                        // forward rather than topmost first.
                        ScenePress(s, k);
                        return true;
                    }
        // inline link: its own action, takes precedence over everything below
        var url = LinkAt(s, p);
        if (url?.Item1 != null && url?.Item2 != null)
        {
            // Base64 over UTF-8 keeps semicolons or equals signs in the URL from splitting the
            // key=value reply.
            Reply($"Link;id={url.Value.Item1.Id};url={Convert.ToBase64String(Encoding.UTF8.GetBytes(url.Value.Item2))}");
            return true;
        }
        // A click outside every pop-up only closes the top one and is consumed, so the block
        // beneath gets nothing.
        if (s.Pops.Count > 0 && PopAt(s, p) == null)
        {
            PopClose(s);
            return true;
        }
        var topPop = PopAt(s, p);
        if (topPop != null && topPop.Kind == 28)
        {
            var row = topPop.Kids.FirstOrDefault(k => k.Kind == 20 && k.Box.Contains(p) && !k.Off);
            // A click on a gap or on a disabled row inside the menu is swallowed.
            if (row == null) return true;
            var occ = topPop.U(132, 0);
            // When prop 132 names a kind-26 block, the row goes to CompletePick instead of being
            // pressed.
            if (occ > 0 && s.ById.TryGetValue((ushort)occ, out var sel) && sel.Kind == 26) CompletePick(s, sel, row);
            else
            {
                topPop.Open = false;
                if (topPop.Has(132)) topPop.Closed = true;
                ScenePress(s, row);
            }
            return true;
        }
        // All remaining blocks are tested topmost first, skipping ones that are off, hover-hidden,
        // or outside their box or clip at p.
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || b.Off || !b.Box.Contains(p) || !b.Clip.Contains(p) || HoverHidden(b)) continue;
            if (b.Kind == 20 && b.Flag(134))
            {
                var pop = b.Kids.FirstOrDefault(k => k.Kind == 28);
                if (pop != null)
                {
                    // Toggles the row's child pop-up. Without prop 132 it anchors at the row's
                    // bottom-left corner, otherwise OpenAt stays default.
                    pop.Open = !pop.Open;
                    pop.Closed = false;
                    pop.OpenAt = default;
                    if (!pop.Has(132)) pop.OpenAt = new Point(b.Box.X, b.Box.Bottom);   // the row's corner
                    _sceneArr++;
                    return true;
                }
            }
            // Prop 139 holds the id of a kind-31 block whose open state this row toggles.
            if (b.Kind == 20 && b.Has(139) && s.ById.TryGetValue((ushort)b.U(139, 0), out var fld) && fld.Kind == 31)
            {
                fld.Open = !fld.Open;
                fld.Closed = false;
                _sceneArr++;
                return true;
            }
            if (b.Kind == 20 && b.Has(128) && b.Id != 0)
            {
                Reply($"Sort;id={b.Id};col={b.U(128, 0)}");
                return true;
            }
            if (b.Kind == 30 && b.Id != 0)
            {
                ScenePress(s, b);
                return true;
            }
            if (b.Kind == 27)
            {
                // A hit region tagged -2 jumps to the end, clearing the new-row count and the
                // anchor row.
                if (b.Hits.Any(h => h.Item2 == -2 && h.Item1.Contains(p)))
                {
                    b.Scroll = b.ScrollMax; b.AtEnd = true; b.NewCount = 0; b.AnchorRow = -1;
                    _sceneArr++;
                    return true;
                }
                // With prop 125 above 0, the first row of the current pass containing p takes the
                // click. A click between rows falls through to the checks below.
                if (b.U(125, 0) > 0 && b.Rows != null)
                {
                    var ri = -1;
                    for (var ri2 = 0; ri2 < b.Rows.Count; ri2++)
                    {
                        var r = b.Rows[ri2];
                        if (r != null && r.Pass == s.Pass && r.Box.Contains(p)) { ri = ri2; break; }
                    }
                    if (ri >= 0) { VSelectClick(s, b, ri); return true; }
                }
            }
            if ((b.U(98, 0) & 7) != 0 && b.Id != 0)
            {
                var now = DateTime.UtcNow;
                // Example: clicks on one id at 0, 300 and 600 ms count 1, 2 and 3, and a fourth at
                // 900 ms stays 3. A gap of 400 ms or more, or another id, restarts the count at 1.
                _clickCount = _clickId == b.Id && (now - _clickAt).TotalMilliseconds < 400 ? Math.Min(_clickCount + 1, 3) : 1;
                _clickId = b.Id;
                _clickAt = now;
                var clk = b.U(98, 0);
                // Bits 1, 2 and 4 of prop 98 choose which counts are reported; the click is
                // consumed even when its count is not.
                if ((_clickCount == 1 && (clk & 1) != 0) || (_clickCount == 2 && (clk & 2) != 0) || (_clickCount == 3 && (clk & 4) != 0))
                {
                    var m = Keyboard.Modifiers;
                    Reply($"Click;id={b.Id};n={_clickCount};btn=l" + ((m & ModifierKeys.Control) != 0 ? ";ctrl=1" : "") + ((m & ModifierKeys.Shift) != 0 ? ";shift=1" : "") + ClickWhere(b, p));
                }
                return true;
            }
            // A control on top stops the search and returns false.
            if (IsControl(b.Kind)) return false;   // a field keeps the press for its own caret
        }
        return false;
    }

    /// <summary>A click on a list row: a double click, or a plain click on the sole selected row, activates it; ctrl toggles a row, shift fills the range, else the row alone is selected.</summary>
    private void VSelectClick(SceneTree s, SBlock v, int row)
    {
        var mods = Keyboard.Modifiers;
        var c2 = (mods & ModifierKeys.Control) != 0;
        var sh = (mods & ModifierKeys.Shift) != 0;
        var multi = v.U(125, 0) == 2;
        var now = DateTime.UtcNow;
        // a click on the list gives it the keyboard focus
        if (v.Id != 0) s.Focus = v.Id;
        // a second click on the same row within 400 ms counts as a double click
        var dbl = v.SelCur == row && (now - _clickAt).TotalMilliseconds < 400;
        _clickAt = now;
        // Activation leaves the selection untouched. Because _clickAt is also set by SceneClickV2,
        // a counted click elsewhere restarts the 400 ms window.
        if (dbl || (!c2 && !sh && v.Sel.Count == 1 && v.Sel.Contains(row) && !multi))
        {
            if (v.Id != 0) Reply($"Activate;id={v.Id};i={row}");
            return;
        }
        // Ctrl and shift only act in multi mode (prop 125 equal to 2), and a shift range needs an
        // anchor; otherwise the click selects a single row.
        if (multi && c2)
        {
            if (!v.Sel.Remove(row)) v.Sel.Add(row);
            v.SelAnchor = row;
        }
        else if (multi && sh && v.SelAnchor >= 0)
        {
            v.Sel.Clear();
            // Example: with the anchor at 2, a click on row 5 selects rows 2 to 5. The anchor
            // stays at 2, so the next shift click also extends from 2.
            for (var i = Math.Min(v.SelAnchor, row); i <= Math.Max(v.SelAnchor, row); i++) v.Sel.Add(i);
        }
        else { v.Sel.Clear(); v.Sel.Add(row); v.SelAnchor = row; }
        v.SelCur = row;
        v.SelAt = now;
        // A cleared SelSent marks the selection as not yet reported; VSetSel sets it true instead.
        v.SelSent = false;
        Redraw();
    }

    /// <summary>
    /// Replaces the selection with one row and marks it sent, unlike the click and key paths.
    /// </summary>
    private static void VSetSel(SBlock v, int row)
    {
        v.Sel.Clear();
        v.Sel.Add(row);
        v.SelCur = row;
        v.SelAnchor = row;
        v.SelSent = true;
    }

    private bool VListKey(SceneTree s, SBlock v, Key key, bool ctrl, bool shift)
    {
        var total = VTotal(v);
        if (total == 0) return false;
        var cur = Math.Clamp(v.SelCur, 0, total - 1);
        // One page is the number of visible rows minus one, never below 1. Row height is prop 120
        // units or 1.6 units. Example: View of 20 units at 1.6 gives 12.5, which truncates to 12,
        // so a page is 11.
        var page = Math.Max((int)(v.View / Math.Max((v.Has(120) ? v.F(120, 0) : 1.6) * SU, 1)) - 1, 1);
        var next = key switch
        {
            Key.Up => cur - 1,
            Key.Down => cur + 1,
            Key.Home => 0,
            Key.End => total - 1,
            Key.PageUp => cur - page,
            Key.PageDown => cur + page,
            _ => int.MinValue
        };
        // Ctrl+A selects every row only in multi mode, without moving SelCur or scrolling.
        if (key == Key.A && ctrl && v.U(125, 0) == 2)
        {
            v.Sel.Clear();
            for (var i = 0; i < total; i++) v.Sel.Add(i);
            v.SelAt = DateTime.UtcNow;
            v.SelSent = false;
            return true;
        }
        // Enter activates the clamped current row, even when SelCur was out of range.
        if (key == Key.Enter && v.Id != 0)
        {
            Reply($"Activate;id={v.Id};i={cur}");
            return true;
        }
        // int.MinValue marks a key the list leaves to other handlers.
        if (next == int.MinValue) return false;
        next = Math.Clamp(next, 0, total - 1);
        if (shift && v.U(125, 0) == 2)
        {
            // A shift move with no anchor starts the range at the current row.
            if (v.SelAnchor < 0) v.SelAnchor = cur;
            v.Sel.Clear();
            for (var i = Math.Min(v.SelAnchor, next); i <= Math.Max(v.SelAnchor, next); i++) v.Sel.Add(i);
        }
        else { v.Sel.Clear(); v.Sel.Add(next); v.SelAnchor = next; }
        v.SelCur = next;
        v.SelAt = DateTime.UtcNow;
        v.SelSent = false;
        // Scrolls only when the row's position is laid out, by the least amount needed. A row
        // above the view aligns to its top edge, a row below aligns to its bottom edge.
        if (next < v.RowY.Count)
        {
            if (v.RowY[next] < v.Scroll) v.Scroll = v.RowY[next];
            else if (v.RowY[next] + v.RowH[next] > v.Scroll + v.View) v.Scroll = v.RowY[next] + v.RowH[next] - v.View;
            v.AnchorRow = -1;   // an arrow walk, not the model growing
            _sceneArr++;
        }
        return true;
    }

    /// <summary>
    /// Ctrl+V always pastes, and Enter is special only with flag 79.
    /// </summary>
    private bool InputEdit(SceneTree s, SBlock b, Key key, bool ctrl, bool shift)
    {
        if (ctrl && key == Key.V) { InputPaste(s, b); return true; }
        if (key == Key.Enter && b.Flag(79))
        {
            // With flag 75, plain Enter submits and Shift+Enter inserts a newline. Ctrl+Enter, or
            // a newline InputText refuses, falls through to FieldKey.
            if (b.Flag(75) && !shift) { SceneSubmit(s, b); return true; }
            if (!ctrl && InputText(s, b, "\n")) return true;
        }
        return FieldKey(s, b, key, ctrl);
    }

    /// <summary>The link under the cursor: the block and its URL, else none.</summary>
    private (SBlock, string)? LinkAt(SceneTree s, Point p)
    {
        // Lays out each topmost kind-10 block with links at its inner width. The first link whose
        // filled highlight geometry contains p wins; zero-length ranges are skipped.
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Kind != 10 || b.Pass != s.Pass || b.Links.Count == 0 || !b.Box.Contains(p) || !b.Clip.Contains(p)) continue;
            var ln = TextFt(b, b.Inner.Width);
            var hp = new Point(b.Inner.X, b.Inner.Y);
            foreach (var (s0, len, url) in b.Links)
            {
                if (len <= 0) continue;
                var g = ln.BuildHighlightGeometry(hp, s0, len);
                if (g?.FillContains(p) == true) return (b, url);
            }
        }
        return null;
    }

    /// <summary>Whether the pointer over the scene shows the hand: over a link, a pressable button or a clickable block.</summary>
    private bool SceneHandAt(SceneTree s, Point p)
    {
        // Unlike click routing, any eligible block under p can give the hand, not just the
        // topmost.
        if (LinkAt(s, p).HasValue) return true;
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || !b.Box.Contains(p) || !b.Clip.Contains(p) || HoverHidden(b)) continue;
            // Only bits 1 and 2 of prop 98 count here, so a block with bit 4 alone shows no hand.
            if ((b.Kind == 30 && b.Id != 0) || (b.U(98, 0) & 3) != 0) return true;
        }
        return false;
    }

    /// <summary>Right-click: over a widget its own handling, else on the scene the block's context menu.</summary>
    private void OnRightClick(Point p)
    {
        // Ignored while the control is down or a dialog is open. Scene right clicks wait until
        // _complete is set.
        if (!IsUp || _dialog != null) return;
        _active = true;
        if (!_isScene && WidgetRightClick(p)) return;
        if (_isScene && _scene != null && _complete && SceneRightClick(_scene, p)) Redraw();
    }

    /// <summary>
    /// Underlines each link 1.5 units above the bottom of its highlight bounds. The underline is at
    /// least one pixel thick, in full accent under the pointer and alpha 170 otherwise.
    /// </summary>
    private void DrawLinks(DrawingContext dc, SBlock b)
    {
        if (b.Links.Count == 0 || b.Ft == null) return;
        var org = new Point(b.Inner.X, b.Inner.Y);
        foreach (var (s, len, _) in b.Links)
        {
            if (len <= 0) continue;
            var g = b.Ft.BuildHighlightGeometry(org, s, len);
            if (g == null) continue;
            var hot = g.FillContains(_mouse);
            var r = g.Bounds;
            dc.DrawRectangle(B(hot ? Scol(Sc.Accent) : WithA(Scol(Sc.Accent), 170)), null, R(r.X, r.Bottom - 1.5 * _u, r.Width, Math.Max(_u, 1)));
        }
    }

    /// <summary>
    /// Non-finite values print as 0.0, so replies never carry NaN or infinity text.
    /// </summary>
    private static string F1(double v) => (double.IsFinite(v) ? v : 0).ToString("0.0", Inv);

    /// <summary>The action type of a key code; 0 when the key maps to none.</summary>
    private static byte KeyTypeV6(byte k) => k switch
    {
        162 or 164 or 171 or 175 => 1,
        158 => 2,
        163 => 3,
        159 or 160 or 161 or 168 or 169 or 170 or 172 or 173 => 4,
        174 => 5,
        167 => 7,
        165 or 166 => 8,
        _ => 0
    };

    /// <summary>Applies a scroll position the host stored on the block, in units, once, then drops it.</summary>
    private void ScrollPosApply(SBlock b)
    {
        // Prop 159 must be exactly four bytes, read as a single-precision float in the platform's
        // byte order.
        if (!b.Props.TryGetValue(159, out var bytes) || bytes.Length != 4) return;
        double pos = BitConverter.ToSingle(bytes, 0);
        if (!double.IsFinite(pos)) pos = 0;
        // Removing the prop makes the stored position apply only once.
        b.Props.Remove(159);
        // Values of 1e6 or more mean the end. Otherwise units scale by SU and clamp to the range;
        // for example 2.5 becomes 2.5 units of scroll.
        b.Scroll = pos >= 1e6 ? b.ScrollMax : Math.Clamp(pos * SU, 0, b.ScrollMax);
        b.AtEnd = b.Scroll >= b.ScrollMax - 1;
        b.AnchorRow = -1;
    }

    private void SceneTimers6(SceneTree s)
    {
        var now = DateTime.UtcNow;
        foreach (var b in s.Order)
        {
            if (b.Pass != s.Pass) continue;
            if (b.Kind == 10 && b.Has(162))
            {
                var txt = ClockCompute(b);
                // _sceneGen moves only when the text actually changes.
                if (txt != b.ClockText)
                {
                    b.ClockText = txt;
                    _sceneGen++;
                }
                // Mode 5 fires Timer once per deadline. TimerFor records the deadline already
                // reported, so a new value in prop 163 re-arms it.
                if (b.U(162, 0) == 5 && b.Id != 0 && b.Has(163) && b.TimerFor != b.U32(163))
                {
                    var now2 = DateTimeOffset.UtcNow;
                    if (now2.ToUnixTimeSeconds() >= b.U32(163))
                    {
                        b.TimerFor = b.U32(163);
                        Reply($"Timer;id={b.Id}");
                    }
                }
            }
            // scroll reports: sent once the position has been still for the block's delay
            if (b.Id != 0 && b.Has(158) && b.Kind is 5 or 27 or 32)
            {
                // Rounding to a tenth of a unit keeps sub-tenth jitter from restarting the delay.
                var (pos, max, view) = (Math.Round(b.Scroll / SU, 1), Math.Round(b.ScrollMax / SU, 1), Math.Round(b.View / SU, 1));
                if ((pos, max, view) != b.RepCur)
                {
                    b.RepCur = (pos, max, view);
                    b.RepAt = now;
                    b.RepPending = true;
                }
                // The delay is prop 158 in ms with a floor of 50. Example: at 200, every change
                // resets RepAt, and the report goes out 200 ms after the last change.
                if (b.RepPending && (now - b.RepAt).TotalMilliseconds >= Math.Max(b.U(158, 0), 50))
                {
                    b.RepPending = false;
                    // End counts as reached within one unit of the maximum.
                    var end = b.ScrollMax - b.Scroll <= SU;
                    Reply($"Scrolled;id={b.Id};pos={F1(pos)};max={F1(max)};view={F1(view)};end={(end ? 1 : 0)}");
                }
            }
        }
    }

    private void SceneSizeCheck(SceneTree s, Rect space)
    {
        // Runs only for the mounted scene with flag 8.
        if ((s.Flags & 8) == 0 || !ReferenceEquals(s, _scene)) return;
        var sz = (Math.Round(space.Width / SU, 1), Math.Round(space.Height / SU, 1));
        var now = DateTime.UtcNow;
        if (sz != s.SizeCur)
        {
            // A negative width in SizeCur is taken as no size reported yet.
            var first = s.SizeCur.Item1 < 0;
            s.SizeCur = sz;
            s.SizeAt = first ? now.AddSeconds(-1) : now;   // the mount's own size reports at once, later ones trail 300 ms behind the last
            s.SizePending = true;
        }
        if (s.SizePending && (now - s.SizeAt).TotalMilliseconds >= 300)
        {
            s.SizePending = false;
            Reply("Size;w=" + F1(sz.Item1) + ";h=" + F1(sz.Item2));
        }
    }

    /// <summary>The live text of a clock or timer block, computed on first use.</summary>
    private string ClockString(SBlock b)
    {
        // An empty result is recomputed on every call.
        if (b.ClockText.Length == 0) b.ClockText = ClockCompute(b);
        return b.ClockText;
    }

    /// <summary>
    /// Prop 162 picks the mode. Modes 1 to 4 format local now in the current culture as short time,
    /// long time, short date and general. Modes 5 to 8 use the Unix second in prop 163 as a
    /// countdown, elapsed time, relative wording, or the moment itself.
    /// </summary>
    private static string ClockCompute(SBlock b)
    {
        var cur = DateTime.Now;
        // Going through int and back to uint keeps the unsigned reading, so at is never negative.
        long at = (uint)(b.Has(163) ? (int)b.U32(163) : 0);
        DateTime AtLocal() => DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        switch (b.U(162, 0))
        {
            case 1: return cur.ToString("t", CultureInfo.CurrentCulture);
            case 2: return cur.ToString("T", CultureInfo.CurrentCulture);
            case 3: return cur.ToString("d", CultureInfo.CurrentCulture);
            case 4: return cur.ToString("g", CultureInfo.CurrentCulture);
            case 5: return ClockSpan(Math.Max(at - now, 0L));
            case 6: return ClockSpan(Math.Max(now - at, 0L));
            case 7: return Ago(now - at);
            case 8:
                return at <= 0 ? "" : AtLocal().ToString("g", CultureInfo.CurrentCulture);
            default:
                return "";
        }
    }

    private static string ClockSpan(long secs)
    {
        // Example: 90061 s gives 1d 1:01:01, 3725 s gives 1:02:05, and 65 s gives 1:05.
        long d = secs / 86400, h = secs / 3600 % 24, m = secs / 60 % 60, sec = secs % 60;
        return d > 0 ? $"{d}d {h}:{m:00}:{sec:00}" : h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m}:{sec:00}";
    }

    private static string Ago(long secs)
    {
        var future = secs < 0;
        var s = Math.Abs(secs);
        // Example: 7200 gives "2 h ago" and -100 gives "in 1 min". Anything under 45 s either way
        // is "just now", and 24 to 48 hours becomes yesterday or tomorrow.
        if (s < 45) return "just now";
        if (s >= 24 * 3600 && s < 2 * 24 * 3600) return future ? "tomorrow" : "yesterday";
        var word = s < 90 * 60 ? $"{Math.Max(s / 60, 1)} min" : s < 24 * 3600 ? $"{s / 3600} h" : $"{s / 86400} days";
        return future ? "in " + word : word + " ago";
    }

    /// <summary>A pane's floor in units (default 6).</summary>
    private double MinPane(SBlock b) => (b.Has(161) ? Math.Max(b.F(161, 0), 0) : 6) * SU;

    /// <summary>
    /// A dragged SplitAt, when not negative, beats prop 160. The result is clamped to 0.05 to 0.95,
    /// with a default of 0.5.
    /// </summary>
    private double SplitShare(SBlock b) => Math.Clamp(b.SplitAt >= 0 ? b.SplitAt : b.Has(160) ? b.F(160, 0) : 0.5, 0.05, 0.95);

    /// <summary>Natural sizes: a split's two panes side by side or top to bottom, a chart 16 by 6 units (8 by 1.5 in line), a slider its sides plus 12 units, a canvas 16 units wide or its height times its aspect.</summary>
    private Size NaturalV6(SBlock b, double inner, double fixH)
    {
        var u = SU;
        switch (b.Kind)
        {
            case 33:
            {
                var kids = VisibleKids(b);
                var gap = .6 * u;
                if (kids.Count == 0) return default;
                if (kids.Count == 1) return SMeasure(kids[0], inner);
                // Prop 37 equal to zero means side by side, with each pane offered half the width
                // left after the gap; infinite width stays infinite.
                if (b.U(37, 0) == 0)
                {
                    var halfW = double.IsInfinity(inner) ? inner : Math.Max((inner - gap) / 2, 0);
                    var na = SMeasure(kids[0], halfW);
                    var nb = SMeasure(kids[1], halfW);
                    return new Size(na.Width + gap + nb.Width, Math.Max(na.Height, nb.Height));
                }
                var aa = SMeasure(kids[0], inner);
                var bb = SMeasure(kids[1], inner);
                return new Size(Math.Max(aa.Width, bb.Width), aa.Height + gap + bb.Height);
            }
            case 34:
                return b.U(164, 0) == 3 ? new Size(8 * u, 1.5 * u) : new Size(16 * u, 6 * u);
            case 35:
            {
                var (side, cap) = SliderSides(b);
                return new Size(side + 12 * u + cap, 1.6 * u);
            }
            case 36:
            {
                var cw = CanvasW(b);
                var ch = CanvasH(b);
                var rawW = double.IsInfinity(inner) ? 16 * u : Math.Min(16 * u, inner);
                // A fixed height wins and sets the width from the aspect. Example: a 4 by 3 canvas
                // at height 30 is 40 wide; otherwise it is min(16 units, inner) wide and three
                // quarters of that high.
                return fixH > 0 ? new Size(fixH * cw / ch, fixH) : new Size(rawW, rawW * ch / cw);
            }
            default:
                return default;
        }
    }

    private void ArrangeSplit(SceneTree s, SBlock b, Rect inner, Rect clip)
    {
        var kids = VisibleKids(b);
        // The bar is reset first so that fewer than two panes leave no bar for DrawSplit to draw.
        b.SplitBar = Rect.Empty;
        if (kids.Count == 0) return;
        if (kids.Count == 1)
        {
            SArrange(s, kids[0], inner, clip, b.Off);
            return;
        }
        var horiz = b.U(37, 0) == 0;
        var line = .6 * SU;
        var maxMain = (horiz ? inner.Width : inner.Height) - line;
        var min = MinPane(b);
        // Example: with 100 px of main length, a 30 px floor and a 0.8 share, 80 clamps to 70.
        // Below 60 px the panes split evenly, ignoring the floor.
        var first = maxMain < 2 * min ? maxMain / 2 : Math.Clamp(maxMain * SplitShare(b), min, maxMain - min);
        // Snapping to device pixels puts the bar on a pixel boundary.
        first = Math.Round(first * _dpi) / _dpi;
        if (horiz)
        {
            SArrange(s, kids[0], R(inner.X, inner.Y, first, inner.Height), clip, b.Off);
            b.SplitBar = R(inner.X + first, inner.Y, line, inner.Height);
            SArrange(s, kids[1], R(inner.X + first + line, inner.Y, Math.Max(maxMain - first, 0), inner.Height), clip, b.Off);
        }
        else
        {
            SArrange(s, kids[0], R(inner.X, inner.Y, inner.Width, first), clip, b.Off);
            b.SplitBar = R(inner.X, inner.Y + first, inner.Width, line);
            SArrange(s, kids[1], R(inner.X, inner.Y + first + line, inner.Width, Math.Max(maxMain - first, 0)), clip, b.Off);
        }
    }

    private void DrawSplit(DrawingContext dc, SceneTree s, SBlock b, Rect clip)
    {
        DrawKids(dc, s, b, clip);
        if (b.SplitBar.IsEmpty) return;
        var r = b.SplitBar;
        var horiz = b.U(37, 0) == 0;
        // The bar is hot while this block is the split being dragged, or, when not off, while the
        // pointer is within 3 units of it.
        var hot = (_drag6?.Item1 == Drag6.Split && ReferenceEquals(_drag6?.Item3, b))
            || (!b.Off && Inset(r, -3 * _u).Contains(_mouse));
        var col = hot ? Scol(Sc.Accent) : WithA(Scol(Sc.Border), 170);
        var lw = Math.Max(hot ? 2 * _u : 1 * _u, 1);
        // Draws a 2-unit line when hot and 1 unit otherwise, centered across the bar, plus three
        // grip dots spaced along it.
        dc.DrawRectangle(B(col), null, horiz ? R(r.X + (r.Width - lw) / 2, r.Y, lw, r.Height) : R(r.X, r.Y + (r.Height - lw) / 2, r.Width, lw));
        var (mx, my) = (r.X + r.Width / 2, r.Y + r.Height / 2);
        var spacing = 4 * _u;
        var dr = Math.Max(1.4 * _u, 1);
        for (var i = -1; i <= 1; i++)
            dc.DrawEllipse(B(col), null, horiz ? new Point(mx, my + i * spacing) : new Point(mx + i * spacing, my), dr, dr);
    }

    /// <summary>
    /// Returns the topmost focusable kind-5 or kind-27 block with flag 102 under p, or null.
    /// </summary>
    private static SBlock PaneAt(SceneTree s, Point p)
    {
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Kind is 5 or 27 && b.Flag(102) && SFocusable(s, b) && b.Box.Contains(p) && b.Clip.Contains(p)) return b;
        }
        return null;
    }
}
