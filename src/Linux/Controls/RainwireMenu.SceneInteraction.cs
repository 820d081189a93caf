using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Threading;

namespace TERMinator.Linux.Controls;

public sealed partial class RainwireMenu : Panel
{
    private void SurfaceCapture() => _pointer?.Capture(_surface);
    private void SurfaceRelease()
    {
        if (Equals(_pointer?.Captured, _surface)) _pointer!.Capture(null);
    }

    // ---- extended input events (client-detected; server decides what to emit)

    private static string CompleteWord(SBlock b)
    {
        // where the word under the caret starts, and what Tab will compare
        // against: the run back from the caret to the previous space
        int end = Math.Min(b.Cur, b.Value.Length);
        int start = end;
        while (start > 0 && !char.IsWhiteSpace(b.Value[start - 1])) start--;
        b.CompleteAt = start;
        return b.Value[start..end];
    }
    // Ask the server for items that extend the word under the caret.
    private void CompleteAsk(SBlock b)
    {
        if (b.Id == 0) return;
        var word = CompleteWord(b);
        Reply($"Complete;id={b.Id};q={Convert.ToBase64String(Encoding.UTF8.GetBytes(word))}");
    }
    // Cycle the value through the suggestions that extend word; pressing Tab
    // again with the just-inserted candidate cycles to the next one, wrapping
    // to the first.
    private void CompleteLocal(SBlock b, string word)
    {
        var all = b.Strs(82);
        // word is the run under the caret; what Tab compares against is what
        // it grew out of since the last completion, so that cycling a
        // candidate still finds the suggestions that led to it
        var stem = b.Draft.Length > 0 && word.StartsWith(b.Draft, StringComparison.OrdinalIgnoreCase)
            ? b.Draft : word;
        var hits = all.Where(o => o.StartsWith(stem, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 0) return;
        // FindIndex gives -1 when the word is no hit itself, so (at + 1) picks the first hit; when
        // it is the last hit, the modulo wraps back to index 0.
        var at = hits.FindIndex(o => o.Equals(word, StringComparison.OrdinalIgnoreCase));
        var pick = hits[(at + 1) % hits.Count];
        b.Draft = stem;
        // Only the run from CompleteAt to the caret is replaced; text after the caret is kept. The
        // caret is clamped to the value length, as in CompleteWord.
        b.Value = b.Value[..b.CompleteAt] + pick + b.Value[Math.Min(b.Cur, b.Value.Length)..];
        b.Cur = b.CompleteAt + pick.Length;
        FieldChanged(b);
    }

    // A pick on a button inside a popup anchored to a search box completes
    // the word under its caret with the chosen item, and closes the popup.
    private void CompletePick(SceneTree s, SBlock b, SBlock item)
    {
        var value = item.S(73); if (value.Length == 0) value = item.S(65);
        // Called for its side effect; the returned word is not needed, only the start of the run
        // it records.
        CompleteWord(b);  // records CompleteAt
        // A trailing space follows the picked item, so the caret lands past it, ready for the next
        // word; Tab completion adds no such space.
        b.Value = b.Value[..b.CompleteAt] + value + " " + b.Value[Math.Min(b.Cur, b.Value.Length)..];
        b.Cur = b.CompleteAt + value.Length + 1;
        var col = OpenMenuFor(s, b); if (col != null) col.Closed = true;
        FieldChanged(b);
        Redraw();
    }
    private SBlock? OpenMenuFor(SceneTree s, SBlock b) =>
        s.Pops.LastOrDefault(m => m.Kind == 28 && !m.Closed && m.U(132) == b.Id && b.Id != 0);

    /// <summary>
    /// Async void, so nothing awaits it and no exception could reach a caller; every failure is
    /// swallowed inside the catch below.
    /// </summary>
    private async void InputPaste(SceneTree s, SBlock b)
    {
        if (b.Off) return;
        try
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard; if (cb == null) return;
            var text = await cb.GetTextAsync();
            // The read is awaited, so the scene may have been replaced, left or hidden by the time
            // text arrives; inserting then would write into a block that is no longer showing.
            if (string.IsNullOrEmpty(text) || !ReferenceEquals(_scene, s) || !_isScene || !IsUp) return;
            // Clipboard text may carry CRLF line ends; dropping every CR leaves plain LF, so the
            // split below and any newline kept in a multi-line value see one break per line.
            text = text.Replace("\r", "");
            // a value that must stay one line takes the lines joined by spaces
            if (b.U(112) == 1 || !b.Flag(79)) text = string.Join(' ', text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            int before = b.Value.Length;
            InputText(s, b, text);
            // InputText may store fewer characters than were offered; a stored length that grew by
            // less than the pasted text shows the paste was shortened, and only then is the toast
            // raised for four seconds.
            if (b.Value.Length - before < text.Length)
            { _toast = "Pasted text was cut to fit"; _toastUntil = DateTime.UtcNow.AddMilliseconds(4000); }
            Redraw();
        }
        catch (Exception)
        { /* no clipboard access / UI shut down between ticks */ }
    }

    // History is the client's: pushed here, recalled in InputKey.
    private static void InputSubmitted(SBlock b)
    {
        int cap = b.U(111);
        if (cap <= 0 || b.Value.Length == 0) return;
        b.History.Add(b.Value);
        if (b.History.Count > cap) b.History.RemoveAt(0);
        b.HistAt = -1;
    }

    /// <summary>
    /// Everything a scene decides on its own clock: change debounces,
    /// checkpoint saves, selection and seen reports, and hover arming.
    /// </summary>
    private void SceneTimers(SceneTree s)
    {
        var now = DateTime.UtcNow;
        foreach (var b in s.Order)
        {
            if (b.Pass != s.Pass || b.Id == 0) continue;
            if (b.Kind == 26)
            {
                // The change report is debounced: it goes out once no edit has come for the given
                // number of milliseconds, and ChangePending keeps it from being sent again.
                if (b.ChangePending && b.Has(114) && (now - b.ChangedAt).TotalMilliseconds
                    >= b.U(114))
                {
                    b.ChangePending = false;
                    Reply($"Change;id={b.Id};b64={Convert.ToBase64String(Encoding.UTF8.GetBytes(b.Value))}");
                }
                // The checkpoint save is separate from the debounce: at most one every given
                // number of seconds, and only when an edit came after the last save.
                if (b.Has(115) && b.ChangedAt > b.SavedAt
                    && (now - b.SavedAt).TotalSeconds >= b.U(115))
                {
                    b.SavedAt = now;
                    Reply($"Change;id={b.Id};b64={Convert.ToBase64String(Encoding.UTF8.GetBytes(b.Value))}");
                }
            }
            else if (b.Kind == 27)
            {
                // Without a delay property the wait is 0, so a selection is reported on the next
                // tick.
                if (!b.SelSent && (now - b.SelAt).TotalMilliseconds >= (b.Has(126) ? b.U(126) : 0))
                {
                    b.SelSent = true;
                    Reply($"Select;id={b.Id};rows={RowList(b.Sel)}");
                }
                // Seen: what is on screen, with a quiet wait so a fling
                // reports once.
                if (b.Flag(124) && !b.SeenSent && (now - b.SeenAt).TotalMilliseconds >= 300
                    && b.RowY.Count > 0)
                {
                    b.SeenSent = true;
                    // The first row reported is the anchor row (when there is none, the row at the
                    // top of the scrolled view); the last is the final row whose top still starts
                    // above the bottom of the view.
                    int lo = b.AnchorRow;
                    if (lo < 0) { lo = 0; while (lo + 1 < b.RowY.Count && b.RowY[lo + 1] <= b.Scroll) lo++; }
                    int hi = lo;
                    while (hi + 1 < b.RowY.Count && b.RowY[hi + 1] < b.Scroll + b.View) hi++;
                    Reply($"Seen;id={b.Id};first={lo};last={hi};bottom={(b.AtEnd ? 1 : 0)}");
                }
            }
        }

        // hover: the innermost live block with Hover that the pointer is over
        SBlock? over = null;
        for (int i = s.Order.Count - 1; i >= 0 && over == null; i--)
        {
            var b = s.Order[i];
            if (b.Pass == s.Pass && b.Id != 0 && b.Has(92) && IsHover(b)) over = b;
        }
        // A change of hovered block restarts the timer; clearing _hoverAsked when nothing is
        // hovered lets the same block ask again after the pointer leaves and comes back.
        if (!ReferenceEquals(over, _hoverBlock)) { _hoverBlock = over; _hoverSince = now; if (over == null) _hoverAsked = 0; }
        // Hover is asked once per stay: _hoverAsked holds the block's id until the pointer moves
        // to another block.
        if (over != null && _hoverAsked != over.Id && (now - _hoverSince).TotalMilliseconds >= over.U(92))
        {
            _hoverAsked = over.Id;
            Reply($"Hover;id={over.Id}");
        }
    }

    private static string RowList(HashSet<int> sel)
    {
        var l = sel.OrderBy(i => i).ToList();
        var sb = new System.Text.StringBuilder();
        // Consecutive runs collapse into ranges: {1,2,3,5,7,8} gives "1-3,5,7-8". An empty set
        // gives an empty string.
        for (int i = 0; i < l.Count;)
        {
            int j = i;
            while (j + 1 < l.Count && l[j + 1] == l[j] + 1) j++;
            if (sb.Length > 0) sb.Append(',');
            sb.Append(l[i]); if (j > i) sb.Append('-').Append(l[j]);
            i = j + 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collect the open popups of the scene, measure them, and place each by
    /// its anchor and the side it names.
    /// </summary>
    private void LayoutPops(SceneTree s, Rect space)
    {
        void Walk(SBlock p)
        {
            foreach (var c in p.Kids)
            {
                if (c.Flag(1)) continue;
                if (IsPop(c.Kind))
                {
                    // A drawer is listed while it is open or held open by flag 138. Other popups
                    // are listed when open, or when they are anchored, not right-click menus (flag
                    // 131) and not closed.
                    if (c.Kind == 31
                        ? (c.Open || c.Flag(138)) && !c.Closed
                        : c.Open || (c.Has(132) && !c.Flag(131) && !c.Closed))
                        s.Pops.Add(c);
                }
                else Walk(c);
            }
            // Rows of a list are searched as well, so popups inside row content are found too.
            if (p.Rows != null) foreach (var r in p.Rows) if (r != null) Walk(r);
        }
        s.Pops.Clear();
        Walk(s.Top);
        foreach (var m in s.Pops)
        {
            var su = SU;
            if (m.Kind == 31)
            {
                // a drawer: a full-height column down the side it names
                double w = Math.Min(Math.Max(SMeasure(m, space.Width * 0.8).Width, 16 * su), space.Width * 0.85);
                var r = m.U(133) == 2 ? R(space.Right - w, space.Y, w, space.Height) : R(space.X, space.Y, w, space.Height);
                SArrangePop(s, m, r, space);
                continue;
            }
            var natural = SMeasure(m, Math.Min(space.Width * 0.6, 40 * su));
            // menus get a minimum width
            double w2 = Math.Max(natural.Width, m.Kind == 28 ? 10 * su : 0), h = Math.Min(natural.Height, space.Height - su);
            // Placement order: the anchor block's box when an anchor is set and present, else the
            // point where it was opened, else the parent's box, else the whole space.
            var anchor = m.Has(132) && s.ById.TryGetValue((ushort)m.U(132), out var t) ? t.Box
                : m.Open && m.OpenAt != default ? new Rect(m.OpenAt, new Size(1, 1))
                : m.Parent?.Box ?? space;
            double x = anchor.X, y = anchor.Bottom + 0.2 * su;
            switch (m.U(133))                                      // above / end / start
            {
                case 1: y = anchor.Y - h - 0.2 * su; break;
                case 2: x = anchor.Right + 0.2 * su; y = anchor.Y; break;
                case 3: x = anchor.X - w2 - 0.2 * su; y = anchor.Y; break;
            }
            // The flip runs after the side switch, so even a popup meant to open to the side moves
            // above its anchor when it would overflow the bottom.
            if (y + h > space.Bottom) y = anchor.Y - h - 0.2 * su; // no room below: flip above
            // The Max keeps the clamp range valid when the popup is wider or taller than the
            // space; it is then pinned to the left or top edge.
            x = Math.Clamp(x, space.X, Math.Max(space.Right - w2, space.X));
            y = Math.Clamp(y, space.Y, Math.Max(space.Bottom - h, space.Y));
            SArrangePop(s, m, R(x, y, w2, h), space);
        }
    }

    private void SArrangePop(SceneTree s, SBlock m, Rect r, Rect space)
    {
        // Stamping the current pass marks the popup as live this frame; drawing and hit tests skip
        // blocks from an older pass.
        m.Pass = s.Pass;
        m.Box = r;
        m.Clip = space;
        m.Off = m.Flag(2);
        // Popups are added to Order after the main tree, so reverse walks over Order reach them
        // first, as the topmost blocks.
        s.Order.Add(m);
        var inner = Inset(r, 0.4 * SU);
        m.Inner = inner;
        ArrangeFlex(s, m, inner, false, space);
    }

    private void DrawPops(DrawingContext dc, SceneTree s)
    {
        foreach (var m in s.Pops)
        {
            if (m.Pass != s.Pass) continue;
            double corner = (m.Kind == 31 ? 0 : 8) * _u; // drawers are full height
            var fill = Mix(Scol(Sc.Panel), Colors.Black, Dim);
            var outl = new Pen(B(Scol(Sc.Border)), 1 * _u);
            // Shadow first: a translucent copy of the box, shifted right and down, drawn before
            // the panel so the panel covers all but its edge.
            dc.DrawRectangle(B(Color.FromArgb(110, 0, 0, 0)), null,
                new Rect(m.Box.X + 3 * _u, m.Box.Y + 4 * _u, m.Box.Width, m.Box.Height), corner, corner);
            dc.DrawRectangle(B(fill), outl, m.Box, corner, corner);
            if (m.Kind == 28) foreach (var it in m.Kids) // menu rows keep their selection mark
                if (it.Kind == 20 && it.Pass == s.Pass)
                {
                    if (it.On || IsHover(it))
                        dc.DrawRectangle(B(WithA(Scol(Sc.SelBg), 140)), null, it.Box, 5 * _u, 5 * _u);
                }
            DrawKids(dc, s, m, m.Box);
        }
    }

    private static SBlock? PopAt(SceneTree s, Point p)
    {
        // Searched from the end, since later popups sit on top of earlier ones.
        for (int i = s.Pops.Count - 1; i >= 0; i--) if (s.Pops[i].Box.Contains(p)) return s.Pops[i];
        return null;
    }

    private bool PopClose(SceneTree s)
    {
        if (s.Pops.Count == 0) return false;
        // Closed is set along with Open so that the anchored-popup test in LayoutPops does not
        // list it again on the next layout.
        var m = s.Pops[^1]; m.Open = false; m.Closed = true;
        if (m.Flag(135) && m.Id != 0) Reply($"Back;id={m.Id}");
        s.Pops.RemoveAt(s.Pops.Count - 1);
        _sceneArr++;
        Redraw();
        return true;
    }

    // A right-click opens the context menu attached on a scene block or
    // any of its inner content: that block's innermost MENU marked RIGHTMENU.
    private bool SceneRightClick(SceneTree s, Point p)
    {
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || !b.Box.Contains(p) || !b.Clip.Contains(p) || HoverHidden(b)) continue;
            var menu = b.Kids.FirstOrDefault(k => k.Kind == 28 && k.Flag(131));
            if (menu != null)
            {
                // Only one popup is open at a time: every listed popup is shut before the context
                // menu opens at the click point.
                foreach (var x in s.Pops) x.Open = false;
                menu.Open = true; menu.Closed = false; menu.OpenAt = p;
                _sceneArr++; Redraw();
                return true;
            }
            // no menu: a block that takes right-clicks (bit 8) reports the
            // click, with where it landed
            if ((b.U(98) & 8) != 0 && b.Id != 0)
            {
                Reply($"Click;id={b.Id};n=1;btn=r{ClickWhere(b, p)}");
                return true;
            }
        }
        return false;
    }

    // A press on the arranged scene: buttons inside fields first, then
    // links, then popups (a press outside the topmost one closes it), then
    // the blocks under the pointer, topmost first.
    private bool SceneClickV2(SceneTree s, Point p)
    {
        // These field buttons come first: their boxes lie inside the field, and the field would
        // otherwise take the press.
        foreach (var b in s.Order)
            if (b.Kind == 26 && b.Pass == s.Pass)
                foreach (var t in b.Kids)
                    if (t.Kind == 30 && t.Pass == s.Pass && t.Box.Contains(p) && t.Id != 0)
                    { ScenePress(s, t); return true; }
        if (LinkAt(s, p) is { } link && link.b is { } lb && link.url is { } url)
        {
            // the rendered link: the server is asked to open it
            Reply($"Link;id={lb.Id};url={Convert.ToBase64String(Encoding.UTF8.GetBytes(url))}");
            return true;
        }
        // A press outside every popup only closes the topmost one; it does not fall through to the
        // blocks underneath.
        if (s.Pops.Count > 0 && PopAt(s, p) == null) { PopClose(s); return true; }
        if (PopAt(s, p) is { Kind: 28 } topm)
        {
            // a menu: the item under the pointer
            var hit = topm.Kids.FirstOrDefault(k => k.Kind == 20 && k.Box.Contains(p) && !k.Off);
            if (hit == null) return true; // a press between items is swallowed
            int anchor = topm.U(132);
            if (anchor > 0 && s.ById.TryGetValue((ushort)anchor, out var sbq) && sbq.Kind == 26)
                CompletePick(s, sbq, hit); // a suggestion list over a search box: Tab semantics
            else
            {
                topm.Open = false; if (topm.Has(132)) topm.Closed = true;
                ScenePress(s, hit);
            }
            return true;
        }
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || b.Off || !b.Box.Contains(p) || !b.Clip.Contains(p) || HoverHidden(b)) continue;
            // a menu button: toggle its menu, below the button unless anchored
            if (b.Kind == 20 && b.Flag(134))
            {
                var hit = b.Kids.FirstOrDefault(k => k.Kind == 28);
                // OpenAt is reset, then set below the button only when no anchor is set, so an
                // anchored menu keeps placing itself by its anchor.
                if (hit != null) { hit.Open = !hit.Open; hit.Closed = false; hit.OpenAt = default;
                    if (!hit.Has(132)) hit.OpenAt = new Point(b.Box.X, b.Box.Bottom); _sceneArr++; return true; }
            }
            // a drawer toggle: opens or closes the drawer it names
            if (b.Kind == 20 && b.Has(139) && s.ById.TryGetValue((ushort)b.U(139), out var hm) && hm.Kind == 31)
            { hm.Open = !hm.Open; hm.Closed = false; _sceneArr++; return true; }
            if (b.Kind == 20 && b.Has(128) && b.Id != 0)
            { Reply($"Sort;id={b.Id};col={b.U(128)}"); return true; }
            if (b.Kind == 30 && b.Id != 0) { ScenePress(s, b); return true; }
            if (b.Kind == 27)
            {
                // the jump-to-end marker: straight back to the bottom
                if (b.Hits.Any(h => h.Target == -2 && h.Rect.Contains(p)))
                { b.Scroll = b.ScrollMax; b.AtEnd = true; b.NewCount = 0; b.AnchorRow = -1; _sceneArr++; return true; }
                // Clicking a list row selects it
                if (b.U(125) > 0 && b.Rows != null)
                {
                    int ri = -1;
                    for (int k = 0; k < b.Rows.Count; k++)
                    {
                        var rr = b.Rows[k];
                        if (rr != null && rr.Pass == s.Pass && rr.Box.Contains(p)) { ri = k; break; }
                    }
                    if (ri >= 0) { VSelectClick(s, b, ri); return true; }
                }
            }
            // clickable blocks: multi-click is detected here
            if ((b.U(98) & 7) != 0 && b.Id != 0)
            {
                var now = DateTime.UtcNow;
                // Within 400 ms on the same block the count steps up to 3 and stays there;
                // otherwise it restarts at 1.
                _clickN = _clickId == b.Id && (now - _clickAt).TotalMilliseconds < 400 ? Math.Min(_clickN + 1, 3) : 1;
                _clickId = b.Id; _clickAt = now;
                int bits = b.U(98); // 1/2/4: single, double, triple click
                if ((_clickN == 1 && (bits & 1) != 0) || (_clickN == 2 && (bits & 2) != 0) || (_clickN == 3 && (bits & 4) != 0))
                {
                    var mods = _clickMods;
                    Reply($"Click;id={b.Id};n={_clickN};btn=l"
                        + ((mods & KeyModifiers.Control) != 0 ? ";ctrl=1" : "")
                        + ((mods & KeyModifiers.Shift) != 0 ? ";shift=1" : "")
                        + ClickWhere(b, p)); // and where inside it
                }
                return true;
            }
            // A control that claims nothing stops the search, so blocks beneath it do not get the
            // press.
            if (IsControl(b.Kind)) return false;
        }
        return false;
    }

    private void VSelectClick(SceneTree s, SBlock v, int row)
    {
        var m = _clickMods;
        bool ctrl = (m & KeyModifiers.Control) != 0, shift = (m & KeyModifiers.Shift) != 0;
        bool multi = v.U(125) == 2;
        var now = DateTime.UtcNow;
        // A double click is a second press on the current row within 400 ms; it shares _clickAt
        // with the block click timer.
        bool dbl = v.SelCur == row && (now - _clickAt).TotalMilliseconds < 400;
        _clickAt = now;
        if (v.Id != 0) s.Focus = v.Id;
        // A plain click on the row already selected alone in a single-select list activates it
        // instead of reselecting it.
        if (dbl || !ctrl && !shift && v.Sel.Count == 1 && v.Sel.Contains(row) && !multi)
        { if (v.Id != 0) Reply($"Activate;id={v.Id};i={row}"); return; }
        if (multi && ctrl) { if (!v.Sel.Remove(row)) v.Sel.Add(row); v.SelAnchor = row; }
        else if (multi && shift && v.SelAnchor >= 0)
        { v.Sel.Clear(); for (int i = Math.Min(v.SelAnchor, row); i <= Math.Max(v.SelAnchor, row); i++) v.Sel.Add(i); }
        else { v.Sel.Clear(); v.Sel.Add(row); v.SelAnchor = row; }
        v.SelCur = row; v.SelAt = now; v.SelSent = false;
        Redraw();
    }

    private static void VSetSel(SBlock v, int row) { v.Sel.Clear(); v.Sel.Add(row); v.SelCur = row; v.SelAnchor = row; v.SelSent = true; }

    private bool VListKey(SceneTree s, SBlock v, Key key, bool ctrl, bool shift)
    {
        int n = VTotal(v); if (n == 0) return false;
        int cur = Math.Clamp(v.SelCur, 0, n - 1);
        // Page size is the number of rows that fit in the view, less one, and at least 1; rows are
        // 1.6 units tall unless PRowH says otherwise.
        int pg = Math.Max((int)(v.View / Math.Max((v.Has(PRowH) ? v.F(PRowH) : 1.6) * SU, 1)) - 1, 1);
        int np = key switch { Key.Up => cur - 1, Key.Down => cur + 1, Key.Home => 0,
            Key.End => n - 1, Key.PageUp => cur - pg, Key.PageDown => cur + pg, _ => int.MinValue };
        if (key == Key.A && ctrl && v.U(125) == 2)
        { v.Sel.Clear(); for (int i = 0; i < n; i++) v.Sel.Add(i); v.SelAt = DateTime.UtcNow; v.SelSent = false; return true; }
        if (key == Key.Enter && v.Id != 0) { Reply($"Activate;id={v.Id};i={cur}"); return true; }
        if (np == int.MinValue) return false;
        np = Math.Clamp(np, 0, n - 1);
        if (shift && v.U(125) == 2)
        {
            if (v.SelAnchor < 0) v.SelAnchor = cur;
            v.Sel.Clear(); for (int i = Math.Min(v.SelAnchor, np); i <= Math.Max(v.SelAnchor, np); i++) v.Sel.Add(i);
        }
        else { v.Sel.Clear(); v.Sel.Add(np); v.SelAnchor = np; }
        v.SelCur = np; v.SelAt = DateTime.UtcNow; v.SelSent = false;
        // Rows not yet laid out have no positions, so scrolling to bring the row into view is
        // skipped for them.
        if (np < v.RowY.Count)
        {
            if (v.RowY[np] < v.Scroll) v.Scroll = v.RowY[np];
            else if (v.RowY[np] + v.RowH[np] > v.Scroll + v.View) v.Scroll = v.RowY[np] + v.RowH[np] - v.View;
            v.AnchorRow = -1; _sceneArr++;
        }
        return true;
    }

    private bool InputEdit(SceneTree s, SBlock b, Key key, bool ctrl, bool shift)
    {
        // Ctrl+V / Shift+Insert: paste at the caret. Async like a press.
        if ((ctrl && key == Key.V) || (shift && key == Key.Insert))
        { InputPaste(s, b); return true; }
        // Enter on a value with lines: submit where Enter submits (Shift+Enter
        // still breaks the line), else a newline
        if (key == Key.Enter && b.Flag(79))
        {
            if (b.Flag(75) && !shift) { SceneSubmit(s, b); return true; }
            // With Ctrl held, or when the newline is refused, the key falls through to FieldKey.
            if (!ctrl && InputText(s, b, "\n")) return true;
        }
        return FieldKey(s, b, key, ctrl, shift);
    }

    // The link under a pointer: the topmost text block of this pass whose
    // run of text [from, from+len) holds the point.
    private (SBlock? b, string? url)? LinkAt(SceneTree s, Point p)
    {
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Kind != 10 || b.Pass != s.Pass || b.Links.Count == 0 || !b.Box.Contains(p) || !b.Clip.Contains(p)) continue;
            var ft = TextFt(b, b.Inner.Width); var o = new Point(b.Inner.X, b.Inner.Y);
            foreach (var (from, len, url) in b.Links)
            {
                // Empty or negative runs would give no geometry or an error, so they are skipped.
                if (len <= 0) continue;
                var g = ft.BuildHighlightGeometry(o, from, len);
                if (g != null && g.FillContains(p)) return (b, url);
            }
        }
        return null;
    }

    private bool SceneHandAt(SceneTree s, Point p)
    {
        if (LinkAt(s, p) != null) return true; // rendered hyperlinks are clickable
        for (int i = s.Order.Count - 1; i >= 0; i--)
        {
            var b = s.Order[i];
            if (b.Pass != s.Pass || !b.Box.Contains(p) || !b.Clip.Contains(p) || HoverHidden(b)) continue;
            if ((b.Kind == 30 && b.Id != 0) || (b.U(98) & 3) != 0) return true; // buttons / clickable blocks
        }
        return false;
    }

    // A right-button press: hit-test the legacy widgets or the scene,
    // whichever is showing.
    private void OnRightClick(Point p)
    {
        if (!IsUp || _dialog != null) return;
        _active = true;
        if (!_isScene && WidgetRightClick(p)) return;
        if (_isScene && _scene is { } s && _complete && SceneRightClick(s, p)) Redraw();
    }

    // Where links are rendered: a thin accent underline under every link
    // that spans a laid-out run; hovered reads brightest.
    private void DrawLinks(DrawingContext dc, SBlock b)
    {
        if (b.Links.Count == 0 || b.Ft is null) return;
        var o = new Point(b.Inner.X, b.Inner.Y);
        foreach (var (from, len, _) in b.Links)
        {
            if (len <= 0) continue;
            var g = b.Ft.BuildHighlightGeometry(o, from, len);
            if (g == null) continue;
            bool hot = g.FillContains(_mouse);
            var r = g.Bounds;
            dc.DrawRectangle(B(hot ? Scol(Sc.Accent) : WithA(Scol(Sc.Accent), 170)), null,
                R(r.X, r.Bottom - 1.5 * _u, r.Width, Math.Max(_u, 1)));
        }
    }

    private static string F1(double v) => (double.IsFinite(v) ? v : 0).ToString("0.0", Inv);

    private static byte KeyTypeV6(byte k) => k switch
    {
        162 or 164 or 171 or 175 => 1,
        158 => 2,
        163 => 3,
        159 or 160 or 161 or 168 or 169 or 170 or 172 or 173 => 4,
        174 => 5,
        167 => 7,
        165 or 166 => 8,
        _ => 0,
    };

    // A scroll position the server imposes, in units; 1e6 or more means the end.
    private void ScrollPosApply(SBlock b)
    {
        if (!b.Props.TryGetValue(159, out var raw) || raw.Length != 4) return;
        // The server sends a four-byte float; NaN or infinity become 0, and the value is used once
        // and removed.
        double pos = BitConverter.ToSingle(raw, 0);
        if (!double.IsFinite(pos)) pos = 0;
        b.Props.Remove(159);
        b.Scroll = pos >= 1e6 ? b.ScrollMax : Math.Clamp(pos * SU, 0, b.ScrollMax);
        // The one-unit slack counts a position just short of the maximum as the end.
        b.AtEnd = b.Scroll >= b.ScrollMax - 1;
        b.AnchorRow = -1;
    }
}
