/*
 * Draws scrollbars and hover tooltips for a scene of blocks, moves keyboard focus among the
 * blocks, and turns keys, typed text and control changes into reply strings such as Press, Submit,
 * Back, Key, Change, Select and Activate. SceneKey and SceneText are the entry points: a focused
 * block's own key handler runs first, and whatever it leaves becomes focus movement, a hotkey
 * press, scrolling, or a forwarded Key message. Focus is held only as an id in s.Focus and is
 * looked up and rechecked with SFocusable on every use, so a stale id simply means no focus.
 * _waiting, _sceneWaitAt and _scenePressed are shared by every action that waits for an answer:
 * SceneWait sets them, and the next key or text event clears them once two seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

public sealed partial class RainwireMenu : Grid
{
    /// <summary>
    /// Draws a track and thumb along the bottom or right edge of view and does nothing when max is
    /// not positive or view is empty. When a scene is given, it also records an SBar with the 10*u
    /// hit strip, the thumb rectangle, the axis, max and the thumb's travel (len - thumb) for drag
    /// handling; b is assumed non-null whenever s is.
    /// </summary>
    private void SScrollbar(DrawingContext dc, Rect view, double scroll, double max, bool horiz,
        SceneTree? s = null, SBlock? b = null)
    {
        if (max <= 0 || view.IsEmpty) return;
        var u = _u;
        var track = Scol(Sc.Border);
        var bar = horiz
            ? R(view.X, view.Bottom - 10 * u, view.Width, 10 * u)
            : R(view.Right - 10 * u, view.Y, 10 * u, view.Height);
        // The accent-coloured thumb shows only while the bar being dragged belongs to this same
        // scene and block, compared by reference.
        var styled = _barDrag is var (ds, db) && ReferenceEquals(ds, s) && ReferenceEquals(db, b);
        // Dragging or hovering the hit strip widens the bar from 4*u to 7*u and raises the track
        // alpha from 50 to 80.
        var lit = styled || bar.Contains(_mouse);
        var thick = (lit ? 7 : 4) * u;
        var across = (lit ? 8 : 6) * u;
        var r = thick / 2;
        if (horiz)
        {
            var len = view.Width;
            // Thumb length is the visible share of the content, floored at 24*u but never above
            // the track: e.g. len 200, max 600 gives 200*200/800 = 50.
            var thumb = Math.Clamp(len * len / (len + max), Math.Min(24 * u, len), len);
            // The thumb offset scales its travel by scroll/max: len 200, thumb 50 and scroll 300
            // of max 600 give view.X + 75.
            var tx = view.X + (len - thumb) * (scroll / max);
            dc.DrawRoundedRectangle(B(WithA(track, lit ? (byte)80 : (byte)50)), null,
                R(view.X, view.Bottom - across, len, thick), r, r);
            dc.DrawRoundedRectangle(B(WithA(styled ? Scol(Sc.Accent) : track, 220)), null,
                R(tx, view.Bottom - across, thumb, thick), r, r);
            s?.Bars.Add(new SBar(b!, bar, R(tx, bar.Y, thumb, bar.Height), true, max, len - thumb));
        }
        else
        {
            var len = view.Height;
            var thumb = Math.Clamp(len * len / (len + max), Math.Min(24 * u, len), len);
            var ty = view.Y + (len - thumb) * (scroll / max);
            dc.DrawRoundedRectangle(B(WithA(track, lit ? (byte)80 : (byte)50)), null,
                R(view.Right - across, view.Y, thick, len), r, r);
            dc.DrawRoundedRectangle(B(WithA(styled ? Scol(Sc.Accent) : track, 220)), null,
                R(view.Right - across, ty, thick, thumb), r, r);
            s?.Bars.Add(new SBar(b!, bar, R(bar.X, ty, bar.Width, thumb), false, max, len - thumb));
        }
    }

    /// <summary>
    /// Shows a tooltip only after the mouse has been still for 500 ms. The scan runs from the end
    /// of Order so the topmost block wins, and it needs the current pass, attribute 3, and the
    /// mouse inside both the block's box and its clip.
    /// </summary>
    private void SceneTooltip(DrawingContext dc, SceneTree s, double w, double h)
    {
        if ((DateTime.UtcNow - _sceneMoveAt).TotalMilliseconds < 500) return;
        SBlock? tip = null;
        for (var i = s.Order.Count - 1; i >= 0 && tip is null; i--)
        {
            var b = s.Order[i];
            if (b.Pass == s.Pass && b.Has(3) && b.Box.Contains(_mouse) && b.Clip.Contains(_mouse)) tip = b;
        }
        if (tip is null) return;

        var u = _u;
        var text = Text(tip.S(3), Ui, MonoSize, Scol(Sc.Text));
        // Width is capped at 400*u or the window less 40*u, and held at 1 or more so a very narrow
        // window cannot make it zero or negative.
        text.MaxTextWidth = Math.Max(Math.Min(400 * u, w - 40 * u), 1);
        var box = text.Width + 16 * u;
        var boxH = text.Height + 10 * u;

        var x = _mouse.X + 14 * u;
        var y = _mouse.Y + 18 * u;
        // A tooltip that would cross the right or bottom margin flips to the left of or above the
        // cursor, but never past the 4*u margin on the left or top.
        if (x + box > w - 4 * u) x = Math.Max(_mouse.X - box - 10 * u, 4 * u);
        if (y + boxH > h - 4 * u) y = Math.Max(_mouse.Y - boxH - 6 * u, 4 * u);

        var stroke = new Pen(B(Scol(Sc.Border)), 1 * u);
        stroke.Freeze();
        // The offset dark rectangle is drawn first so it sits under the panel as a shadow.
        dc.DrawRoundedRectangle(B(Color.FromArgb(90, 0, 0, 0)), null,
            new Rect(x + 2 * u, y + 3 * u, box, boxH), 6 * u, 6 * u);
        dc.DrawRoundedRectangle(B(WithA(Mix(Scol(Sc.Panel), Colors.Black, 0.25), 245)), stroke,
            new Rect(x, y, box, boxH), 6 * u, 6 * u);
        dc.DrawText(text, new Point(x + 8 * u, y + 5 * u));
    }

    /// <summary>
    /// Id 0 and disabled blocks never take focus. Kind 27 needs U(125) nonzero or flag 102, and
    /// kind 5 takes focus only with flag 102.
    /// </summary>
    private static bool SFocusable(SceneTree s, SBlock b) =>
        b.Id != 0 && b.Pass == s.Pass && !b.Off &&
        ((IsControl(b.Kind) && !(b.Kind == 27 && b.U(125) == 0 && !b.Flag(102))) ||
         (b.Kind == 5 && b.Flag(102)));

    private static SBlock? SceneFocused(SceneTree s) =>
        s.Focus != 0 && s.ById.TryGetValue(s.Focus, out var b) && SFocusable(s, b) ? b : null;

    private static List<SBlock> Focusables(SceneTree s) =>
        s.Order.Where(b => SFocusable(s, b)).ToList();

    private void FocusTo(SceneTree s, SBlock b)
    {
        s.Focus = b.Id;
        _caretAt = DateTime.UtcNow;
        SceneIntoView(s, b);
    }

    /// <summary>
    /// Tab order is Order order. With nothing focused, forward goes to the first and backward to
    /// the last; otherwise it wraps: with 5 items, index 4 plus 1 gives 0 and index 0 minus 1 gives
    /// (0 - 1 + 5) % 5 = 4.
    /// </summary>
    private bool FocusStep(SceneTree s, int d)
    {
        var all = Focusables(s);
        if (all.Count == 0) return false;
        var here = SceneFocused(s);
        var i = here is null ? -1 : all.IndexOf(here);
        FocusTo(s, all[i < 0 ? (d > 0 ? 0 : all.Count - 1) : (i + d + all.Count) % all.Count]);
        return true;
    }

    // nearest focusable for an arrow — measured in block centres, not list order
    private bool FocusMove(SceneTree s, SBlock? from, int dx, int dy)
    {
        var all = Focusables(s);
        if (all.Count == 0) return false;
        // With no current focus, Right or Down starts at the first focusable and Left or Up at the
        // last.
        if (from is null)
        {
            FocusTo(s, dx + dy > 0 ? all[0] : all[^1]);
            return true;
        }
        var f = from.Box;
        SBlock? best = null;
        var bestScore = double.MaxValue;
        foreach (var b in all)
        {
            if (ReferenceEquals(b, from)) continue;
            var cx = b.Box.X + b.Box.Width / 2 - (f.X + f.Width / 2);
            var cy = b.Box.Y + b.Box.Height / 2 - (f.Y + f.Height / 2);
            // A candidate must lie more than 1 px in the arrow's direction, so blocks level with
            // the current one are skipped.
            if (dx != 0 && (dx > 0 ? cx <= 1 : cx >= -1)) continue;
            if (dy != 0 && (dy > 0 ? cy <= 1 : cy >= -1)) continue;
            // Off-axis distance costs three times as much: moving right, a block 100 right and 10
            // down scores 130 and beats one 40 right and 40 down at 160.
            var score = dx != 0 ? Math.Abs(cx) + 3 * Math.Abs(cy) : Math.Abs(cy) + 3 * Math.Abs(cx);
            if (score < bestScore)
            {
                bestScore = score;
                best = b;
            }
        }
        // False with no candidate lets SceneKey forward the arrow instead.
        if (best is null) return false;
        FocusTo(s, best);
        return true;
    }

    /// <summary>
    /// Exact code points always match; letters in 33 up to 65536 also match regardless of case,
    /// so 'a' finds a hotkey of 'A'.
    /// </summary>
    private static bool KeyMatch(int k, int cp) =>
        k == cp || (k > 32 && k < 65536 && cp > 32 && cp < 65536 &&
                    char.ToUpperInvariant((char)k) == char.ToUpperInvariant((char)cp));

    /// <summary>
    /// Returns the first enabled kind-20 block in Order, in the current pass, with a nonzero id and
    /// a matching attribute 74. SceneKey asks for 27 on Escape and 13 on Enter; SceneText asks with
    /// typed code points.
    /// </summary>
    private static SBlock? HotkeyButton(SceneTree s, int cp)
    {
        foreach (var b in s.Order)
        {
            if (b.Kind != 20 || b.Pass != s.Pass || b.Off || b.Id == 0 || !b.Has(74)) continue;
            if (KeyMatch(b.U(74), cp)) return b;
        }
        return null;
    }

    private void SceneWaitCheck()
    {
        // Clears both the wait and the pressed id, so input is accepted again.
        if (_waiting && (DateTime.UtcNow - _sceneWaitAt).TotalSeconds > 2) // nothing coming back, so recover
        {
            _waiting = false;
            _scenePressed = 0;
        }
    }

    /// <summary>
    /// Sets the gate that ScenePress, SceneSubmit, SceneBack, SceneSendKey and ListActivate check;
    /// pressed names the button, or 0.
    /// </summary>
    private void SceneWait(ushort pressed)
    {
        _waiting = true;
        _sceneWaitAt = DateTime.UtcNow;
        _scenePressed = pressed;
    }

    /// <summary>
    /// Walks from s.Top depth-first and, for each kind 21 or 26 block with a nonzero id, writes the
    /// id's low 16 bits and the UTF-8 byte length, both little-endian, then the bytes. Id 7 with
    /// value "hi" gives 07 00 02 00 68 69. Lengths are capped at 65535 bytes.
    /// </summary>
    private static string SceneFieldsB64(SceneTree s)
    {
        var bytes = new List<byte>();
        void Walk(SBlock b)
        {
            if ((b.Kind == 21 || b.Kind == 26) && b.Id != 0)
            {
                var t = Encoding.UTF8.GetBytes(b.Value);
                var n = Math.Min(t.Length, 0xFFFF);
                bytes.AddRange(new[] { (byte)b.Id, (byte)(b.Id >> 8), (byte)n, (byte)(n >> 8) });
                bytes.AddRange(t.AsSpan(0, n).ToArray());
            }
            foreach (var k in b.Kids) Walk(k);
        }
        Walk(s.Top);
        return Convert.ToBase64String(bytes.ToArray());
    }

    /// <summary>
    /// Ignored while waiting or for disabled or id-0 buttons; flag 75 adds every field's value to
    /// the press.
    /// </summary>
    private void ScenePress(SceneTree s, SBlock b)
    {
        if (_waiting || b.Off || b.Id == 0) return;
        SceneWait(b.Id);
        Reply($"Press;id={b.Id}" + (b.Flag(75) ? ";b64=" + SceneFieldsB64(s) : ""));
    }

    /// <summary>
    /// A submit always carries all field values, and a kind-26 block also gets InputSubmitted after
    /// the reply.
    /// </summary>
    private void SceneSubmit(SceneTree s, SBlock f)
    {
        if (_waiting || f.Off || f.Id == 0) return;
        SceneWait(0);
        Reply($"Submit;id={f.Id};b64={SceneFieldsB64(s)}");
        if (f.Kind == 26) InputSubmitted(f);
    }

    // backing out is the library's to decide (Esc on a route falls through to Back)
    private void SceneBack()
    {
        if (_waiting) return;
        SceneWait(0);
        Reply("Back");
    }

    /// <summary>
    /// Alt and Ctrl come from the caller, but Shift is read here; focus is sent as 0 when nothing
    /// is focused, and the call starts a wait.
    /// </summary>
    private void SceneSendKey(SceneTree s, int vk, bool alt, bool ctrl, int cp, string? fields = null)
    {
        if (_waiting) return;
        SceneWait(0);
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        Reply($"Key;vk={vk};key={cp};focus={SceneFocused(s)?.Id ?? 0}" + (alt ? ";alt=1" : "") +
              (ctrl ? ";ctrl=1" : "") + (shift ? ";shift=1" : "") +
              (fields is null ? "" : ";b64=" + fields));
    }

    /// <summary>
    /// Unlike SceneSendKey, this one does not start a wait, so later input is not blocked by it.
    /// </summary>
    private void SceneSendKeyX(SceneTree s, string what)
    {
        if (_waiting) return;
        var mods = Keyboard.Modifiers;
        Reply($"Key;vk=0;key=0;focus={SceneFocused(s)?.Id ?? 0};{what}" +
              ((mods & ModifierKeys.Control) != 0 ? ";ctrl=1" : "") +
              ((mods & ModifierKeys.Shift) != 0 ? ";shift=1" : ""));
    }

    private void SChoiceSet(SBlock b, int i)
    {
        // An out-of-range or unchanged index, or a disabled block, is ignored; id 0 still changes
        // locally but sends nothing.
        if (b.Off || i == b.Index || i < 0 || i >= b.Strs(82).Length) return;
        b.Index = i;
        if (b.Id != 0) Reply($"Change;id={b.Id};i={i}");
    }

    private void CheckToggle(SBlock b)
    {
        if (b.Off) return;
        // The toggle happens locally at once; the Change message just reports the new state.
        b.On = !b.On;
        if (b.Id != 0) Reply($"Change;id={b.Id};on={(b.On ? 1 : 0)}");
    }

    private void FieldChanged(SBlock b)
    {
        // ChangedAt is stamped on every edit. Only flag 80 with a nonzero id reports it, and
        // attribute 114 defers the report by marking ChangePending.
        b.ChangedAt = DateTime.UtcNow;
        if (!b.Flag(80) || b.Id == 0) return;
        if (b.Has(114))
        {
            b.ChangePending = true;
            return;
        }
        Reply($"Change;id={b.Id};b64={Convert.ToBase64String(Encoding.UTF8.GetBytes(b.Value))}");
    }

    private void ListSelect(SBlock b, int i)
    {
        // Unlike ListActivate, selecting checks neither _waiting nor Off, and sends Select only
        // when the id is nonzero.
        if (i == b.Index) return;
        b.Index = i;
        b.ShowSel = true;
        if (b.Id != 0) Reply($"Select;id={b.Id};i={i}");
    }

    private void ListActivate(SBlock b, int i)
    {
        if (_waiting || b.Off || b.Id == 0) return;
        SceneWait(0);
        Reply($"Activate;id={b.Id};i={i}");
    }

    [SuppressMessage("Style", "IDE0072")]
    private bool SceneKey(Key key)
    {
        var s = _scene;
        if (s is null || !_complete)
        {
            if (key == Key.Escape) NewsBack();
            return key == Key.Escape;
        }
        SceneWaitCheck();
        var mods = Keyboard.Modifiers;
        var alt = (mods & ModifierKeys.Alt) != 0;
        var ctrl = (mods & ModifierKeys.Control) != 0;
        var shift = (mods & ModifierKeys.Shift) != 0;
        var focus = SceneFocused(s);

        // Escape first closes a popup, except when a focused kind-26 input has an open menu, which
        // its own handler closes.
        if (key == Key.Escape && (focus?.Kind is not 26 || OpenMenuFor(s, focus) is null)
                              && PopClose(s))
        {
            Redraw();
            return true;
        }
        // Any key with focus restarts the caret blink.
        if (focus is not null) _caretAt = DateTime.UtcNow;

        // Alt skips the focused block's handler so Alt shortcuts reach the generic cases below.
        if (focus is not null && !alt)
        {
            var handled = focus.Kind switch
            {
                21 => FieldKey(s, focus, key, ctrl),
                26 => InputKey(s, focus, key, ctrl, shift) || InputEdit(s, focus, key, ctrl, shift),
                27 => VListKey(s, focus, key, ctrl, shift),
                24 => !ctrl && SListKey(focus, key),
                22 => !ctrl && (key is Key.Left or Key.Right) && ChoiceStep(focus, key == Key.Left ? -1 : 1),
                5 => !ctrl && PaneKey(s, focus, key),
                35 => !ctrl && SliderKey(focus, key),
                _ => false
            };
            if (handled)
            {
                Redraw();
                return true;
            }
        }

        switch (key)
        {
            case Key.Tab:
                // Ctrl+Tab, or Tab with nothing to focus, is forwarded as vk 5.
                if (ctrl || !FocusStep(s, shift ? -1 : 1)) SceneSendKey(s, 5, alt, ctrl, 0);
                break;

            case Key.Escape:
                // Escape presses a button whose hotkey is 27 if one exists; otherwise it asks for
                // Back.
                var allButton = HotkeyButton(s, 27); // Esc
                if (allButton is not null) ScenePress(s, allButton);
                else SceneBack();
                break;

            case Key.Return:
                // Enter presses a focused button, toggles a focused check, else presses a button
                // whose hotkey is 13, else is forwarded as vk 9.
                if (focus?.Kind == 20) ScenePress(s, focus);
                else if (focus?.Kind == 23) CheckToggle(focus);
                else
                {
                    var defButton = HotkeyButton(s, 13); // Enter
                    if (defButton is not null) ScenePress(s, defButton);
                    else SceneSendKey(s, 9, alt, ctrl, 0);
                }
                break;

            case Key.Up or Key.Down or Key.Left or Key.Right:
                var dx = key == Key.Left ? -1 : key == Key.Right ? 1 : 0;
                var dy = key == Key.Up ? -1 : key == Key.Down ? 1 : 0;
                // Modified arrows, or arrows with no block in that direction, are forwarded with
                // their own vk codes.
                if (alt || ctrl || !FocusMove(s, focus, dx, dy))
                {
                    var arrow = key == Key.Up ? 6 : key == Key.Down ? 7 : key == Key.Left ? 1 : 2;
                    SceneSendKey(s, arrow, alt, ctrl, 0);
                }
                break;

            case Key.PageUp or Key.PageDown or Key.Home or Key.End:
                // Paging keys scroll locally unless modified or nothing can scroll.
                if (alt || ctrl || !SceneScrollKey(s, key))
                {
                    var e = key == Key.PageUp ? 10 : key == Key.PageDown ? 11 : key == Key.Home ? 12 : 13;
                    SceneSendKey(s, e, alt, ctrl, 0);
                }
                break;

            case Key.Delete:
                SceneSendKey(s, 3, alt, ctrl, 0);
                break;

            case Key.Back:
                SceneSendKey(s, 4, alt, ctrl, 0);
                break;

            case Key.F1:
                SceneSendKey(s, 8, alt, ctrl, 0);
                break;

            case >= Key.A and <= Key.Z when ctrl:
                // Ctrl plus a letter sends the upper-case code point: Ctrl+C sends key=67.
                SceneSendKey(s, 0, alt, true, 65 + (key - Key.A));
                break;

            case >= Key.F2 and <= Key.F12:
                // F2 to F12 are sent as fn=2 to fn=12.
                SceneSendKeyX(s, $"fn={key - Key.F1 + 1}");
                break;

            default:
                // The ch value is formatted as an integer, so Alt+1 sends ch=49 and Alt+A sends
                // ch=65. Any other key returns false without a redraw so others can handle it.
                if (alt && !ctrl && key is (>= Key.A and <= Key.Z) or (>= Key.D0 and <= Key.D9))
                    SceneSendKeyX(s,
                        $"alt=1;ch={(key <= Key.D9 ? '0' + (key - Key.D0) : 'A' + (key - Key.A))}");
                else return false;

                break;
        }

        Redraw();
        return true;
    }

    /// Printable characters pass through by Text, not key structure, so keyboard layout does the work.
    private void SceneText(string text)
    {
        var s = _scene;
        if (s is null || !_complete || (Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
        SceneWaitCheck();
        var focus = SceneFocused(s);
        if (focus?.Kind == 26)
        {
            // A focused input or field takes the whole string; below, only the first printable
            // rune is acted on, because every path breaks.
            InputText(s, focus, text);
            _caretAt = DateTime.UtcNow;
            Redraw();
            return;
        }

        if (focus?.Kind == 21)
        {
            if (FieldInsert(focus, text)) FieldChanged(focus);
            _caretAt = DateTime.UtcNow;
            Redraw();
            return;
        }

        foreach (var rune in text.EnumerateRunes())
        {
            var cp = rune.Value;
            if (cp < 32 || cp == 127) continue; // control characters are left to the key path

            // A hotkey match wins over Space acting on the focused check, button or choice.
            var btn = HotkeyButton(s, cp);
            if (btn is not null)
            {
                ScenePress(s, btn);
                break;
            }

            if (focus?.Kind == 23 && cp == ' ')
            {
                CheckToggle(focus);
                break;
            }

            if (focus?.Kind == 20 && cp == ' ')
            {
                ScenePress(s, focus);
                break;
            }

            if (focus?.Kind == 22 && cp == ' ')
            {
                ChoiceStep(focus, 1);
                break;
            }

            if (focus?.Kind == 22 && ChoiceLetter(focus, cp)) break;

            // Any other printable character is forwarded as its code point with vk 0.
            SceneSendKey(s, 0, false, false, cp);
            break;
        }

        Redraw();
    }

    private bool ChoiceStep(SBlock b, int d)
    {
        var n = b.Strs(82).Length;
        // Steps wrap both ways: 3 options, index 0 and d -1 give ((-1 % 3) + 3) % 3 = 2. It
        // returns true even with no options, so the key counts as used.
        if (n > 0) SChoiceSet(b, ((b.Index + d) % n + n) % n);
        return true;
    }

    private bool ChoiceLetter(SBlock b, int cp)
    {
        var strs = b.Strs(82);
        // The search starts just after the current option and wraps, checking the current one
        // last; an empty list finds nothing.
        for (var i = 1; i <= strs.Length; i++)
        {
            var j = (b.Index + i) % strs.Length;
            if (strs[j].Length > 0 && KeyMatch(strs[j][0], cp))
            {
                SChoiceSet(b, j);
                return true;
            }
        }
        return false;
    }

    [SuppressMessage("Style", "IDE0072")]
    private bool SListKey(SBlock b, Key key)
    {
        // Next skips items ItemOk rejects and returns -1 at either end.
        var items = Items(b);
        int Next(int from, int dir)
        {
            for (var i = from + dir; i >= 0 && i < items.Count; i += dir)
                if (ItemOk(items[i])) return i;
            return -1;
        }

        // A page is the rows that fit in the view less one, and at least one: a view 15*SU tall
        // gives 9.
        var jump = Math.Max((int)(b.View / (1.5 * SU)) - 1, 1);
        var to = -1;
        switch (key)
        {
            case Key.Up: to = Next(b.Index, -1); break;
            case Key.Down: to = Next(b.Index, 1); break;
            case Key.Home: to = Next(-1, 1); break;
            case Key.End: to = Next(items.Count, -1); break;

            case Key.PageUp or Key.PageDown:
                var dir = key == Key.PageUp ? -1 : 1;
                // Paging stops early at the last usable item, and to stays -1 when none lies that
                // way.
                for (int i = 0, at = b.Index; i < jump; i++)
                {
                    var n = Next(at, dir);
                    if (n < 0) break;
                    to = at = n;
                }

                break;

            case Key.Return:
                if (b.Index >= 0 && b.Index < items.Count && ItemOk(items[b.Index]))
                    ListActivate(b, b.Index);
                // Enter is always consumed, even when the selected item cannot be activated.
                return true;

            default: return false;
        }

        if (to >= 0) ListSelect(b, to);
        return true;
    }

    private bool SceneScrollKey(SceneTree s, Key key)
    {
        // The target is the scrollable block under the mouse, else the first scrollable kind-27
        // block with flag 38, else the first scrollable kind-5 block without flag 102.
        var b = ScrollAt(s, _mouse, false)
                ?? s.Order.FirstOrDefault(b => b.Kind == 27 && b.Flag(38) && b.Pass == s.Pass && b.ScrollMax > 0)
                ?? s.Order.FirstOrDefault(b => b.Kind == 5 && b.Pass == s.Pass && b.ScrollMax > 0 && !b.Flag(102));
        // A flag-102 block under the mouse returns false so the key is forwarded.
        if (b is not null && b.Flag(102)) return false;
        if (b is not null)
        {
            // Local scrolling moves 90% of the visible height so one line of context stays in
            // view.
            var page = b.View * 0.9;
            SetScroll(b, key switch { Key.PageUp => b.Scroll - page, Key.PageDown => b.Scroll + page, Key.Home => 0, _ => b.ScrollMax });
            return true;
        }
        // With no scrollable block, the whole scene scrolls, clamped between 0 and its ScrollMax.
        if (s.ScrollMax <= 0) return false;
        var space = s.Space.Height * 0.9;
        s.Scroll = Math.Clamp(key switch
            {
                Key.PageUp => s.Scroll - space, Key.PageDown => s.Scroll + space, Key.Home => 0, _ => s.ScrollMax
            },
            0, s.ScrollMax);
        _sceneArr++;
        return true;
    }

    /// <summary>
    /// Searches from the end of Order so the topmost hit wins; lists adds kind 24 to the scrollable
    /// kinds.
    /// </summary>
    private static SBlock? ScrollAt(SceneTree s, Point p, bool lists)
    {
        for (var i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Kind is not (5 or 27 or 32) && !(lists && b.Kind == 24)) continue;
            if (b.Pass == s.Pass && b.ScrollMax > 0 && b.Box.Contains(p) && b.Clip.Contains(p)) return b;
        }
        return null;
    }
}
